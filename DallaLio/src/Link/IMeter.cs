/*
 * Contract for a named meter with a length, drawn at a position with two values, inversion flags
 * on both axes, a glow brightness and an alpha.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IMeter
    {
        float Length { get; }
        string Name { get; set; }

        /// <summary>
        /// The inverted and invertedY flags are separate, so a meter can be flipped on one axis
        /// without the other.
        /// </summary>
        void Draw(Vector2 pos, float layerWidth, float layerHeight, float scale, bool inverted, bool invertedY,
            float value1, float value2, float glowBrightness, float alpha);
    }
}
