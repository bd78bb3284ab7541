namespace DallaLio.UI
{
    /// <summary>
    /// Marks layers and menus that only make sense with a signed-in player.
    /// </summary>
    public interface IGamerRequired
    {
    }
}
