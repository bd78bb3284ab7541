using System;

namespace ProcyonPlatform.Math
{
    public static class MathHelper
    {
        public const float Pi = (float)System.Math.PI;
        public const float TwoPi = (float)(System.Math.PI * 2);
        public const float PiOver2 = (float)(System.Math.PI / 2);
        public const float PiOver3 = (float)(System.Math.PI / 3);
        public const float PiOver4 = (float)(System.Math.PI / 4);

        public static float ToRadians(float degrees)
        {
            // Example: 180 degrees gives Pi.
            return degrees * (Pi / 180.0f);
        }

        public static float Clamp(float value, float min, float max)
        {
            // When min exceeds max, values below min give min and all others give max.
            if (value < min)
                return min;
            if (value > max)
                return max;
            return value;
        }

        public static float Lerp(float a, float b, float amount)
        {
            return a + (b - a) * amount;
        }

        /// <summary>
        /// Eases from a to b with zero slope at both ends; amount is clamped to 0..1.
        /// </summary>
        public static float SmoothStep(float a, float b, float amount)
        {
            float t = Clamp(amount, 0, 1);
            // This is 3t² - 2t³ in t; amount 0.5 gives the midpoint of a and b.
            return a + (b - a) * t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Brings an angle into -Pi..Pi (Pi included, -Pi not).
        /// </summary>
        public static float WrapAngle(float angle)
        {
            // IEEERemainder rounds the quotient to the nearest integer, so the result is already
            // within -Pi..Pi. The checks only move the -Pi end over to Pi.
            angle = (float)System.Math.IEEERemainder(angle, TwoPi);
            if (angle <= -Pi)
                angle += TwoPi;
            else if (angle > Pi)
                angle -= TwoPi;
            return angle;
        }
    }
}
