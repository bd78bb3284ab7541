using ProcyonPlatform.Math;

namespace DallaLio.Game
{
    /// <summary>
    /// A pooled enemy beam that the beam shots place and colour; it hurts players only while
    /// Armed.
    /// </summary>
    public interface IEnemyBeam
    {
        bool Armed { get; set; }
        Vector3 Start { get; set; }
        Vector3 End { get; set; }
        float Brightness { get; set; }
        Vector4 CoreColor { get; set; }
        Vector4 BloomColor { get; set; }
        float CoreInnerRadius { get; set; }
        float CoreOuterRadius { get; set; }
        float BloomInnerRadius { get; set; }
        float BloomOuterRadius { get; set; }
        float JitterScale { get; set; }
        float ThicknessScale { get; set; }
    }
}
