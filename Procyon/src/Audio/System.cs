/*
 * Queues audio requests from calling threads under a lock on this instance and carries them out on
 * one background worker thread, which wakes every 10 ms. Each pass moves the pending items into
 * worker-side lists and takes one-shot flags into locals while holding the lock. It then releases
 * the lock and makes the loading, playback, volume, pause and stop calls on the subsystem,
 * finishing with subsystem.Update. The load and preload lists are emptied under the lock only
 * after their work ends, so AreEffectsLoaded and IsMusicPrepared report false until loading has
 * finished. Dispose stops and joins the worker before it frees the subsystem and the loaded
 * sounds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RenmeFen.Audio;

namespace Procyon.Audio
{
	internal class System : IDisposable
	{
		/// <summary>
		/// Loaded sounds by name. Only the worker adds to this; PlayEffect and PlayHeldEffect look
		/// names up in it.
		/// </summary>
		private Dictionary<string, OggSound> soundEffects = new Dictionary<string, OggSound>(200);
		/// <summary>
		/// Keyed by sound, so several PlayEffect calls for one sound within a single pass collapse
		/// into the last request.
		/// </summary>
		private Dictionary<OggSound, PlayData> soundsToPlay = new Dictionary<OggSound, PlayData>(200);
		/// <summary>
		/// The "Being" lists are filled from their pending lists under the lock and then drained by
		/// the worker.
		/// </summary>
		private List<PlayData> soundsBeingStarted = new List<PlayData>(200);
		private List<Voice> voicesToPlay = new List<Voice>();
		private List<Voice> voicesBeingStarted = new List<Voice>();

		private List<SongData> songsToPreload = new List<SongData>();
		private List<SongData> songsBeingPreloaded = new List<SongData>();
		private List<SongData> songsToPlay = new List<SongData>();
		private List<SongData> songsBeingStarted = new List<SongData>();

		private List<SoundLoadData> soundsToLoad = new List<SoundLoadData>();
		private List<SoundLoadData> soundsBeingLoaded = new List<SoundLoadData>();

		private float soundVolume = 1.0f;
		private float musicVolume = 1.0f;

		private Thread updateThread;
		private AudioSubsystem subsystem;
		private bool volumeDirty;
		private bool shouldStopAll;
		private bool shouldPauseSound;
		private bool shouldUnpauseSound;
		private bool shouldPauseMusic;
		private bool shouldUnpauseMusic;

		private bool stopSong;
		private bool stopSongIsImmediate;

		public System()
		{
			subsystem = new AudioSubsystem();

			updateThread = new Thread(ThreadProc);
			updateThread.Start();
		}

		public void Dispose()
		{
			updateThread.Abort();
			// The abort lands only once the worker is back from native decoding, so it is waited
			// for before the songs it streams are freed.
			updateThread.Join();
			subsystem.Dispose();
			subsystem = null;

			foreach (var item in soundEffects)
			{
				item.Value.Dispose();
			}
			soundEffects.Clear();
		}

		public void ThreadProc()
		{
			while (true)
			{
				// The sleep runs before every pass, so a request waits up to about 10 ms plus the
				// time left in the current pass.
				Thread.Sleep(10);
				UpdateInternal();
			}
		}

		private void UpdateInternal()
		{
			bool localVolumeDirty;
			float localSoundVolume;
			float localMusicVolume;
			bool localShouldStopAll;
			bool localShouldPauseSound;
			bool localShouldUnpauseSound;
			bool localShouldPauseMusic;
			bool localShouldUnpauseMusic;
			bool localStopSong;
			bool localStopSongIsImmediate;

			// The snapshot and the reset of each flag happen together under one lock, so each
			// request is acted on exactly once.
			lock (this)
			{
				foreach (var item in soundsToPlay)
				{
					soundsBeingStarted.Add(item.Value);
				}
				soundsToPlay.Clear();

				foreach (var item in voicesToPlay)
				{
					voicesBeingStarted.Add(item);
				}
				voicesToPlay.Clear();

				localVolumeDirty = volumeDirty;
				localSoundVolume = soundVolume;
				localMusicVolume = musicVolume;
				volumeDirty = false;

				localShouldStopAll = shouldStopAll;
				shouldStopAll = false;

				localShouldPauseSound = shouldPauseSound;
				localShouldUnpauseSound = shouldUnpauseSound;
				localShouldPauseMusic = shouldPauseMusic;
				localShouldUnpauseMusic = shouldUnpauseMusic;
				shouldPauseSound = false;
				shouldUnpauseSound = false;
				shouldPauseMusic = false;
				shouldUnpauseMusic = false;

				foreach (var item in soundsToLoad)
				{
					soundsBeingLoaded.Add(item);
				}
				soundsToLoad.Clear();

				foreach (var item in songsToPreload)
				{
					songsBeingPreloaded.Add(item);
				}
				songsToPreload.Clear();

				foreach (var item in songsToPlay)
				{
					songsBeingStarted.Add(item);
				}
				songsToPlay.Clear();

				localStopSong = stopSong;
				localStopSongIsImmediate = stopSongIsImmediate;
				// Only stopSong is reset; stopSongIsImmediate keeps its last value until StopSong
				// writes it again.
				stopSong = false;
			}

			// A name that is already loaded, or that is repeated in the same batch, is skipped
			// because the first copy has already been added.
			foreach (var item in soundsBeingLoaded)
			{
				if (soundEffects.ContainsKey(item.name))
				{
					continue;
				}
				OggSound os = new OggSound(item.name, item.looped);
				soundEffects.Add(item.name, os);
			}

			lock (this)
			{
				// We know everything is done loading, so clear the list
				soundsBeingLoaded.Clear();
			}

			foreach (var item in soundsBeingStarted)
			{
				subsystem.PlaySound(item.sound, item.volume, item.pitch, item.fadeIn, item.fadeOut);
			}
			soundsBeingStarted.Clear();

			foreach (var item in voicesBeingStarted)
			{
				item.Play();
			}
			voicesBeingStarted.Clear();

			if (localVolumeDirty)
			{
				subsystem.SetSoundVolume(localSoundVolume);
				subsystem.SetMusicVolume(localMusicVolume);
			}

			// Pause is issued before unpause, so when both are requested in one pass the unpause
			// is applied last.
			if (localShouldPauseSound)
			{
				subsystem.PauseSounds();
			}
			if (localShouldUnpauseSound)
			{
				subsystem.UnpauseSounds();
			}

			if (localShouldPauseMusic)
			{
				subsystem.PauseMusic();
			}
			if (localShouldUnpauseMusic)
			{
				subsystem.UnpauseMusic();
			}

			if (localShouldStopAll)
			{
				subsystem.StopAllSounds();
			}

			// The song stop comes before this pass's preloads and PlaySong calls, so a stop and a
			// play queued together reach the subsystem in that order.
			if (localStopSong)
			{
				subsystem.StopSong(localStopSongIsImmediate);
			}

			foreach (var item in songsBeingPreloaded)
			{
				subsystem.PreloadSong(item.filename, item.loopStart, item.loopEnd, item.volumeDecibels, item.looped);
			}

			// This list is cleared only after every preload call has returned, so IsMusicPrepared
			// cannot return true while a preload is still running.
			lock (this)
			{
				songsBeingPreloaded.Clear();
			}

			foreach (var item in songsBeingStarted)
			{
				subsystem.PlaySong(item.filename, item.loopStart, item.loopEnd, item.volumeDecibels, item.looped, item.fadeOut);
			}
			songsBeingStarted.Clear();

			subsystem.Update();
		}

		public void Update()
		{

		}

		/// <summary>
		/// Loading is deferred to the worker. PlayEffect can only find the name after
		/// AreEffectsLoaded returns true.
		/// </summary>
		public void LoadEffect(string filename, bool looped)
		{
			lock (this)
			{
				soundsToLoad.Add(new SoundLoadData(filename, looped));
			}
		}

		public bool AreEffectsLoaded()
		{
			bool loadedAll = true;
			lock (this)
			{
				if (soundsToLoad.Count > 0 || soundsBeingLoaded.Count > 0)
				{
					loadedAll = false;
				}
			}
			return loadedAll;
		}

		public void SetEffectVolume(float volume)
		{
			lock (this)
			{
				soundVolume = volume;
				volumeDirty = true;
			}
		}

		/// <summary>
		/// The lookup runs on the calling thread and throws if the worker has not loaded the name
		/// yet. A pending request for the same sound is replaced.
		/// </summary>
		public void PlayEffect(string filename, float volume, float pitch, float fadeIn, float fadeOut)
		{
			var sound = soundEffects[filename];
			lock (this)
			{
				soundsToPlay[sound] = new PlayData(sound, volume, pitch, fadeIn, fadeOut);
			}
		}

		/// <summary>
		/// The Voice is built and returned at once, but its Play is called by the worker on the
		/// next pass.
		/// </summary>
		public Voice PlayHeldEffect(string filename, float volume, float pitch, float fadeIn, float fadeOut)
		{
			var v = new Voice(this, subsystem, soundEffects[filename], volume, pitch, fadeIn, fadeOut);
			lock (this)
			{
				voicesToPlay.Add(v);
			}
			return v;
		}

		public void PauseEffects()
		{
			lock (this)
			{
				shouldPauseSound = true;
			}
		}

		public void UnpauseEffects()
		{
			lock (this)
			{
				shouldUnpauseSound = true;
			}
		}

		public void StopAllEffects()
		{
			lock (this)
			{
				shouldStopAll = true;
			}
		}

		public void SetMusicVolume(float volume)
		{
			lock (this)
			{
				musicVolume = volume;
				volumeDirty = true;
			}
		}

		/// <summary>
		/// Preloads pass float.MaxValue as the fade-out value, which the worker does not forward to
		/// PreloadSong.
		/// </summary>
		public void PrepareSong(string songName, int loopStart, int loopEnd, float decibels, bool looped)
		{
			lock (this)
			{
				songsToPreload.Add(new SongData(songName, loopStart, loopEnd, decibels, looped, float.MaxValue));
			}
		}

		public bool IsMusicPrepared()
		{
			bool prepared = true;
			lock (this)
			{
				if (songsToPreload.Count > 0 || songsBeingPreloaded.Count > 0)
				{
					prepared = false;
				}
			}
			return prepared;
		}

		public void PlaySong(string songName, int loopStart, int loopEnd, float decibels, bool looped, float fadeOut)
		{
			lock (this)
			{
				songsToPlay.Add(new SongData(songName, loopStart, loopEnd, decibels, looped, fadeOut));
			}
		}

		/// <summary>
		/// If StopSong is called several times before the worker runs, the last immediate value is
		/// the one used.
		/// </summary>
		public void StopSong(bool immediate)
		{
			lock (this)
			{
				stopSongIsImmediate = immediate;
				stopSong = true;
			}
		}

		public void PauseSong()
		{
			lock (this)
			{
				shouldPauseMusic = true;
			}
		}

		public void UnpauseSong()
		{
			lock (this)
			{
				shouldUnpauseMusic = true;
			}
		}
	}
}
