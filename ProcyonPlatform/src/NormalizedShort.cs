using System;

namespace ProcyonPlatform.Math
{
    /// <summary>
    /// One lane of a signed normalized short (Direct3D's SHORT4N): -1..1 maps to -32767..32767,
    /// kept as the 16 raw bits.
    /// </summary>
    public static class NormalizedShort
    {
        public static ushort FromFloat(float value)
        {
            return (ushort)(short)System.Math.Round(MathHelper.Clamp(value, -1, 1) * 32767.0f);
        }

        public static float FromNormalizedShort(ushort value)
        {
            // -32768 also reads as -1, as the hardware does.
            return System.Math.Max((short)value / 32767.0f, -1.0f);
        }
    }
}
