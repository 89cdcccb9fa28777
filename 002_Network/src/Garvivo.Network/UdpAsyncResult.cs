/*
 * Completion record for UdpStream reads and writes: the stream fills Read, calls Complete once,
 * and waiters block on the ManualResetEvent until then. Complete and Dispose can race across
 * threads, so completion is first-call-wins and signalling tolerates a closed handle.
 */
using System;
using System.Threading;

namespace Garvivo.Network
{
    /// <summary>
    /// The asynchronous result of a read or write on a message-framed stream (UdpStream, RelayStream).
    /// </summary>
    internal sealed class UdpAsyncResult : IAsyncResult, IDisposable
    {
        /// <summary>
        /// Starts unsignalled; set exactly once by the first Complete.
        /// </summary>
        private readonly ManualResetEvent _waitHandle = new ManualResetEvent(false);
        private bool _completed;
        private bool _completedSynchronously;

        public UdpAsyncResult(object state)
        {
            AsyncState = state;
        }

        /// <summary>
        /// Bytes read into the caller's buffer.
        /// </summary>
        public int Read { get; set; }

        public object AsyncState { get; }

        public WaitHandle AsyncWaitHandle => _waitHandle;

        public bool CompletedSynchronously
        {
            get
            {
                lock (this)
                {
                    return _completedSynchronously;
                }
            }
        }

        public bool IsCompleted
        {
            get
            {
                lock (this)
                {
                    return _completed;
                }
            }
        }

        public void Complete(bool completedSynchronously)
        {
            lock (this)
            {
                // Later calls are ignored, so the first caller decides CompletedSynchronously.
                if (_completed)
                {
                    return;
                }
                _completed = true;
                _completedSynchronously = completedSynchronously;
            }
            // The handle may already be closed by EndRead or EndWrite; signalling it then is
            // skipped.
            try
            {
                _waitHandle.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            _waitHandle.Close();
        }
    }
}
