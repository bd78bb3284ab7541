/*
 * Contract for a menu item drawn from horizontal quads. ClearQuads empties the list, AddQuad adds
 * each span with its u coordinate range, and Draw renders the item with two colours.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IMenuItemDisplay
    {
        void ClearQuads();
        void AddQuad(float x0, float x1, float u0, float u1);

        float MinX { get; }
        float Width { get; }
        float Height { get; }

        /// <summary>
        /// Draw takes color0 and color1 together with the same layout, scale, transform and
        /// brightness parameters as the layer quad's Draw.
        /// </summary>
        void Draw(Vector2 screenPos, Vector2 position, float layerAdjustedWidth, float layerAdjustedHeight, float scale,
            Matrix transform, Vector4 color0, Vector4 color1, float brightness, bool useLayerLayout);
    }
}
