/*
 * Contract for a background layer that can be copied, shown or hidden, and placed by x, z and a
 * time value. It also reports its extents and accepts two shader-style vectors.
 */
using ProcyonPlatform.Math;

namespace DallaLio.Link
{
    public interface IBackground
    {
        /// <summary>
        /// Copy returns a new IBackground, so one configured background can serve as the template
        /// for others.
        /// </summary>
        IBackground Copy();

        float MinX { get; }
        float MaxX { get; }
        float MaxVisExtentX { get; }
        float MaxZ { get; }

        void SetVector0(Vector4 vec);
        void SetVector1(Vector4 vec);

        bool Visible { get; set; }
        void SetPosition(float x, float z, float t);
    }
}
