using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// Paces requests so that at most a given number start in any interval.
    /// </summary>
    internal class RequestThrottle
    {
        private readonly TimeSpan _interval;

        private readonly int _maxRequests;

        private readonly Stopwatch _clock = Stopwatch.StartNew();

        // Start times of the latest requests (at most _maxRequests of them), oldest first.
        private readonly Queue<TimeSpan> _starts = new Queue<TimeSpan>();

        /// <summary>
        /// maxRequests must be at least 1. With 0 the first call dequeues from an empty queue and
        /// throws.
        /// </summary>
        public RequestThrottle(int intervalMilliseconds, int maxRequests)
        {
            _interval = TimeSpan.FromMilliseconds(intervalMilliseconds);
            _maxRequests = maxRequests;
        }

        /// <summary>
        /// Completes when the caller may start its request.
        /// </summary>
        public Task ThrottleRequest()
        {
            TimeSpan delay;
            lock (_starts)
            {
                TimeSpan now = _clock.Elapsed;
                TimeSpan start = now;
                if (_starts.Count >= _maxRequests)
                {
                    // Once the queue is full, a start can be no earlier than the oldest start plus
                    // the interval. With 2 per 1000 ms and starts at 0 and 100 ms, a call at 300
                    // ms gets 1000 ms.
                    TimeSpan earliest = _starts.Dequeue() + _interval;
                    if (earliest > start)
                        start = earliest;
                }
                // The scheduled start is queued, not the call time, so later callers wait behind
                // it.
                _starts.Enqueue(start);
                delay = start - now;
            }

            return delay > TimeSpan.Zero ? Task.Delay(delay) : Task.CompletedTask;
        }
    }
}
