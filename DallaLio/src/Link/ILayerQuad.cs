/*
 * Contract for drawing a layer quad: call BeginDraw, set named shader parameters, then call Draw
 * with its layout, scale, transform, colour and brightness values.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface ILayerQuad
    {
        void BeginDraw();
        /// <summary>
        /// SetParameter is overloaded for Vector4, Matrix, Vector2 and ITexture values, and each
        /// value is set under a string name.
        /// </summary>
        void SetParameter(string name, Vector4 vec);
        void SetParameter(string name, Matrix mat);
        void SetParameter(string name, Vector2 vec);
        void SetParameter(string name, ITexture texture);
        void Draw(Vector2 screenPosition, Vector2 position, float layerAdjustedWidth,
            float layerAdjustedHeight, float width, float height, float scale, Matrix transform, Vector4 color,
            float brightness, bool useLayerLayout);
    }
}
