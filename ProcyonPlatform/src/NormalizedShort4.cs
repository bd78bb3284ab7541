/*
 * Packs four floats into one 64-bit value as 16-bit lanes, with X in the lowest bits and W in the
 * highest, and unpacks them back to a Vector4. Each component goes through
 * NormalizedShort.FromFloat before it is shifted into place. ToVector4 masks each lane out and
 * passes it to NormalizedShort.FromNormalizedShort, so both directions depend on that pair's
 * encoding.
 */
using System;

namespace ProcyonPlatform.Math
{
    public struct NormalizedShort4
    {
        public ulong PackedValue;

        public NormalizedShort4(Vector4 v)
        {
            ulong x = NormalizedShort.FromFloat(v.X);
            ulong y = NormalizedShort.FromFloat(v.Y);
            ulong z = NormalizedShort.FromFloat(v.Z);
            ulong w = NormalizedShort.FromFloat(v.W);

            // The lane offsets 0, 16, 32 and 48 must match the shifts that ToVector4 uses when
            // unpacking.
            PackedValue = x | (y << 16) | (z << 32) | (w << 48);
        }

        public NormalizedShort4(float x, float y, float z, float w)
        {
            ulong packedX = NormalizedShort.FromFloat(x);
            ulong packedY = NormalizedShort.FromFloat(y);
            ulong packedZ = NormalizedShort.FromFloat(z);
            ulong packedW = NormalizedShort.FromFloat(w);

            PackedValue = packedX | (packedY << 16) | (packedZ << 32) | (packedW << 48);
        }

        public Vector4 ToVector4()
        {
            return new Vector4()
            {
                X = NormalizedShort.FromNormalizedShort((ushort)(PackedValue & 0xFFFF)), 
                Y = NormalizedShort.FromNormalizedShort((ushort)((PackedValue >> 16) & 0xFFFF)), 
                Z = NormalizedShort.FromNormalizedShort((ushort)((PackedValue >> 32) & 0xFFFF)),
                W = NormalizedShort.FromNormalizedShort((ushort)((PackedValue >> 48) & 0xFFFF))
            };
        }
    }
}
