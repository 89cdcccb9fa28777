/*
 * Runs a UDP endpoint on up to two sockets, one IPv4 and one IPv6, and splits incoming datagrams
 * into UdpStream objects keyed by the remote endpoint. Each socket keeps one receive outstanding,
 * which is re-armed only after the previous datagram has been handled. Each socket also keeps at
 * most one send in flight, with later sends queued and drained from the completion callback.
 * Incoming Connect messages create streams unless the listener is outgoing, and NAT traversal
 * sends bursts and timed repeats of a header-only packet. All shared state is guarded by
 * lock(this); call Start before Send or Connect, and Close or Dispose to shut down.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Network
{
    public class UdpListener
        : IDisposable
    {
        /// <summary>
        /// Encoded once and shared by every instance; each NAT traversal send reuses this same
        /// array.
        /// </summary>
        static readonly byte[] NatTraversalPacket = CreateNatTraversalPacket();

        static byte[] CreateNatTraversalPacket()
        {
            NetMessage nm = new NetMessage(0, NetMessageType.NatTraversal);

            // The buffer holds exactly one header, and its backing array is returned and sent
            // as-is.
            NetBuffer buffer = new NetBuffer(NetMessage.HeaderSize);
            nm.Encode(buffer);

            return buffer.Data;
        }

        /// <summary>
        /// Invoked after an inbound Connect has created a stream and that stream has handled its
        /// first datagram.
        /// </summary>
        readonly UdpConnectCallback _connectCallback;
        /// <summary>
        /// When true, incoming Connect messages never create or replace streams.
        /// </summary>
        readonly bool _outgoing;

        /// <summary>
        /// Maps each endpoint under NAT traversal to the number of timer ticks since it was started
        /// or restarted.
        /// </summary>
        readonly Dictionary<IPEndPoint, int> _natTraversalEndPoints = new Dictionary<IPEndPoint, int>();
        /// <summary>
        /// Separate read buffers let the IPv4 and IPv6 receive loops run at the same time without
        /// overwriting each other's data.
        /// </summary>
        readonly byte[] _readBuffer = new byte[1500];
        readonly byte[] _readBufferV6 = new byte[1500];

        /// <summary>
        /// Used only while a send is already in flight on that socket; EndSend dequeues them in
        /// FIFO order.
        /// </summary>
        readonly Queue<Pair<IPEndPoint, byte[]>> _sendQueue = new Queue<Pair<IPEndPoint, byte[]>>();
        readonly Queue<Pair<IPEndPoint, byte[]>> _sendQueueV6 = new Queue<Pair<IPEndPoint, byte[]>>();

        /// <summary>
        /// Holds at most one stream per remote endpoint; Remove deletes an entry only if it still
        /// holds the same instance.
        /// </summary>
        readonly Dictionary<IPEndPoint, UdpStream> _streams = new Dictionary<IPEndPoint, UdpStream>();

        /// <summary>
        /// Once true, removing the last stream closes the listener.
        /// </summary>
        bool _closeOnDisconnect;
        bool _closing;
        bool _disposed;

        EndPoint _readEndPoint;
        EndPoint _readEndPointV6;

        /// <summary>
        /// True while a BeginSendTo is outstanding on the matching socket, so new data goes to the
        /// queue instead.
        /// </summary>
        bool _sending;
        bool _sendingV6;

        /// <summary>
        /// Fires every 1000 ms, but only while at least one endpoint is under NAT traversal.
        /// </summary>
        System.Timers.Timer _natTraversalTimer = new System.Timers.Timer(1000);

        /// <summary>
        /// No sockets are opened here; Start does that. Null bind addresses fall back to the
        /// NetConstants defaults.
        /// </summary>
        public UdpListener(System.Threading.Tasks.TaskFactory ioTaskFactory, bool outgoing, UdpConnectCallback connectCallback = null, IPAddress bindAddrV4 = null, IPAddress bindAddrV6 = null)
        {
            IoTaskFactory = ioTaskFactory;

            _bindAddrV4 = bindAddrV4 ?? NetConstants.BindAddressV4;
            _bindAddrV6 = bindAddrV6 ?? NetConstants.BindAddressV6;

            // NAT Traversal
            _natTraversalTimer.Elapsed += NatTraversalTime;

            _outgoing = outgoing;
            _connectCallback = connectCallback;
        }
        readonly IPAddress _bindAddrV4;
        readonly IPAddress _bindAddrV6;

        /// <summary>
        /// Nonzero only after a UPnP forward was requested, which tells Dispose to delete the rule.
        /// </summary>
        int _upnpPort;

        internal System.Threading.Tasks.TaskFactory IoTaskFactory;
        internal NatCallback NatCallback;

        internal Socket Client { get; private set; }
        internal Socket ClientV6 { get; private set; }

        /// <summary>
        /// Setting it to true with no streams closes at once; otherwise the last Remove triggers
        /// the close. Close also sets this while holding the lock, which works because Monitor
        /// locks are re-entrant.
        /// </summary>
        internal bool CloseOnDisconnect
        {
            set
            {
                lock (this)
                {
                    this._closeOnDisconnect = value;

                    if (value && this._streams.Count == 0)
                    {
                        this.Close("");
                    }
                }
            }
        }

        #region IDisposable Members
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        public event EventHandler<ConnStatusEventArgs> StatusChange;

        /// <summary>
        /// Opens each family only if it was asked for and the OS supports it, and starts that
        /// socket's receive loop at once. If any step throws, both sockets are closed and the
        /// exception is rethrown.
        /// </summary>
        public void Start(int port, bool ipv4, bool ipv6, bool upnp)
        {
            try
            {
                if (ipv4 && Socket.SupportsIPv4)
                {
                    this.Client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                    this.Client.Bind(new IPEndPoint(_bindAddrV4, port));

                    // BeginReceiveFrom needs an endpoint of the socket's family; EndReceive
                    // supplies its own, so this value is only a placeholder.
                    this._readEndPoint = new IPEndPoint(_bindAddrV4, 0);

                    this.Client.BeginReceiveFrom(this._readBuffer, 0, this._readBuffer.Length, SocketFlags.None, ref this._readEndPoint, EndReceive, this.Client);

                    if (upnp)
                    {
                        // Reading the bound port covers port 0, where the OS picks the port. UPnP
                        // is applied only to the IPv4 socket.
                        this._upnpPort = ((IPEndPoint)this.Client.LocalEndPoint).Port;

                        NetUpnp.GetUpnp().ForwardPort(this._upnpPort, true, null, null);
                    }
                }
                if (ipv6 && Socket.OSSupportsIPv6)
                {
                    this.ClientV6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp);
                    // Each family is bound separately, so with port 0 the IPv4 and IPv6 ports can
                    // differ.
                    this.ClientV6.Bind(new IPEndPoint(_bindAddrV6, port));

                    this._readEndPointV6 = new IPEndPoint(_bindAddrV6, 0);

                    this.ClientV6.BeginReceiveFrom(this._readBufferV6, 0, this._readBufferV6.Length, SocketFlags.None, ref this._readEndPointV6, this.EndReceive, this.ClientV6);
                }
            }
            catch
            {
                this.Client?.Close();
                this.ClientV6?.Close();
                throw;
            }
        }

        /// <summary>
        /// Raises StatusChange with Error only on the first call. With no streams left it disposes
        /// at once. Otherwise it defers disposal until the last stream is removed, and Remove then
        /// calls back here. The event and Dispose run outside the lock.
        /// </summary>
        internal void Close(string message)
        {
            bool closeEvent = false;
            bool disposeThis = false;

            lock (this)
            {
                if (!this._closing)
                {
                    closeEvent = true;
                }

                // Setting this before calling Dispose stops Dispose from calling Close again.
                this._closing = true;

                if (this._streams.Count == 0)
                {
                    disposeThis = true;
                }
                else
                {
                    this.CloseOnDisconnect = true;
                }
            }

            if (disposeThis)
            {
                this.Dispose();
            }

            if (closeEvent && StatusChange != null)
            {
                StatusChange(this, new ConnStatusEventArgs(ConnStatusChange.Error, null, message));
            }
        }

        /// <summary>
        /// Frees the timer, the UPnP rule and both sockets only once. When reached directly rather
        /// than through Close, it calls Close afterwards so StatusChange still fires exactly once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            bool closeThis = false;
            lock (this)
            {
                if (!this._disposed)
                {
                    if (disposing)
                    {
                        this._natTraversalTimer.Dispose();
                        this._natTraversalTimer = null;

                        if (this._upnpPort != 0)
                        {
                            NetUpnp.GetUpnp().DeleteForwardingRules(this._upnpPort, true);
                            this._upnpPort = 0;
                        }

                        try
                        {
                            // Errors while closing are swallowed so that the other socket and the
                            // event still get handled.
                            if (this.Client != null && this.Client.IsBound)
                            {
                                this.Client.Close();
                            }
                        }
                        catch
                        {
                        }
                        try
                        {
                            if (this.ClientV6 != null && this.ClientV6.IsBound)
                            {
                                this.ClientV6.Close();
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (!this._closing)
                    {
                        closeThis = true;
                    }
                }
                // Send checks this flag, so anything sent after disposal is silently dropped.
                this._disposed = true;
            }

            if (closeThis)
            {
                this.Close("");
            }
        }

        /// <summary>
        /// Chooses the socket by the remote address family. The array is queued by reference, so
        /// the caller must not change it until it has been sent. Any exception closes the listener,
        /// using its message.
        /// </summary>
        internal void Send(IPEndPoint remoteEndPoint, byte[] data)
        {
            try
            {
                lock (this)
                {
                    if (this._disposed)
                    {
                        return;
                    }

                    if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (!this._sendingV6)
                        {
                            // The flag is set before BeginSendTo so that a send racing in queues
                            // behind this one.
                            this._sendingV6 = true;

                            this.ClientV6.BeginSendTo(data, 0, data.Length, SocketFlags.None, remoteEndPoint, EndSend, this.ClientV6);
                        }
                        else
                        {
                            this._sendQueueV6.Enqueue(new Pair<IPEndPoint, byte[]>(remoteEndPoint, data));
                        }
                    }
                    else
                    {
                        if (!this._sending)
                        {
                            this._sending = true;

                            this.Client.BeginSendTo(data, 0, data.Length, SocketFlags.None, remoteEndPoint, EndSend, this.Client);
                        }
                        else
                        {
                            this._sendQueue.Enqueue(new Pair<IPEndPoint, byte[]>(remoteEndPoint, data));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.Close(e.Message);
            }
        }

        /// <summary>
        /// Returns null when the matching socket is not open, when a stream exists and force is
        /// false, or when building the stream throws. With force, a new stream with connect id 0
        /// replaces the existing entry.
        /// </summary>
        internal UdpStream Connect(IPEndPoint endPoint, bool force)
        {
            lock (this)
            {
                // Verify correct IP protocol will be used
                if (endPoint.AddressFamily == AddressFamily.InterNetworkV6 && this.ClientV6 == null)
                {
                    return null;
                }
                else if (endPoint.AddressFamily == AddressFamily.InterNetwork && this.Client == null)
                {
                    return null;
                }

                // Check if a stream already exists
                if (!force && this._streams.ContainsKey(endPoint))
                {
                    return null;
                }

                try
                {
                    UdpStream conn = new UdpStream(this, endPoint, 0);
                    this._streams[endPoint] = conn;

                    return conn;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The instance check keeps a stale stream, one replaced by a forced Connect or a new
        /// connect id, from evicting its replacement. The close check runs even when nothing was
        /// removed.
        /// </summary>
        internal void Remove(IPEndPoint endPoint, UdpStream stream)
        {
            lock (this)
            {
                if (this._streams.ContainsKey(endPoint) && this._streams[endPoint] == stream)
                {
                    this._streams[endPoint] = null;
                    this._streams.Remove(endPoint);
                }

                if (this._closeOnDisconnect && this._streams.Count == 0)
                {
                    this.Close("");
                }
            }
        }

        /// <summary>
        /// Sends three packets at once, then resets the endpoint's tick count to 0 so the timer
        /// keeps resending. For example, ticks 1 to 3 each send, and tick 4 stops traversal but
        /// still sends from its snapshot, for 7 packets in all.
        /// </summary>
        internal void StartNatTraversal(IPEndPoint endPoint)
        {
            // Send an initial packet sequence
            const int BurstPacketCount = 3; // Simultaneous opens can fail if the burst count is too high
            for (int i = 0; i < BurstPacketCount; ++i)
            {
                this.Send(endPoint, NatTraversalPacket);
            }

            // Set timer values
            lock (this)
            {
                if (this._natTraversalEndPoints.ContainsKey(endPoint))
                {
                    this._natTraversalEndPoints[endPoint] = 0;
                }
                else
                {
                    this._natTraversalEndPoints.Add(endPoint, 0);
                }

                if (!this._natTraversalTimer.Enabled)
                {
                    this._natTraversalTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Completes a receive on the socket passed as AsyncState and copies the datagram out of
        /// the shared read buffer. It handles the datagram on this callback thread, then posts the
        /// next receive, so each socket processes datagrams one at a time and in order.
        /// </summary>
        void EndReceive(IAsyncResult iar)
        {
            IPEndPoint remoteEndPoint = null;
            byte[] buffer = null;

            Socket from = (Socket)iar.AsyncState;

            // EndReceiveFrom needs an endpoint of the same family as the socket that received.
            EndPoint endPoint = from == ClientV6 ? new IPEndPoint(_bindAddrV6, 0) : new IPEndPoint(_bindAddrV4, 0);

            try
            {
                lock (this)
                {
                    if (this._closing)
                    {
                        return;
                    }
                }

                int byteCount = from.EndReceiveFrom(iar, ref endPoint);

                remoteEndPoint = (IPEndPoint)endPoint;

                if (from == this.ClientV6)
                {
                    buffer = new byte[byteCount];
                    Array.Copy(this._readBufferV6, buffer, byteCount);
                }
                else
                {
                    buffer = new byte[byteCount];
                    Array.Copy(this._readBuffer, buffer, byteCount);
                }
            }
            catch (Exception e)
            {
                // If the socket is unbound, or checking it throws, the listener closes and the
                // loop ends. Other errors leave buffer null and fall through, so the receive is
                // re-armed.
                try
                {
                    if (!from.IsBound)
                    {
                        lock (this)
                        {
                            this.Close(e.Message);
                        }
                        return;
                    }
                }
                catch
                {
                    lock (this)
                    {
                        this.Close(e.Message);
                    }
                    return;
                }
            }

            if (buffer != null && buffer.Length > 0)
            {
                this.HandlePacket(remoteEndPoint, buffer);
            }

            // Skips re-arming once Close has begun, which ends this socket's receive loop.
            lock (this)
            {
                if (this._closing)
                {
                    return;
                }
            }

            // If posting the receive fails while the socket is still bound and not disposed, it
            // retries at once; otherwise it closes and stops.
            while (true)
            {
                try
                {
                    if (from == this.ClientV6)
                    {
                        endPoint = new IPEndPoint(_bindAddrV6, 0);
                        from.BeginReceiveFrom(this._readBufferV6, 0, this._readBufferV6.Length, SocketFlags.None, ref endPoint, this.EndReceive, from);
                    }
                    else
                    {
                        endPoint = new IPEndPoint(_bindAddrV4, 0);
                        from.BeginReceiveFrom(this._readBuffer, 0, this._readBuffer.Length, SocketFlags.None, ref endPoint, this.EndReceive, from);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        if (!from.IsBound || e is ObjectDisposedException)
                        {
                            lock (this)
                            {
                                this.Close(e.Message);
                            }
                            break;
                        }
                    }
                    catch
                    {
                        lock (this)
                        {
                            this.Close(e.Message);
                        }
                        break;
                    }
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Finishes one send, then starts the next queued item for the same socket, or clears that
        /// socket's sending flag if the queue is empty. Send errors other than
        /// ObjectDisposedException are ignored so the queue keeps draining.
        /// </summary>
        void EndSend(IAsyncResult iar)
        {
            bool pop = false;
            Pair<IPEndPoint, byte[]> qp = new Pair<IPEndPoint, byte[]>();

            lock (this)
            {
                Socket from = (Socket)iar.AsyncState;

                try
                {
                    from.EndSend(iar);
                }
                catch (ObjectDisposedException)
                {
                    this._sending = false;
                    return;
                }
                catch
                {
                }

                if (from == this.ClientV6)
                {
                    if (this._sendQueueV6.Count > 0)
                    {
                        qp = this._sendQueueV6.Dequeue();
                        pop = true;
                    }
                    else
                    {
                        this._sendingV6 = false;
                    }
                }
                else
                {
                    if (this._sendQueue.Count > 0)
                    {
                        qp = this._sendQueue.Dequeue();
                        pop = true;
                    }
                    else
                    {
                        this._sending = false;
                    }
                }
            }

            // The next send starts outside the lock; its completion re-enters here and continues
            // the chain.
            if (pop)
            {
                try
                {
                    ((Socket)iar.AsyncState).BeginSendTo(qp.Two, 0, qp.Two.Length, SocketFlags.None, qp.One, this.EndSend, iar.AsyncState);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Decodes every message in the datagram, skipping null results, and finds or creates the
        /// stream for the sender. It fires NatCallback if any NatTraversal message was seen, and
        /// then passes the messages to the stream. Replaced streams are closed and the connect
        /// callback runs only after the new stream has handled the datagram.
        /// </summary>
        void HandlePacket(IPEndPoint endPoint, byte[] data)
        {
            bool needNatCallback = false;
            UdpStream stream = null;
            UdpStream connStream = null;
            UdpStream disposeStream = null;

            // Parse messages
            List<NetMessage> messages = new List<NetMessage>();

            NetBuffer buffer = new NetBuffer(data);

            // The loop relies on Decode moving the position forward on every call.
            while (buffer.Position != buffer.Length)
            {
                NetMessage message = NetMessage.Decode(buffer);

                if (message != null)
                {
                    messages.Add(message);
                }
            }

            // Find UdpStream in StreamTable
            lock (this)
            {
                if (this._streams.ContainsKey(endPoint))
                {
                    stream = this._streams[endPoint];
                }

                if (!this._closing)
                {
                    foreach (NetMessage msg in messages)
                    {
                        if (msg.MType == NetMessageType.Connect && !this._outgoing)
                        {
                            if (stream == null)
                            {
                                // The connect id is the first UInt64 of the payload. Reset rewinds
                                // the payload so the stream can read the message again.
                                ulong connectId = msg.MData.ReadUInt64();

                                stream = new UdpStream(this, endPoint, connectId);
                                this._streams[endPoint] = stream;
                                connStream = stream;

                                msg.MData.Reset();

                                this.StopNatTraversal(endPoint);
                            }
                            else
                            {
                                ulong connectId = msg.MData.ReadUInt64();

                                // A different connect id from the same endpoint means a new
                                // connection, so the old stream is replaced and closed later
                                // outside the lock. The same id leaves the stream unchanged.
                                if (stream.ConnectId != connectId)
                                {
                                    disposeStream = stream;

                                    stream = new UdpStream(this, endPoint, connectId);
                                    this._streams[endPoint] = stream;
                                    connStream = stream;

                                    this.StopNatTraversal(endPoint);
                                }

                                msg.MData.Reset();
                            }
                        }

                        if (msg.MType == NetMessageType.NatTraversal)
                        {
                            needNatCallback = true;
                        }
                    }
                }
            }

            if (needNatCallback && this.NatCallback != null)
            {
                this.NatCallback(endPoint);
            }

            // Process message
            if (stream != null)
            {
                // Drops the whole datagram unless the first message's stream id equals the low 16
                // bits of ConnectId. For example, ConnectId 70000 gives 70000 % 65536 = 4464.
                if (messages.Count == 0 || messages[0].MStreamId != stream.ConnectId % 65536)
                {
                    return;
                }

                stream.HandleMessages(messages);

                if (disposeStream != null)
                {
                    disposeStream.CloseNicely();
                }
                if (connStream != null)
                {
                    if (this._connectCallback != null)
                    {
                        this._connectCallback(endPoint, connStream);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread. It advances every tick count, ends traversal for endpoints that
        /// reach 4, and then sends one packet to every endpoint in the snapshot outside the lock.
        /// </summary>
        void NatTraversalTime(object sender, ElapsedEventArgs e)
        {
            List<IPEndPoint> endPoints;

            lock (this)
            {
                // Iterating over a copy of the keys lets StopNatTraversal remove entries without
                // breaking the enumeration.
                endPoints = new List<IPEndPoint>(this._natTraversalEndPoints.Keys);

                foreach (IPEndPoint ip in endPoints)
                {
                    this._natTraversalEndPoints[ip]++;

                    if (this._natTraversalEndPoints[ip] >= 4)
                    {
                        this.StopNatTraversal(ip);
                    }
                }
            }

            foreach (IPEndPoint ip in endPoints)
            {
                this.Send(ip, NatTraversalPacket);
            }
        }

        /// <summary>
        /// Callers must hold the lock. Removing the last endpoint disables the timer until
        /// StartNatTraversal enables it again.
        /// </summary>
        void StopNatTraversal(IPEndPoint endPoint)
        {
            if (this._natTraversalEndPoints.ContainsKey(endPoint))
            {
                this._natTraversalEndPoints.Remove(endPoint);

                if (this._natTraversalEndPoints.Count == 0)
                {
                    this._natTraversalTimer.Enabled = false;
                }
            }
        }
    }
}
