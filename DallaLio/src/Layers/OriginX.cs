/*
 * Horizontal anchor choices: left edge, right edge or center.
 */
namespace DallaLio.Layers
{
    public enum OriginX
    {
        Left,
        Right,
        Center,
    }
}
