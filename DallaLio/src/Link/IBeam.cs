/*
 * Contract for a beam that has start and end points, is shaped by two control points, and is
 * styled by core and bloom radii, colours and a thickness scale.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IBeam
    {
        Vector3 Start { get; }
        Vector3 End { get; }

        /// <summary>
        /// Start and End have only getters, so the beam's shape can be changed only through
        /// SetControlPoints.
        /// </summary>
        void SetControlPoints(Vector3 a, Vector3 b);

        float CoreInnerRadius { get; set; }
        float CoreOuterRadius { get; set; }
        float BloomInnerRadius { get; set; }
        float BloomOuterRadius { get; set; }
        float ThicknessScale { get; set; }
        Vector4 CoreColor { get; set; }
        Vector4 BloomColor { get; set; }
    }
}
