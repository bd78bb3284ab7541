/*
 * Callback that starts a level from its level, difficulty and lives mode numbers.
 */
namespace DallaLio.UI.Menus
{
	public delegate void StartLevelCallback(int level, int difficulty, int livesMode);
}
