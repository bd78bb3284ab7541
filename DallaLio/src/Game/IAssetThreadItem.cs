namespace DallaLio.Game
{
    /// <summary>
    /// Loading work for the asset threads of ThreadPool; unlike IWorkThreadItem, nobody waits for
    /// it to complete.
    /// </summary>
    public interface IAssetThreadItem
    {
        void Run();
    }
}
