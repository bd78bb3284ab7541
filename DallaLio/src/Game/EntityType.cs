namespace DallaLio.Game
{
    /// <summary>
    /// How the level sorts an entity: backgrounds and specials (gates, markers) get lists of their
    /// own, and everything else, DemoEnemy included, is spawned as an enemy.
    /// </summary>
    public enum EntityType
    {
        Enemy,
        DemoEnemy,
        Background,
        Special,
    }
}
