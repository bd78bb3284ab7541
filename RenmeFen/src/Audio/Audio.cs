/*
 * Plays audio through XAudio2, decoding Ogg Vorbis files with the Module1 vorbisfile calls.
 * OggSound decodes a whole file into one unmanaged XAUDIO2_BUFFER, and AudioSubsystem plays it on
 * a pooled BasicVoice. That voice is filed in a looped or an unlooped list, and Update returns it
 * to unusedVoices once its own Update returns false. Songs are pooled the same way: a Song moves
 * from unusedSongs into preloadedSongs or currentSong, then into stoppedSongs when stopped, and
 * Update returns it to unusedSongs once it is no longer playing. Update must be called regularly,
 * since it turns GetTickCount deltas into the seconds passed to every voice and song.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RenmeFen.Audio
{
    public class OggSound : IDisposable
    {
        /// <summary>
        /// Owned by this object: the buffer and its pAudioData are allocated with Module1.@new and
        /// freed together in FreeSoundData.
        /// </summary>
        unsafe internal XAUDIO2_BUFFER* buffer;
        /// <summary>
        /// Decodes the whole Ogg Vorbis file into one buffer of 16-bit samples; a looped sound's
        /// buffer repeats for ever.
        /// </summary>
        unsafe public OggSound(string path, [MarshalAs(UnmanagedType.U1)] bool looped)
        {
            OggVorbis_File* file = (OggVorbis_File*)Module1.@new(sizeof(OggVorbis_File));
            try
            {
                if (Module1.ov_fopen(path, file) != 0)
                    throw new InvalidOperationException("Could not open sound " + path);
                try
                {
                    // Total PCM frames times 2 bytes per 16-bit sample times channels; for
                    // example, 44100 frames of stereo give 44100 × 2 × 2 = 176400 bytes.
                    int byteCount = (int)Module1.ov_pcm_total(file, -1) * 2 * Module1.ov_info(file, -1)->channels;
                    byte* data = (byte*)Module1.@new(byteCount);
                    int read = 0;
                    int bitstream;
                    while (read < byteCount)
                    {
                        // The arguments 0, 2 and 1 ask vorbisfile for little-endian, 16-bit,
                        // signed samples, written after the bytes already read.
                        long bytes = Module1.ov_read(file, data + read, byteCount - read, 0, 2, 1, &bitstream);
                        // OV_HOLE marks a gap in the stream, so the read is retried rather than
                        // ending decoding.
                        if (bytes == Module1.OV_HOLE)
                            continue;
                        // Zero means end of stream and a negative value an error; either ends the
                        // loop, and AudioBytes then covers only what was actually read.
                        if (bytes <= 0)
                            break;
                        read += (int)bytes;
                    }
                    this.buffer = (XAUDIO2_BUFFER*)Module1.@new(sizeof(XAUDIO2_BUFFER));
                    *this.buffer = default(XAUDIO2_BUFFER);
                    this.buffer->Flags = Module1.XAUDIO2_END_OF_STREAM;
                    this.buffer->AudioBytes = (uint)read;
                    this.buffer->pAudioData = data;
                    this.buffer->LoopCount = looped ? Module1.XAUDIO2_LOOP_INFINITE : 0;
                }
                finally
                {
                    // Releases the decoder state even if decoding throws; the decoded samples in
                    // data are not part of it.
                    Module1.ov_clear(file);
                }
            }
            finally
            {
                // The OggVorbis_File block is freed after ov_clear, and also when ov_fopen fails
                // and ov_clear is never reached.
                Module1.delete(file);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        unsafe public bool IsLooped()
        {
            // True for XAUDIO2_LOOP_INFINITE, which the constructor sets for looped sounds.
            if (buffer->LoopCount!=0) return true;
            else return false;
        }
        unsafe private void FreeSoundData()
        {
            Module1.delete(buffer->pAudioData);
            Module1.delete(buffer);
        }
        protected virtual unsafe void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Unmanaged memory is freed only on this path.
            if (disposing)
                this.FreeSoundData();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

	public partial class Song : IDisposable
	{
		static int BufferCount;
		static int SecondsPerBuffer;
		static int BufferLength;
		unsafe XAUDIO2_BUFFER* buffers;
		float fadeT;
		unsafe OggReader* reader;
		unsafe IXAudio2SourceVoice* voice;
		uint loopStartBytes;
		uint loopEndBytes;
		bool looped;
		float baseVolume;
		float volumeScale;
		float fadeVolume;
		bool paused;
		bool fadingOut;
		bool foundEnd;
		float fadeOut;
		int currentBuffer;
		internal bool preloaded;
		internal bool playing;
		internal string filename;

		static Song()
		{
			Song.SecondsPerBuffer = 2;
			Song.BufferCount = 3;
			// 44100 × 4 × 2 = 352800 bytes per streaming buffer.
			Song.BufferLength = ((44100 * 4) * Song.SecondsPerBuffer);
		}

		unsafe private void FreeStreamResources()
		{
			Module1.delete(this.buffers);
			OggReader* oggReader = this.reader;
			if (oggReader != null)
			{
				// The first int of the reader serves as an "open" flag for the OggVorbis_File
				// stored 8 bytes in; resetting it keeps ov_clear from running twice.
				if (*(int*)oggReader != 0)
				{
					Module1.ov_clear((OggVorbis_File*)((byte*)oggReader + 8));
					*((int*)oggReader) = 0;
				}
				Module1.delete(oggReader);
			}
		}

		[return: MarshalAs(UnmanagedType.U1)]
		internal bool IsPlaying()
		{
			return this.playing;
		}

		internal void Stop()
		{
			// Does nothing when the song is not playing. A zero fadeOut stops it at once;
			// otherwise only fadingOut is set and the song keeps playing.
			if (this.playing)
			{
				this.preloaded = false;
				if (this.fadeOut == 0f)
				{
					this.StopImmediate();
				}
				else
				{
					this.fadingOut = true;
				}
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
				this.FreeStreamResources();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}

	public partial class AudioSubsystem : IDisposable
	{
		unsafe IXAudio2* xaudio2;
		unsafe IXAudio2MasteringVoice* mastering;
		static int MaxBuffers;
		List<BasicVoice> unusedVoices;
		List<BasicVoice> playingUnloopedVoices;
		List<BasicVoice> playingLoopedVoices;
		unsafe IXAudio2SubmixVoice* soundMix;
		unsafe XAUDIO2_SEND_DESCRIPTOR* soundMixSend;
		unsafe XAUDIO2_VOICE_SENDS* soundMixSendList;
		unsafe IXAudio2SubmixVoice* musicMix;
		unsafe XAUDIO2_SEND_DESCRIPTOR* musicMixSend;
		unsafe XAUDIO2_VOICE_SENDS* musicMixSendList;
		uint prevTickCount;
		static int MaxSongs;
		Song currentSong;
		List<Song> unusedSongs;
		List<Song> stoppedSongs;
		Dictionary<string,Song> preloadedSongs;

        public unsafe BasicVoice PlaySound(OggSound sound, float volumeDecibels, float pitchSemitones, float fadeInTime, float fadeOutTime)
        {
            // With no free voice, the oldest unlooped voice is reclaimed; looped voices are never
            // taken. If no unlooped voice is playing either, indexing [0] throws
            // ArgumentOutOfRangeException.
            if (this.unusedVoices.Count == 0)
            {
                BasicVoice oldest = this.playingUnloopedVoices[0];
                this.playingUnloopedVoices.RemoveAt(0);
                this.unusedVoices.Add(oldest);
            }
            // Taken from the end, so right after a reclaim this is the voice just reclaimed, and
            // Play restarts it.
            BasicVoice voice = this.unusedVoices[this.unusedVoices.Count - 1];
            this.unusedVoices.RemoveAt(this.unusedVoices.Count - 1);
            // The list is chosen by the sound's LoopCount, the same test IsLooped uses.
            if (sound.buffer->LoopCount != 0)
            {
                this.playingLoopedVoices.Add(voice);
            }
            else
            {
                this.playingUnloopedVoices.Add(voice);
            }
            voice.Play(sound, volumeDecibels, pitchSemitones, fadeInTime, fadeOutTime);
            return voice;
        }

        public void StopAllSounds()
        {
            foreach (BasicVoice voice in this.playingLoopedVoices)
            {
                voice.StopImmediate();
                this.unusedVoices.Add(voice);
            }
            // Cleared after the loop, because removing items during foreach would throw.
            this.playingLoopedVoices.Clear();
            foreach (BasicVoice voice in this.playingUnloopedVoices)
            {
                voice.StopImmediate();
                this.unusedVoices.Add(voice);
            }
            this.playingUnloopedVoices.Clear();
        }

		static AudioSubsystem()
		{
			AudioSubsystem.MaxSongs = 5;
			AudioSubsystem.MaxBuffers = 128;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsSongPlaying()
		{
			if (this.currentSong == null)
			{
				return false;
			}
			return this.currentSong.IsPlaying();
		}

		public void PreloadSong(string filename, int loopStart, int loopEnd, float volumeDecibels, [MarshalAs(UnmanagedType.U1)] bool looped)
		{
			// Silently ignored if this file is already preloaded or no free Song is left.
			if (!this.preloadedSongs.ContainsKey(filename) && (this.unusedSongs.Count != 0))
			{
				Song song = this.unusedSongs[this.unusedSongs.Count - 1];
				this.unusedSongs.RemoveAt(this.unusedSongs.Count - 1);
				song.Preload(filename, (uint) loopStart, (uint) loopEnd, volumeDecibels, looped);
				this.preloadedSongs.Add(filename, song);
			}
		}

		public void PlaySong(string filename, int loopStart, int loopEnd, float volumeDecibels, [MarshalAs(UnmanagedType.U1)] bool looped, float fadeOut)
		{
			Song preloaded = null;
			Song previous = this.currentSong;
			if (previous != null)
			{
				previous.Stop();
				// The old song moves to stoppedSongs so it can fade out while the new one starts.
				this.stoppedSongs.Add(this.currentSong);
				this.currentSong = null;
			}
			if (this.preloadedSongs.TryGetValue(filename, out preloaded))
			{
				this.currentSong = preloaded;
				this.preloadedSongs.Remove(filename);
			}
			else if (this.unusedSongs.Count == 0)
			{
				// With no preloaded or free Song, nothing plays; the previous song has already
				// been stopped and currentSong stays null.
				return;
			}
			else
			{
				this.currentSong = this.unusedSongs[this.unusedSongs.Count - 1];
				this.unusedSongs.RemoveAt(this.unusedSongs.Count - 1);
			}
			this.currentSong.Play(filename, (uint) loopStart, (uint) loopEnd, volumeDecibels, looped, fadeOut);
		}

		public void StopSong([MarshalAs(UnmanagedType.U1)] bool immediate)
		{
			// Immediate stopping returns the current song and every fading song to the pool at
			// once; otherwise only the current song is stopped and moved to stoppedSongs.
			if (immediate)
			{
				Song current = this.currentSong;
				if (current != null)
				{
					current.StopImmediate();
					this.unusedSongs.Add(this.currentSong);
					this.currentSong = null;
				}
				foreach (Song song in this.stoppedSongs)
				{
					song.StopImmediate();
					this.unusedSongs.Add(song);
				}
				this.stoppedSongs.Clear();
			}
			else if (this.currentSong != null)
			{
				this.currentSong.Stop();
				this.stoppedSongs.Add(this.currentSong);
				this.currentSong = null;
			}
		}

		public void PauseSounds()
		{
			foreach (BasicVoice voice in this.playingLoopedVoices)
			{
				voice.Pause();
			}
			foreach (BasicVoice voice in this.playingUnloopedVoices)
			{
				voice.Pause();
			}
		}

		public void UnpauseSounds()
		{
			foreach (BasicVoice voice in this.playingLoopedVoices)
			{
				voice.Unpause();
			}
			foreach (BasicVoice voice in this.playingUnloopedVoices)
			{
				voice.Unpause();
			}
		}

		public void PauseMusic()
		{
			if (this.currentSong != null)
			{
				this.currentSong.Pause();
			}
			// Songs that are still fading are paused too, so none keeps sounding.
			foreach (Song song in this.stoppedSongs)
			{
				song.Pause();
			}
		}

		public void UnpauseMusic()
		{
			if (this.currentSong != null)
			{
				this.currentSong.Unpause();
			}
			foreach (Song song in this.stoppedSongs)
			{
				song.Unpause();
			}
		}

		public void Update()
		{
			int stoppedIndex = 0;
			uint tickCount = Module1.GetTickCount();
			// Unsigned subtraction wraps, so the delta stays right across a GetTickCount rollover:
			// from 4294967290 to 10 gives 16 ticks, which is 0.016 seconds.
			uint elapsedTicks = tickCount - this.prevTickCount;
			this.prevTickCount = tickCount;
			float deltaSeconds = (float) (((float) elapsedTicks) / 1000.0);
			int unloopedIndex = 0;
			if (0 < this.playingUnloopedVoices.Count)
			{
				do
				{
					BasicVoice voice = this.playingUnloopedVoices[unloopedIndex];
					if (!voice.Update(deltaSeconds))
					{
						this.unusedVoices.Add(voice);
						this.playingUnloopedVoices.RemoveAt(unloopedIndex);
						// Steps back after RemoveAt so the element that shifted into this slot is
						// not skipped; the Count check above keeps the do-while off an empty list.
						unloopedIndex--;
					}
					unloopedIndex++;
				}
				while (unloopedIndex < this.playingUnloopedVoices.Count);
			}
			int loopedIndex = 0;
			if (0 < this.playingLoopedVoices.Count)
			{
				do
				{
					BasicVoice voice = this.playingLoopedVoices[loopedIndex];
					if (!voice.Update(deltaSeconds))
					{
						this.unusedVoices.Add(voice);
						this.playingLoopedVoices.RemoveAt(loopedIndex);
						loopedIndex--;
					}
					loopedIndex++;
				}
				while (loopedIndex < this.playingLoopedVoices.Count);
			}
			Song current = this.currentSong;
			if (current != null)
			{
				// The current song is updated but never recycled here; only songs in stoppedSongs
				// return to the pool.
				current.Update(deltaSeconds);
			}
			if (0 < this.stoppedSongs.Count)
			{
				do
				{
					Song song = this.stoppedSongs[stoppedIndex];
					song.Update(deltaSeconds);
					// Read after Update, so a song that finished fading during this call is
					// recycled in the same tick.
					if (!song.playing)
					{
						this.stoppedSongs.RemoveAt(stoppedIndex);
						this.unusedSongs.Add(song);
						stoppedIndex--;
					}
					stoppedIndex++;
				}
				while (stoppedIndex < this.stoppedSongs.Count);
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// FreeAudioResources runs only when disposing is true.
			if (disposing)
				this.FreeAudioResources();
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
