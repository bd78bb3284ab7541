using System;
using ProcyonPlatform.Math;

namespace RenmeFen.Input
{
	/// <summary>
	/// Values are the XInput button bits; the triggers, which XInput reports as analog values,
	/// take the two bits above them.
	/// </summary>
	[Flags]
	public enum Buttons
	{
		DPadUp = 0x0001,
		DPadDown = 0x0002,
		DPadLeft = 0x0004,
		DPadRight = 0x0008,
		Start = 0x0010,
		Back = 0x0020,
		LeftThumb = 0x0040,
		RightThumb = 0x0080,
		LeftShoulder = 0x0100,
		RightShoulder = 0x0200,
		A = 0x1000,
		B = 0x2000,
		X = 0x4000,
		Y = 0x8000,
		LeftTrigger = 0x10000,
		RightTrigger = 0x20000,
	}

	/// <summary>
	/// One reading of a pad. The default value is a pad that is not connected.
	/// </summary>
	public struct GamepadState
	{
		bool isConnected;
		Buttons buttons;
		Vector2 leftThumbstick;

		internal GamepadState(Buttons buttons, Vector2 leftThumbstick)
		{
			this.isConnected = true;
			this.buttons = buttons;
			this.leftThumbstick = leftThumbstick;
		}

		public bool IsConnected
		{
			get { return isConnected; }
		}

		/// <summary>
		/// -1 to 1 on each axis, Y up, zero inside the dead zone.
		/// </summary>
		public Vector2 LeftThumbstick
		{
			get { return leftThumbstick; }
		}

		public bool AreAnyPressed(Buttons buttons)
		{
			return (this.buttons & buttons) != 0;
		}

		public bool AreAllPressed(Buttons buttons)
		{
			return (this.buttons & buttons) == buttons;
		}
	}

	/// <summary>
	/// One XInput pad, 0 to 3.
	/// </summary>
	public class Gamepad
	{
		// XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE and XINPUT_GAMEPAD_TRIGGER_THRESHOLD.
		const int LeftThumbDeadZone = 7849;
		const int TriggerThreshold = 30;

		int index;

		public Gamepad(int index)
		{
			this.index = index;
		}

		public unsafe GamepadState GetState()
		{
			XINPUT_STATE state;
			if (Module1.XInputGetState((uint)index, &state) != Module1.ERROR_SUCCESS)
				return new GamepadState();

			Buttons buttons = (Buttons)state.Gamepad.wButtons;
			if (state.Gamepad.bLeftTrigger > TriggerThreshold)
				buttons |= Buttons.LeftTrigger;
			if (state.Gamepad.bRightTrigger > TriggerThreshold)
				buttons |= Buttons.RightTrigger;
			return new GamepadState(buttons, new Vector2(Axis(state.Gamepad.sThumbLX), Axis(state.Gamepad.sThumbLY)));
		}

		static float Axis(short value)
		{
			if (Math.Abs((int)value) <= LeftThumbDeadZone)
				return 0;
			return Math.Max(-1f, value / 32767f);
		}

		/// <summary>
		/// Motor speeds from 0 to 1.
		/// </summary>
		public unsafe void SetVibration(float leftMotor, float rightMotor)
		{
			XINPUT_VIBRATION vibration;
			vibration.wLeftMotorSpeed = (ushort)(Math.Max(0f, Math.Min(1f, leftMotor)) * 65535);
			vibration.wRightMotorSpeed = (ushort)(Math.Max(0f, Math.Min(1f, rightMotor)) * 65535);
			Module1.XInputSetState((uint)index, &vibration);
		}
	}
}
