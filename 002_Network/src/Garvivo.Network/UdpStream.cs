/*
 * Writes become Data messages in _sendQueue. FillWindow numbers them into _inFlight once
 * connected, HandleAcknowledge clears slots and advances _oldestUnacked, and OnTimer resends
 * overdue ones, pings and enforces timeouts. Incoming datagrams reach HandleMessages, which
 * reorders Data through _earlyArrivals and passes contiguous payloads to Deliver, into a waiting
 * BeginRead or the growable _readBuffer. All state is guarded by _syncRoot; datagrams are sent and
 * user callbacks run outside it. Close finishes at once or lingers until all it sent is
 * acknowledged, and Finish runs once, stops the timer, releases pending write completions and
 * leaves the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Timers;

namespace Garvivo.Network
{
    /// <summary>
    /// A reliable, ordered byte stream to one peer over the datagrams of a UdpListener.
    /// The side that dials sends Connect (carrying the connect id) until the peer answers; data travels in
    /// sequence-numbered Data messages that are acknowledged one by one and resent until acknowledged.
    /// Ping/Pong keep the link checked while there is nothing to send.
    /// </summary>
    internal sealed class UdpStream : Stream
    {
        /// <summary>
        /// Seconds, measured against NetTime.Now in OnTimer: unconnected streams fail after
        /// ConnectTimeout, connected ones after SilenceTimeout without any received message, and a
        /// lingering closed stream is finished after LingerTimeout.
        /// </summary>
        private const double ConnectTimeout = 5;
        private const double SilenceTimeout = 10;
        private const double LingerTimeout = 5;

        private readonly IPEndPoint _endPoint;
        private readonly UdpListener _listener;
        private readonly object _syncRoot = new object();

        // Sending
        private readonly NetFifo<OutgoingNetMessage> _sendQueue = new NetFifo<OutgoingNetMessage>();
        /// <summary>
        /// Indexed by sequence number; a slot is non-null while its message is sent and not yet
        /// acknowledged.
        /// </summary>
        private readonly OutgoingNetMessage[] _inFlight = new OutgoingNetMessage[NetConstants.NumSequenceNumbers];
        /// <summary>
        /// In write order; each key is the last message of one write, whose action completes that
        /// write.
        /// </summary>
        private readonly List<KeyValuePair<OutgoingNetMessage, Action>> _writeCompletions = new List<KeyValuePair<OutgoingNetMessage, Action>>();
        /// <summary>
        /// The send window runs from _oldestUnacked up to but not including _nextSequence, modulo
        /// NumSequenceNumbers; equal values mean nothing awaits acknowledgement.
        /// </summary>
        private int _oldestUnacked;
        private int _nextSequence;

        // Receiving
        private readonly NetBuffer[] _earlyArrivals = new NetBuffer[NetConstants.NumSequenceNumbers];
        /// <summary>
        /// Sequence number of the next payload to hand to the reader; _earlyArrivals holds ones
        /// received ahead of it.
        /// </summary>
        private int _nextExpected;
        /// <summary>
        /// State of the single pending BeginRead; _asyncReadResult non-null means a read is
        /// waiting, and a new BeginRead overwrites it.
        /// </summary>
        private byte[] _asyncReadBuffer;
        private AsyncCallback _asyncReadCallback;
        private int _asyncReadCount;
        private int _asyncReadOffset;
        private UdpAsyncResult _asyncReadResult;
        /// <summary>
        /// Bytes that arrived with no read waiting; the first _readBufferPos bytes are valid.
        /// </summary>
        private byte[] _readBuffer = new byte[1024];
        private int _readBufferPos;

        // State
        private readonly bool _outgoing;
        /// <summary>
        /// _connected is set by any accepted message from the peer, _closed ends local reads and
        /// writes, _finished means torn down, _lingering spans Close until all sent data is
        /// acknowledged.
        /// </summary>
        private bool _connected;
        private bool _closed;
        private bool _finished;
        private bool _lingering;
        private Exception _closedException;
        private readonly double _startTime;
        private double _lastReceived;
        private double _lingerStart;
        /// <summary>
        /// Starts at one timer interval and is smoothed on each Pong.
        /// </summary>
        private double _roundTripTime = 1.0 / NetConstants.PingFrequency;
        private Timer _timer;

        public UdpStream(UdpListener listener, IPEndPoint endPoint, ulong connectId)
        {
            _listener = listener;
            _endPoint = endPoint;
            // A connect id of 0 means we are the dialing side; an accepted stream is given the
            // peer's id.
            _outgoing = connectId == 0;
            if (_outgoing)
            {
                // A new connection picks its own id; the peer's listener reads it from our Connect message.
                var idBytes = new byte[8];
                // Redraws until the id is nonzero and its low 16 bits are not all zero.
                while (connectId == 0 || connectId % 65536 == 0)
                {
                    RandomNumberGenerator.Fill(idBytes);
                    connectId = BitConverter.ToUInt64(idBytes, 0);
                }
            }
            ConnectId = connectId;
            _startTime = NetTime.Now;
            _lastReceived = _startTime;

            // Ticks PingFrequency times a second; a frequency of 4 would give 250 ms.
            _timer = new Timer(1000.0 / NetConstants.PingFrequency);
            _timer.Elapsed += OnTimer;
            _timer.AutoReset = true;
            _timer.Enabled = true;

            if (_outgoing)
            {
                // The first Connect goes out at once; OnTimer repeats it every tick until
                // connected or ConnectTimeout.
                SendMessages(new List<NetMessage> { CreateConnectMessage() });
            }
        }

        internal ulong ConnectId { get; }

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

        private NetMessage CreateConnectMessage()
        {
            var connect = new NetMessage(ConnectId, NetMessageType.Connect);
            connect.MData.Write(ConnectId);
            return connect;
        }

        /// <summary>
        /// Forward distance around the ring: with N sequence numbers, from N-2 to 1 gives 3.
        /// </summary>
        private static int SequenceDistance(int from, int to)
        {
            return (to - from + NetConstants.NumSequenceNumbers) % NetConstants.NumSequenceNumbers;
        }

        #region IDisposable, Stream

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotImplementedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Blocks up to 30 s on the asynchronous read.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            var iar = (UdpAsyncResult)BeginRead(buffer, offset, count, null, null);
            if (!iar.AsyncWaitHandle.WaitOne(30000))
            {
                lock (_syncRoot)
                {
                    // If Deliver or EndLocalUse completed the read between the timeout and this
                    // lock, it is no longer pending and EndRead returns its result; only a
                    // still-pending read is withdrawn and fails.
                    if (ReferenceEquals(_asyncReadResult, iar))
                    {
                        _asyncReadBuffer = null;
                        _asyncReadCallback = null;
                        _asyncReadCount = 0;
                        _asyncReadOffset = 0;
                        _asyncReadResult = null;
                        iar.Dispose();
                        throw new IOException("Synchronous read timeout.");
                    }
                }
            }
            return EndRead(iar);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var iar = BeginWrite(buffer, offset, count, null, null);
            // Waits only until the last chunk enters the send window, not until the peer
            // acknowledges it.
            if (!iar.AsyncWaitHandle.WaitOne(30000))
            {
                throw new IOException("Synchronous write timeout.");
            }
            EndWrite(iar);
        }

        /// <summary>
        /// Closes our end. Data already written is still delivered (for a short while) before the stream leaves the listener.
        /// </summary>
        public override void Close()
        {
            bool finishNow;
            lock (_syncRoot)
            {
                if (_closed)
                {
                    return;
                }
                EndLocalUse(new IOException("Connection closed."));
                // A never-connected stream, or one with nothing queued or in flight, ends now;
                // otherwise it lingers for acknowledgements.
                finishNow = !_connected || (_sendQueue.Count == 0 && _oldestUnacked == _nextSequence);
                if (!finishNow)
                {
                    // HandleMessages and OnTimer then call Finish once LingerDone holds or
                    // LingerTimeout passes.
                    _lingering = true;
                    _lingerStart = NetTime.Now;
                }
            }
            if (finishNow)
            {
                // Outside the lock, since Finish takes it itself and calls into the listener.
                Finish();
            }
        }

        #endregion IDisposable, Stream

        /// <summary>
        /// Ends the stream at once, without delivering what is still unacknowledged: the peer has replaced it with a new connection.
        /// </summary>
        internal void CloseNicely()
        {
            lock (_syncRoot)
            {
                if (!_closed)
                {
                    EndLocalUse(new IOException("Connection closed."));
                }
            }
            // Runs even on an already closed stream, so a lingering one ends without waiting.
            Finish();
        }

        private void Fail(string message)
        {
            lock (_syncRoot)
            {
                if (!_closed)
                {
                    EndLocalUse(new IOException(message));
                }
            }
            Finish();
        }

        // Called under _syncRoot: no more reads or writes; anyone waiting is released.
        private void EndLocalUse(Exception closedException)
        {
            // The pending read completes with Read still 0, so its EndRead throws
            // _closedException.
            _closed = true;
            _closedException = closedException;
            if (_asyncReadResult != null)
            {
                var iar = _asyncReadResult;
                var callback = _asyncReadCallback;
                _asyncReadResult = null;
                _asyncReadCallback = null;
                _asyncReadBuffer = null;
                iar.Complete(false);
                if (callback != null)
                {
                    RunCallback(callback, iar);
                }
            }
        }

        private void Finish()
        {
            List<KeyValuePair<OutgoingNetMessage, Action>> completions;
            lock (_syncRoot)
            {
                // Finish is reachable from several threads and paths; only the first does the
                // teardown.
                if (_finished)
                {
                    return;
                }
                _finished = true;
                _lingering = false;
                if (_timer != null)
                {
                    _timer.Enabled = false;
                    _timer.Elapsed -= OnTimer;
                    _timer.Dispose();
                    _timer = null;
                }
                // Completions are copied and run outside the lock. Every path here has set _closed
                // first, so their EndWrite throws the stored exception.
                completions = new List<KeyValuePair<OutgoingNetMessage, Action>>(_writeCompletions);
                _writeCompletions.Clear();
            }
            foreach (var completion in completions)
            {
                _listener.IoTaskFactory.StartNew(completion.Value);
            }
            // Removal comes last, after the timer is stopped and waiters are released.
            _listener.Remove(_endPoint, this);
        }

        private void RunCallback(AsyncCallback callback, IAsyncResult iar)
        {
            // User callbacks run on the listener's task factory with exceptions swallowed, so they
            // never run under _syncRoot nor break message handling.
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

        #region Messages

        internal void HandleMessages(List<NetMessage> messages)
        {
            var replies = new List<NetMessage>();
            var acks = new List<NetMessage>();
            var sends = new List<NetMessage>();
            var now = NetTime.Now;
            bool finish;
            lock (_syncRoot)
            {
                if (_finished)
                {
                    return;
                }
                // Any message for this stream resets the SilenceTimeout clock.
                _lastReceived = now;
                foreach (var msg in messages)
                {
                    switch (msg.MType)
                    {
                        case NetMessageType.Connect:
                            // A Connect is accepted only if its first 8 bytes equal our ConnectId;
                            // others are ignored.
                            if (msg.MData.Length < 8 || msg.MData.ReadUInt64() != ConnectId)
                            {
                                break;
                            }
                            msg.MData.Reset();
                            if (_outgoing)
                            {
                                _connected = true;
                            }
                            else
                            {
                                // The accepting side answers every valid Connect, so a dialer
                                // whose earlier answer was lost gets another.
                                _connected = true;
                                replies.Add(CreateConnectMessage());
                            }
                            break;
                        // Data, Acknowledge, Ping and Pong also prove the peer is there, so any of
                        // them marks the stream connected.
                        case NetMessageType.Data:
                            _connected = true;
                            HandleData(msg, acks);
                            break;
                        case NetMessageType.Acknowledge:
                            _connected = true;
                            HandleAcknowledge(msg.MSequenceNumber, now);
                            break;
                        case NetMessageType.Ping:
                            _connected = true;
                            // The Pong echoes the Ping payload, which is the sender's NetTime as
                            // raw double bits.
                            replies.Add(new NetMessage(ConnectId, NetMessageType.Pong, new NetBuffer(msg.MData.Data)));
                            break;
                        case NetMessageType.Pong:
                            _connected = true;
                            if (msg.MData.Length == 8)
                            {
                                var sentAt = BitConverter.Int64BitsToDouble((long)msg.MData.ReadUInt64());
                                // Smoothed 7/8 old, 1/8 new: 0.25 s old and a 0.05 s sample give
                                // (1.75 + 0.05) / 8 = 0.225 s.
                                _roundTripTime = (_roundTripTime * 7 + (now - sentAt)) / 8;
                            }
                            break;
                    }
                }
                // After processing, since acknowledgements may have opened the window or a Connect
                // made the stream connected.
                FillWindow(sends, now);
                finish = LingerDone();
            }
            replies.AddRange(acks);
            // Sending happens outside the lock; replies and acknowledgements are packed together,
            // new data in separate datagrams.
            SendMessages(replies);
            SendMessages(sends);
            if (finish)
            {
                Finish();
            }
        }

        // Called under _syncRoot: a closed stream has had all it wrote acknowledged.
        private bool LingerDone()
        {
            return _lingering && _sendQueue.Count == 0 && _oldestUnacked == _nextSequence;
        }

        // Called under _syncRoot.
        private void HandleData(NetMessage msg, List<NetMessage> acks)
        {
            var sequence = msg.MSequenceNumber;
            // Out-of-range sequence numbers are dropped without acknowledgement.
            if (sequence < 0 || sequence >= NetConstants.NumSequenceNumbers)
            {
                return;
            }
            // Every in-range Data is acknowledged, duplicates included, so the peer stops
            // resending.
            acks.Add(new NetMessage(ConnectId, NetMessageType.Acknowledge) { MSequenceNumber = sequence });
            // A distance of at least the window means the sequence is behind _nextExpected, e.g.
            // _nextExpected - 1 gives N - 1.
            if (SequenceDistance(_nextExpected, sequence) >= NetConstants.EarlyArrivalWindowSize)
            {
                // Already delivered; our acknowledgement was lost.
                return;
            }
            // A duplicate of a held early arrival keeps the first copy.
            if (_earlyArrivals[sequence] == null)
            {
                _earlyArrivals[sequence] = msg.MData;
            }
            // Delivers the consecutive run: expecting 5 while holding 6 and 7, arrival of 5
            // delivers 5, 6, 7 and expects 8 next.
            while (_earlyArrivals[_nextExpected] != null)
            {
                var data = _earlyArrivals[_nextExpected];
                _earlyArrivals[_nextExpected] = null;
                _nextExpected = (_nextExpected + 1) % NetConstants.NumSequenceNumbers;
                // After Close, data is still acknowledged and consumed but discarded.
                if (!_closed)
                {
                    Deliver(data.Data, (int)data.Length);
                }
            }
        }

        // Called under _syncRoot.
        private void Deliver(byte[] data, int length)
        {
            var dataPos = 0;
            // A waiting read takes up to its count and the rest goes to _readBuffer: a 100-byte
            // read of a 300-byte payload gets 100, and 200 are buffered.
            if (_asyncReadResult != null && _asyncReadCount >= 0)
            {
                var bytesLoaded = _asyncReadCount > length ? length : _asyncReadCount;
                if (bytesLoaded > 0)
                    Array.Copy(data, 0, _asyncReadBuffer, _asyncReadOffset, bytesLoaded);
                dataPos += bytesLoaded;
                var iar = _asyncReadResult;
                var callback = _asyncReadCallback;
                iar.Read += bytesLoaded;
                _asyncReadBuffer = null;
                _asyncReadCallback = null;
                _asyncReadCount = 0;
                _asyncReadOffset = 0;
                _asyncReadResult = null;
                iar.Complete(false);
                if (callback != null)
                {
                    RunCallback(callback, iar);
                }
            }
            // Grows by doubling below 2000 bytes, else by half, but at least to the needed size:
            // 1024 bytes holding 600 with 700 arriving need 1300, so it becomes 2048.
            if (_readBufferPos + length - dataPos > _readBuffer.Length)
            {
                var newSize = _readBuffer.Length * 3 / 2;
                if (_readBuffer.Length < 2000)
                {
                    newSize = _readBuffer.Length * 2;
                }
                if (newSize < _readBufferPos + length - dataPos)
                {
                    newSize = _readBufferPos + length - dataPos;
                }
                Array.Resize(ref _readBuffer, newSize);
            }
            Array.Copy(data, dataPos, _readBuffer, _readBufferPos, length - dataPos);
            _readBufferPos += length - dataPos;
        }

        // Called under _syncRoot.
        private void HandleAcknowledge(int sequence, double now)
        {
            // Unknown or repeated acknowledgements are ignored.
            if (sequence < 0 || sequence >= NetConstants.NumSequenceNumbers || _inFlight[sequence] == null)
            {
                return;
            }
            _inFlight[sequence] = null;
            // Anything sent before the acknowledged message and still unacknowledged was probably lost: resend it on the next tick.
            for (var s = _oldestUnacked; s != sequence; s = (s + 1) % NetConstants.NumSequenceNumbers)
            {
                var older = _inFlight[s];
                if (older != null && !older.MPossiblyLost)
                {
                    older.MPossiblyLost = true;
                    older.MNextResend = now;
                }
            }
            // Slides the window start past acknowledged slots, stopping at the first
            // unacknowledged one or at _nextSequence.
            while (_oldestUnacked != _nextSequence && _inFlight[_oldestUnacked] == null)
            {
                _oldestUnacked = (_oldestUnacked + 1) % NetConstants.NumSequenceNumbers;
            }
        }

        // Called under _syncRoot: moves queued data into the send window once connected.
        private void FillWindow(List<NetMessage> sends, double now)
        {
            if (!_connected || _finished)
            {
                return;
            }
            // At most EarlyArrivalWindowSize - 2 messages are in flight, which keeps every new
            // sequence within the distance HandleData accepts as ahead of _nextExpected.
            while (_sendQueue.Count > 0 && SequenceDistance(_oldestUnacked, _nextSequence) < NetConstants.EarlyArrivalWindowSize - 1)
            {
                var msg = _sendQueue.Dequeue();
                msg.MSequenceNumber = _nextSequence;
                _inFlight[_nextSequence] = msg;
                _nextSequence = (_nextSequence + 1) % NetConstants.NumSequenceNumbers;
                msg.MNumSent = 1;
                msg.MNextResend = now + ResendDelay();
                sends.Add(msg);
                // Writes queue in order, so only the first completion can match; it fires when
                // that write's last chunk is numbered.
                if (_writeCompletions.Count > 0 && ReferenceEquals(_writeCompletions[0].Key, msg))
                {
                    var completion = _writeCompletions[0].Value;
                    _writeCompletions.RemoveAt(0);
                    _listener.IoTaskFactory.StartNew(completion);
                }
            }
        }

        private double ResendDelay()
        {
            // Round trip times ResendTimeMultiplier, but never below one timer interval.
            var delay = _roundTripTime * NetConstants.ResendTimeMultiplier;
            var minimum = 1.0 / NetConstants.PingFrequency;
            return delay < minimum ? minimum : delay;
        }

        private void SendMessages(List<NetMessage> messages)
        {
            if (messages.Count == 0)
            {
                return;
            }
            var datagram = new NetBuffer(NetConstants.MaximumTransmissionUnit);
            foreach (var msg in messages)
            {
                // Messages are packed into datagrams up to the MTU; one never split, so an empty
                // datagram always takes the next message.
                if (datagram.Length > 0 && datagram.Length + NetMessage.HeaderSize + msg.MData.Length > NetConstants.MaximumTransmissionUnit)
                {
                    SendDatagram(datagram);
                    datagram = new NetBuffer(NetConstants.MaximumTransmissionUnit);
                }
                msg.Encode(datagram);
            }
            SendDatagram(datagram);
        }

        private void SendDatagram(NetBuffer datagram)
        {
            // Only Length bytes are sent, not the buffer's whole capacity.
            var bytes = new byte[datagram.Length];
            Array.Copy(datagram.Data, bytes, bytes.Length);
            _listener.Send(_endPoint, bytes);
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            var sends = new List<NetMessage>();
            string failure = null;
            var finish = false;
            var now = NetTime.Now;
            lock (_syncRoot)
            {
                if (_finished)
                {
                    return;
                }
                // Only the dialer resends Connect; the accepting side waits, and both fail after
                // ConnectTimeout.
                if (!_connected)
                {
                    if (now - _startTime > ConnectTimeout)
                    {
                        failure = "Unable to reach peer.";
                    }
                    else if (_outgoing)
                    {
                        sends.Add(CreateConnectMessage());
                    }
                }
                else if (now - _lastReceived > SilenceTimeout)
                {
                    failure = "Connection timed out.";
                }
                else if (_lingering && now - _lingerStart > LingerTimeout)
                {
                    finish = true;
                }
                else
                {
                    // Overdue messages are resent with a growing delay: with a 0.5 s delay the
                    // second send waits 1.0 s, the third 1.5 s.
                    for (var s = _oldestUnacked; s != _nextSequence; s = (s + 1) % NetConstants.NumSequenceNumbers)
                    {
                        var msg = _inFlight[s];
                        if (msg != null && msg.MNextResend <= now)
                        {
                            msg.MNumSent++;
                            msg.MNextResend = now + ResendDelay() * msg.MNumSent;
                            sends.Add(msg);
                        }
                    }
                    FillWindow(sends, now);
                    // A Ping goes out every tick carrying now; its Pong feeds _roundTripTime.
                    var ping = new NetMessage(ConnectId, NetMessageType.Ping);
                    ping.MData.Write((ulong)BitConverter.DoubleToInt64Bits(now));
                    sends.Add(ping);
                }
                finish |= LingerDone();
            }
            if (failure != null)
            {
                // On failure the collected sends are dropped and Fail finishes the stream.
                Fail(failure);
                return;
            }
            SendMessages(sends);
            if (finish)
            {
                Finish();
            }
        }

        #endregion Messages

        #region Async read / write

        /// <summary>
        /// Buffered bytes complete the read at once, with the callback on the caller's thread;
        /// otherwise the read is parked until Deliver or EndLocalUse completes it.
        /// </summary>
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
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
                        // The unread remainder is shifted to the start of the buffer.
                        Array.Copy(_readBuffer, bytesRead, _readBuffer, 0, _readBufferPos - bytesRead);
                        _readBufferPos -= bytesRead;
                        iar.Read = bytesRead;
                        iar.Complete(true);
                        signalRead = true;
                    }
                    else
                    {
                        _asyncReadBuffer = buffer;
                        _asyncReadCallback = callback;
                        _asyncReadCount = count;
                        _asyncReadOffset = offset;
                        _asyncReadResult = iar;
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
                // Throws on a closed stream after disposing the unused result.
                iar.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Waits for completion and disposes the result; a closed stream with 0 bytes read throws
        /// instead of returning 0.
        /// </summary>
        public override int EndRead(IAsyncResult asyncResult)
        {
            var iar = asyncResult as UdpAsyncResult;
            if (iar == null)
            {
                throw new ArgumentException("asyncResult not from this object.");
            }
            iar.AsyncWaitHandle.WaitOne();
            var read = iar.Read;
            iar.Dispose();

            lock (_syncRoot)
            {
                if (_closed && read == 0)
                {
                    throw _closedException;
                }
            }
            return read;
        }

        /// <summary>
        /// Splits the data into MaximumMessageSize chunks: 2.5 sizes make three Data messages. A
        /// zero-length write queues nothing and completes on the task factory.
        /// </summary>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            var iar = new UdpAsyncResult(state);
            Action complete = () =>
            {
                iar.Complete(false);
                if (callback != null)
                {
                    try
                    {
                        callback(iar);
                    }
                    catch
                    {
                    }
                }
            };
            var sends = new List<NetMessage>();
            lock (_syncRoot)
            {
                if (_closed)
                {
                    throw _closedException;
                }
                OutgoingNetMessage last = null;
                for (var written = 0; written < count; written += NetConstants.MaximumMessageSize)
                {
                    var size = count - written > NetConstants.MaximumMessageSize ? NetConstants.MaximumMessageSize : count - written;
                    var data = new NetBuffer(size);
                    data.Write(buffer, offset + written, size);
                    last = new OutgoingNetMessage(ConnectId, NetMessageType.Data, data);
                    _sendQueue.Enqueue(last);
                }
                if (last == null)
                {
                    _listener.IoTaskFactory.StartNew(complete);
                }
                else
                {
                    // The write completes once its last part is in the send window.
                    _writeCompletions.Add(new KeyValuePair<OutgoingNetMessage, Action>(last, complete));
                    FillWindow(sends, NetTime.Now);
                }
            }
            // Whatever fits the window is sent now, outside the lock; the rest waits for
            // acknowledgements or the timer.
            SendMessages(sends);
            return iar;
        }

        /// <summary>
        /// Throws once the stream is closed, even if the write itself completed.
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

        #endregion Async read / write
    }
}
