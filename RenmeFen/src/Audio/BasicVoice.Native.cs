/*
 * Plays one in-memory sound at a time on a single source voice, and fades its volume linearly.
 * Play resets the voice and starts it. Update is called each frame with the elapsed time: it
 * advances the fade, writes baseVolume times fadeVolume to the voice, and returns false once
 * nothing is left queued. Pause, Unpause and StopImmediate toggle the flags that Update reads.
 */
using System;

namespace RenmeFen.Audio
{
	public partial class BasicVoice
	{
		internal unsafe BasicVoice(IXAudio2* xaudio2, XAUDIO2_VOICE_SENDS* sends)
		{
			WAVEFORMATEX format = AudioSubsystem.VoiceFormat;
			IXAudio2SourceVoice* created = null;
			if (xaudio2->CreateSourceVoice(&created, &format, 0, Module1.XAUDIO2_DEFAULT_FREQ_RATIO, null, sends, null) < 0)
				throw new InvalidOperationException("Could not create a sound voice");
			voice = created;
			fadeVolume = 1;
			fadeState = FadeState.None;
		}

		/// <summary>
		/// Starts the sound over whatever this voice played before. Fade times are in seconds;
		/// zero means none, and a zero fade-out makes Stop immediate.
		/// </summary>
		internal unsafe void Play(OggSound sound, float volumeDecibels, float pitchSemitones, float fadeInTime, float fadeOutTime)
		{
			// Stopping and flushing first drops any buffer left from the previous sound, so a
			// reused voice starts clean.
			voice->Stop(0, 0);
			voice->FlushSourceBuffers();
			voice->SubmitSourceBuffer(sound.buffer, null);
			voice->SetFrequencyRatio(Module1.XAudio2SemitonesToFrequencyRatio(pitchSemitones), 0);
			baseVolume = Module1.XAudio2DecibelsToAmplitudeRatio(volumeDecibels);
			// A rate is the fraction of full volume gained or lost per second. A 0.5 s fade-in
			// gives a rate of 2, so fadeVolume reaches 1 after 0.5 s of Update deltas.
			fadeInRate = fadeInTime > 0 ? 1 / fadeInTime : 0;
			fadeOutRate = fadeOutTime > 0 ? 1 / fadeOutTime : 0;
			if (fadeInRate != 0)
			{
				fadeState = FadeState.FadeIn;
				fadeVolume = 0;
			}
			else
			{
				fadeState = FadeState.None;
				fadeVolume = 1;
			}
			voice->SetVolume(baseVolume * fadeVolume, 0);
			voice->Start(0, 0);
			playing = true;
			paused = false;
		}

		/// <summary>
		/// Advances the fades; false once the voice has finished (its sound played out, or its
		/// fade-out ended), when it can be reused.
		/// </summary>
		internal unsafe bool Update(float deltaSeconds)
		{
			if (!playing)
				return false;
			if (paused)
				return true;
			if (fadeState == FadeState.FadeIn)
			{
				fadeVolume += fadeInRate * deltaSeconds;
				if (fadeVolume >= 1)
				{
					fadeVolume = 1;
					fadeState = FadeState.None;
				}
			}
			else if (fadeState == FadeState.FadeOut)
			{
				fadeVolume -= fadeOutRate * deltaSeconds;
				if (fadeVolume <= 0)
				{
					// When a fade-out reaches zero, the voice is flushed at once instead of being
					// left to play out silently.
					StopImmediate();
					return false;
				}
			}
			voice->SetVolume(baseVolume * fadeVolume, 0);

			XAUDIO2_VOICE_STATE state;
			voice->GetState(&state);
			// With no buffer queued the sound has played out, so playing turns false and the
			// caller can reuse the voice.
			if (state.BuffersQueued == 0)
				playing = false;
			return playing;
		}

		public unsafe void Pause()
		{
			if (playing && !paused)
			{
				voice->Stop(0, 0);
				paused = true;
			}
		}

		public unsafe void Unpause()
		{
			if (paused)
			{
				voice->Start(0, 0);
				paused = false;
			}
		}

		public unsafe void StopImmediate()
		{
			voice->Stop(0, 0);
			voice->FlushSourceBuffers();
			playing = false;
			paused = false;
			fadeState = FadeState.None;
		}

		internal unsafe void DestroyVoice()
		{
			voice->DestroyVoice();
		}
	}
}
