using System;

namespace ProcyonPlatform.Math
{
    /// <summary>
    /// Four unsigned bytes, X in the lowest byte; components hold whole numbers 0..255.
    /// </summary>
    public struct Byte4
    {
        public uint PackedValue;

        public Byte4(Vector4 v)
        {
            PackedValue = ToByte(v.X) | (ToByte(v.Y) << 8) | (ToByte(v.Z) << 16) | (ToByte(v.W) << 24);
        }

        public Vector4 ToVector4()
        {
            return new Vector4(
                PackedValue & 0xFF,
                (PackedValue >> 8) & 0xFF,
                (PackedValue >> 16) & 0xFF,
                (PackedValue >> 24) & 0xFF);
        }

        static uint ToByte(float v)
        {
            // Rounded to the nearest byte and clamped, so a value never spills into the next lane.
            return (uint)System.Math.Round(MathHelper.Clamp(v, 0, 255));
        }
    }
}
