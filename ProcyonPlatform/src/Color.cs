using System;

namespace ProcyonPlatform.Math
{
    /// <summary>
    /// A Direct3D colour: four bytes packed as 0xAARRGGBB, the layout of a Color vertex element
    /// and of the clear colour.
    /// </summary>
    public struct Color
    {
        public uint PackedValue;

        public static readonly Color Transparent = new Color();

        public Color(float r, float g, float b)
            : this(r, g, b, 1.0f)
        {
        }

        /// <summary>
        /// Each component is clamped to 0..1 and stored as a byte.
        /// </summary>
        public Color(float r, float g, float b, float a)
        {
            PackedValue = (ToByte(a) << 24) | (ToByte(r) << 16) | (ToByte(g) << 8) | ToByte(b);
        }

        static uint ToByte(float v)
        {
            return (uint)System.Math.Round(MathHelper.Clamp(v, 0, 1) * 255.0f);
        }
    }
}
