/*
 * Vertical anchor choices: top edge, bottom edge or center.
 */
namespace DallaLio.Layers
{
    public enum OriginY
    {
        Top,
        Bottom,
        Center,
    }
}
