/*
 * Presents one relayed peer as a Stream over the listener's relay connection. Writes are split
 * into chunks of at most 768 bytes and sent as one RelayedData message each. Reads are served from
 * an internal buffer filled by HandleData; when the buffer is empty, a single pending asynchronous
 * read is parked and the next HandleData completes it. The synchronous Read and Write wrap the
 * Begin methods with a 30 second wait. Close notifies the relay, removes the stream from the
 * listener and completes any pending read, all read and close state being guarded by _syncRoot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Garvivo.Network
{
    internal class RelayStream : Stream
    {
        /// <summary>
        /// Upper bound, in bytes, on the payload of each outgoing RelayedData message.
        /// </summary>
        private const int RelayMaximumMessageSize = 768;
        private readonly string _destination;
        private readonly bool _isDestinationCode;
        private readonly RelayListener _listener;
        /// <summary>
        /// These fields, together with _asyncReadResult, describe the one pending read set by
        /// BeginRead. A null _asyncReadResult means no read is pending, and a later BeginRead on an
        /// empty buffer replaces it.
        /// </summary>
        private byte[] _asyncReadBuffer;
        private AsyncCallback _asyncReadCallback;
        private int _asyncReadCount;
        private int _asyncReadOffset;
        private UdpAsyncResult _asyncReadResult;
        private bool _closed;
        private Exception _closedException;
        /// <summary>
        /// Holds received bytes not yet read. Only the first _readBufferPos bytes are valid, and
        /// the array grows on demand but is never shrunk.
        /// </summary>
        private byte[] _readBuffer = new byte[1024];
        private int _readBufferPos;
        private readonly object _syncRoot = new object();

        public RelayStream(RelayListener listener, string destination, bool isDestinationCode)
        {
            _listener = listener;
            _destination = destination;
            _isDestinationCode = isDestinationCode;
        }

        public override bool CanSeek => false;

        public override long Length => 0;

        public override long Position
        {
            get { return 0; }
            set { }
        }

        public override bool CanRead
        {
            get
            {
                lock (_syncRoot)
                {
                    return !_closed;
                }
            }
        }

        public override bool CanWrite
        {
            get
            {
                lock (_syncRoot)
                {
                    return !_closed;
                }
            }
        }

        public bool DataAvailable
        {
            get
            {
                lock (_syncRoot)
                {
                    // True only when unread bytes are buffered. A pending read that took a whole
                    // message leaves this false.
                    return !_closed && _readBufferPos > 0;
                }
            }
        }

        /// <summary>
        /// Example: count 2000 yields chunks of 768, 768 and 464 bytes, each a fresh copy; count 0
        /// yields an empty list.
        /// </summary>
        private static List<byte[]> GenerateMessages(byte[] buffer, int offset, int count)
        {
            var msgs = new List<byte[]>();
            var bytesLoaded = 0;
            while (bytesLoaded < count)
            {
                var dataSize = count - bytesLoaded;
                if (dataSize > RelayMaximumMessageSize)
                {
                    dataSize = RelayMaximumMessageSize;
                }
                var data = new byte[dataSize];
                Array.Copy(buffer, offset + bytesLoaded, data, 0, dataSize);
                bytesLoaded += dataSize;
                msgs.Add(data);
            }
            return msgs;
        }

        #region IDisposable, Stream

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new System.NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new System.NotImplementedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Blocks up to 30000 ms. On timeout the pending read is cleared and IOException is
            // thrown only if it is still this read; if HandleData or Close completed it meanwhile,
            // its Read count is returned.
            var iar = (UdpAsyncResult)BeginRead(buffer, offset, count, null, null);
            if (!iar.AsyncWaitHandle.WaitOne(30000))
            {
                lock (_syncRoot)
                {
                    if (_asyncReadResult == iar)
                    {
                        _asyncReadBuffer = null;
                        _asyncReadCallback = null;
                        _asyncReadCount = 0;
                        _asyncReadOffset = 0;
                        _asyncReadResult = null;
                        throw new IOException("Synchronous read timeout.");
                    }
                }
            }
            return iar.Read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var iar = BeginWrite(buffer, offset, count, null, null);
            // Waits until every chunk has been handed to the connection or the stream has closed.
            // A timeout throws but does not stop the sends already under way.
            if (!iar.AsyncWaitHandle.WaitOne(30000))
            {
                throw new IOException("Synchronous write timeout.");
            }
        }

        /// <summary>
        /// The end point is built before locking. A second call returns inside the lock, so the
        /// relay disconnect and StreamClosed happen only once.
        /// </summary>
        public override void Close()
        {
            var relayEndPoint = new RelayEndPoint();
            if (_isDestinationCode)
            {
                relayEndPoint.RelayCode = _destination;
            }
            else
            {
                relayEndPoint.RemoteEndPoint = _destination;
            }
            AsyncCallback callback = null;
            lock (_syncRoot)
            {
                if (_closed)
                {
                    return;
                }
                _closed = true;
                // A pending read is completed with a Read of zero, because HandleData clears any
                // read it fills. EndRead on it then throws the Connection closed IOException.
                if (_asyncReadResult != null && _asyncReadCount >= 0)
                {
                    _asyncReadResult.Complete(false);
                    callback = _asyncReadCallback;
                }
                if (_closedException == null)
                {
                    _closedException = new IOException("Connection closed.");
                }
            }
            // Sent after the lock is released. StreamClosed then drops the listener's key, which
            // can close the listener if it was waiting for its last stream.
            _listener.WriteMessage(MessageType.RelayDisconnect, relayEndPoint, null, false);
            _listener.StreamClosed(_destination);
            if (callback != null)
            {
                // The read callback runs on the listener's IO task factory, and its exceptions are
                // swallowed.
                _listener.IoTaskFactory.StartNew(() =>
                {
                    try
                    {
                        callback(_asyncReadResult);
                    }
                    catch
                    {
                    }
                });
            }
        }

        #endregion IDisposable, Stream

        /// <summary>
        /// Called by the listener with one relayed message. A pending read takes up to its
        /// requested count and is completed and cleared; the rest of the bytes are appended to the
        /// buffer.
        /// </summary>
        public void HandleData(byte[] data)
        {
            Trace.WriteLine($"DEBUG: RelayStream.HandleData called with {data.Length} bytes");
            if (data.Length == 0)
            {
                Trace.WriteLine("DEBUG: RelayStream.HandleData - empty data, returning");
                return;
            }
            AsyncCallback callback = null;
            UdpAsyncResult iar = null;
            var dataPos = 0;
            lock (_syncRoot)
            {
                if (_asyncReadResult != null && _asyncReadCount >= 0)
                {
                    // Example: a pending read of 100 bytes and a 300-byte message copy 100 bytes
                    // into the caller's buffer, and the other 200 go to _readBuffer.
                    var bytesLoaded = _asyncReadCount > data.Length ? data.Length : _asyncReadCount;
                    if (bytesLoaded > 0)
                    {
                        Array.Copy(data, dataPos, _asyncReadBuffer, _asyncReadOffset, bytesLoaded);
                        dataPos += bytesLoaded;
                        _asyncReadOffset += bytesLoaded;
                        _asyncReadCount -= bytesLoaded;
                    }
                    iar = _asyncReadResult;
                    iar.Read += bytesLoaded;
                    if (!iar.IsCompleted)
                    {
                        iar.Complete(false);
                    }
                    if (_asyncReadCallback != null)
                    {
                        callback = _asyncReadCallback;
                    }
                    // Clearing here sends the next delivery straight to the buffer until BeginRead
                    // parks another read.
                    _asyncReadBuffer = null;
                    _asyncReadCallback = null;
                    _asyncReadCount = 0;
                    _asyncReadOffset = 0;
                    _asyncReadResult = null;
                    Trace.WriteLine($"DEBUG: RelayStream.HandleData - triggered async read callback for {bytesLoaded} bytes (count=0 means data available signal)");
                }
                
                // Always buffer leftover data, regardless of whether async read was active
                if (_readBufferPos + data.Length - dataPos > _readBuffer.Length)
                {
                    // The buffer doubles while under 2000 bytes, otherwise grows by half, and
                    // never to less than needed. Example: at 1024 with 100 buffered and 1500
                    // arriving, it grows to 2048; at 3000 with 2900 buffered and 200 arriving, it
                    // grows to 4500.
                    var newSize = _readBuffer.Length*3/2;
                    if (_readBuffer.Length < 2000)
                    {
                        newSize = _readBuffer.Length*2;
                    }
                    if (newSize < _readBufferPos + data.Length - dataPos)
                    {
                        newSize = _readBufferPos + data.Length - dataPos;
                    }
                    System.Array.Resize(ref _readBuffer, newSize);
                }
                Array.Copy(data, dataPos, _readBuffer, _readBufferPos, data.Length - dataPos);
                _readBufferPos += (data.Length - dataPos);
                Trace.WriteLine($"DEBUG: RelayStream.HandleData - copied {data.Length - dataPos} bytes to read buffer, new pos: {_readBufferPos}");
            }
            
            if (callback != null)
            {
                Trace.WriteLine($"DEBUG: RelayStream.HandleData - triggering async read callback");
            }
            else
            {
                Trace.WriteLine($"DEBUG: RelayStream.HandleData - no callback to trigger, data buffered (this will be handled by DataAvailable property)");
            }
            
            if (callback != null)
            {
                // The read callback runs after the lock is released, on the IO task factory, and
                // its exceptions are swallowed.
                _listener.IoTaskFactory.StartNew(() =>
                {
                    try
                    {
                        callback(iar);
                    }
                    catch
                    {
                    }
                });
            }
        }

        /// <summary>
        /// With buffered bytes, the read completes at once and its callback runs on the calling
        /// thread; otherwise the request is parked for HandleData. On a closed stream, the stored
        /// exception is thrown and the new result is disposed.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback,
            object state)
        {
            Trace.WriteLine($"DEBUG: RelayStream.BeginRead called - count: {count}, callback: {callback != null}, readBufferPos: {_readBufferPos}");
            var iar = new UdpAsyncResult(state);
            try
            {
                var signalRead = false;
                lock (_syncRoot)
                {
                    if (_closed)
                    {
                        throw _closedException;
                    }
                    if (_readBufferPos > 0)
                    {
                        var bytesRead = count > _readBufferPos ? _readBufferPos : count;
                        Array.Copy(_readBuffer, 0, buffer, offset, bytesRead);
                        // Shifts the unread remainder to the front, so buffered data always starts
                        // at index 0.
                        Array.Copy(_readBuffer, bytesRead, _readBuffer, 0, _readBufferPos - bytesRead);
                        _readBufferPos -= bytesRead;
                        iar.Read = bytesRead;
                        iar.Complete(true);
                        signalRead = true;
                        Trace.WriteLine($"DEBUG: RelayStream.BeginRead - returning {bytesRead} bytes immediately from buffer");
                    }
                    else
                    {
                        _asyncReadBuffer = buffer;
                        _asyncReadCallback = callback;
                        _asyncReadCount = count;
                        _asyncReadOffset = offset;
                        _asyncReadResult = iar;
                        Trace.WriteLine($"DEBUG: RelayStream.BeginRead - no data available, setting up async read callback");
                    }
                }
                if (signalRead && callback != null)
                {
                    callback(iar);
                }
                return iar;
            }
            catch
            {
                iar.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Waits for completion and disposes the result. If the stream has closed by then, the
        /// stored exception is thrown instead of returning the byte count.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            var iar = asyncResult as UdpAsyncResult;
            if (iar == null)
            {
                throw new System.ArgumentException("asyncResult not from this object.");
            }
            iar.AsyncWaitHandle.WaitOne();
            var read = iar.Read;
            iar.Dispose();

            lock (_syncRoot)
            {
                if (_closed)
                {
                    throw _closedException;
                }
            }
            return read;
        }

        /// <summary>
        /// The data is chunked up front, and the loop sends chunks while WriteMessage returns true.
        /// send is also passed as the messageQueued callback, so a false return stops the loop
        /// until that callback is invoked; called with true, it completes the write without sending
        /// the rest.
        /// </summary>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback,
            object state)
        {
            Trace.WriteLine($"DEBUG: RelayStream.BeginWrite called - count: {count}, offset: {offset}");
            // Writes under 200 bytes are traced as hex.
            if (count < 200)
            {
                var dataToLog = new byte[count];
                Array.Copy(buffer, offset, dataToLog, 0, count);
                var hexString = BitConverter.ToString(dataToLog).Replace("-", " ");
                Trace.WriteLine($"DEBUG: RelayStream.BeginWrite - data ({count} bytes): {hexString}");
            }
            var iar = new UdpAsyncResult(state);
            var msgs = GenerateMessages(buffer, offset, count);
            var nextMsg = 0;
            lock (_syncRoot)
            {
                if (_closed)
                {
                    throw _closedException;
                }
            }
            Action<bool> send = null;
            send = closed =>
            {
                RelayedData rd;
                do
                {
                    // This one branch handles both the normal end and closure; a zero-byte write
                    // completes here on the first pass.
                    if (closed || nextMsg >= msgs.Count)
                    {
                        iar.Complete(false);
                        if (callback != null)
                        {
                            _listener.IoTaskFactory.StartNew(() =>
                            {
                                try
                                {
                                    callback(iar);
                                }
                                catch
                                {
                                }
                            });
                        }
                        return;
                    }
                    rd = new RelayedData {Destination = new RelayEndPoint(), Data = msgs[nextMsg]};
                    if (_isDestinationCode)
                    {
                        rd.Destination.RelayCode = _destination;
                    }
                    else
                    {
                        rd.Destination.RemoteEndPoint = _destination;
                    }
                    // Advanced before WriteMessage, so a resumed send starts at the next unsent
                    // chunk.
                    nextMsg++;
                } while (_listener.WriteMessage(MessageType.RelayedData, rd, send, false));
            };
            send(false);
            return iar;
        }

        /// <summary>
        /// Waits, disposes the result, and throws if the stream closed meanwhile; a result of any
        /// other type fails the cast.
        /// </summary>
        public override void EndWrite(IAsyncResult asyncResult)
        {
            asyncResult.AsyncWaitHandle.WaitOne();
            ((UdpAsyncResult)asyncResult).Dispose();

            lock (_syncRoot)
            {
                if (_closed)
                {
                    throw _closedException;
                }
            }
        }
    }
}
