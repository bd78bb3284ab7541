namespace DallaLio.Math
{
    /// <summary>
    /// Easing curves over t in 0..1. The smooth curves clamp t, so callers may pass ticks that run
    /// past the end; Linear does not clamp.
    /// </summary>
    public static class Interpolation
    {
        public static float Linear(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Starts slowly and speeds up: t squared.
        /// </summary>
        public static float SmoothStart(float t)
        {
            t = Clamp(t);
            return t * t;
        }

        /// <summary>
        /// Starts quickly and slows down towards the end, the mirror image of SmoothStart.
        /// </summary>
        public static float SmoothEnd(float t)
        {
            t = 1 - Clamp(t);
            return 1 - t * t;
        }

        /// <summary>
        /// Eases at both ends; 0.5 maps to 0.5.
        /// </summary>
        public static float SmoothBoth(float t)
        {
            t = Clamp(t);
            return t * t * (3 - 2 * t);
        }

        public static float SmoothStart(float a, float b, float t)
        {
            return Linear(a, b, SmoothStart(t));
        }

        public static float SmoothEnd(float a, float b, float t)
        {
            return Linear(a, b, SmoothEnd(t));
        }

        public static float SmoothBoth(float a, float b, float t)
        {
            return Linear(a, b, SmoothBoth(t));
        }

        /// <summary>
        /// Maps value from the range inStart..inEnd onto outStart..outEnd, eased at both ends.
        /// Values outside the input range give the nearer output end; inStart may be above inEnd.
        /// </summary>
        public static float MapSmoothBothOut(float inStart, float inEnd, float outStart, float outEnd, float value)
        {
            return SmoothBoth(outStart, outEnd, (value - inStart) / (inEnd - inStart));
        }

        private static float Clamp(float t)
        {
            if (t < 0)
            {
                return 0;
            }
            if (t > 1)
            {
                return 1;
            }
            return t;
        }
    }
}
