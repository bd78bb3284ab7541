namespace DallaLio.Utility
{
    /// <summary>
    /// Random ints from min to max (both included) that never repeat the previous result, so the
    /// same choice is not made twice in a row. The generator is copied in and runs on by itself.
    /// </summary>
    public class FilteredRandomInts
    {
        private SmallRandom rand;
        private int min;
        private int max;
        private int last;
        private bool hasLast;

        public FilteredRandomInts(SmallRandom rand, int min, int max)
        {
            this.rand = rand;
            this.min = min;
            this.max = max;
        }

        public int Next()
        {
            int result;
            if (!this.hasLast || this.max <= this.min)
            {
                result = this.rand.NextInt(this.min, this.max);
            }
            else
            {
                // One value fewer is drawn and the previous result is skipped over.
                result = this.rand.NextInt(this.min, this.max - 1);
                if (result >= this.last)
                {
                    result++;
                }
            }

            this.last = result;
            this.hasLast = true;
            return result;
        }
    }
}
