namespace DallaLio.Game
{
    /// <summary>
    /// Marks an entity that the level gives a path.
    /// </summary>
    public interface IPathable
    {
    }
}
