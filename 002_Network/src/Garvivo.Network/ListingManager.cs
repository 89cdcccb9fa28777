/*
 * Keeps the server listed on list servers for IPv4 and IPv6, aiming for one listing per address
 * family. Start calls EstablishListings, which starts a ListingAttempt for a family when it has
 * too few UDP listings. The attempt connects to every list server not already in use, registers
 * them one at a time, and reports back through RegisterStatusChange. HandleRegisterStatusChange
 * stores listed connections, drops surplus TCP ones, arms the one-shot relist timer when an
 * attempt ends, and retries over TCP after a failed UDP attempt. All shared state is read and
 * changed under lock(this).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Garvivo.Concepts.GenericDataStructures;

using Timer = System.Timers.Timer;

namespace Garvivo.Network;

internal class ListingManager : IDisposable
{
    #region Fields

    /// <summary>
    /// Target listings per family. EstablishListings compares it with UDP listings only, while the
    /// trimming after a new listing compares it with UDP plus TCP listings.
    /// </summary>
    private const int TargetListingCountV4 = 1;
    private const int TargetListingCountV6 = 1;

    /// <summary>
    /// The list servers available for use.
    /// </summary>
    private readonly List<Pair<string, string>> _listServersV4;
    /// <summary>
    /// The list servers available for use.
    /// </summary>
    private readonly List<Pair<string, string>> _listServersV6;
    /// <summary>
    /// Back channel to the server.
    /// </summary>
    private readonly Server _server;

    private bool _disposed;
    /// <summary>
    /// At most one attempt runs per family: EstablishListings starts one only while this is null,
    /// and it is set back to null when the attempt reports with a null connection.
    /// </summary>
    private ListingAttempt? _listingAttemptV4;
    private ListingAttempt? _listingAttemptV6;

    private bool _terminated;
    /// <summary>
    /// Listed connections, split by transport and family; a connection sits in exactly one of these
    /// four lists while it stays listed.
    /// </summary>
    private readonly List<ListConn> _listingsTcpV4 = [];
    private readonly List<ListConn> _listingsTcpV6 = [];
    private readonly List<ListConn> _listingsUdpV4 = [];
    private readonly List<ListConn> _listingsUdpV6 = [];

    /// <summary>
    /// This timer fires from 30 seconds up to 5 minutes, depending on the current listing status.
    /// </summary>
    private readonly Timer _relistTimer = new(30 * 1000);

    #endregion

    #region Constructors

    internal ListingManager(List<Pair<string, string>> listServersV4, List<Pair<string, string>> listServersV6,
        Server server)
    {
        lock (this)
        {
            _server = server;
            _listServersV4 = listServersV4;
            _listServersV6 = listServersV6;

            // AutoReset is off, so the timer fires once per arming; HandleRegisterStatusChange
            // re-arms it by setting Interval and Enabled.
            _relistTimer.Elapsed += HandleRelistingTimer;
            _relistTimer.AutoReset = false;
        }
    }

    #endregion

    #region Construction and Destruction (~X() and Dispose(...))

    #region IDisposable Support

    #region Implementation

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        //Cleanup any and all unmanaged resources.
        if (!_disposed)
        {
            if (disposing)
            {
                // We lock only while we need it.
                ListingAttempt? listingAttemptV4 = null;
                ListingAttempt? listingAttemptV6 = null;

                // We close every listing and take the listing attempts out,
                // so they can be terminated outside the lock.
                lock (this)
                {
                    // First.
                    if (!_terminated)
                    {
                        // Set before anything is closed, so any status change raised by closing a
                        // listing returns early in the handlers instead of starting new attempts.
                        _terminated = true;

                        // Close everything.
                        foreach (var listConn in _listingsUdpV4)
                        {
                            try { listConn?.Close(""); }
                            catch (Exception) { }
                        }
                        foreach (var listServer in _listingsTcpV4)
                        {
                            try { listServer?.Close(""); }
                            catch (Exception) { }
                        }
                        foreach (var listConn in _listingsUdpV6)
                        {
                            try { listConn?.Close(""); }
                            catch (Exception) { }
                        }
                        foreach (var listServer in _listingsTcpV6)
                        {
                            try { listServer?.Close(""); }
                            catch (Exception) { }
                        }

                        if (_listingAttemptV4 != null)
                        {
                            listingAttemptV4 = _listingAttemptV4;
                            _listingAttemptV4 = null;
                        }

                        if (_listingAttemptV6 != null)
                        {
                            listingAttemptV6 = _listingAttemptV6;
                            _listingAttemptV6 = null;
                        }
                    }
                }

                // Terminate raises Disconnected with a null connection, which
                // HandleRegisterStatusChange ignores because _terminated is already true.
                listingAttemptV4?.Terminate();
                listingAttemptV6?.Terminate();
                _relistTimer.Dispose();
            }
        }
        _disposed = true;
    }

    #endregion

    #endregion

    #endregion

    #region Events

    public event EventHandler<ConnStatusEventArgs>? StatusChange;

    #endregion

    #region Methods

    #region Core

    /// <summary>
    /// Does nothing after Dispose has run; otherwise starts attempts for whichever families lack
    /// listings.
    /// </summary>
    internal void Start()
    {
        lock (this)
        {
            if (_terminated) return;

            // Start listings.
            EstablishListings();
        }
    }

    /// <summary>
    /// UDP codes come first, then TCP codes not already in the result. For example, UDP codes [A]
    /// and TCP codes [A, B] give [A, B]. Duplicates within the UDP list are kept.
    /// </summary>
    internal List<string> GetConnectionCodes(bool ipv6)
    {
        lock (this)
        {
            var codes = new List<string>();

            foreach (var conn in (ipv6 ? _listingsUdpV6 : _listingsUdpV4))
            {
                codes.Add(conn.Code);
            }
            foreach (var conn in (ipv6 ? _listingsTcpV6 : _listingsTcpV4))
            {
                if (!codes.Contains(conn.Code))
                    codes.Add(conn.Code);
            }

            return codes;
        }
    }

    /// <summary>
    /// Sends connected list servers a new UPnP configuration.
    /// </summary>
    /// <param name="update"></param>
    internal void SendUpnpUpdate(UpnpUpdate update)
    {
        lock (this)
        {
            if (_terminated) return;

            // Broadcast this on all already listed servers.
            foreach (var listConn in _listingsUdpV4)
            {
                listConn.WriteMessage(MessageType.ListUpnpUpdate, update);
            }
            foreach (var listConn in _listingsTcpV4)
            {
                listConn.WriteMessage(MessageType.ListUpnpUpdate, update);
            }
            foreach (var listConn in _listingsUdpV6)
            {
                listConn.WriteMessage(MessageType.ListUpnpUpdate, update);
            }
            foreach (var listConn in _listingsTcpV6)
            {
                listConn.WriteMessage(MessageType.ListUpnpUpdate, update);
            }

            // Send it on all listings.
            _listingAttemptV4?.SendUpnpUpdate(update);
            _listingAttemptV6?.SendUpnpUpdate(update);
        }
    }

    #endregion

    /// <summary>
    /// Callers hold the lock; the timer path reaches this method through _server.InvokeDelegate
    /// instead. Example: with a target of 1 and no UDP listing, listingCountV4 is 1 and a UDP
    /// attempt for one listing starts. An existing TCP listing does not count here, so a UDP
    /// attempt can still start; if it succeeds, the trimming in HandleRegisterStatusChange closes
    /// the TCP listing.
    /// </summary>
    private void EstablishListings()
    {
        if (_terminated) return;

        var listingCountV4 = TargetListingCountV4 - _listingsUdpV4.Count;
        if (_listingAttemptV4 == null && listingCountV4 > 0) // We want more listings.
        {
            // Addresses of servers already listed over UDP, handed to the attempt so it skips
            // them.
            var existingListServersV4 = new List<string>();
            foreach (var listConn in _listingsUdpV4)
            {
                existingListServersV4.Add(listConn.ListServerAddress);
            }

            _listingAttemptV4 = new ListingAttempt(_listServersV4, _server, listingCountV4, false,
                true, existingListServersV4);
            _listingAttemptV4.RegisterStatusChange += HandleRegisterStatusChange;
            _listingAttemptV4.Start();
        }

        var listingCountV6 = TargetListingCountV6 - _listingsUdpV6.Count;
        // IPv6 is tried only when the operating system supports it, so on IPv4-only hosts
        // _listingAttemptV6 stays null.
        if (Socket.OSSupportsIPv6 && _listingAttemptV6 == null && listingCountV6 > 0) // We want more listings.
        {
            var existingListServersV6 = new List<string>();
            foreach (var listConn in _listingsUdpV6)
            {
                existingListServersV6.Add(listConn.ListServerAddress);
            }

            _listingAttemptV6 = new ListingAttempt(_listServersV6, _server, listingCountV6, true,
                true, existingListServersV6);
            _listingAttemptV6.RegisterStatusChange += HandleRegisterStatusChange;
            _listingAttemptV6.Start();
        }
    }

    /// <summary>
    /// Handles a drop of a connection that is already listed; its subscription is added in
    /// HandleRegisterStatusChange once the listing succeeds.
    /// </summary>
    private void HandleListingStatusChange(object? sender, ConnStatusEventArgs e)
    {
        lock (this)
        {
            // Terminated is used to prevent subsequent reentry. Additionally, status change pertains to either
            //  success, or error.

            if (_terminated) return;

            // Only Disconnected and Error count as delisting. Other changes are ignored.
            if (e.Change == ConnStatusChange.Disconnected || e.Change == ConnStatusChange.Error)
            {
                // These can arrive from both connected, or error states.
                _listingsUdpV4.Remove((ListConn)e.Conn);
                _listingsTcpV4.Remove((ListConn)e.Conn);
                _listingsUdpV6.Remove((ListConn)e.Conn);
                _listingsTcpV6.Remove((ListConn)e.Conn);
                // Tries to replace the lost listing right away. This only starts an attempt if
                // none is running for that family.
                EstablishListings();

                StatusChange?.Invoke(this,
                    new ConnStatusEventArgs(ConnStatusChange.Delisted, e.Conn, ""));
            }
        }
    }

    /// <summary>
    /// Receives every report from both attempts. A null conn means the attempt is over, and the
    /// family's attempt slot is cleared so a later EstablishListings can start a new one.
    /// </summary>
    private void HandleRegisterStatusChange(ListConn? conn, ConnStatusChange change, bool udp, bool ipv6)
    {
        lock (this)
        {
            var targetListingCount = TargetListingCountV4;
            if (ipv6) targetListingCount = TargetListingCountV6;

            if (_terminated)
            {
                // Account for a race condition in which 2 Relistings arrive at this handler.
                if (change == ConnStatusChange.Listed)
                    conn?.Close("");
                return;
            }

            if (conn == null)
            {
                if (ipv6) _listingAttemptV6 = null;
                else _listingAttemptV4 = null;
            }

            switch (change)
            {
                // Only HandleRegistration reports Listed, and it always passes the registered
                // connection, so conn is not null here.
                case ConnStatusChange.Listed:
                    if (udp)
                    {
                        if (ipv6) _listingsUdpV6.Add(conn);
                        else _listingsUdpV4.Add(conn);
                    }
                    else
                    {
                        if (ipv6) _listingsTcpV6.Add(conn);
                        else _listingsTcpV4.Add(conn);
                    }

                    // From now on drops go through HandleListingStatusChange, and list information
                    // is passed to the server as NAT traversal requests.
                    conn.StatusChange += HandleListingStatusChange;
                    conn.ListInfoArrived += (ignored, info) =>
                    {
                        _server.NatTraversalRequest(info);
                    };

                    if (ipv6)
                    {
                        // Surplus listings are dropped from the end of the TCP list. Example:
                        // target 1 with one UDP and one TCP listing gives i = 2 > 1, so the last
                        // TCP listing is closed and removed once.
                        for (var i = _listingsUdpV6.Count + _listingsTcpV6.Count; i > targetListingCount; i--)
                        {
                            // The handler is detached before Close, so closing this surplus
                            // listing is not reported as a delisting and does not start a new
                            // attempt.
                            _listingsTcpV6[_listingsTcpV6.Count - 1].StatusChange -= HandleListingStatusChange;
                            _listingsTcpV6[_listingsTcpV6.Count - 1].Close("");
                            _listingsTcpV6.RemoveAt(_listingsTcpV6.Count - 1);
                        }
                    }
                    else
                    {
                        for (var i = _listingsUdpV4.Count + _listingsTcpV4.Count; i > targetListingCount; i--)
                        {
                            _listingsTcpV4[_listingsTcpV4.Count - 1].StatusChange -= HandleListingStatusChange;
                            _listingsTcpV4[_listingsTcpV4.Count - 1].Close("");
                            _listingsTcpV4.RemoveAt(_listingsTcpV4.Count - 1);
                        }
                    }

                    StatusChange?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.Listed, conn, ""));
                    break;

                // Reported when an attempt ends without error, either after Terminate or after
                // reaching its listing count.
                case ConnStatusChange.Disconnected:
                    // We're going to relist after 30 seconds (if delisted). If we're currently listed, then wait
                    //  5 minutes (to account for changes in list server situation).
                    _relistTimer.Interval = _listingsUdpV4.Count + _listingsTcpV4.Count +
                                            _listingsUdpV6.Count + _listingsTcpV6.Count > 0
                        ? 5 * 60 * 1000
                        : 30 * 1000;
                    _relistTimer.Enabled = true;
                    break;

                // Reported when an attempt has no connections left in flight.
                case ConnStatusChange.Error:
                    // Consider the state of the server.
                    var listed = _listingsUdpV4.Count + _listingsTcpV4.Count +
                                 _listingsUdpV6.Count + _listingsTcpV6.Count > 0;
                    _relistTimer.Interval = listed ? 5 * 60 * 1000 : 30 * 1000;
                    _relistTimer.Enabled = true;

                    // A failed UDP attempt falls back to TCP.
                    if (udp)
                    {
                        if (ipv6)
                        {
                            var listings = _listingsUdpV6.Count + _listingsTcpV6.Count;
                            // Example: target 1 with no IPv6 listings gives 1 new listing needed.
                            // With one listing already present it gives 0, and no TCP attempt
                            // starts.
                            var newListingsNeeded = targetListingCount - listings;
                            if (newListingsNeeded > 0) // We want more listings.
                            {
                                // Servers already listed over UDP or TCP are excluded, so the TCP
                                // attempt does not connect to them again.
                                var existingListServersV6 = new List<string>();
                                foreach (var listConn in _listingsUdpV6)
                                {
                                    existingListServersV6.Add(listConn.ListServerAddress);
                                }
                                foreach (var listConn in _listingsTcpV6)
                                {
                                    existingListServersV6.Add(listConn.ListServerAddress);
                                }

                                _listingAttemptV6 = new ListingAttempt(_listServersV6,
                                    _server, newListingsNeeded, true, false,
                                    existingListServersV6);
                                _listingAttemptV6.RegisterStatusChange += HandleRegisterStatusChange;
                                _listingAttemptV6.Start();
                            }
                        }
                        else
                        {
                            var listings = _listingsUdpV4.Count + _listingsTcpV4.Count;
                            var newListingsNeeded = targetListingCount - listings;
                            if (newListingsNeeded > 0) // We want more listings.
                            {
                                var existingListServersV4 = new List<string>();
                                foreach (var listConn in _listingsUdpV4)
                                {
                                    existingListServersV4.Add(listConn.ListServerAddress);
                                }
                                foreach (var listConn in _listingsTcpV4)
                                {
                                    existingListServersV4.Add(listConn.ListServerAddress);
                                }

                                _listingAttemptV4 = new ListingAttempt(_listServersV4,
                                    _server, newListingsNeeded, false, false,
                                    existingListServersV4);
                                _listingAttemptV4.RegisterStatusChange += HandleRegisterStatusChange;
                                _listingAttemptV4.Start();
                            }
                        }
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// The timer fires on a thread-pool thread, so the work is handed to _server.InvokeDelegate and
    /// the terminated flag is checked again there.
    /// </summary>
    private void HandleRelistingTimer(object? sender, System.Timers.ElapsedEventArgs e)
    {
        _server.InvokeDelegate(() =>
        {
            if (_terminated) return;
            EstablishListings();
        });
    }

    #endregion

    #region Inner Classes

    /// <summary>
    /// Report from a ListingAttempt. conn is the listed connection for Listed, and null when the
    /// attempt has finished with Disconnected or Error.
    /// </summary>
    private delegate void RegisterCallback(ListConn? conn, ConnStatusChange change, bool udp, bool ipv6);

    /// <summary>
    /// Connects to every eligible list server at once and registers them one at a time. The first
    /// to connect is synced, and later ones wait in order. Each successful registration is handed
    /// to the manager, until the requested count is reached or no connections remain.
    /// </summary>
    private class ListingAttempt
    {
        #region Fields
            
        /// <summary>
        /// Every update received during the attempt's life, replayed in order to each connection
        /// when it registers.
        /// </summary>
        private readonly List<UpnpUpdate> _bufferedUpnpUpdates = new();
        /// <summary>
        /// The already connected URIs. Don't connect to them again.
        /// </summary>
        private readonly List<string> _alreadyConnected;

        /// <summary>
        /// We're listening on IPv6 and IPv4 as a dual stack. This is
        /// for formatting packets.
        /// </summary>
        private readonly bool _ipv6;
        /// <summary>
        /// Connections still in flight. HandleConnected and HandleError ignore any connection not
        /// in this list, which is how registered or closed connections are shut out.
        /// </summary>
        private readonly List<ListConn> _outgoingConns = new();
        /// <summary>
        /// The list servers available for use.
        /// </summary>
        private readonly List<Pair<string, string>> _listServers;
        /// <summary>
        /// The number of new listings to make.
        /// </summary>
        private int _listingsToEstablish;

        /// <summary>
        /// Back channel to the server.
        /// </summary>
        private readonly Server _server;
        /// <summary>
        /// The lone incoming connection of an incoming connection session. This is important because we don't want
        /// certain logic to fire when a session has already completed, but those pathways might yet still arrive.
        /// </summary>
        private ListConn? _registering;
        private bool _terminated;
        /// <summary>
        /// Udp outgoing.
        /// </summary>
        private readonly bool _udp;
        /// <summary>
        /// Connected connections queued for their turn, in connect order, while another one is
        /// registering.
        /// </summary>
        private readonly List<ListConn> _waitingToRegister = new();

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Listing attempt is used when the listener cannot connect to the specified number of list servers.
        /// </summary>
        /// <param name="listServers">A list of string URIs.</param>
        /// <param name="server">The server.</param>
        /// <param name="newListings">The number of new listings.</param>
        /// <param name="ipv6">If true, IPv6. Otherwise, IPv4.</param>
        /// <param name="udp">If true, UDP. Otherwise, TCP.</param>
        internal ListingAttempt(List<Pair<string, string>> listServers, Server server, int newListings, bool ipv6,
            bool udp, IEnumerable<string> alreadyConnected)
        {
            _server = server;
            _ipv6 = ipv6;
            _udp = udp;
            _listServers = listServers;
            _listingsToEstablish = newListings;
            // Copied, so changes to the caller's sequence after construction do not affect which
            // servers are skipped.
            _alreadyConnected = new List<string>(alreadyConnected);
        }

        #endregion

        #region Events

        public event RegisterCallback? RegisterStatusChange;

        #endregion

        #region Methods

        /// <summary>
        /// The UDP path reuses the server's UDP listener, and the TCP path opens a new connection
        /// per list server. Both use the address in Two and ListConn.ListPort, and skip any server
        /// whose One is in _alreadyConnected.
        /// </summary>
        internal void Start()
        {
            lock (this)
            {
                Trace.WriteLine("Starting ListingAttempt: " + (_udp ? "Udp" : "Tcp") + " " + (_ipv6 ? "IPv6" : "IPv4") +
                                " " + _listServers.Count);

                if (_udp)
                {
                    // This is a list server.
                    foreach (var listServer in _listServers)
                    {
                        if (_alreadyConnected.Contains(listServer.One))
                        {
                            Trace.WriteLine("Already connected to this list server.");
                            continue;
                        }

                        var listServerEndPoint = new IPEndPoint(IPAddress.Parse(listServer.Two), ListConn.ListPort);
                        // Returns null when the listener already has a connection to that
                        // endpoint, for example when the same address appears twice in the list.
                        var stream = _server.UdpListener.Connect(listServerEndPoint, true);
                        if (stream == null)
                        {
                            Trace.WriteLine("This listener is already connected to this list server's endpoint. " +
                                            "Duplicate in list server list?");
                            continue;
                        }

                        var listConn = new ListConn(_server.IoTaskFactory, _server.InvokeDelegate,
                            _server, _ipv6, listServer.One, listServer.Two);
                        // Handlers are attached and the connection is tracked before
                        // InitializeConnection, so status events raised during setup are handled.
                        listConn.StatusChange += HandleStatusChange;
                        listConn.ListInfoArrived += HandleRegistration;
                        _outgoingConns.Add(listConn);

                        listConn.InitializeConnection(stream);
                    }
                }
                else
                {
                    // This is a TCP registry connection.
                    foreach (var listServer in _listServers)
                    {
                        if (_alreadyConnected.Contains(listServer.One)) continue;

                        var listAddress = IPAddress.Parse(listServer.Two);
                        var listConn = new ListConn(_server.IoTaskFactory, _server.InvokeDelegate,
                            _server, _ipv6, listServer.One, listServer.Two);
                        listConn.StatusChange += HandleStatusChange;
                        listConn.ListInfoArrived += HandleRegistration;
                        _outgoingConns.Add(listConn);

                        listConn.InitializeConnection(listAddress, ListConn.ListPort);
                    }
                }
            }
        }

        /// <summary>
        /// Only buffered here; delivery happens in HandleRegistration when a connection registers.
        /// </summary>
        internal void SendUpnpUpdate(UpnpUpdate update)
        {
            lock (this)
            {
                _bufferedUpnpUpdates.Add(update);
            }
        }

        /// <summary>
        /// Runs once; detaches and closes every in-flight connection, then reports Disconnected
        /// with a null connection so the manager clears its attempt slot.
        /// </summary>
        internal void Terminate()
        {
            lock (this)
            {
                if (!_terminated)
                {
                    _terminated = true;
                    foreach (var conn in _outgoingConns)
                    {
                        conn.StatusChange -= HandleStatusChange;
                        conn.Close("");
                    }
                    RegisterStatusChange?.Invoke(null, ConnStatusChange.Disconnected, _udp, _ipv6);
                }
            }
        }

        private void HandleStatusChange(object? sender, ConnStatusEventArgs e)
        {
            lock (this)
            {
                if (_terminated) return;

                Trace.WriteLine("Listing attempt connection status change: " +
                                Enum.GetName(typeof(ConnStatusChange), e.Change));

                // Connected moves a connection toward registration. Error and Disconnected both
                // remove it, and other changes are ignored.
                switch (e.Change)
                {
                    case ConnStatusChange.Connected:
                        HandleConnected(e.Conn);
                        break;
                    case ConnStatusChange.Error:
                    case ConnStatusChange.Disconnected:
                        HandleError((ListConn)e.Conn);
                        break;
                }
            }
        }

        /// <summary>
        /// Removes a failed connection. If it was the one registering, the next queued connection
        /// is promoted and synced, so registration keeps going.
        /// </summary>
        private void HandleError(ListConn conn)
        {
            lock (this)
            {
                if (!_outgoingConns.Contains(conn)) return;
                _outgoingConns.Remove(conn);

                if (conn == _registering)
                {
                    if (_waitingToRegister.Count > 0)
                    {
                        _registering = _waitingToRegister[0];
                        _waitingToRegister.RemoveAt(0);
                        _registering.Sync();
                    }
                    else _registering = null;
                }

                if (_waitingToRegister.Contains(conn)) _waitingToRegister.Remove(conn);

                // If every outgoing failed, then we would have otherwise had our listing attempt return silence.
                if (_outgoingConns.Count == 0)
                {
                    RegisterStatusChange?.Invoke(null, ConnStatusChange.Error, _udp, _ipv6);
                }
            }
        }

        private void HandleConnected(TsConn tsConn)
        {
            lock (this)
            {
                if (tsConn is not ListConn conn)
                    throw new ArgumentException(@"Must be TsConn", nameof(tsConn));
            
                if (!_outgoingConns.Contains(conn)) return;

                // Only one connection syncs at a time. Others wait in the queue until the current
                // one registers or fails.
                if (_registering == null)
                {
                    _registering = conn;
                    _registering.Sync();
                }
                else _waitingToRegister.Add(conn);
            }
        }

        /// <summary>
        /// Listing has succeeded.
        /// </summary>
        /// <param name="conn">The connection.</param>
        private void HandleRegistration(ListConn conn, ListServerInformation info)
        {
            lock (this)
            {
                _registering = null;

                foreach (var update in _bufferedUpnpUpdates)
                {
                    conn.WriteMessage(MessageType.ListUpnpUpdate, update);
                }

                // The manager attaches its own ListInfoArrived handler once it gets the Listed
                // report, so this one is removed first.
                conn.ListInfoArrived -= HandleRegistration;
                _outgoingConns.Remove(conn);

                RegisterStatusChange?.Invoke(conn, ConnStatusChange.Listed, _udp, _ipv6);

                // Example: an attempt for 2 listings drops to 1 after the first success and keeps
                // going. An attempt for 1 drops to 0 and finishes.
                _listingsToEstablish--;
                if (_listingsToEstablish > 0)
                {
                    // We've successfully connected to the list server directly. 
                    // Therefore, we need to eliminate any outgoing or queued connections 
                    // belonging to the same list server.
                    var toRemove = new List<ListConn>();
                    // Other in-flight connections to the same ListServerLocation are closed, so
                    // that server is not listed twice.
                    foreach (var listConn in _outgoingConns)
                    {
                        if (listConn.ListServerLocation != conn.ListServerLocation) continue;

                        listConn.StatusChange -= HandleStatusChange;
                        listConn.Close("");
                        toRemove.Add(listConn);
                    }
                    foreach (var listConn in toRemove)
                    {
                        _outgoingConns.Remove(listConn);
                        _waitingToRegister.Remove(listConn);
                    }

                    if (_waitingToRegister.Count > 0)
                    {
                        _registering = _waitingToRegister[0];
                        _waitingToRegister.RemoveAt(0);
                        _registering.Sync();
                    }
                    else
                    {
                        _registering = null;
                        // Nothing queued and nothing in flight, so no further listing can come
                        // from this attempt. It reports Error, and the manager schedules a retry
                        // and may fall back to TCP.
                        if (_outgoingConns.Count == 0)
                        {
                            RegisterStatusChange?.Invoke(null, ConnStatusChange.Error, _udp, _ipv6);
                            _terminated = true;
                        }
                    }
                }
                else
                {
                    // Clean up the already complete listing attempt.
                    foreach (var listConn in _outgoingConns)
                    {
                        if (listConn == conn) continue;
                        listConn.StatusChange -= HandleStatusChange;
                        listConn.Close("");
                    }

                    // The finishing report has a null connection, which clears the manager's slot
                    // and arms the relist timer for 5 minutes, since a listing now exists.
                    RegisterStatusChange?.Invoke(null, ConnStatusChange.Disconnected, _udp, _ipv6);
                    _terminated = true;
                }
            }
        }

        #endregion
    }
        
    #endregion
}
