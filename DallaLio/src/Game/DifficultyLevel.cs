namespace DallaLio.Game
{
    /// <summary>
    /// Menus cast their pivot index (Casual, Normal, Hard) to this enum and player settings store
    /// it as an int, so the order must stay Easy, Medium, Hard.
    /// </summary>
    public enum DifficultyLevel
    {
        Easy,
        Medium,
        Hard,
    }
}
