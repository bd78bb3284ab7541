using System;

namespace ProcyonPlatform.Math
{
    /// <summary>
    /// Four IEEE half-precision floats, X in bits 0-15 and W in bits 48-63.
    /// </summary>
    public struct HalfVector4
    {
        public ulong PackedValue;

        public HalfVector4(Vector4 v)
        {
            PackedValue = (ulong)ToHalf(v.X) | ((ulong)ToHalf(v.Y) << 16) | ((ulong)ToHalf(v.Z) << 32) | ((ulong)ToHalf(v.W) << 48);
        }

        public Vector4 ToVector4()
        {
            return new Vector4(
                FromHalf((ushort)(PackedValue & 0xFFFF)),
                FromHalf((ushort)((PackedValue >> 16) & 0xFFFF)),
                FromHalf((ushort)((PackedValue >> 32) & 0xFFFF)),
                FromHalf((ushort)((PackedValue >> 48) & 0xFFFF)));
        }

        /// <summary>
        /// Rounds to the nearest half (ties to even); too large gives infinity, too small zero.
        /// </summary>
        static unsafe ushort ToHalf(float value)
        {
            uint bits = *(uint*)&value;
            uint sign = (bits >> 16) & 0x8000;
            int exponent = (int)((bits >> 23) & 0xFF);
            uint mantissa = bits & 0x7FFFFF;

            if (exponent == 0xFF)
                return (ushort)(sign | 0x7C00 | (mantissa != 0 ? 0x200u : 0));

            exponent = exponent - 127 + 15;
            if (exponent >= 31)
                return (ushort)(sign | 0x7C00);

            if (exponent <= 0)
            {
                // Subnormal half: the hidden bit joins the mantissa, which shifts down further.
                if (exponent < -10)
                    return (ushort)sign;
                mantissa |= 0x800000;
                int shift = 14 - exponent;
                uint sub = mantissa >> shift;
                uint rest = mantissa & ((1u << shift) - 1);
                uint halfway = 1u << (shift - 1);
                if (rest > halfway || (rest == halfway && (sub & 1) != 0))
                    sub++;
                return (ushort)(sign | sub);
            }

            uint half = sign | ((uint)exponent << 10) | (mantissa >> 13);
            uint dropped = mantissa & 0x1FFF;
            // A carry out of the mantissa steps the exponent up, which is the right result.
            if (dropped > 0x1000 || (dropped == 0x1000 && (half & 1) != 0))
                half++;
            return (ushort)half;
        }

        static unsafe float FromHalf(ushort half)
        {
            uint sign = (uint)(half & 0x8000) << 16;
            int exponent = (half >> 10) & 0x1F;
            uint mantissa = (uint)(half & 0x3FF);
            uint bits;

            if (exponent == 0)
            {
                // Zero or subnormal: mantissa * 2^-24.
                float value = mantissa * (1.0f / 16777216.0f);
                return sign != 0 ? -value : value;
            }
            if (exponent == 31)
                bits = sign | 0x7F800000 | (mantissa << 13);
            else
                bits = sign | ((uint)(exponent - 15 + 127) << 23) | (mantissa << 13);
            return *(float*)&bits;
        }
    }
}
