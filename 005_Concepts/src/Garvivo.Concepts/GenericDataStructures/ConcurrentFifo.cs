/*
 * Queues items from many threads without locks and hands them all back at once, in enqueue order.
 */
using System.Collections.Generic;
using System.Threading;

namespace Garvivo.Concepts.GenericDataStructures
{
    public class ConcurrentFifo<T>
    {
        Queue<T> _baseQueue;

        public void Enqueue(T item)
        {
            Queue<T> original, newqueue;
            do
            {
                original = _baseQueue;
                // Each attempt copies the whole queue, so a published queue is never changed; it
                // retries if another thread swapped in a queue first.
                newqueue = original != null ? new Queue<T>(original) : new Queue<T>(1);

                newqueue.Enqueue(item);

            } while (Interlocked.CompareExchange(ref _baseQueue, newqueue, original) != original);
        }
        public IEnumerable<T> DequeueAll()
        {
            // Returns null if nothing was enqueued since the last drain.
            return Interlocked.Exchange(ref _baseQueue, null);
        }
    }
}
