/*
 * Darkens everything outside the title-safe area with four black quads at the given alpha, each
 * band a tenth of the layer's size.
 */
namespace DallaLio.UI
{
    using DallaLio;
    using DallaLio.Layers;
    using DallaLio.Link;
    
    using ProcyonPlatform.Math;

    internal class TitleSafeMask : Layer
    {
        ColorQuad top;
        ColorQuad left;
        ColorQuad bottom;
        ColorQuad right;


        public TitleSafeMask(IRenderer renderer, ILoader content, float alpha) : base(LayerOptions.None, false, false)
        {
            float borderWidthX = Width / 10.0f;
            float borderWidthY = Height / 10.0f;

            // Top and bottom span the full width; the sides fill only the gap between them, so
            // corners are not covered twice: with Height 90 the bands are 9 tall and the sides 72.
            top = new ColorQuad(renderer, content, Width, borderWidthY, 1);
            top.Color = new Vector4(0, 0, 0, alpha);
            AddElement(top);

            bottom = new ColorQuad(renderer, content, Width, borderWidthY, 1);
            bottom.Color = new Vector4(0, 0, 0, alpha);
            bottom.OriginY = OriginY.Bottom;
            AddElement(bottom);

            left = new ColorQuad(renderer, content, borderWidthX, Height - borderWidthY * 2, 1);
            left.Position = new Vector2(0, borderWidthY);
            left.Color = new Vector4(0, 0, 0, alpha);
            AddElement(left);

            right = new ColorQuad(renderer, content, borderWidthX, Height - borderWidthY * 2, 1);
            right.Position = new Vector2(0, borderWidthY);
            right.Color = new Vector4(0, 0, 0, alpha);
            right.OriginX = OriginX.Right;
            AddElement(right);
        }
    }
}
