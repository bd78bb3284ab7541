// Stands in for XAudio2 (xaudio2_7.dll): the engine, mastering, submix and source voices and the
// structures RenmeFen's audio classes use. No sound is produced. A started source voice consumes
// its queued buffers at the rate its format implies (times its frequency ratio), measured on the
// runtime's clock, so streaming refills, fades and "voice finished" happen as with the real one.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

/// <summary>
/// Source voices drain their queued bytes by elapsed Stopwatch time on each call, without sound;
/// each Create call returns a NativeObject handle that the interface structs forward through.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
public struct WAVEFORMATEX
{
	public ushort wFormatTag;
	public ushort nChannels;
	public uint nSamplesPerSec;
	public uint nAvgBytesPerSec;
	public ushort nBlockAlign;
	public ushort wBitsPerSample;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct XAUDIO2_BUFFER
{
	public uint Flags;
	public uint AudioBytes;
	public byte* pAudioData;
	public uint LoopCount;
	public void* pContext;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct XAUDIO2_VOICE_STATE
{
	public void* pCurrentBufferContext;
	public uint BuffersQueued;
	public ulong SamplesPlayed;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct XAUDIO2_SEND_DESCRIPTOR
{
	public uint Flags;
	public void* pOutputVoice;
}

[StructLayout(LayoutKind.Sequential)]
public unsafe struct XAUDIO2_VOICE_SENDS
{
	public uint SendCount;
	public XAUDIO2_SEND_DESCRIPTOR* pSends;
}

public static unsafe partial class Module1
{
	public const uint XAUDIO2_DEFAULT_PROCESSOR = 1;
	public const uint XAUDIO2_END_OF_STREAM = 0x40;
	public const uint XAUDIO2_LOOP_INFINITE = 255;
	public const float XAUDIO2_DEFAULT_FREQ_RATIO = 2.0f;
	public const ushort WAVE_FORMAT_PCM = 1;

	public static int XAudio2Create(IXAudio2** xaudio2, uint flags, uint processor)
	{
		*xaudio2 = NativeObject.Create<IXAudio2>(new XAudio2Engine());
		return 0;
	}

	public static float XAudio2DecibelsToAmplitudeRatio(float decibels)
	{
		return (float)Math.Pow(10.0, decibels / 20.0);
	}

	public static float XAudio2SemitonesToFrequencyRatio(float semitones)
	{
		return (float)Math.Pow(2.0, semitones / 12.0);
	}
}

public sealed class XAudio2Engine : NativeObject
{
}

public unsafe struct IXAudio2
{
	IntPtr handle;

	public int CreateMasteringVoice(IXAudio2MasteringVoice** voice, uint inputChannels, uint inputSampleRate, uint flags, uint deviceIndex, void* effectChain)
	{
		*voice = NativeObject.Create<IXAudio2MasteringVoice>(new XAudio2Voice());
		return 0;
	}

	public int CreateSubmixVoice(IXAudio2SubmixVoice** voice, uint inputChannels, uint inputSampleRate, uint flags, uint processingStage, XAUDIO2_VOICE_SENDS* sendList, void* effectChain)
	{
		*voice = NativeObject.Create<IXAudio2SubmixVoice>(new XAudio2Voice());
		return 0;
	}

	/// <summary>
	/// The flags, maxFrequencyRatio, callback and send list are ignored, so no voice callback is
	/// ever called, unlike XAudio2, which reports buffer events through it.
	/// </summary>
	public int CreateSourceVoice(IXAudio2SourceVoice** voice, WAVEFORMATEX* sourceFormat, uint flags, float maxFrequencyRatio, void* callback, XAUDIO2_VOICE_SENDS* sendList, void* effectChain)
	{
		*voice = NativeObject.Create<IXAudio2SourceVoice>(new XAudio2SourceVoice(*sourceFormat));
		return 0;
	}
}

public class XAudio2Voice : NativeObject
{
	internal float Volume = 1;

	internal int SetVolume(float volume)
	{
		lock (this)
			Volume = volume;
		return 0;
	}
}

public sealed unsafe class XAudio2SourceVoice : XAudio2Voice
{
	class Queued
	{
		public double BytesLeft;
		public void* Context;
	}

	WAVEFORMATEX format;
	float frequencyRatio = 1;
	bool started;
	long lastTimestamp = Stopwatch.GetTimestamp();
	double samplesPlayed;
	Queue<Queued> queue = new Queue<Queued>();

	int buffersSubmitted;
	static readonly List<XAudio2SourceVoice> live = new List<XAudio2SourceVoice>();

	internal XAudio2SourceVoice(WAVEFORMATEX format)
	{
		this.format = format;
		lock (live)
			live.Add(this);
	}

	protected override void OnDestroy()
	{
		lock (live)
			live.Remove(this);
	}

	/// <summary>
	/// Read-only view for tests: the source voices not yet destroyed, oldest first.
	/// </summary>
	public static XAudio2SourceVoice[] Live
	{
		get { lock (live) return live.ToArray(); }
	}

	/// <summary>
	/// Read-only view for tests: the buffers submitted to this voice so far.
	/// </summary>
	public int BuffersSubmitted
	{
		get { lock (this) return buffersSubmitted; }
	}

	/// <summary>
	/// Read-only view for tests: Start was called and Stop not since.
	/// </summary>
	public bool IsStarted
	{
		get { lock (this) return started; }
	}

	/// <summary>
	/// Consumes what has played since the last call. A buffer plays LoopCount + 1 times, or for
	/// ever with XAUDIO2_LOOP_INFINITE.
	/// </summary>
	void Advance()
	{
		long now = Stopwatch.GetTimestamp();
		double seconds = (now - lastTimestamp) / (double)Stopwatch.Frequency;
		lastTimestamp = now;
		if (!started)
			return;
		double bytes = seconds * format.nAvgBytesPerSec * frequencyRatio;
		while (bytes > 0 && queue.Count > 0)
		{
			Queued head = queue.Peek();
			double used = Math.Min(bytes, head.BytesLeft);
			head.BytesLeft -= used;
			bytes -= used;
			samplesPlayed += used / format.nBlockAlign;
			if (head.BytesLeft <= 0)
				queue.Dequeue();
		}
	}

	internal int Start()
	{
		lock (this)
		{
			Advance();
			started = true;
		}
		return 0;
	}

	internal int Stop()
	{
		lock (this)
		{
			Advance();
			started = false;
		}
		return 0;
	}

	internal int Submit(XAUDIO2_BUFFER* buffer)
	{
		lock (this)
		{
			Advance();
			// Flags are not read, so XAUDIO2_END_OF_STREAM has no effect here.
			double times = buffer->LoopCount == Module1.XAUDIO2_LOOP_INFINITE ? double.PositiveInfinity : buffer->LoopCount + 1.0;
			queue.Enqueue(new Queued { BytesLeft = buffer->AudioBytes * times, Context = buffer->pContext });
			buffersSubmitted++;
		}
		return 0;
	}

	/// <summary>
	/// A started voice keeps the buffer it is playing.
	/// </summary>
	internal int Flush()
	{
		lock (this)
		{
			Advance();
			Queued head = started && queue.Count > 0 ? queue.Peek() : null;
			queue.Clear();
			if (head != null)
				queue.Enqueue(head);
		}
		return 0;
	}

	internal void GetState(XAUDIO2_VOICE_STATE* state)
	{
		lock (this)
		{
			Advance();
			state->BuffersQueued = (uint)queue.Count;
			state->pCurrentBufferContext = queue.Count > 0 ? queue.Peek().Context : null;
			state->SamplesPlayed = (ulong)samplesPlayed;
		}
	}

	internal int SetFrequencyRatio(float ratio)
	{
		lock (this)
		{
			Advance();
			frequencyRatio = ratio;
		}
		return 0;
	}
}

public unsafe struct IXAudio2MasteringVoice
{
	IntPtr handle;

	public void DestroyVoice()
	{
		NativeObject.From(handle).Destroy();
	}
}

public unsafe struct IXAudio2SubmixVoice
{
	IntPtr handle;

	public int SetVolume(float volume, uint operationSet)
	{
		return ((XAudio2Voice)NativeObject.From(handle)).SetVolume(volume);
	}

	public void DestroyVoice()
	{
		NativeObject.From(handle).Destroy();
	}
}

public unsafe struct IXAudio2SourceVoice
{
	IntPtr handle;

	XAudio2SourceVoice Self
	{
		get { return (XAudio2SourceVoice)NativeObject.From(handle); }
	}

	/// <summary>
	/// operationSet is ignored, so the change takes effect at once; XAudio2 defers calls with an
	/// operation set other than XAUDIO2_COMMIT_NOW until CommitChanges.
	/// </summary>
	public int Start(uint flags, uint operationSet)
	{
		return Self.Start();
	}

	public int Stop(uint flags, uint operationSet)
	{
		return Self.Stop();
	}

	public int SubmitSourceBuffer(XAUDIO2_BUFFER* buffer, void* bufferWma)
	{
		return Self.Submit(buffer);
	}

	public int FlushSourceBuffers()
	{
		return Self.Flush();
	}

	public void GetState(XAUDIO2_VOICE_STATE* voiceState)
	{
		Self.GetState(voiceState);
	}

	public int SetFrequencyRatio(float ratio, uint operationSet)
	{
		return Self.SetFrequencyRatio(ratio);
	}

	public int SetVolume(float volume, uint operationSet)
	{
		return Self.SetVolume(volume);
	}

	public void DestroyVoice()
	{
		NativeObject.From(handle).Destroy();
	}
}
