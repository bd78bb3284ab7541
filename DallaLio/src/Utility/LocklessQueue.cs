namespace DallaLio.Utility
{
    using System;
    using System.Threading;

    /// <summary>
    /// A fixed-size ring queue for one producer and one consumer thread, without locks: only the
    /// producer moves the enqueue index and only the consumer moves the dequeue index. Several
    /// producers must lock around Enqueue themselves.
    /// </summary>
    public class LocklessQueue<T>
    {
        private T[] elements;
        private int size;
        private int enqueueTarget;
        private int dequeueTarget;

        public LocklessQueue(int size)
        {
            // One spare slot keeps a full queue from looking empty.
            this.size = size + 1;
            this.elements = new T[this.size];
        }

        public bool Empty
        {
            get
            {
                return Volatile.Read(ref this.enqueueTarget) == Volatile.Read(ref this.dequeueTarget);
            }
        }

        public int Count
        {
            get
            {
                int diff = Volatile.Read(ref this.enqueueTarget) - Volatile.Read(ref this.dequeueTarget);
                if (diff < 0)
                {
                    diff += this.size;
                }
                return diff;
            }
        }

        public void Enqueue(T element)
        {
            int target = this.enqueueTarget;
            int newTarget = (target + 1) % this.size;
            if (newTarget == Volatile.Read(ref this.dequeueTarget))
            {
                throw new OutOfMemoryException("Not enough space in this LocklessQueue");
            }

            // The element is stored before the index moves, so the consumer never sees an empty
            // slot.
            this.elements[target] = element;
            Volatile.Write(ref this.enqueueTarget, newTarget);
        }

        /// <summary>
        /// The element Dequeue would return, without removing it; the default value when empty.
        /// </summary>
        public T Top
        {
            get
            {
                return this.elements[Volatile.Read(ref this.dequeueTarget)];
            }
        }

        public T Dequeue()
        {
            int target = this.dequeueTarget;
            if (target == Volatile.Read(ref this.enqueueTarget))
            {
                throw new InvalidOperationException("No elements in LocklessQueue.");
            }

            T element = this.elements[target];
            this.elements[target] = default(T);
            Volatile.Write(ref this.dequeueTarget, (target + 1) % this.size);
            return element;
        }
    }
}
