/*
 * Stoppable handle on one effect played through the audio system. Play starts it on the subsystem
 * given at construction; Stop stops the underlying voice under a lock on the owning System and
 * clears the subsystem, so a later Play does nothing.
 */
using RenmeFen.Audio;

namespace Procyon.Audio
{
	class Voice
	{
		System audio;
		BasicVoice voice;
		AudioSubsystem subsystem;
		OggSound sound;
		float volume;
		float pitch;
		float fadeIn;
		float fadeOut;

		internal Voice( System audio, AudioSubsystem subsystem, OggSound sound, float volume, float pitch, float fadeIn, float fadeOut )
		{
			this.audio = audio;

			this.voice = null;
			this.subsystem = subsystem;
			this.sound = sound;
			this.volume = volume;
			this.pitch = pitch;
			this.fadeIn = fadeIn;
			this.fadeOut = fadeOut;
		}

		internal void Play()
		{
			if (subsystem != null)
			{
				voice = subsystem.PlaySound(sound, volume, pitch, fadeIn, fadeOut);
			}
		}

		public bool IsPlaying
		{
			get
			{
				if (voice == null)
					return true;
				return voice.IsPlaying();
			}
		}

		public void Stop( bool immediate )
		{
			lock (audio)
			{
				if (voice != null)
				{
					if (immediate)
						voice.StopImmediate();
					else
						voice.Stop();
				}
				subsystem = null;
			}
		}
	}
}
