/*
 * Contract for drawing a beam, either from one texture or from two blended by textureLerp, along a
 * point array with a glow colour.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IBeamRenderable
    {
        bool Visible { get; set; }
        void SetData(Vector3[] p, float thickness, float frontWidth, float nearestT, ITexture texture,
            ITexture texture2, float textureLerp, Vector4 glowColor);
    }
}
