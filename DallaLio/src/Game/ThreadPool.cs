/*
 * Runs background jobs on three asset threads and four work threads, and each thread owns one
 * queue and one auto-reset event. Enqueueing picks the queue holding the fewest items, adds the
 * item and signals that queue's event, which wakes its thread to drain the queue. Work items are
 * also counted, so WaitForWorkComplete can block until every one has run. The threads loop forever
 * until Disposal aborts them.
 */
using System;
using System.Threading;
using DallaLio.Utility;

namespace DallaLio.Game
{
    public class ThreadPool : Unfinalizeable
    {
        private const int NumQueues = 3;
        private const int NumWorkQueues = 4;

        private int curThreadIndex = 0;
        private int curWorkThreadIndex = 0;

        private LocklessQueue<IAssetThreadItem>[] queues = new LocklessQueue<IAssetThreadItem>[NumQueues];
        private Thread[] threads = new Thread[NumQueues];
        private EventWaitHandle[] events = new EventWaitHandle[NumQueues];

        private LocklessQueue<IWorkThreadItem>[] workQueues = new LocklessQueue<IWorkThreadItem>[NumWorkQueues];
        private Thread[] workThreads = new Thread[NumWorkQueues];
        private EventWaitHandle[] workEvents = new EventWaitHandle[NumWorkQueues];

        private EventWaitHandle noWorkLeft;
        private int workCount = 0;

        /// <summary>
        /// Sums the asset queues only. An item is removed only after its Run returns, so items that
        /// are still running are included.
        /// </summary>
        public int Count
        {
            get
            {
                int ret = 0;
                for (int i = 0; i < queues.Length; ++i)
                    ret += queues[i].Count;
                return ret;
            }
        }

        public ThreadPool()
        {
            // Starts signaled so WaitForWorkComplete returns at once when no work is queued.
            noWorkLeft = new ManualResetEvent(true);
            for (int i = 0; i < NumQueues; ++i)
            {
                queues[i] = new LocklessQueue<IAssetThreadItem>(500);
                events[i] = new AutoResetEvent(false);
                threads[i] = new Thread(AssetThread);
                threads[i].Start();
            }

            for (int i = 0; i < NumWorkQueues; ++i)
            {
                workQueues[i] = new LocklessQueue<IWorkThreadItem>(500);
                workEvents[i] = new AutoResetEvent(false);
                workThreads[i] = new Thread(WorkThread);
                workThreads[i].Start();
            }
        }

        protected override void Disposal()
        {
            for (int i = 0; i < NumQueues; ++i)
                threads[i].Abort();
            for (int i = 0; i < NumWorkQueues; ++i)
                workThreads[i].Abort();
        }

        public void EnqueueWork(IWorkThreadItem item)
        {
            // The counter rises before the item is queued, and under the lock the workers use to
            // decrement, so the count cannot hit zero and set the event while this item is still
            // pending.
            lock (noWorkLeft)
            {
                ++workCount;
                noWorkLeft.Reset();
            }

            int whichQueue;
            int smallestQueue;
            // Ties go to the lowest index: counts 2, 1, 1, 3 pick queue 1.
            lock (workQueues)
            {
                whichQueue = 0;
                smallestQueue = workQueues[0].Count;
                for (int i = 1; i < NumWorkQueues; ++i)
                {
                    int count = workQueues[i].Count;
                    if (count < smallestQueue)
                    {
                        whichQueue = i;
                        smallestQueue = count;
                    }
                }
                workQueues[whichQueue].Enqueue(item);
                workEvents[whichQueue].Set();
            }
        }

        public void WaitForWorkComplete()
        {
            // Returns when workCount is back to zero; any later EnqueueWork resets the event
            // again.
            noWorkLeft.WaitOne();
        }

        public void EnqueueAsset(IAssetThreadItem item)
        {
            if (item is IWorkThreadItem)
            {
                throw new Exception("Can't Enqueue an IWorkThreadItem as an asset");
            }

            int whichQueue;
            int smallestQueue;
            lock (queues)
            {
                whichQueue = 0;
                smallestQueue = queues[0].Count;
                for (int i = 1; i < NumQueues; ++i)
                {
                    int count = queues[i].Count;
                    if (count < smallestQueue)
                    {
                        whichQueue = i;
                        smallestQueue = count;
                    }
                }
                queues[whichQueue].Enqueue(item);
                events[whichQueue].Set();
            }
        }

        private void AssetThread()
        {
            // Each thread claims the next queue index once at startup, so the per-pool counter must
            // match the order threads were created and is never reset.
            int whichQueue = Interlocked.Increment(ref curThreadIndex) - 1;

            while (true)
            {
                events[whichQueue].WaitOne();
                // Several Set calls made while the thread is busy wake it only once, so it drains
                // the queue until empty to leave nothing behind.
                while (!queues[whichQueue].Empty)
                {
                    var item = queues[whichQueue].Top;
                    item.Run();

                    if (item is IWorkThreadItem)
                    {
                        lock (noWorkLeft)
                        {
                            --workCount;
                            if (workCount == 0)
                                noWorkLeft.Set();
                        }
                    }

                    queues[whichQueue].Dequeue();
                }
            }
        }

        private void WorkThread()
        {
            int whichQueue = Interlocked.Increment(ref curWorkThreadIndex) - 1;

            while (true)
            {
                workEvents[whichQueue].WaitOne();
                while (!workQueues[whichQueue].Empty)
                {
                    var item = workQueues[whichQueue].Top;
                    item.Run();

                    // Decremented only after Run returns, so waiters are released when the last
                    // item has finished, not merely when it has been taken.
                    lock (noWorkLeft)
                    {
                        --workCount;
                        if (workCount == 0)
                            noWorkLeft.Set();
                    }
                    
                    workQueues[whichQueue].Dequeue();
                }
            }
        }
    }
}
