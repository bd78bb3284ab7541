namespace DallaLio.Utility
{
    using System;

    /// <summary>
    /// A pool of reusable items. Items in use sit at the front of the array and free items behind
    /// them; each item's PoolIndex is its slot, so Return swaps it behind the used ones in constant
    /// time. When every item is in use, Get builds a new one with the initializer.
    /// </summary>
    public class Pool<T> where T : class, IPoolItem
    {
        private T[] items;
        private int created;
        private int used;
        private PoolInitializeDelegate<T> initializer;

        /// <summary>
        /// Builds size items up front.
        /// </summary>
        public Pool(int size, PoolInitializeDelegate<T> initializer)
        {
            this.initializer = initializer;
            this.items = new T[System.Math.Max(size, 1)];
            for (int i = 0; i < size; i++)
            {
                this.Create();
            }
        }

        private void Create()
        {
            if (this.created == this.items.Length)
            {
                Array.Resize(ref this.items, this.items.Length * 2);
            }

            T item = this.initializer();
            item.PoolIndex = this.created;
            this.items[this.created] = item;
            this.created++;
        }

        /// <summary>
        /// Hands out a free item. Locked, because items are taken and returned from worker threads.
        /// </summary>
        public T Get()
        {
            lock (this)
            {
                if (this.used == this.created)
                {
                    this.Create();
                }

                T item = this.items[this.used];
                this.used++;
                return item;
            }
        }

        /// <summary>
        /// Gives an item back. It must have come from this pool's Get and not been returned since.
        /// </summary>
        public void Return(T item)
        {
            lock (this)
            {
                this.used--;
                int index = item.PoolIndex;
                T last = this.items[this.used];

                this.items[index] = last;
                last.PoolIndex = index;
                this.items[this.used] = item;
                item.PoolIndex = this.used;
            }
        }
    }
}
