/*
 * Checks the platform math library's conventions on small exact cases. Matrices work on row
 * vectors, so a product applies its left operand first. Rotations turn counterclockwise. The view
 * and projection map depth to the 0..1 range and can be undone through the inverse. The angle and
 * clamp helpers keep their results within range. Packed vector types round-trip their components.
 * A single 1e-4 tolerance covers every float comparison.
 */
using ProcyonPlatform.Math;
using Xunit;

namespace Procyon.Tests.Platform
{
    public class MathTests
    {
        static void Near(float expected, float actual)
        {
            Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f);
        }

        static void Near(Vector3 expected, Vector3 actual)
        {
            Near(expected.X, actual.X);
            Near(expected.Y, actual.Y);
            Near(expected.Z, actual.Z);
        }

        [Fact]
        public void MatrixProductAppliesLeftOperandFirst()
        {
            // Row vectors: v * (S * T) scales, then translates.
            Matrix m = Matrix.CreateScale(2) * Matrix.CreateTranslation(new Vector3(1, 0, 0));
            // (1,1,1) is scaled to (2,2,2) and then moved by +1 in X to (3,2,2); TransformNormal
            // leaves out the translation, giving (2,2,2).
            Near(new Vector3(3, 2, 2), Vector3.Transform(new Vector3(1, 1, 1), m));
            Near(new Vector3(1, 0, 0), m.Translation);
            Near(new Vector3(2, 2, 2), Vector3.TransformNormal(new Vector3(1, 1, 1), m));
        }

        [Fact]
        public void InvertUndoesTransform()
        {
            // Yaw, pitch, roll, a scale and a translation combined, so the inverse must undo
            // rotation, scale and offset at once.
            Matrix m = Matrix.CreateFromYawPitchRoll(0.3f, -1.1f, 2.0f) * Matrix.CreateScale(3) * Matrix.CreateTranslation(new Vector3(4, -5, 6));
            Vector3 p = new Vector3(0.5f, -2, 7);
            Near(p, Vector3.Transform(Vector3.Transform(p, m), Matrix.Invert(m)));
            Matrix product = m * Matrix.Invert(m);
            // Only the first row and the translation of m times its inverse are compared, against
            // the identity's (1,0,0) and zero.
            Near(new Vector3(1, 0, 0), new Vector3(product.M11, product.M12, product.M13));
            Near(new Vector3(0, 0, 0), product.Translation);
        }

        [Fact]
        public void RotationsTurnCounterclockwise()
        {
            // A quarter turn takes X to Y about Z, Y to Z about X, and Z to X about Y; the
            // axis-angle form about X must agree with CreateRotationX.
            Near(new Vector3(0, 1, 0), Vector3.Transform(new Vector3(1, 0, 0), Matrix.CreateRotationZ(MathHelper.PiOver2)));
            Near(new Vector3(0, 0, 1), Vector3.Transform(new Vector3(0, 1, 0), Matrix.CreateRotationX(MathHelper.PiOver2)));
            Near(new Vector3(1, 0, 0), Vector3.Transform(new Vector3(0, 0, 1), Matrix.CreateRotationY(MathHelper.PiOver2)));
            Near(new Vector3(0, 0, 1), Vector3.Transform(new Vector3(0, 1, 0), Matrix.CreateFromAxisAngle(new Vector3(1, 0, 0), MathHelper.PiOver2)));

            Vector2 r = Vector2.Rotate(new Vector2(1, 0), MathHelper.PiOver2);
            Near(0, r.X);
            Near(1, r.Y);
            // Perp(x, y) gives (-y, x), the counterclockwise quarter turn: (1,2) becomes (-2,1).
            Assert.Equal(new Vector2(-2, 1), Vector2.Perp(new Vector2(1, 2)));
        }

        [Fact]
        public void CameraMapsLookDirectionToDepth()
        {
            // The level camera: at z = -10 looking along +Z with +Y up; +X stays right.
            Matrix view = Matrix.LookDir(new Vector3(0, 0, -10), new Vector3(0, 0, 1), new Vector3(0, 1, 0));
            // A camera at z = -10 sees the point (1,2,0) at depth 10, with X and Y unchanged.
            Near(new Vector3(1, 2, 10), Vector3.Transform(new Vector3(1, 2, 0), view));

            Matrix proj = Matrix.Perspective(MathHelper.PiOver2, 1, 1, 100);
            Vector4 near = Vector4.Transform(new Vector4(0, 0, 1, 1), proj);
            Vector4 far = Vector4.Transform(new Vector4(0, 0, 100, 1), proj);
            // Depth is divided by W: the near plane at 1 maps to 0 and the far plane at 100 maps
            // to 1.
            Near(0, near.Z / near.W);
            Near(1, far.Z / far.W);

            // Unprojecting through the inverse view-projection, as the mouse cursor does.
            Vector4 clip = Vector4.Transform(new Vector4(1, 2, 0, 1), view * proj);
            Vector4 back = Vector4.Transform(clip, Matrix.Invert(view * proj));
            // The inverse gives homogeneous coordinates, so the point comes back only after
            // dividing by W.
            Near(new Vector3(1, 2, 0), new Vector3(back.X, back.Y, back.Z) / back.W);
        }

        [Fact]
        public void WrapAngleAndClamp()
        {
            // 3π/2 wraps to -π/2, and π/2 minus four full turns wraps back to π/2.
            Near(-MathHelper.PiOver2, MathHelper.WrapAngle(3 * MathHelper.PiOver2));
            Near(MathHelper.PiOver2, MathHelper.WrapAngle(MathHelper.PiOver2 - 4 * MathHelper.TwoPi));
            Assert.Equal(1f, MathHelper.Clamp(5, 0, 1));
            Assert.Equal(0f, MathHelper.Clamp(-5, 0, 1));
        }

        [Fact]
        public void PackedTypesRoundTrip()
        {
            Byte4 b = new Byte4(new Vector4(1, 127, 190.6f, 300));
            // Components round to bytes and clamp to 255: 1, 127, 190.6 gives 191 (0xBF), and 300
            // gives 255 (0xFF). X is packed into the lowest byte.
            Assert.Equal(0xFFBF7F01u, b.PackedValue);
            Assert.Equal(new Vector4(1, 127, 191, 255), b.ToVector4());

            HalfVector4 h = new HalfVector4(new Vector4(1, -2.5f, 0.25f, 65504));
            // The low 16 bits hold X as an IEEE half; 1.0 is 0x3C00, and 65504, the largest finite
            // half, round-trips exactly.
            Assert.Equal(0x3C00u, (uint)(h.PackedValue & 0xFFFF));
            Assert.Equal(new Vector4(1, -2.5f, 0.25f, 65504), h.ToVector4());

            Assert.Equal(32767, NormalizedShort.FromFloat(1));
            // -2 clamps to -1, which scales to -32767; the expected value is that number's 16-bit
            // pattern.
            Assert.Equal(0x8001, NormalizedShort.FromFloat(-2));
            Assert.Equal(-1f, NormalizedShort.FromNormalizedShort(NormalizedShort.FromFloat(-1)));
            Vector4 n = new NormalizedShort4(0.5f, -0.25f, 0, 1).ToVector4();
            Near(0.5f, n.X);
            Near(-0.25f, n.Y);
            Near(1, n.W);
        }
    }
}
