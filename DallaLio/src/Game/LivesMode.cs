/*
 * Lists the four lives rules a game session can be played under.
 */
namespace DallaLio.Game
{
    public enum LivesMode
    {
        Practice,
        Normal,
        Attrition,
        Survival,
    }
}
