/*
 * A four-float value type with a w lane, used mainly by Transform, which multiplies the full row
 * vector by a Matrix including its fourth column. Arithmetic is component-wise, and Equals and
 * GetHashCode work on exact components, as in Vector3.
 */
using System;

namespace ProcyonPlatform.Math
{
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public static readonly Vector4 Zero = new Vector4();
        public static readonly Vector4 One = new Vector4(1);

        public Vector4(float value)
        {
            X = value;
            Y = value;
            Z = value;
            W = value;
        }

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }

        /// <summary>
        /// For Transform, w = 1 makes a Vector3 a point and w = 0 makes it a direction.
        /// </summary>
        public Vector4(Vector3 v, float w)
        {
            X = v.X;
            Y = v.Y;
            Z = v.Z;
            W = w;
        }

        public Vector4(Vector2 v, float z, float w)
        {
            X = v.X;
            Y = v.Y;
            Z = z;
            W = w;
        }

        public float LengthSquared()
        {
            return X * X + Y * Y + Z * Z + W * W;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Vector4))
                return false;
            Vector4 v = (Vector4)obj;
            // Exact float comparison, so NaN in any lane makes the result false.
            return X == v.X && Y == v.Y && Z == v.Z && W == v.W;
        }

        public override int GetHashCode()
        {
            // Each lane is shifted 7 bits further than the last before the XOR, so swapped lanes
            // do not cancel out.
            return X.GetHashCode() ^ (Y.GetHashCode() << 7) ^ (Z.GetHashCode() << 14) ^ (W.GetHashCode() << 21);
        }

        public static Vector4 Lerp(Vector4 a, Vector4 b, float amount)
        {
            // amount 0 gives a and 1 gives b; values outside 0..1 extrapolate.
            return a + (b - a) * amount;
        }

        /// <summary>
        /// The row vector times m.
        /// </summary>
        public static Vector4 Transform(Vector4 v, Matrix m)
        {
            // Unlike Vector3.Transform, w scales row 4 and column 4 is computed, so after a
            // Perspective matrix w holds view-space z for the divide. Example: (0,0,2,1) with
            // Perspective(pi/2, 1, 1, 3) gives z = 1.5 and w = 2, and 1.5 / 2 = 0.75.
            return new Vector4(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + v.W * m.M41,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + v.W * m.M42,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + v.W * m.M43,
                v.X * m.M14 + v.Y * m.M24 + v.Z * m.M34 + v.W * m.M44);
        }

        public static Vector4 operator +(Vector4 a, Vector4 b)
        {
            return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W);
        }

        public static Vector4 operator -(Vector4 a, Vector4 b)
        {
            return new Vector4(a.X - b.X, a.Y - b.Y, a.Z - b.Z, a.W - b.W);
        }

        /// <summary>
        /// Component-wise product, not a dot product.
        /// </summary>
        public static Vector4 operator *(Vector4 a, Vector4 b)
        {
            return new Vector4(a.X * b.X, a.Y * b.Y, a.Z * b.Z, a.W * b.W);
        }

        public static Vector4 operator *(Vector4 v, float s)
        {
            return new Vector4(v.X * s, v.Y * s, v.Z * s, v.W * s);
        }

        public static Vector4 operator /(Vector4 v, float s)
        {
            return new Vector4(v.X / s, v.Y / s, v.Z / s, v.W / s);
        }
    }
}
