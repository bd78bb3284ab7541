/*
 * A 4x4 float matrix for the row vectors of Vector3 and Vector4, which multiply as v * M, so a
 * chain built with * applies its factors left to right. Factories start from Identity, from all
 * zeros or from the private constructor, and set only the elements their transform needs. The
 * static operations take matrices by value and return new ones. CreateWorld and LookDir build
 * orthonormal frames from cross products.
 */
using System;

namespace ProcyonPlatform.Math
{
    /// <summary>
    /// Row-vector convention, as Direct3D 9 uses it: a point transforms as v * M, the translation
    /// sits in M41..M43, and A * B applies A first, then B.
    /// </summary>
    public struct Matrix
    {
        /// <summary>
        /// Mij is row i, column j; rows 1 to 3 are the images of the X, Y and Z axes.
        /// </summary>
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        /// <summary>
        /// Factories copy this into a local and overwrite elements there; Matrix is a struct, so
        /// the field itself stays unchanged.
        /// </summary>
        public static readonly Matrix Identity = new Matrix(
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1);

        /// <summary>
        /// Arguments are in row-major order, one matrix row per line.
        /// </summary>
        private Matrix(float m11, float m12, float m13, float m14,
                      float m21, float m22, float m23, float m24,
                      float m31, float m32, float m33, float m34,
                      float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        public Vector3 Translation
        {
            get { return new Vector3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }

        /// <summary>
        /// Element (i, j) is row i of a dotted with column j of b. Example: a =
        /// CreateTranslation((1,0,0)) and b = CreateScale(2) give row 4 = (2,0,0,1), so the origin
        /// lands at (2,0,0); b * a puts it at (1,0,0) instead.
        /// </summary>
        public static Matrix Multiply(Matrix a, Matrix b)
        {
            return new Matrix(
                a.M11 * b.M11 + a.M12 * b.M21 + a.M13 * b.M31 + a.M14 * b.M41,
                a.M11 * b.M12 + a.M12 * b.M22 + a.M13 * b.M32 + a.M14 * b.M42,
                a.M11 * b.M13 + a.M12 * b.M23 + a.M13 * b.M33 + a.M14 * b.M43,
                a.M11 * b.M14 + a.M12 * b.M24 + a.M13 * b.M34 + a.M14 * b.M44,
                a.M21 * b.M11 + a.M22 * b.M21 + a.M23 * b.M31 + a.M24 * b.M41,
                a.M21 * b.M12 + a.M22 * b.M22 + a.M23 * b.M32 + a.M24 * b.M42,
                a.M21 * b.M13 + a.M22 * b.M23 + a.M23 * b.M33 + a.M24 * b.M43,
                a.M21 * b.M14 + a.M22 * b.M24 + a.M23 * b.M34 + a.M24 * b.M44,
                a.M31 * b.M11 + a.M32 * b.M21 + a.M33 * b.M31 + a.M34 * b.M41,
                a.M31 * b.M12 + a.M32 * b.M22 + a.M33 * b.M32 + a.M34 * b.M42,
                a.M31 * b.M13 + a.M32 * b.M23 + a.M33 * b.M33 + a.M34 * b.M43,
                a.M31 * b.M14 + a.M32 * b.M24 + a.M33 * b.M34 + a.M34 * b.M44,
                a.M41 * b.M11 + a.M42 * b.M21 + a.M43 * b.M31 + a.M44 * b.M41,
                a.M41 * b.M12 + a.M42 * b.M22 + a.M43 * b.M32 + a.M44 * b.M42,
                a.M41 * b.M13 + a.M42 * b.M23 + a.M43 * b.M33 + a.M44 * b.M43,
                a.M41 * b.M14 + a.M42 * b.M24 + a.M43 * b.M34 + a.M44 * b.M44);
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            return Multiply(a, b);
        }

        /// <summary>
        /// For a pure rotation, whose rows are orthonormal, this equals Invert.
        /// </summary>
        public static Matrix Transpose(Matrix m)
        {
            return new Matrix(
                m.M11, m.M21, m.M31, m.M41,
                m.M12, m.M22, m.M32, m.M42,
                m.M13, m.M23, m.M33, m.M43,
                m.M14, m.M24, m.M34, m.M44);
        }

        /// <summary>
        /// The general 4x4 inverse by cofactors; a singular matrix gives infinities or NaNs.
        /// </summary>
        public static Matrix Invert(Matrix m)
        {
            // s0..s5 are the 2x2 determinants of rows 1 and 2 over the column pairs (1,2), (1,3),
            // (1,4), (2,3), (2,4) and (3,4).
            float s0 = m.M11 * m.M22 - m.M21 * m.M12;
            float s1 = m.M11 * m.M23 - m.M21 * m.M13;
            float s2 = m.M11 * m.M24 - m.M21 * m.M14;
            float s3 = m.M12 * m.M23 - m.M22 * m.M13;
            float s4 = m.M12 * m.M24 - m.M22 * m.M14;
            float s5 = m.M13 * m.M24 - m.M23 * m.M14;

            // c0..c5 are the same determinants for rows 3 and 4, so c5 covers columns (3,4), the
            // complement of s0's pair.
            float c5 = m.M33 * m.M44 - m.M43 * m.M34;
            float c4 = m.M32 * m.M44 - m.M42 * m.M34;
            float c3 = m.M32 * m.M43 - m.M42 * m.M33;
            float c2 = m.M31 * m.M44 - m.M41 * m.M34;
            float c1 = m.M31 * m.M43 - m.M41 * m.M33;
            float c0 = m.M31 * m.M42 - m.M41 * m.M32;

            // Laplace expansion over rows 1 and 2. For Identity only s0 and c5 are nonzero, so the
            // determinant and inv are both 1.
            float inv = 1.0f / (s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0);

            // The transposed cofactors (the adjugate), each scaled by inv.
            return new Matrix(
                (m.M22 * c5 - m.M23 * c4 + m.M24 * c3) * inv,
                (-m.M12 * c5 + m.M13 * c4 - m.M14 * c3) * inv,
                (m.M42 * s5 - m.M43 * s4 + m.M44 * s3) * inv,
                (-m.M32 * s5 + m.M33 * s4 - m.M34 * s3) * inv,
                (-m.M21 * c5 + m.M23 * c2 - m.M24 * c1) * inv,
                (m.M11 * c5 - m.M13 * c2 + m.M14 * c1) * inv,
                (-m.M41 * s5 + m.M43 * s2 - m.M44 * s1) * inv,
                (m.M31 * s5 - m.M33 * s2 + m.M34 * s1) * inv,
                (m.M21 * c4 - m.M22 * c2 + m.M24 * c0) * inv,
                (-m.M11 * c4 + m.M12 * c2 - m.M14 * c0) * inv,
                (m.M41 * s4 - m.M42 * s2 + m.M44 * s0) * inv,
                (-m.M31 * s4 + m.M32 * s2 - m.M34 * s0) * inv,
                (-m.M21 * c3 + m.M22 * c1 - m.M23 * c0) * inv,
                (m.M11 * c3 - m.M12 * c1 + m.M13 * c0) * inv,
                (-m.M41 * s3 + m.M42 * s1 - m.M43 * s0) * inv,
                (m.M31 * s3 - m.M32 * s1 + m.M33 * s0) * inv);
        }

        /// <summary>
        /// Example: position (2,3,4) moves the point (1,1,1) to (3,4,5) under Vector3.Transform.
        /// </summary>
        public static Matrix CreateTranslation(Vector3 position)
        {
            Matrix m = Identity;
            m.M41 = position.X;
            m.M42 = position.Y;
            m.M43 = position.Z;
            return m;
        }

        /// <summary>
        /// M44 stays 1, so a translation in a later factor is not scaled.
        /// </summary>
        public static Matrix CreateScale(float scale)
        {
            Matrix m = Identity;
            m.M11 = scale;
            m.M22 = scale;
            m.M33 = scale;
            return m;
        }

        /// <summary>
        /// Turns Y towards Z by radians.
        /// </summary>
        public static Matrix CreateRotationX(float radians)
        {
            float c = (float)System.Math.Cos(radians);
            float s = (float)System.Math.Sin(radians);
            Matrix m = Identity;
            // The Y axis maps to row 2, (0, c, s), so at pi/2 it reaches +Z.
            m.M22 = c; m.M23 = s;
            m.M32 = -s; m.M33 = c;
            return m;
        }

        /// <summary>
        /// Turns Z towards X by radians.
        /// </summary>
        public static Matrix CreateRotationY(float radians)
        {
            float c = (float)System.Math.Cos(radians);
            float s = (float)System.Math.Sin(radians);
            Matrix m = Identity;
            // Z maps to row 3, (s, 0, c). The minus sign sits in M13, above the diagonal, unlike
            // the X and Z rotations.
            m.M11 = c; m.M13 = -s;
            m.M31 = s; m.M33 = c;
            return m;
        }

        /// <summary>
        /// Turns X towards Y by radians, the same way as Vector2.Rotate.
        /// </summary>
        public static Matrix CreateRotationZ(float radians)
        {
            float c = (float)System.Math.Cos(radians);
            float s = (float)System.Math.Sin(radians);
            Matrix m = Identity;
            m.M11 = c; m.M12 = s;
            m.M21 = -s; m.M22 = c;
            return m;
        }

        /// <summary>
        /// The axis must be a unit vector. Agrees with CreateRotationX/Y/Z for the unit axes.
        /// </summary>
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle)
        {
            float c = (float)System.Math.Cos(angle);
            float s = (float)System.Math.Sin(angle);
            float t = 1 - c;
            float x = axis.X, y = axis.Y, z = axis.Z;
            Matrix m = Identity;
            // Check with axis (0,0,1): M11 = M22 = c, M12 = s, M21 = -s and M33 = t + c = 1, which
            // is CreateRotationZ.
            m.M11 = t * x * x + c;     m.M12 = t * x * y + s * z; m.M13 = t * x * z - s * y;
            m.M21 = t * x * y - s * z; m.M22 = t * y * y + c;     m.M23 = t * y * z + s * x;
            m.M31 = t * x * z + s * y; m.M32 = t * y * z - s * x; m.M33 = t * z * z + c;
            return m;
        }

        /// <summary>
        /// Roll about Z first, then pitch about X, then yaw about Y.
        /// </summary>
        public static Matrix CreateFromYawPitchRoll(float yaw, float pitch, float roll)
        {
            // With pitch and roll 0 the first two factors are Identity, leaving
            // CreateRotationY(yaw).
            return CreateRotationZ(roll) * CreateRotationX(pitch) * CreateRotationY(yaw);
        }

        /// <summary>
        /// Places a model at position with its -Z axis along forward and its Y axis towards up;
        /// X is forward x up.
        /// </summary>
        public static Matrix CreateWorld(Vector3 position, Vector3 forward, Vector3 up)
        {
            // Example: forward (0,0,-1) and up (0,1,0) give z = (0,0,1), x = (1,0,0) and y =
            // (0,1,0), so the result is CreateTranslation(position). An up parallel to forward
            // makes the cross product zero, and Normalize then gives NaNs.
            Vector3 z = Vector3.Normalize(-forward);
            Vector3 x = Vector3.Normalize(Vector3.Cross(forward, up));
            // y is recomputed from x and forward, so an up that is not perpendicular to forward
            // still gives an orthonormal frame.
            Vector3 y = Vector3.Normalize(Vector3.Cross(x, forward));
            return new Matrix(
                x.X, x.Y, x.Z, 0,
                y.X, y.Y, y.Z, 0,
                z.X, z.Y, z.Z, 0,
                position.X, position.Y, position.Z, 1);
        }

        /// <summary>
        /// Left-handed view matrix for an eye at position looking along dir: dir becomes +Z and
        /// up becomes +Y of view space.
        /// </summary>
        public static Matrix LookDir(Vector3 position, Vector3 dir, Vector3 up)
        {
            Vector3 z = Vector3.Normalize(dir);
            Vector3 x = Vector3.Normalize(Vector3.Cross(up, z));
            // z and x are perpendicular unit vectors, so their cross product is already unit
            // length.
            Vector3 y = Vector3.Cross(z, x);
            // The basis goes into the columns and row 4 subtracts the eye's own projection, so
            // position maps to the origin. Example: position (0,0,-5), dir (0,0,1) and up (0,1,0)
            // give row 4 = (0,0,5), so the world origin lies 5 units ahead.
            return new Matrix(
                x.X, y.X, z.X, 0,
                x.Y, y.Y, z.Y, 0,
                x.Z, y.Z, z.Z, 0,
                -Dot(x, position), -Dot(y, position), -Dot(z, position), 1);
        }

        /// <summary>
        /// Left-handed perspective projection; fov is the vertical field of view in radians and
        /// depth maps to 0 at zNear and 1 at zFar.
        /// </summary>
        public static Matrix Perspective(float fov, float aspect, float zNear, float zFar)
        {
            // This is cot(fov / 2). For example, fov = pi/2 gives yScale 1, and aspect 2 then
            // gives xScale 0.5.
            float yScale = 1.0f / (float)System.Math.Tan(fov * 0.5f);
            float xScale = yScale / aspect;
            // Starts from all zeros, not Identity, so M44 is 0 and w comes only from M34.
            Matrix m = new Matrix();
            m.M11 = xScale;
            m.M22 = yScale;
            m.M33 = zFar / (zFar - zNear);
            m.M34 = 1;
            // Together with M33 this gives z' = (z - zNear) * zFar / (zFar - zNear) and w = z. So
            // z' is 0 at zNear, and at zFar it equals zFar, which dividing by w turns into 1.
            m.M43 = -zNear * zFar / (zFar - zNear);
            return m;
        }

        /// <summary>
        /// Used by LookDir for its translation row.
        /// </summary>
        static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }
    }
}
