namespace DallaLio.Game
{
    /// <summary>
    /// Default(GamePlayerType) is Single, because it is the first member and has the value 0.
    /// </summary>
    public enum GamePlayerType
    {
        Single,
        Multi,
    }
}
