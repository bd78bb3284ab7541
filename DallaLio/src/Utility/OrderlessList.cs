namespace DallaLio.Utility
{
    using System;

    /// <summary>
    /// An array-backed list that does not keep its order: removing an item moves the last item
    /// into the freed slot, so removal takes constant time. The array doubles when it is full.
    /// </summary>
    public class OrderlessList<T>
    {
        private T[] items;
        private int length;

        public OrderlessList(int capacity)
        {
            this.items = new T[capacity];
        }

        /// <summary>
        /// Number of items in the list.
        /// </summary>
        public int Length
        {
            get
            {
                return this.length;
            }
        }

        /// <summary>
        /// Index is not range checked against Length.
        /// </summary>
        public T this[int index]
        {
            get
            {
                return this.items[index];
            }
        }

        public void Add(T item)
        {
            if (this.length == this.items.Length)
            {
                Array.Resize(ref this.items, System.Math.Max(4, this.items.Length * 2));
            }

            this.items[this.length] = item;
            this.length++;
        }

        /// <summary>
        /// Removes the item at index; the last item takes its place.
        /// </summary>
        public void Remove(int index)
        {
            this.length--;
            this.items[index] = this.items[this.length];
            // Clearing the old last slot drops the array's reference to the moved item.
            this.items[this.length] = default(T);
        }

        /// <summary>
        /// Removes and returns the item at index; the last item takes its place.
        /// </summary>
        public T RemoveAndPullLast(int index)
        {
            T item = this.items[index];
            this.Remove(index);
            return item;
        }

        /// <summary>
        /// Removes and returns the last item.
        /// </summary>
        public T PullOne()
        {
            this.length--;
            T item = this.items[this.length];
            this.items[this.length] = default(T);
            return item;
        }

        public void Clear()
        {
            Array.Clear(this.items, 0, this.length);
            this.length = 0;
        }

        /// <summary>
        /// Puts the items in a random order drawn from rand (Fisher-Yates).
        /// </summary>
        public void Shuffle(ref SmallRandom rand)
        {
            for (int i = this.length - 1; i > 0; i--)
            {
                int j = rand.NextInt(0, i);
                T swap = this.items[i];
                this.items[i] = this.items[j];
                this.items[j] = swap;
            }
        }
    }
}
