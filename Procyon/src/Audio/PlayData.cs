using RenmeFen.Audio;

namespace Procyon.Audio
{
	/// <summary>
	/// Bundles one effect's playback parameters for Play.
	/// </summary>
	struct PlayData
	{
		public OggSound sound;
		public float volume;
		public float pitch;
		public float fadeIn;
		public float fadeOut;

		public PlayData( OggSound sound, float volume, float pitch, float fadeIn, float fadeOut )
		{
			this.sound = sound;
			this.volume = volume;
			this.pitch = pitch;
			this.fadeIn = fadeIn;
			this.fadeOut = fadeOut;
		}
	}

	/// <summary>
	/// One song's file, loop range, level and fade-out, kept together.
	/// </summary>
	struct SongData
	{
		public string filename;
		public int loopStart;
		public int loopEnd;
		/// <summary>
		/// Unlike the effect volume, the song level is held in decibels.
		/// </summary>
		public float volumeDecibels;
		public bool looped;
		public float fadeOut;

		public SongData( string filename, int loopStart, int loopEnd, float volumeDecibels, bool looped, float fadeOut )
		{
			this.filename = filename;
			this.loopStart = loopStart;
			this.loopEnd = loopEnd;
			this.volumeDecibels = volumeDecibels;
			this.looped = looped;
			this.fadeOut = fadeOut;
		}
	};
}
