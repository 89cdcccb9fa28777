/*
 * Lets a hosting server list itself with a listing server and lets a joining side turn connection
 * codes into host contact details, over TsConn message streams. A ListConn built with a Server
 * sends ListRegister with its ports, UPnP forwards and local addresses, and gets a Code back. A
 * ListConn built by LookupCode sends a ListServerRequest and gets ListServerInformation or a relay
 * spec back. LookupCode opens one ListConn per code and syncs only one connected conn at a time.
 * The first answer wins: it marks LookupAnswered for that address family, closes the other conns
 * and passes the info to the ConnectionAttempt, while a UDP lookup falls back to TCP on failure or
 * timeout.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ProtoBuf;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using Garvivo.Concepts.GenericDataStructures;
using Garvivo.Network.AbstractManagers;

namespace Garvivo.Network {

    [ProtoContract]
    public class ListServerList {
        [ProtoMember(1)]
        public int Version = 0;
        [ProtoMember(2)]
        public List<Pair<string, string>> List = new List<Pair<string, string>>();
    }

    /// <summary>
    /// Sent by the joining side with ListRequest; Code holds the whole code string, including the
    /// part after the last colon.
    /// </summary>
    [ProtoContract]
    public class ListServerRequest {
        [ProtoMember(1)]
        public string Code = "";
        [ProtoMember(2)]
        public int UdpPort = 0; // asking other peer to negotiate UDP port (V4)
        [ProtoMember(3)]
        public int UdpPortV6 = 0; // asking other peer to negotiate UDP port (V6)
        [ProtoMember(4)]
        public int TcpPort = 0; // asking other peer to negotiate TCP port (used for V4 and V6)
        [ProtoMember(5)]
        public List<string> UpnpAddressUdp = new List<string>(); // used for conns initiated by whoever is hosting from within the lan
        [ProtoMember(6)]
        public List<string> UpnpAddressTcp = new List<string>(); // used for conns initiated by whoever is hosting from within the lan
        [ProtoMember(7)]
        public int UdpPortUpnp = 0; // if this is filled, also use a upnp UDP port to forward (to the same UdpPort)
        [ProtoMember(8)]
        public string ConnectionKey = "";
    }

    /// <summary>
    /// Built by the host in Sync and sent with ListRegister; the joining side gets one back in
    /// reply to its ListRequest.
    /// </summary>
    [ProtoContract]
    public class ListServerInformation {
        [ProtoMember(1)]
        public List<string> Addresses = new List<string>(); // local interface addresses from whoever is hosting; always use these for LAN connection
        [ProtoMember(2)]
        public int TcpPort = 0;
        [ProtoMember(3)]
        public int TcpPortV6 = 0;
        [ProtoMember(4)]
        public int UdpPort = 0;
        [ProtoMember(5)]
        public int UdpPortV6 = 0;
        [ProtoMember(6)]
        public int UdpPortExternal = 0; // UDP port of external address (retrieved by listing server instead of by UPnP)
        [ProtoMember(7)]
        public List<string> UpnpAddressesUdp = new List<string>(); // in order of preference, upnp addresses that are used for UDP
        [ProtoMember(8)]
        public List<string> UpnpAddressesTcp = new List<string>(); // in order of preference, upnp addresses that are used for TCP
        [ProtoMember(9)]
        public int UdpPortUpnp = 0; // if this is filled, also use a upnp UDP port to forward (to the same UdpPort)
        [ProtoMember(10)]
        public string EditingId = "";
        [ProtoMember(11)]
        public long SphereId = 0;
    }

    /// <summary>
    /// MakeRelayRequest fills only RequestCode; on the joining side an empty Addresses list in a
    /// reply means the relay is cancelled.
    /// </summary>
    [ProtoContract]
    public class RelayServerInformation {
        [ProtoMember(1)]
        public List<string> Addresses = new List<string>(); // local interface addresses from whoever is hosting
        [ProtoMember(2)]
        public int Port = 0; // always the Port from the host
        [ProtoMember(3)]
        public string RequestCode = ""; // Src supplies Code
        [ProtoMember(4)]
        public string RelayCode = ""; // Dst supplies RelayCode
    }

    public class ListConn : TsConn {

        /// <summary>
        /// Every listing server is contacted on this port, whatever port-like text a code holds
        /// after its last colon.
        /// </summary>
        public const int ListPort = 2808;

        /// <summary>
        /// Stays empty until a ListRegister reply arrives; an empty reply closes the conn instead.
        /// </summary>
        internal string Code { get; private set; } = "";

        /// <summary>
        /// Host-side constructor: _server is set and _request stays null, so Sync registers rather
        /// than looks up.
        /// </summary>
        internal ListConn(TaskFactory ioTaskFactory, Action<Action> threadCallback, Server server, bool ipv6,
            string listServerLocation, string listServerAddress) :
            base(ioTaskFactory, threadCallback) {
            _server = server;
            this._ipv6 = ipv6;
            this.ListServerLocation = listServerLocation;
            this.ListServerAddress = listServerAddress;
        }

        private readonly Server _server;
        private readonly bool _ipv6;

        /// <summary>
        /// Set only by the private lookup constructor; null on host-side conns.
        /// </summary>
        private readonly ConnectionAttempt? _attempt;
        private readonly ListServerRequest? _request;

        /// <summary>
        /// Lookup-side constructor used by LookupCode: _server stays null, so HandleMessage routes
        /// relay replies to the attempt.
        /// </summary>
        private ListConn(TaskFactory ioTaskFactory, Action<Action> threadCallback, ConnectionAttempt attempt, ListServerRequest request, bool ipv6,
            string listServerAddress) :
            base(ioTaskFactory, threadCallback) {
            _attempt = attempt;
            this._request = request;
            this._ipv6 = ipv6;
            this.ListServerAddress = listServerAddress;
        }

        internal string ListServerLocation { get; private set; }
        internal string ListServerAddress { get; private set; }

        public delegate void ListInfoCallback(ListConn conn, ListServerInformation? info);
        public event ListInfoCallback? ListInfoArrived;

        public delegate void CloseListConnCallback(ListConn conn);
        public event CloseListConnCallback? CloseCallback;

        /// <summary>
        /// The base close runs first, then CloseCallback fires, which lets LookupCode detach its
        /// status handler from this conn.
        /// </summary>
        public override void Close(string errorMessage) {
            base.Close(errorMessage);
            CloseCallback?.Invoke(this);
        }

        protected override void HandleMessage(Message msg) {
            // Reply to the host's registration; an empty code means listing failed, and a
            // non-empty one reports success with null info.
            if(msg.Type == MessageType.ListRegister) {
                Code = msg.String;
                if(string.IsNullOrEmpty(Code)) {
                    Close("Collaboration listing server was unable to list us.");
                } else {
                    ListInfoArrived?.Invoke(this, null);
                    DisableSuccessTimeLimit();
                }
            }
            // Reply to a lookup; the info is passed on as is, and the success time limit is lifted
            // once an answer arrives.
            if(msg.Type == MessageType.ListRequest) {
                ListInfoArrived?.Invoke(this, msg.ListServerInformation);
                DisableSuccessTimeLimit();
            }
            if (msg.Type == MessageType.ListRequestRelay) {
                RelayServerInformation relaySpec = msg.RelayServerInformation!;
                // Only host-side conns have a _server; they hand the relay off and stay open.
                if (_server != null) {
                    _server.EstablishRelay(this, relaySpec);
                    return;
                }
                // On the joining side, a relay reply with no addresses cancels the relay; either
                // way this lookup conn is then closed.
                if (relaySpec.Addresses.Count > 0) {
                    _attempt!.EstablishRelay(relaySpec);
                } else {
                    _attempt!.CancelRelay();
                }
                Close("");
            }
        }

        /// <summary>
        /// Needs a lookup-side conn, because _request is dereferenced and is null on host conns.
        /// </summary>
        internal void MakeRelayRequest() {
            RelayServerInformation relaySpec = new RelayServerInformation {
                RequestCode = _request!.Code
            };
            WriteMessage(MessageType.ListRequestRelay, relaySpec);
        }

        /// <summary>
        /// Each constructor sets only one of _server and _request, so only one of the two branches
        /// below does anything.
        /// </summary>
        internal void Sync() {
            if (_server != null) {
                ListServerInformation info = new ListServerInformation {
                    TcpPort = _server.TcpPort,
                    TcpPortV6 = _server.TcpPortV6,
                    UdpPort = _server.UdpPort,
                    UdpPortV6 = _server.UdpPortV6,
                    EditingId = _server.EditingId,
                    SphereId = _server.SphereId
                };
                // Read here, before the task starts, so the task uses the UDP UPnP port as it was
                // at the time of the Sync call.
                int upnpPort = _server.UdpPortUpnp;
                // UPnP queries and local address gathering run through IoTaskFactory instead of
                // inline; the message is written later through InvokeDelegate.
                IoTaskFactory.StartNew(() => {
                    // attempt UPnP... when it returns, send out the message
                    if (!_ipv6) {
                        List<Pair<IPAddress, string>> upnp = NetUpnp.GetUpnp().GetPortForwards(true, upnpPort);
                        // UdpPortUpnp is advertised only when at least one UDP forward exists; TCP
                        // forward addresses carry no separate port and reuse TcpPort.
                        if (upnp.Count > 0) {
                            info.UdpPortUpnp = upnpPort;
                            foreach (Pair<IPAddress, string> p in upnp) {
                                info.UpnpAddressesUdp.Add(p.One!.ToString()!);
                            }
                        }
                        upnp = NetUpnp.GetUpnp().GetPortForwards(false, info.TcpPort);
                        foreach (Pair<IPAddress, string> p in upnp) {
                            info.UpnpAddressesTcp.Add(p.One!.ToString()!);
                        }
                    }
                    info.Addresses = AbstractLocalInterfacesManager.Instance.GetLocalAddresses(_ipv6);
                    InvokeDelegate(() => {
                        // The conn may have closed while the task ran; in that case nothing is
                        // written.
                        if (Closed) { return; }
                        WriteMessage(MessageType.ListRegister, info);
                    });
                });
            }
            if (_request != null) {
                WriteMessage(MessageType.ListRequest, _request);
            }
        }

        /// <summary>
        /// Starts one lookup round for one address family, over UDP or TCP, and chains to a TCP
        /// round when the UDP round fails.
        /// </summary>
        internal static void LookupCode(ConnectionAttempt attempt, bool useUdp, bool ipv6) {
            // Without a UdpListener there is no UDP socket to use, so the round is forced to TCP.
            if (attempt.UdpListener == null) {
                useUdp = false;
            }

            // Index into the per-family flag arrays: 0 for IPv4, 1 for IPv6.
            int family = ipv6 ? 1 : 0;
            // A TCP round runs at most once per family and never after an answer, so the repeated
            // fallback calls below are harmless; UDP rounds have no such guard.
            if (!useUdp) {
                if (attempt.TcpLookupStarted[family] || attempt.LookupAnswered[family]) {
                    return;
                }
                attempt.TcpLookupStarted[family] = true;
            }
            else {
                attempt.UdpLookupPending[family] = true;
            }

            List<string> codes = ipv6 ? attempt.ConnectionCodesV6! : attempt.ConnectionCodesV4!;

            // These locals belong to this call and are shared by the closures below: conns not yet
            // failed, conns connected but waiting, and the single conn currently synced.
            List<ListConn> ongoingConnections = new List<ListConn>();
            List<ListConn> waitingToLookup = new List<ListConn>();
            ListConn? lookingUp = null;

            EventHandler<ConnStatusEventArgs> statusChange = (sender, e) => {
                ListConn conn = (ListConn)e.Conn;
                switch (e.Change) {
                    case ConnStatusChange.Connected:
                        // Only one conn sends its request at a time; the others queue until the
                        // current one drops.
                        if (lookingUp == null) {
                            lookingUp = conn;
                            lookingUp.Sync();
                            return;
                        }
                        waitingToLookup.Add(conn);
                        break;
                    // When the last conn of this round drops with no answer, a UDP round clears
                    // its pending flag and either ends the attempt, if TCP already failed, or
                    // starts TCP. A TCP round marks itself failed and ends the attempt unless UDP
                    // is still pending. For example, with both rounds running for IPv4: TCP fails
                    // first and sets TcpLookupFailed[0], but UdpLookupPending[0] is true, so
                    // nothing ends; then UDP fails, clears pending, sees TCP failed, and calls
                    // AttemptOver.
                    case ConnStatusChange.Error:
                    case ConnStatusChange.Disconnected:
                        ongoingConnections.Remove(conn);
                        waitingToLookup.Remove(conn);
                        if (lookingUp == conn) {
                            lookingUp = null;
                        }
                        if (ongoingConnections.Count == 0) {
                            if (attempt.LookupAnswered[family]) {
                                return;
                            }
                            if (useUdp) {
                                attempt.UdpLookupPending[family] = false;
                                if (attempt.TcpLookupFailed[family]) {
                                    attempt.AttemptOver(e.Message);
                                    return;
                                }
                                LookupCode(attempt, false, ipv6);
                                return;
                            }
                            attempt.TcpLookupFailed[family] = true;
                            if (!attempt.UdpLookupPending[family]) {
                                attempt.AttemptOver(e.Message);
                            }
                            return;
                        }
                        // Hands the lookup to the oldest waiting conn, if the synced one was the
                        // one that dropped.
                        if (lookingUp == null && waitingToLookup.Count > 0) {
                            lookingUp = waitingToLookup[0];
                            waitingToLookup.RemoveAt(0);
                            lookingUp.Sync();
                        }
                        break;
                }
            };

            // The first answer for the family wins, and later answers just close their own conn.
            // The winner closes every other conn in this family's LookupConns that is not in this
            // round's list, which includes conns from another round. It also closes this round's
            // other conns after detaching statusChange, so their disconnects cannot run the
            // failure logic. The winner itself stays open and is handed to the attempt.
            ListInfoCallback infoArrived = (listConn, info) => {
                if (attempt.LookupAnswered[family]) {
                    listConn.StatusChange -= statusChange;
                    ongoingConnections.Remove(listConn);
                    listConn.Close("");
                    return;
                }
                attempt.LookupAnswered[family] = true;
                attempt.UdpLookupPending[family] = false;

                // Loops over a copy, so the loop stays valid even if closing a conn changes
                // LookupConns.
                foreach (ListConn conn in new List<ListConn>(attempt.LookupConns[family])) {
                    if (conn == listConn) {
                        continue;
                    }
                    if (ongoingConnections.Contains(conn)) {
                        continue;
                    }
                    conn.Close("");
                }
                foreach (ListConn conn in ongoingConnections) {
                    if (conn == listConn) {
                        continue;
                    }
                    conn.StatusChange -= statusChange;
                    conn.Close("");
                }
                ongoingConnections.Clear();

                listConn.StatusChange -= statusChange;
                attempt.ReceiveConnectionInformation(info!, listConn, ipv6);
            };

            // Once a conn closes, its status events no longer reach this round's handler.
            CloseListConnCallback closedAlready = listConn => {
                listConn.StatusChange -= statusChange;
            };

            // The test switch empties the code list and clears pending, so no UDP conns start and
            // only the head-start timer leads on to TCP.
            if (useUdp && ConnectionAttempt.TestNoUdpLookup) {
                // Testing UDP lookup failure
                codes = new List<string>();
                attempt.UdpLookupPending[family] = false;
            }

            foreach (string address in codes) {
                if (address.LastIndexOf(':') == -1) {
                    continue;
                }
                string ipAddress = address.Substring(0, address.LastIndexOf(':'));
                ListServerRequest serverRequest = new ListServerRequest {
                    Code = address,
                    UdpPort = attempt.UdpPort,
                    UdpPortV6 = attempt.UdpPortV6,
                    TcpPort = attempt.TcpPort,
                    ConnectionKey = attempt.ConnectionKey
                };
                // Each conn gets its own request object, and its ListServerAddress is only the IP
                // part of the code.
                ListConn listConn = new ListConn(attempt.IoTaskFactory, attempt.InvokeDelegate, attempt, serverRequest, ipv6, ipAddress);
                listConn.StatusChange += statusChange;
                listConn.ListInfoArrived += infoArrived;
                listConn.CloseCallback += closedAlready;
                // UPnP UDP forwards are offered only over IPv4 and only when the attempt has a
                // UpnpListener.
                if (attempt.UpnpListener != null && !ipv6) {
                    List<Pair<IPAddress, string>> upnp = NetUpnp.GetUpnp().GetPortForwards(true, attempt.UdpPortUpnp); // use this guy's port
                    listConn._request!.UpnpAddressUdp = new List<string>();
                    listConn._request.UdpPortUpnp = attempt.UdpPortUpnp;
                    foreach (Pair<IPAddress, string> p in upnp) {
                        listConn._request.UpnpAddressUdp.Add(p.One!.ToString()!);
                    }
                }
                if (attempt.TcpPort != 0 && !ipv6) {
                    List<Pair<IPAddress, string>> upnp = NetUpnp.GetUpnp().GetPortForwards(false, attempt.TcpPort);
                    listConn._request!.UpnpAddressTcp = new List<string>();
                    foreach (Pair<IPAddress, string> p in upnp) {
                        listConn._request.UpnpAddressTcp.Add(p.One!.ToString()!);
                    }
                }
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), ListPort);
                Stream? listStream = null;
                // A UDP stream is opened only when the listener has a socket for the endpoint's
                // family; otherwise listStream stays null and the conn connects over TCP by
                // address and port. If Connect returns null, the round switches to TCP at once,
                // and the pending flag is cleared only when no UDP conn had started yet.
                if (useUdp) {
                    if (endpoint.AddressFamily == AddressFamily.InterNetworkV6 && attempt.UdpListener!.ClientV6 != null) {
                        listStream = attempt.UdpListener.Connect(endpoint, false);
                        if (listStream == null) {
                            if (ongoingConnections.Count == 0) {
                                attempt.UdpLookupPending[family] = false;
                            }
                            LookupCode(attempt, false, ipv6);
                            return; // we will give up before establishing any connections, because we have detected a problem opening socket
                        }
                    }
                    else if (endpoint.AddressFamily == AddressFamily.InterNetwork && attempt.UdpListener!.Client != null) {
                        listStream = attempt.UdpListener.Connect(endpoint, false);
                        if (listStream == null) {
                            if (ongoingConnections.Count == 0) {
                                attempt.UdpLookupPending[family] = false;
                            }
                            LookupCode(attempt, false, ipv6);
                            return; // we will give up before establishing any connections, because we have detected a problem opening socket
                        }
                    }
                }

                // The conn is added to both lists before it is initialized, so status events
                // raised during connection already find it in ongoingConnections.
                ongoingConnections.Add(listConn);
                attempt.LookupConns[family].Add(listConn);
                if (listStream != null) {
                    listConn.InitializeConnection(listStream);
                }
                else {
                    listConn.InitializeConnection(endpoint.Address, endpoint.Port);
                }
            }
            // AutoReset is false, so the timer fires once. The Elapsed handler disposes the timer
            // and re-checks the state through InvokeDelegate before starting TCP, which the guard
            // at the top of this method ignores if TCP has already started.
            if (useUdp) {
                if (!attempt.LookupAnswered[family]) {
                    // 2.5 second head start before falling back to TCP lookup
                    Timer headStart = new Timer(ConnectionAttempt.UdpLookupHeadStartMs) { AutoReset = false };
                    headStart.Elapsed += (s, e) => {
                        headStart.Dispose();
                        attempt.InvokeDelegate(() => {
                            if (!attempt.LookupAnswered[family] && !attempt.IsDone) {
                                LookupCode(attempt, false, ipv6);
                            }
                        });
                    };
                    headStart.Enabled = true;
                }
            }
        }
    }
}
