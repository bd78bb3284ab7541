namespace DallaLio.Utility
{
    using System;
    using System.Threading;
    using ProcyonPlatform.Math;

    /// <summary>
    /// A small deterministic random number generator (SplitMix64). It is a struct, so copies run
    /// on independently from the point they were taken, and methods that share one generator take
    /// it by ref. The same seed always gives the same sequence; new SmallRandom() starts from seed
    /// 0.
    /// </summary>
    public struct SmallRandom
    {
        private static int uniqueCount;

        private ulong state;

        public SmallRandom(int seed)
        {
            this.state = (uint)seed;
        }

        public SmallRandom(int seedHigh, int seedLow)
        {
            this.state = ((ulong)(uint)seedHigh << 32) | (uint)seedLow;
        }

        /// <summary>
        /// A generator whose seed differs from every other generator made this way.
        /// </summary>
        public static SmallRandom Unique()
        {
            return new SmallRandom((int)DateTime.Now.Ticks, Interlocked.Increment(ref uniqueCount));
        }

        private ulong NextBits()
        {
            this.state += 0x9E3779B97F4A7C15UL;
            ulong z = this.state;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        /// <summary>
        /// A non-negative int.
        /// </summary>
        public int NextInt()
        {
            return (int)(NextBits() >> 33);
        }

        /// <summary>
        /// 0 to max - 1.
        /// </summary>
        public int NextInt(int max)
        {
            return (int)(((NextBits() >> 32) * (ulong)(uint)max) >> 32);
        }

        /// <summary>
        /// min to max, both included.
        /// </summary>
        public int NextInt(int min, int max)
        {
            return min + NextInt(max - min + 1);
        }

        /// <summary>
        /// 0 (included) to 1 (excluded).
        /// </summary>
        public float NextFloat()
        {
            return (NextBits() >> 40) * (1.0f / (1 << 24));
        }

        public float NextFloat(float min, float max)
        {
            return min + (max - min) * NextFloat();
        }

        public bool NextBool()
        {
            return (NextBits() >> 63) != 0;
        }

        /// <summary>
        /// True with the given probability.
        /// </summary>
        public bool NextBool(float probability)
        {
            return NextFloat() < probability;
        }

        /// <summary>
        /// True one time in oneIn.
        /// </summary>
        public bool NextBool(int oneIn)
        {
            return NextInt(oneIn) == 0;
        }

        public byte NextByte()
        {
            return (byte)(NextBits() >> 56);
        }

        /// <summary>
        /// A unit vector in a uniformly random direction.
        /// </summary>
        public Vector2 NextDirection()
        {
            float angle = NextFloat() * MathHelper.TwoPi;
            return new Vector2((float)System.Math.Cos(angle), (float)System.Math.Sin(angle));
        }

        /// <summary>
        /// A point spread evenly over the circle's area.
        /// </summary>
        public Vector2 NextPointInCircle(Vector2 center, float radius)
        {
            float distance = radius * (float)System.Math.Sqrt(NextFloat());
            return center + NextDirection() * distance;
        }
    }
}
