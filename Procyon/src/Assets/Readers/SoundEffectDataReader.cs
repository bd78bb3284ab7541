/*
 * Parses sound-effect definitions: a count of plain cues, then a count of state cues, each with
 * its own count of cue records parsed by the same ReadCue routine. Plain cues go into one
 * dictionary keyed by cue name, and each state cue gathers its cue records into a states
 * dictionary keyed by their names. A duplicate name in any of these dictionaries makes Add throw.
 */
using System.IO;
using DallaLio.Assets;
using Procyon.Audio;

namespace Procyon.Assets.Readers
{
	[ContentReader()]
	class SoundEffectDataReader : IContentReader<SoundEffectData>
	{
		/// <summary>
		/// Reads one cue record; sound names gain ".aud" and are rooted under "Content" plus the
		/// data file's directory.
		/// </summary>
		public SoundEffectData.CueData ReadCue(BinaryReader input, string dirName)
		{
			SoundEffectData.CueData cue = new SoundEffectData.CueData();
			cue.name = input.ReadString();
			cue.sounds = new string[input.ReadInt32()];
			for (int k = 0; k < cue.sounds.Length; k++)
			{
				cue.sounds[k] = input.ReadString() + ".aud";
				cue.sounds[k] = Path.Combine("Content", dirName, cue.sounds[k]);
			}
			// Field order must match the file layout exactly; one misread value shifts every field
			// after it.
			cue.looping = input.ReadBoolean();
			cue.maxInstances = input.ReadInt32();
			cue.volume = input.ReadSingle();
			cue.minPitch = input.ReadSingle();
			cue.maxPitch = input.ReadSingle();
			cue.fadeIn = input.ReadSingle();
			cue.fadeOut = input.ReadSingle();
			return cue;
		}

		public SoundEffectData Read(string filename, BinaryReader reader, ContentZone zone)
		{
			SoundEffectData fx = new SoundEffectData();
			string dirName = Path.GetDirectoryName(filename);

			int ncues = reader.ReadInt32();
			for (int i = 0; i < ncues; i++)
			{
				SoundEffectData.CueData cue = this.ReadCue(reader, dirName);
				fx.cues.Add(cue.name, cue);
			}

			int nstatecues = reader.ReadInt32();
			for (int j = 0; j < nstatecues; j++)
			{
				SoundEffectData.StateCueData stateCue = new SoundEffectData.StateCueData();
				stateCue.name = reader.ReadString();
				// ncues is reused here for each state cue's own record count once the plain cues
				// are done.
				ncues = reader.ReadInt32();
				for (int l = 0; l < ncues; l++)
				{
					SoundEffectData.CueData state = this.ReadCue(reader, dirName);
					stateCue.states.Add(state.name, state);
				}
				fx.stateCues.Add(stateCue.name, stateCue);
			}
			return fx;
		}
	}
}
