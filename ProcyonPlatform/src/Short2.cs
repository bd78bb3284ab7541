/*
 * Stores two floats as 16-bit signed integers in one uint, with X in the low half and Y in the
 * high half.
 */
using System;

namespace ProcyonPlatform.Math
{
    public struct Short2
    {
        public uint PackedValue;

        public Short2(Vector2 v)
        {
            // Casting to short drops the fraction, so 2.9 gives 2. Going through ushort keeps -1
            // as 0xFFFF, so it doesn't sign-extend into Y's half.
            ushort x = (ushort)(short)v.X;
            ushort y = (ushort)(short)v.Y;
            PackedValue = (uint)x | ((uint)y << 16);
        }

        public Short2(float x, float y)
        {
            ushort sx = (ushort)(short)x;
            ushort sy = (ushort)(short)y;
            PackedValue = (uint)sx | ((uint)sy << 16);
        }

        public Vector2 ToVector2()
        {
            // Lanes are read back as signed, so components always come out between -32768 and 32767.
            return new Vector2((float)(short)(ushort)(PackedValue & 0xFFFF), (float)(short)(ushort)((PackedValue >> 16) & 0xFFFF));
        }

        public override string ToString()
        {
            return ToVector2().ToString();
        }
    }
}
