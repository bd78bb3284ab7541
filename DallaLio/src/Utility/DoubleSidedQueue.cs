namespace DallaLio.Utility
{
    using System;

    /// <summary>
    /// Represents a Queue that is capable of DeEnqueueing in LIFO and FIFO, can support enqueueing in LIFO, and does not support enqueuing in FIFO.
    /// </summary>
    public class DoubleSidedQueue<T>
    {
        private T[] elements;
        private int size;
        private int enqueueTarget;
        private int dequeueTarget;

        public DoubleSidedQueue(int size)
        {
            // One spare slot lets the queue hold size items. For size 3, the array has 4 slots and
            // holds at most 3.
            this.size = size + 1;
            this.elements = new T[this.size];
        }

        /// <summary>
        /// Denotes whether or not the stack is empty.
        /// </summary>
        public bool Empty
        {
            get
            {
                return this.enqueueTarget == this.dequeueTarget;
            }
        }

        /// <summary>
        /// The number of elements in the stack.
        /// </summary>
        public int Count
        {
            get
            {
                // The result is wrapped into 0..size-1. For 5 slots with enqueue 1 and dequeue 3,
                // this gives 5 + (1 - 3) = 3.
                int diff = this.enqueueTarget - this.dequeueTarget;

                if (diff < 0)
                {
                    diff = this.size + diff;
                }

                return diff;
            }
        }

        /// <summary>
        /// Add a new element to the top of the stack.
        /// </summary>
        public void EnqueueFront(T element)
        {
            int newDequeueTarget = this.dequeueTarget - 1;

            if (newDequeueTarget < 0)
            {
                newDequeueTarget = this.size - 1;
            }

            // Reaching enqueueTarget would make the full queue look empty, so that slot stays
            // free.
            if (newDequeueTarget == this.enqueueTarget)
            {
                throw new OutOfMemoryException("Not enough space in this DoubleSidedQueue");
            }

            this.elements[newDequeueTarget] = element;
            this.dequeueTarget = newDequeueTarget;
        }

        /// <summary>
        /// Add a new element to the bottom of the stack.
        /// </summary>
        public void Enqueue(T element)
        {
            int newEnqueueTarget = (this.enqueueTarget + 1) % this.size;
            if (newEnqueueTarget == this.dequeueTarget)
            {
                throw new OutOfMemoryException("Not enough space in this DoubleSidedQueue");
            }

            this.elements[this.enqueueTarget] = element;
            this.enqueueTarget = newEnqueueTarget;
        }

        /// <summary>
        /// Remove the element at the bottom of the stack.
        /// </summary>
        public T Dequeue()
        {
            if (this.dequeueTarget == this.enqueueTarget)
            {
                throw new InvalidOperationException("No elements in DoubleSidedQueue.");
            }

            T dequeued = this.elements[this.dequeueTarget];
            // Clearing the slot drops the array's reference to the item.
            this.elements[this.dequeueTarget] = default(T);

            this.dequeueTarget = (this.dequeueTarget + 1) % this.size;

            return dequeued;
        }

        /// <summary>
        /// Access an element based on its index in the stack.
        /// </summary>
        public T this[int index]
        {
            get
            {
                // Index is not range checked. It must be in 0..Count-1, otherwise an empty slot or
                // a stale slot is read.
                index += this.dequeueTarget;

                if (index >= this.size)
                {
                    index -= this.size;
                }

                return this.elements[index];
            }
        }

        public T Top
        {
            get
            {
                // On an empty queue this returns the default value instead of throwing.
                return this.elements[this.dequeueTarget];
            }
        }
    }
}
