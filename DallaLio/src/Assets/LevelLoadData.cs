using System.Collections.Generic;

namespace DallaLio.Assets
{
	/// <summary>
	/// What LevelReader gives the level: its name and the entities that survived the difficulty
	/// and gate filtering, in file order.
	/// </summary>
	public class LevelLoadData
	{
		public string levelName;
		public List<LevelEntity> entities = new List<LevelEntity>();
	}
}
