/*
 * Owns one relay server connection and the virtual streams multiplexed over it, keyed by each
 * peer's relay code or remote address. Start must run before any write, because it creates the
 * RelayConn that WriteMessage uses and forwards its status changes. Incoming connects create a
 * RelayStream and raise RelayConnect, incoming data is routed to the stream by key, and streams
 * report back through StreamClosed. Closing marks the listener and disposes it once the last
 * stream is gone. The lock on this guards the stream map and the close flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Garvivo.Network
{
    internal class RelayListener : IDisposable
    {
        /// <summary>
        /// Codes and addresses share one key space. Connect overwrites any stream already stored
        /// under the same key.
        /// </summary>
        private readonly Dictionary<string, Stream> _streams = new Dictionary<string, Stream>();
        private bool _closeOnDisconnect;
        private bool _closing;
        private bool _disposed;
        private RelayConn _relayConn;
        internal TaskFactory IoTaskFactory;

        internal RelayListener(string relayAddress, int relayPort)
        {
            IsRegistered = false;
            RelayAddress = IPAddress.Parse(relayAddress);
            RelayPort = relayPort;
        }

        /// <summary>
        /// Setting true with no streams left closes immediately; otherwise Remove closes the
        /// listener when the count reaches zero.
        /// </summary>
        internal bool CloseOnDisconnect
        {
            set
            {
                lock (this)
                {
                    _closeOnDisconnect = value;
                    if (value && _streams.Count == 0)
                    {
                        Close(string.Empty);
                    }
                }
            }
        }

        internal int RelayPort { get; }

        internal IPAddress RelayAddress { get; }

        internal bool IsRegistered { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal event EventHandler<RelayConnectEventArgs> RelayConnect;
        internal event EventHandler<RelayRegisterEventArgs> RelayRegister;
        internal event EventHandler<ConnStatusEventArgs> StatusChange;

        /// <summary>
        /// Only the first call raises the Error status, and it is raised after the lock is
        /// released. While streams remain open, disposal is deferred until Remove empties the map.
        /// </summary>
        internal void Close(string message)
        {
            var signal = false;
            lock (this)
            {
                if (!_closing)
                {
                    signal = true;
                }
                _closing = true;
                if (_streams.Count == 0)
                {
                    Dispose();
                }
                else
                {
                    CloseOnDisconnect = true;
                }
            }
            if (signal)
            {
                StatusChange?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.Error, null, message));
            }
        }

        /// <summary>
        /// The lookup takes no lock. The stream's Close sends the relay disconnect and calls
        /// StreamClosed, which removes the key.
        /// </summary>
        internal void CloseStream(string destination)
        {
            if (_streams.ContainsKey(destination))
            {
                _streams[destination].Close();
            }
        }

        internal void StreamClosed(string destination)
        {
            Remove(destination);
        }

        internal void HandleMessage(string destination, byte[] data)
        {
            RelayStream stream = null;
            lock (this)
            {
                // After disposal, incoming data is dropped.
                if (_disposed) return;
                
                Trace.WriteLine($"DEBUG: RelayListener.HandleMessage - destination: '{destination}', data size: {data?.Length ?? 0}");
                Trace.WriteLine($"DEBUG: Available streams: {string.Join(", ", _streams.Keys.Select(k => $"'{k}'"))}");
                
                if (_streams.ContainsKey(destination))
                {
                    stream = (RelayStream)_streams[destination];
                    Trace.WriteLine($"DEBUG: Found stream for destination '{destination}'");
                }
                else
                {
                    Trace.WriteLine($"DEBUG: NO STREAM FOUND for destination '{destination}'");
                }
            }

            // Process outside the lock to avoid deadlock
            if (stream != null)
            {
                Trace.WriteLine($"DEBUG: Calling HandleData on stream for '{destination}'");
                stream.HandleData(data);
                Trace.WriteLine($"DEBUG: HandleData completed for '{destination}'");
            }
            else
            {
                Trace.WriteLine($"DEBUG: No stream available - dropping {data?.Length ?? 0} bytes for '{destination}'");
            }
        }

        private void Remove(string destination)
        {
            lock (this)
            {
                if (_streams.ContainsKey(destination))
                {
                    _streams.Remove(destination);
                }
                // When a close is pending and this removal leaves no streams, Close runs again and
                // this time disposes the listener.
                if (_closeOnDisconnect && _streams.Count == 0)
                {
                    Close(string.Empty);
                }
            }
        }

        internal bool WriteMessage(MessageType type, object content, Action<bool> messageQueued = null,
            bool alreadyOnUiThread = true)
        {
            // Start must have run, and Dispose must not have, or _relayConn is null here.
            return _relayConn.WriteMessage(type, content, messageQueued, alreadyOnUiThread);
        }

        internal void Connect(string destination, bool isRelayCode)
        {
            Trace.WriteLine($"DEBUG: RelayListener.Connect - destination: '{destination}', isRelayCode: {isRelayCode}");
            // The stream is built outside the lock, then stored under its key, replacing any
            // stream already there.
            var stream = new RelayStream(this, destination, isRelayCode);
            lock (this)
            {
                _streams[destination] = stream;
                Trace.WriteLine($"DEBUG: Added stream for destination '{destination}'. Total streams: {_streams.Count}");
                Trace.WriteLine($"DEBUG: All stream keys: {string.Join(", ", _streams.Keys.Select(k => $"'{k}'"))}");
            }
            Trace.WriteLine($"DEBUG: RelayListener.Connect - firing RelayConnect event for destination '{destination}'");
            // Raised after the lock is released, once the stream is already routable by
            // HandleMessage.
            RelayConnect?.Invoke(this, new RelayConnectEventArgs(stream));
            Trace.WriteLine($"DEBUG: RelayListener.Connect - RelayConnect event completed for destination '{destination}'");
        }

        internal void Registered(string relayCode)
        {
            IsRegistered = true;
            RelayRegister?.Invoke(this, new RelayRegisterEventArgs(relayCode));
        }

        internal void Start(TaskFactory ioTaskFactory, Action<Action> threadCallback)
        {
            IoTaskFactory = ioTaskFactory;
            _relayConn = new RelayConn(ioTaskFactory, threadCallback, this);
            _relayConn.StatusChange += HandleStatusChange;
            // Status changes are subscribed before connecting, so any raised during connection
            // setup are forwarded.
            _relayConn.InitializeConnection(RelayAddress, RelayPort);
        }

        /// <summary>
        /// Only the first call disposes the relay connection; later calls do nothing. With
        /// disposing false, only the flag is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    lock (this)
                    {
                        if (_relayConn != null)
                        {
                            _relayConn.Dispose();
                            _relayConn = null;
                        }
                    }
                }

                _disposed = true;
            }
        }

        private void HandleStatusChange(object sender, ConnStatusEventArgs e)
        {
            StatusChange?.Invoke(this, e);
        }
    }
}
