/*
 * A two-float value type for 2D math. Instance Length and Normalize work on the vector itself; the
 * static forms take copies and return results, and the ref/out overloads write into caller storage
 * instead. Rotate and Perp turn counterclockwise from +X towards +Y, matching
 * Matrix.CreateRotationZ, and Cross gives the sign of that turn.
 */
using System;

namespace ProcyonPlatform.Math
{
    public struct Vector2
    {
        public float X;
        public float Y;

        /// <summary>
        /// All zeros, the default value of the struct.
        /// </summary>
        public static readonly Vector2 Zero = new Vector2();

        public Vector2(float value)
        {
            X = value;
            Y = value;
        }

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float Length()
        {
            return (float)System.Math.Sqrt(X * X + Y * Y);
        }

        public float LengthSquared()
        {
            return X * X + Y * Y;
        }

        /// <summary>
        /// A zero vector gives inv = 1/0 = infinity and 0 * infinity = NaN in both components.
        /// </summary>
        public void Normalize()
        {
            float inv = 1.0f / Length();
            X *= inv;
            Y *= inv;
        }

        /// <summary>
        /// Braces are doubled so they print literally: (1, 2) gives {X:1 Y:2}.
        /// </summary>
        public override string ToString()
        {
            return String.Format("{{X:{0} Y:{1}}}", X, Y);
        }

        /// <summary>
        /// Drops Z.
        /// </summary>
        public static Vector2 FromVector3(Vector3 v)
        {
            return new Vector2(v.X, v.Y);
        }

        /// <summary>
        /// v arrives as a copy, so the caller's vector is unchanged.
        /// </summary>
        public static Vector2 Normalize(Vector2 v)
        {
            v.Normalize();
            return v;
        }

        public static void Normalize(ref Vector2 v, out Vector2 result)
        {
            result = Normalize(v);
        }

        public static float Dot(Vector2 a, Vector2 b)
        {
            return a.X * b.X + a.Y * b.Y;
        }

        public static void Dot(ref Vector2 a, ref Vector2 b, out float result)
        {
            result = a.X * b.X + a.Y * b.Y;
        }

        /// <summary>
        /// The z of the 3D cross product: positive when b lies counterclockwise of a.
        /// </summary>
        public static void Cross(ref Vector2 a, ref Vector2 b, out float result)
        {
            // Example: a = (1,0) and b = (0,1) give 1; swapping them gives -1, and parallel
            // vectors give 0.
            result = a.X * b.Y - a.Y * b.X;
        }

        public static void Add(ref Vector2 a, ref Vector2 b, out Vector2 result)
        {
            result = new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static void Subtract(ref Vector2 a, ref Vector2 b, out Vector2 result)
        {
            result = new Vector2(a.X - b.X, a.Y - b.Y);
        }

        /// <summary>
        /// The length of the difference. DistanceSquared skips the square root, which is enough for
        /// comparing distances.
        /// </summary>
        public static float Distance(Vector2 a, Vector2 b)
        {
            return (a - b).Length();
        }

        public static float DistanceSquared(Vector2 a, Vector2 b)
        {
            return (a - b).LengthSquared();
        }

        /// <summary>
        /// amount 0 gives a, 1 gives b and 0.5 the midpoint; amount is not clamped, so values
        /// outside 0..1 extrapolate.
        /// </summary>
        public static Vector2 Lerp(Vector2 a, Vector2 b, float amount)
        {
            return a + (b - a) * amount;
        }

        public static Vector2 Clamp(Vector2 v, Vector2 min, Vector2 max)
        {
            return new Vector2(MathHelper.Clamp(v.X, min.X, max.X), MathHelper.Clamp(v.Y, min.Y, max.Y));
        }

        /// <summary>
        /// Turns v counterclockwise by angle radians (from +X towards +Y).
        /// </summary>
        public static Vector2 Rotate(Vector2 v, float angle)
        {
            float c = (float)System.Math.Cos(angle);
            float s = (float)System.Math.Sin(angle);
            // Example: (1,0) turned by pi/2 gives (cos, sin) = (0,1), up to rounding.
            return new Vector2(v.X * c - v.Y * s, v.X * s + v.Y * c);
        }

        /// <summary>
        /// v turned a quarter turn counterclockwise, so (v, Perp(v)) is a right-handed frame.
        /// </summary>
        public static Vector2 Perp(Vector2 v)
        {
            // Equals Rotate(v, pi/2) without trigonometry: (1,0) gives (0,1).
            return new Vector2(-v.Y, v.X);
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X + b.X, a.Y + b.Y);
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X - b.X, a.Y - b.Y);
        }

        public static Vector2 operator -(Vector2 v)
        {
            return new Vector2(-v.X, -v.Y);
        }

        /// <summary>
        /// Component-wise product, not a dot product.
        /// </summary>
        public static Vector2 operator *(Vector2 a, Vector2 b)
        {
            return new Vector2(a.X * b.X, a.Y * b.Y);
        }

        public static Vector2 operator *(Vector2 v, float s)
        {
            return new Vector2(v.X * s, v.Y * s);
        }

        public static Vector2 operator *(float s, Vector2 v)
        {
            return new Vector2(v.X * s, v.Y * s);
        }

        public static Vector2 operator /(Vector2 v, float s)
        {
            return new Vector2(v.X / s, v.Y / s);
        }

        /// <summary>
        /// Exact float comparison; a component holding NaN makes the result false even for the same
        /// vector.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b)
        {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Vector2 a, Vector2 b)
        {
            return !(a == b);
        }
    }
}
