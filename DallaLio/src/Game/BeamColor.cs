namespace DallaLio.Game
{
    /// <summary>
    /// Colour scheme of an enemy beam; the beam shots pick their sprites and bloom from it.
    /// </summary>
    public enum BeamColor
    {
        Blue,
        DarkGreen,
        DarkPurple,
        Green,
        Pink,
        Purple,
        Red,
        White,
    }
}
