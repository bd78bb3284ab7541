/*
 * Pairs a sound name with its looped flag.
 */
using DallaLio.Game;

namespace Procyon.Audio
{
	struct SoundLoadData
	{
		public string name;
		public bool looped;

		public SoundLoadData( string name, bool looped )
		{
			this.name = name;
			this.looped = looped;
		}
	}
}
