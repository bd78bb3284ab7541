// Stands in for XInput (xinput1_3.dll): XInputGetState and XInputSetState for four pads. A pad
// reports "not connected" until a caller (a test, or a co-op try) gives it a state through
// XInputPads; the vibration each pad was last set to is kept.
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct XINPUT_GAMEPAD
{
	public ushort wButtons;
	public byte bLeftTrigger;
	public byte bRightTrigger;
	public short sThumbLX;
	public short sThumbLY;
}

[StructLayout(LayoutKind.Sequential)]
public struct XINPUT_STATE
{
	public uint dwPacketNumber;
	public XINPUT_GAMEPAD Gamepad;
}

[StructLayout(LayoutKind.Sequential)]
public struct XINPUT_VIBRATION
{
	public ushort wLeftMotorSpeed;
	public ushort wRightMotorSpeed;
}

/// <summary>
/// The four pads behind the stand-in.
/// </summary>
public static class XInputPads
{
	internal const int Count = 4;
	internal static readonly bool[] Connected = new bool[Count];
	internal static readonly XINPUT_STATE[] States = new XINPUT_STATE[Count];
	internal static readonly XINPUT_VIBRATION[] Vibrations = new XINPUT_VIBRATION[Count];

	/// <summary>
	/// Connects the pad (0 to 3) if needed and gives it this state.
	/// </summary>
	public static void SetState(int userIndex, XINPUT_GAMEPAD gamepad)
	{
		lock (States)
		{
			Connected[userIndex] = true;
			States[userIndex].dwPacketNumber++;
			States[userIndex].Gamepad = gamepad;
		}
	}

	/// <summary>
	/// The motor speeds last sent to the pad.
	/// </summary>
	public static XINPUT_VIBRATION GetVibration(int userIndex)
	{
		lock (States)
			return Vibrations[userIndex];
	}
}

public static unsafe partial class Module1
{
	public const uint ERROR_SUCCESS = 0;
	public const uint ERROR_DEVICE_NOT_CONNECTED = 1167;

	public static uint XInputGetState(uint userIndex, XINPUT_STATE* state)
	{
		lock (XInputPads.States)
		{
			if (!XInputPads.Connected[userIndex])
				return ERROR_DEVICE_NOT_CONNECTED;
			*state = XInputPads.States[userIndex];
		}
		return ERROR_SUCCESS;
	}

	/// <summary>
	/// The speeds are kept even for a pad that is not connected.
	/// </summary>
	public static uint XInputSetState(uint userIndex, XINPUT_VIBRATION* vibration)
	{
		lock (XInputPads.States)
		{
			XInputPads.Vibrations[userIndex] = *vibration;
			return XInputPads.Connected[userIndex] ? ERROR_SUCCESS : ERROR_DEVICE_NOT_CONNECTED;
		}
	}
}
