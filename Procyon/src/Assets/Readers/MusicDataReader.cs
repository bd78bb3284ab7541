/*
 * Reads a count followed by that many song records, storing each in a dictionary keyed by song
 * name; a repeated name makes Dictionary.Add throw.
 */
using System.IO;
using DallaLio.Assets;
using Procyon.Audio;

namespace Procyon.Assets.Readers
{
	[ContentReader()]
	class MusicDataReader : IContentReader<MusicData>
	{
		public MusicData Read(string filename, BinaryReader reader, ContentZone zone)
		{
			MusicData data = new MusicData();

			string directory = Path.GetDirectoryName(filename);

			int count = reader.ReadInt32();
			for (int i = 0; i < count; i++)
			{
				MusicData.SongData song = new MusicData.SongData();
				song.name = reader.ReadString();
				// Song files sit under "Content" in the data file's own directory, named after the
				// song with ".mus" appended.
				song.filename = Path.Combine("Content", directory, song.name + ".mus");
				song.looped = reader.ReadBoolean();
				song.loopStart = reader.ReadInt32();
				song.loopEnd = reader.ReadInt32();
				song.volume = reader.ReadSingle();
				song.fadeOut = reader.ReadSingle();

				data.songs.Add(song.name, song);
			}

			return data;
		}
	}
}
