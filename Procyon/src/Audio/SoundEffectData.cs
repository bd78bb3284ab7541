/*
 * Plain data for sound effects: named cues, each listing sound paths with pitch range, volume and
 * fades, and named state cues mapping state names to cues. The volume field starts at -12 unless a
 * reader overwrites it.
 */
using System.Collections.Generic;

namespace Procyon.Audio
{
	class SoundEffectData
	{
		public class CueData
		{
			public string name;
			public string[] sounds;
			public bool looping;
			public int maxInstances;
			public float minPitch;
			public float maxPitch;
			public float volume = -12;
			public float fadeIn;
			public float fadeOut;
		}

		public class StateCueData
		{
			public string name;
			public Dictionary<string, CueData> states = new Dictionary<string, CueData>();
		}

		public Dictionary<string, CueData> cues = new Dictionary<string, CueData>();
		public Dictionary<string, StateCueData> stateCues = new Dictionary<string, StateCueData>();
	}
}
