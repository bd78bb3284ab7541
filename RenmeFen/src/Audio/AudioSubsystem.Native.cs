using System;
using System.Collections.Generic;

namespace RenmeFen.Audio
{
	public partial class AudioSubsystem
	{
		/// <summary>
		/// Sounds and songs go through their own submix voices, whose volumes SetSoundVolume and
		/// SetMusicVolume set. The voices and songs are made once here and reused.
		/// </summary>
		public unsafe AudioSubsystem()
		{
			IXAudio2* engine = null;
			if (Module1.XAudio2Create(&engine, 0, Module1.XAUDIO2_DEFAULT_PROCESSOR) < 0)
				throw new InvalidOperationException("Could not create XAudio2");
			this.xaudio2 = engine;

			IXAudio2MasteringVoice* master = null;
			if (this.xaudio2->CreateMasteringVoice(&master, 2, 44100, 0, 0, null) < 0)
				throw new InvalidOperationException("Could not create the mastering voice");
			this.mastering = master;

			this.soundMix = CreateMix(out this.soundMixSend, out this.soundMixSendList);
			this.musicMix = CreateMix(out this.musicMixSend, out this.musicMixSendList);

			this.unusedVoices = new List<BasicVoice>();
			this.playingUnloopedVoices = new List<BasicVoice>();
			this.playingLoopedVoices = new List<BasicVoice>();
			for (int i = 0; i < AudioSubsystem.MaxBuffers; i++)
			{
				this.unusedVoices.Add(new BasicVoice(this.xaudio2, this.soundMixSendList));
			}

			this.unusedSongs = new List<Song>();
			this.stoppedSongs = new List<Song>();
			this.preloadedSongs = new Dictionary<string, Song>();
			for (int i = 0; i < AudioSubsystem.MaxSongs; i++)
			{
				this.unusedSongs.Add(new Song(this.xaudio2, this.musicMixSendList));
			}

			this.prevTickCount = Module1.GetTickCount();
		}

		/// <summary>
		/// A submix voice and the send list that routes a source voice into it.
		/// </summary>
		unsafe IXAudio2SubmixVoice* CreateMix(out XAUDIO2_SEND_DESCRIPTOR* send, out XAUDIO2_VOICE_SENDS* sendList)
		{
			IXAudio2SubmixVoice* mix = null;
			if (this.xaudio2->CreateSubmixVoice(&mix, 2, 44100, 0, 0, null, null) < 0)
				throw new InvalidOperationException("Could not create a submix voice");
			send = (XAUDIO2_SEND_DESCRIPTOR*)Module1.@new(sizeof(XAUDIO2_SEND_DESCRIPTOR));
			send->Flags = 0;
			send->pOutputVoice = mix;
			sendList = (XAUDIO2_VOICE_SENDS*)Module1.@new(sizeof(XAUDIO2_VOICE_SENDS));
			sendList->SendCount = 1;
			sendList->pSends = send;
			return mix;
		}

		/// <summary>
		/// The 16-bit stereo 44.1 kHz format of every source voice.
		/// </summary>
		internal static WAVEFORMATEX VoiceFormat
		{
			get
			{
				WAVEFORMATEX format = new WAVEFORMATEX();
				format.wFormatTag = Module1.WAVE_FORMAT_PCM;
				format.nChannels = 2;
				format.nSamplesPerSec = 44100;
				format.wBitsPerSample = 16;
				format.nBlockAlign = 4;
				format.nAvgBytesPerSec = 44100 * 4;
				return format;
			}
		}

		public unsafe void SetSoundVolume(float volume)
		{
			this.soundMix->SetVolume(volume, 0);
		}

		public unsafe void SetMusicVolume(float volume)
		{
			this.musicMix->SetVolume(volume, 0);
		}

		/// <summary>
		/// The dispose body: stops everything, destroys the source voices before the submixes
		/// they feed, then the mastering voice and the engine.
		/// </summary>
		unsafe void FreeAudioResources()
		{
			this.StopAllSounds();
			this.StopSong(true);
			foreach (BasicVoice voice in this.unusedVoices)
			{
				voice.DestroyVoice();
			}
			this.unusedVoices.Clear();
			foreach (Song song in this.preloadedSongs.Values)
			{
				this.unusedSongs.Add(song);
			}
			this.preloadedSongs.Clear();
			foreach (Song song in this.unusedSongs)
			{
				song.DestroyVoice();
				song.Dispose();
			}
			this.unusedSongs.Clear();
			this.soundMix->DestroyVoice();
			this.musicMix->DestroyVoice();
			this.mastering->DestroyVoice();
			((IUnknown*)this.xaudio2)->Release();
			Module1.delete(this.soundMixSend);
			Module1.delete(this.soundMixSendList);
			Module1.delete(this.musicMixSend);
			Module1.delete(this.musicMixSendList);
		}
	}
}
