/*
 * Queued tasks wait in one linked list guarded by a lock on that list. QueueTask starts a new
 * worker only while fewer than the limit are active. Each worker takes tasks from the front until
 * the list is empty, then retires and lowers the count. A thread-static marker records which
 * scheduler a thread is currently draining for, so only this scheduler's own workers may run its
 * tasks inline. The list and the worker count change only together under the same lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garvivo.Network
{
    /// <summary>
    /// A task scheduler that runs at most a given number of tasks at once, in the order they were queued.
    /// The workers run on the wrapped task factory if one is given, otherwise on the thread pool.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        /// <summary>
        /// Set while ProcessItems runs on a thread; the previous value is restored afterwards so
        /// the thread's earlier owner is not lost.
        /// </summary>
        [ThreadStatic]
        private static LimitedConcurrencyLevelTaskScheduler _processingScheduler;

        private readonly LinkedList<Task> _tasks = new LinkedList<Task>();
        private readonly int _maxDegreeOfParallelism;
        private readonly TaskFactory _wrappedFactory;
        /// <summary>
        /// Workers started and not yet retired; changed only under the lock on _tasks and never
        /// above _maxDegreeOfParallelism.
        /// </summary>
        private int _delegatesQueuedOrRunning;

        public LimitedConcurrencyLevelTaskScheduler(int maxDegreeOfParallelism, TaskFactory wrappedFactory = null)
        {
            if (maxDegreeOfParallelism < 1)
                throw new ArgumentOutOfRangeException(nameof(maxDegreeOfParallelism));
            _maxDegreeOfParallelism = maxDegreeOfParallelism;
            _wrappedFactory = wrappedFactory;
        }

        public sealed override int MaximumConcurrencyLevel => _maxDegreeOfParallelism;

        protected sealed override void QueueTask(Task task)
        {
            lock (_tasks)
            {
                _tasks.AddLast(task);
                // Example: with a limit of 2 and two workers busy, a third task only joins the
                // list, and a running worker picks it up later.
                if (_delegatesQueuedOrRunning < _maxDegreeOfParallelism)
                {
                    ++_delegatesQueuedOrRunning;
                    NotifyWorkerPendingWork();
                }
            }
        }

        private void NotifyWorkerPendingWork()
        {
            if (_wrappedFactory != null)
                _wrappedFactory.StartNew(ProcessItems);
            else
                ThreadPool.UnsafeQueueUserWorkItem(_ => ProcessItems(), null);
        }

        private void ProcessItems()
        {
            var previous = _processingScheduler;
            _processingScheduler = this;
            try
            {
                while (true)
                {
                    Task item;
                    lock (_tasks)
                    {
                        // The count drops under the same lock as the empty check, so a racing
                        // QueueTask either has its task taken by this worker or sees room to start
                        // a new one.
                        if (_tasks.Count == 0)
                        {
                            --_delegatesQueuedOrRunning;
                            break;
                        }
                        item = _tasks.First.Value;
                        _tasks.RemoveFirst();
                    }
                    TryExecuteTask(item);
                }
            }
            finally
            {
                _processingScheduler = previous;
            }
        }

        protected sealed override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Only a thread already running our work may run another of our tasks inline; an ordered
            // scheduler (one at a time) never runs a task out of turn.
            if (_processingScheduler != this || _maxDegreeOfParallelism == 1)
                return false;
            // A task already in the list is removed first so no worker runs it again; if removal
            // fails, a worker has already taken it.
            if (taskWasPreviouslyQueued && !TryDequeue(task))
                return false;
            return TryExecuteTask(task);
        }

        protected sealed override bool TryDequeue(Task task)
        {
            lock (_tasks)
                return _tasks.Remove(task);
        }

        protected sealed override IEnumerable<Task> GetScheduledTasks()
        {
            var lockTaken = false;
            try
            {
                // If the lock is busy, the snapshot is refused with NotSupportedException instead
                // of waiting for the lock.
                Monitor.TryEnter(_tasks, ref lockTaken);
                if (lockTaken)
                    return _tasks.ToArray();
                throw new NotSupportedException();
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(_tasks);
            }
        }
    }
}
