/*
 * Song records keyed by song name, filled by MusicDataReader and read by Music.
 */
using System.Collections.Generic;

namespace Procyon.Audio
{
	class MusicData
	{
		public class SongData
		{
			public string name;
			public string filename;
			public bool looped;
			public int loopStart;
			public int loopEnd;
			public float volume;
			public float fadeOut;
		}

		public Dictionary<string, SongData> songs = new Dictionary<string, SongData>();
	}
}
