using System;
using System.Runtime.InteropServices;

namespace RenmeFen.Audio
{
	/// <summary>
	/// Streams an Ogg Vorbis file through three buffers of BufferLength bytes: while one plays the
	/// others wait queued, and Update refills each as the voice finishes it. Loop points are in
	/// sample frames of the 16-bit stereo data (4 bytes each); a loop end past the file's end
	/// (such as -1) loops at the end.
	/// </summary>
	public partial class Song
	{
		internal unsafe Song(IXAudio2* xaudio2, XAUDIO2_VOICE_SENDS* sends)
		{
			WAVEFORMATEX format = AudioSubsystem.VoiceFormat;
			IXAudio2SourceVoice* created = null;
			if (xaudio2->CreateSourceVoice(&created, &format, 0, Module1.XAUDIO2_DEFAULT_FREQ_RATIO, null, sends, null) < 0)
				throw new InvalidOperationException("Could not create a music voice");
			this.voice = created;

			// One block holds the buffer headers followed by their audio data, so the single delete
			// in FreeStreamResources frees both.
			this.buffers = (XAUDIO2_BUFFER*)Module1.@new(Song.BufferCount * (sizeof(XAUDIO2_BUFFER) + Song.BufferLength));
			byte* audio = (byte*)(this.buffers + Song.BufferCount);
			for (int i = 0; i < Song.BufferCount; i++)
			{
				this.buffers[i] = default(XAUDIO2_BUFFER);
				this.buffers[i].pAudioData = audio + i * Song.BufferLength;
			}

			this.reader = (OggReader*)Module1.@new(sizeof(OggReader));
			*(int*)this.reader = 0;
			this.fadeVolume = 1f;
		}

		unsafe OggVorbis_File* File
		{
			get { return (OggVorbis_File*)((byte*)this.reader + 8); }
		}

		/// <summary>
		/// Opens the file and decodes its first buffers, so Play can start at once.
		/// </summary>
		internal unsafe void Preload(string filename, uint loopStart, uint loopEnd, float volumeDecibels, [MarshalAs(UnmanagedType.U1)] bool looped)
		{
			this.StopImmediate();
			if (Module1.ov_fopen(filename, this.File) != 0)
				throw new InvalidOperationException("Could not open song " + filename);
			*(int*)this.reader = 1;

			this.filename = filename;
			this.loopStartBytes = loopStart * 4;
			this.loopEndBytes = loopEnd * 4;
			this.looped = looped;
			this.baseVolume = Module1.XAudio2DecibelsToAmplitudeRatio(volumeDecibels);
			this.foundEnd = false;
			this.currentBuffer = 0;
			for (int i = 0; i < Song.BufferCount; i++)
			{
				this.buffers[i].AudioBytes = 0;
				if (!this.foundEnd)
					this.FillBuffer(i);
			}
			this.preloaded = true;
		}

		/// <summary>
		/// Plays from the start, preloading first unless this file is already preloaded. fadeOut is
		/// the time a later Stop takes to fade the song out.
		/// </summary>
		internal unsafe void Play(string filename, uint loopStart, uint loopEnd, float volumeDecibels, [MarshalAs(UnmanagedType.U1)] bool looped, float fadeOut)
		{
			if (!this.preloaded || this.filename != filename)
				this.Preload(filename, loopStart, loopEnd, volumeDecibels, looped);
			this.preloaded = false;
			this.baseVolume = Module1.XAudio2DecibelsToAmplitudeRatio(volumeDecibels);
			this.fadeOut = fadeOut;
			this.fadeT = 0f;
			this.fadeVolume = 1f;
			this.fadingOut = false;
			this.paused = false;

			for (int i = 0; i < Song.BufferCount; i++)
			{
				if (this.buffers[i].AudioBytes != 0)
					this.voice->SubmitSourceBuffer(this.buffers + i, null);
			}
			this.voice->SetVolume(this.baseVolume * this.fadeVolume, 0);
			this.voice->Start(0, 0);
			this.playing = true;
		}

		/// <summary>
		/// Runs the fade-out, refills the buffers the voice has finished, and stops the song once
		/// it has played to its end.
		/// </summary>
		internal unsafe void Update(float deltaSeconds)
		{
			if (!this.playing || this.paused)
				return;
			if (this.fadingOut)
			{
				this.fadeT += deltaSeconds;
				if (this.fadeT >= this.fadeOut)
				{
					this.StopImmediate();
					return;
				}
				this.fadeVolume = 1f - this.fadeT / this.fadeOut;
			}
			this.voice->SetVolume(this.baseVolume * this.fadeVolume, 0);

			XAUDIO2_VOICE_STATE state;
			this.voice->GetState(&state);
			// Buffers finish in the order they were queued, so the one to refill is always the
			// oldest.
			while (!this.foundEnd && state.BuffersQueued < Song.BufferCount)
			{
				this.FillBuffer(this.currentBuffer);
				if (this.buffers[this.currentBuffer].AudioBytes != 0)
				{
					this.voice->SubmitSourceBuffer(this.buffers + this.currentBuffer, null);
					state.BuffersQueued++;
				}
				this.currentBuffer = (this.currentBuffer + 1) % Song.BufferCount;
			}
			if (this.foundEnd && state.BuffersQueued == 0)
				this.StopImmediate();
		}

		/// <summary>
		/// Decodes up to BufferLength bytes into a buffer. A looped song jumps back to its loop
		/// start at the loop end or the end of the file; any other song sets foundEnd there.
		/// </summary>
		unsafe void FillBuffer(int index)
		{
			XAUDIO2_BUFFER* buffer = this.buffers + index;
			uint filled = 0;
			int bitstream;
			while (filled < Song.BufferLength)
			{
				uint position = (uint)(Module1.ov_pcm_tell(this.File) * 4);
				uint wanted = (uint)Song.BufferLength - filled;
				if (this.looped)
				{
					if (position >= this.loopEndBytes)
					{
						if (this.loopStartBytes >= this.loopEndBytes || Module1.ov_pcm_seek(this.File, this.loopStartBytes / 4) != 0)
						{
							this.foundEnd = true;
							break;
						}
						continue;
					}
					wanted = Math.Min(wanted, this.loopEndBytes - position);
				}
				long read = Module1.ov_read(this.File, buffer->pAudioData + filled, (int)wanted, 0, 2, 1, &bitstream);
				if (read == Module1.OV_HOLE)
					continue;
				if (read <= 0)
				{
					// The end of the file; a loop start at or past it would loop on nothing.
					if (this.looped && position > this.loopStartBytes && Module1.ov_pcm_seek(this.File, this.loopStartBytes / 4) == 0)
						continue;
					this.foundEnd = true;
					break;
				}
				filled += (uint)read;
			}
			buffer->AudioBytes = filled;
			buffer->Flags = this.foundEnd ? Module1.XAUDIO2_END_OF_STREAM : 0;
		}

		internal unsafe void Pause()
		{
			if (this.playing && !this.paused)
			{
				this.voice->Stop(0, 0);
				this.paused = true;
			}
		}

		internal unsafe void Unpause()
		{
			if (this.paused)
			{
				this.voice->Start(0, 0);
				this.paused = false;
			}
		}

		/// <summary>
		/// Stops at once, drops the queued buffers and closes the file.
		/// </summary>
		internal unsafe void StopImmediate()
		{
			this.voice->Stop(0, 0);
			this.voice->FlushSourceBuffers();
			if (*(int*)this.reader != 0)
			{
				// Marked closed first: the audio thread may be aborted as ov_clear returns, and
				// the file must not be cleared a second time on disposal.
				*(int*)this.reader = 0;
				Module1.ov_clear(this.File);
			}
			this.playing = false;
			this.paused = false;
			this.fadingOut = false;
			this.preloaded = false;
		}

		internal unsafe void DestroyVoice()
		{
			this.voice->DestroyVoice();
		}
	}
}
