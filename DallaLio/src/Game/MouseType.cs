/*
 * Lists the two pointer modes: no mouse, or a visible cursor.
 */
namespace DallaLio.Game
{
    public enum MouseType
    {
        None,
        Cursor,
    }
}
