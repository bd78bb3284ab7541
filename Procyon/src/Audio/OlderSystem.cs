/*
 * Wraps the audio library for both sound effects and music. Effects are loaded once per name into
 * a cache and played on the effect subsystem, either fire-and-forget or as a Voice the caller can
 * stop. Music can be loaded ahead with PrepareSong; PlaySong then uses that prepared sound if
 * present and otherwise loads the requested file, so a prepared song is played even when a
 * different file name is passed.
 */
using System.Collections.Generic;
using DallaLio.Game;
using DallaLio.Utility;
using RenmeFen.Audio;

namespace Procyon.Audio
{
	class System
	{
		AudioSubsystem subsystem;
		Dictionary<string, OggSound> sounds = new Dictionary<string, OggSound>();
		static bool disposed = false;

		AudioSubsystem musicSubsystem = null;
		OggSound currentSong = null;
		OggSound prepSong = null;
		BasicVoice voice;
		BasicVoice prepVoice;

		public System()
		{
			//audio subsystems
			subsystem = new AudioSubsystem(HandleMessage);

			subsystem.MessageHandlingEnabled = true;

			SetMusicVolume( 100 );
		}

		void HandleMessage( AudioSubsystem subsystem, AudioSystemMessage msg, object param )
		{
		}

		/// <summary>
		/// Names already cached are skipped, so the looped flag of the first load sticks for every
		/// cue sharing that sound.
		/// </summary>
		public void LoadEffect( string name, bool looped )
		{
			string path = GameManager.GetContentPath(name);
			if (!sounds.ContainsKey(name))
			{
				sounds[name] = OggSound.Load(path, looped);
			}
		}

		public void Play( PlayData data )
		{
			BasicVoice voice = subsystem.PlaySound(data.sound, data.volume, data.pitch, data.fadeIn, data.fadeOut);
		}

		/// <summary>
		/// The name must already be loaded through LoadEffect; an unknown name makes the dictionary
		/// lookup throw.
		/// </summary>
		public Voice PlayHeldEffect( string name, float volume, float pitch, float fadeIn, float fadeOut )
		{
			Voice v = new Voice(this, subsystem, sounds[name], volume, pitch, fadeIn, fadeOut);
			v.Play();
			return v;
		}

		public void PlayEffect( string name, float volume, float pitch )
		{
			PlayEffect(name, volume, pitch, 0, 0);
		}

		public void PlayEffect( string name, float volume, float pitch, float fadeIn, float fadeOut )
		{
			subsystem.PlaySound(sounds[name], volume, pitch, fadeIn, fadeOut);
		}

		public void PauseEffects()
		{
			subsystem.PauseAll();
		}

		public void UnpauseEffects()
		{
			subsystem.UnpauseAll();
		}

		public void SetEffectVolume( float volumeDecibels )
		{
			subsystem.SetMasterVolume(volumeDecibels);
		}

		public void StopAllEffects()
		{
			subsystem.StopAll();
		}

		public void SetMusicVolume( float volumeDecibels )
		{
			if (musicSubsystem != null)
			{
				musicSubsystem.SetMasterVolume(volumeDecibels);
			}
		}

		public void PrepareSong( string musicFile, int loopStart, int loopEnd, float volume, bool looped )
		{
			// Only one song can be prepared at a time; a second call before PlaySong keeps the
			// first and ignores the new file.
			if (prepSong == null)
			{
				prepSong = OggSound.Load(GameManager.GetContentPath(musicFile), looped);
				prepSong.Volume = volume;
				prepSong.LoopStart = loopStart;
				prepSong.LoopEnd = loopEnd;
			}
		}

		public bool IsMusicPrepared()
		{
			return prepSong != null;
		}

		public void PlaySong( string musicFile, int loopStart, int loopEnd, float volume, bool looped, float fadeOut )
		{
			OggSound nextSong;
			if (prepSong != null)
			{
				nextSong = prepSong;
				prepSong = null;
			}
			else
			{
				nextSong = OggSound.Load(GameManager.GetContentPath(musicFile), looped);
				nextSong.Volume = volume;
				nextSong.LoopStart = loopStart;
				nextSong.LoopEnd = loopEnd;
			}
			BasicVoice v = null;
			// The outgoing song's voice is kept so it fades out below before the new
			// song replaces it.
			if (currentSong != null)
			{
				v = voice;
			}
			currentSong = nextSong;

			if (voice != null)
			{
				voice.Stop(false);
				voice = null;
			}
			// A prepared voice, if any, takes over; otherwise the new song starts on the music
			// subsystem.
			if (prepVoice != null)
			{
				voice = prepVoice;
				prepVoice = null;
			}
			else
			{
				voice = musicSubsystem.PlaySound(currentSong);
			}
		}

		public void StopSong( bool immediate )
		{
			// Nothing happens when no song is current; otherwise immediate chooses StopImmediate
			// over the timed Stop.
			if (currentSong != null)
			{
				if (immediate)
				{
					musicSubsystem.StopImmediate();
				}
				else
				{
					musicSubsystem.Stop(1);
				}
				currentSong = null;
			}
		}

		public void PauseSong()
		{
			musicSubsystem.PauseAll();
		}

		public void UnpauseSong()
		{
			musicSubsystem.UnpauseAll();
		}

		public void SetLoopState( bool loop )
		{
		}

		/// <summary>
		/// Always reports true.
		/// </summary>
		public bool AreEffectsLoaded()
		{

			lock (this)
			{
				return true;
			}
		}

		public void Update()
		{
			subsystem.Update();
		}

		public void Dispose()
		{
			disposed = true;
			subsystem.Dispose();
		}

	}
}
