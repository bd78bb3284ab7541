/*
 * Settings for one lightning bolt: 2D start and end points, colour, brightness, fade, end jitter,
 * and how often its shape is recalculated. RecalculateNow is settable, so callers can request a
 * recalculation directly.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface ILightningBolt
    {
        bool RecalculateNow { get; set; }
        int RecalculationFrequency { get; set; }
        float Brightness { get; set; }
        float FadeMultiplier { get; set; }
        float EndJitter { get; set; }
        Vector2 Start { get; set; }
        Vector2 End { get; set; }
        Vector4 Color { get; set; }
    }
}
