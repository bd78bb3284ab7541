/*
 * A three-float value type for positions and directions under Matrix's row-vector convention.
 * Transform treats the vector as a point with w = 1, so the translation row applies;
 * TransformNormal treats it as a direction with w = 0. Arithmetic is component-wise and returns
 * new values, and Equals compares exact components.
 */
using System;

namespace ProcyonPlatform.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public static readonly Vector3 Zero = new Vector3();

        public Vector3(float value)
        {
            X = value;
            Y = value;
            Z = value;
        }

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Lifts a 2D point to the given z; FromVector2 is this with z = 0.
        /// </summary>
        public Vector3(Vector2 v, float z)
        {
            X = v.X;
            Y = v.Y;
            Z = z;
        }

        public float Length()
        {
            return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        public float LengthSquared()
        {
            return X * X + Y * Y + Z * Z;
        }

        /// <summary>
        /// A zero vector turns into NaNs: inv is infinity and 0 * infinity is NaN.
        /// </summary>
        public void Normalize()
        {
            float inv = 1.0f / Length();
            X *= inv;
            Y *= inv;
            Z *= inv;
        }

        public override bool Equals(object obj)
        {
            // Boxed values of any other type, Vector2 and Vector4 included, are never equal.
            if (!(obj is Vector3))
                return false;
            Vector3 v = (Vector3)obj;
            // Exact float comparison, so a vector holding NaN is not equal to itself.
            return X == v.X && Y == v.Y && Z == v.Z;
        }

        public override int GetHashCode()
        {
            // Y and Z are shifted by 7 and 14 bits before the XOR, so swapped components land in
            // different bits rather than cancelling as in a plain XOR.
            return X.GetHashCode() ^ (Y.GetHashCode() << 7) ^ (Z.GetHashCode() << 14);
        }

        public static Vector3 FromVector2(Vector2 v)
        {
            return new Vector3(v.X, v.Y, 0);
        }

        public static Vector3 Normalize(Vector3 v)
        {
            v.Normalize();
            return v;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            // Right-handed: (1,0,0) x (0,1,0) = (0,0,1), and swapping the operands negates the
            // result.
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static float DistanceSquared(Vector3 a, Vector3 b)
        {
            return (a - b).LengthSquared();
        }

        /// <summary>
        /// amount 0 gives a and 1 gives b; other values extrapolate.
        /// </summary>
        public static Vector3 Lerp(Vector3 a, Vector3 b, float amount)
        {
            return a + (b - a) * amount;
        }

        public static Vector3 Multiply(Vector3 a, Vector3 b)
        {
            return a * b;
        }

        public static Vector3 Abs(Vector3 v)
        {
            return new Vector3(System.Math.Abs(v.X), System.Math.Abs(v.Y), System.Math.Abs(v.Z));
        }

        public static Vector3 Max(Vector3 a, Vector3 b)
        {
            return new Vector3(System.Math.Max(a.X, b.X), System.Math.Max(a.Y, b.Y), System.Math.Max(a.Z, b.Z));
        }

        public static Vector3 Clamp(Vector3 v, Vector3 min, Vector3 max)
        {
            return new Vector3(MathHelper.Clamp(v.X, min.X, max.X), MathHelper.Clamp(v.Y, min.Y, max.Y), MathHelper.Clamp(v.Z, min.Z, max.Z));
        }

        /// <summary>
        /// Treats v as a point (w = 1): the row vector times m, so m's translation applies.
        /// </summary>
        public static Vector3 Transform(Vector3 v, Matrix m)
        {
            Vector3 result;
            Transform(ref v, ref m, out result);
            return result;
        }

        public static Vector3 Transform(Vector2 v, Matrix m)
        {
            // A 2D point is taken at z = 0, so only rows 1, 2 and 4 of m contribute.
            return Transform(new Vector3(v, 0), m);
        }

        public static void Transform(ref Vector3 v, ref Matrix m, out Vector3 result)
        {
            // Example: (1,1,1) with CreateTranslation((2,3,4)) gives (3,4,5). The fourth column is
            // not used, so the result has no w and no divide by w.
            result = new Vector3(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31 + m.M41,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32 + m.M42,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33 + m.M43);
        }

        /// <summary>
        /// Treats v as a direction (w = 0): only the upper 3x3 of m applies.
        /// </summary>
        public static Vector3 TransformNormal(Vector3 v, Matrix m)
        {
            // (1,0,0) under CreateTranslation((2,3,4)) stays (1,0,0), while CreateScale(2) doubles
            // its length; nothing renormalizes the result.
            return new Vector3(
                v.X * m.M11 + v.Y * m.M21 + v.Z * m.M31,
                v.X * m.M12 + v.Y * m.M22 + v.Z * m.M32,
                v.X * m.M13 + v.Y * m.M23 + v.Z * m.M33);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator -(Vector3 v)
        {
            return new Vector3(-v.X, -v.Y, -v.Z);
        }

        public static Vector3 operator *(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }

        public static Vector3 operator *(Vector3 v, float s)
        {
            return new Vector3(v.X * s, v.Y * s, v.Z * s);
        }

        public static Vector3 operator *(float s, Vector3 v)
        {
            return new Vector3(v.X * s, v.Y * s, v.Z * s);
        }

        /// <summary>
        /// Division by zero gives infinities, or NaN where a component is also zero.
        /// </summary>
        public static Vector3 operator /(Vector3 v, float s)
        {
            return new Vector3(v.X / s, v.Y / s, v.Z / s);
        }
    }
}
