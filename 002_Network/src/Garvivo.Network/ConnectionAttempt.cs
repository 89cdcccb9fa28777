/*
 * Runs one outgoing collaboration connection attempt, from opening local listeners to handing a
 * working connection to the caller. Start opens UDP, UPnP UDP and TCP listeners and waits up to a
 * second for a UPnP port forward. It then starts an IPv6 and an IPv4 lookup through ListConn. Each
 * lookup answer arrives in ReceiveConnectionInformation, which opens direct TCP and UDP
 * ClientConns. A relay is requested after a head start, or once the direct candidates run out.
 * Candidate status changes pass through InvokeDelegate, connections authenticate one at a time,
 * and the first to report Burst wins; AttemptOver then tears everything down, sets _done and
 * raises telemetry.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System;
using System.Timers;

namespace Garvivo.Network
{
	/// <summary>
	/// Timer, socket and connection callbacks in this class re-enter through InvokeDelegate before
	/// they touch its lists and flags. The handlers shown here therefore take no locks.
	/// </summary>
	public class ConnectionAttempt :
	  IDisposable
	{
		internal readonly bool[] LookupAnswered = new bool[2];
		internal readonly bool[] TcpLookupStarted = new bool[2];
		internal readonly bool[] TcpLookupFailed = new bool[2];
		internal readonly bool[] UdpLookupPending = new bool[2];
		internal readonly List<ListConn>[] LookupConns = new[]{new List<ListConn>(),new List<ListConn>()};
		/// <summary>
		/// The constructor copies these lists, so the caller's collections can change later without
		/// affecting the attempt; an empty list skips that address family in UpnpDoneOrTimeout.
		/// </summary>
		internal List<string> ConnectionCodesV4;
		internal List<string> ConnectionCodesV6;
		/// <summary>
		/// Passed unchanged to every ClientConn this attempt creates, whether direct, accepted,
		/// NAT-found or relayed, and sent to the relay server in the RelayConnect message.
		/// </summary>
		internal string ConnectionKey;
		/// <summary>
		/// Every timer Elapsed, accept callback and NAT callback is wrapped in this, so that their
		/// handlers run where the rest of the attempt's state is used.
		/// </summary>
		internal Action<Action> InvokeDelegate;
		internal TaskFactory IoTaskFactory;
		internal X509Certificate ServerCertificate;
		public EventHandler<SharingEventArgs> SharingEventCallback;
		/// <summary>
		/// Receives progress messages as LookupDone, failures as Error, and the final Burst for the
		/// winning connection. RemoveUs also subscribes it straight to that connection's
		/// StatusChange.
		/// </summary>
		public EventHandler<ConnStatusEventArgs> StatusCallback;
		/// <summary>
		/// Stays 0 when the TCP listener cannot be created, and AttemptOver deletes the UPnP
		/// forwarding rule only when this is nonzero.
		/// </summary>
		internal int TcpPort;
		internal UdpListener UdpListener;
		internal int UdpPort;
		internal int UdpPortUpnp;
		internal int UdpPortV6;
		internal UdpListener UpnpListener;
		/// <summary>
		/// Every candidate connection still in play: direct TCP, UDP, NAT-found, accepted and
		/// relayed. When RemoveConnection empties it, LastConnectionDone decides between relay
		/// fallback and giving up.
		/// </summary>
		private readonly List<ClientConn> _outgoingConns = new List<ClientConn>();
		/// <summary>
		/// List connections whose lookup returned at least one address. Relay requests are sent
		/// over these, and AttemptOver and StartParallelRelayTimer will only ask for a relay while
		/// this is nonempty.
		/// </summary>
		private readonly List<ListConn> _successfulListConns = new List<ListConn>();
		/// <summary>
		/// FIFO queue of connected candidates waiting for _authenticating to finish;
		/// RemoveConnection promotes the head when the current one fails.
		/// </summary>
		private readonly List<ClientConn> _waitingToAuth = new List<ClientConn>();
		private readonly MapThoughtsCallback _mapThoughtsCallback;
		private readonly MapTleCallback _mapTleCallback;
		private readonly MapCatGuidCallback _mapCatGuidCallback;
		/// <summary>
		/// The single connection currently authenticating, or null when none is.
		/// </summary>
		private ClientConn _authenticating;
		private bool _disposed;
		/// <summary>
		/// Set once, by AttemptOver. Almost every handler returns early when it is true, so late
		/// callbacks after success or failure do nothing.
		/// </summary>
		private bool _done;
		private bool _lookupCompleteIPv4;
		private bool _lookupCompleteIPv6;
		private bool _lookupFailedIPv4;
		private bool _lookupFailedIPv6;
		/// <summary>
		/// The most recent non-empty error from a removed connection. LastConnectionDone reads it
		/// to choose the final message and to decide whether the relay is worth trying.
		/// </summary>
		private string _lastConnectedError = "";
		private RelayServerInformation _relayInfo;
		private RelayListener _relayListener;
		private System.Timers.Timer _relayRequestTimeout;
		/// <summary>
		/// NetTime.Now at Start; the lookup and completion events report elapsed time as the
		/// current NetTime minus this.
		/// </summary>
		private double _startTime;
		/// <summary>
		/// Set when any outgoing direct TCP ClientConn is created; RaiseAttemptCompleted uses it to
		/// blame the direct stage rather than the lookup.
		/// </summary>
		private bool _directAttempted;
		private bool _relayRequested;
		/// <summary>
		/// Copied from the winning connection's IsRelay in RemoveUs, before AttemptOver reports the
		/// success path.
		/// </summary>
		private bool _succeededViaRelay;
		/// <summary>
		/// Set by CancelRelay, a relay error after the answer, or a removed relay connection. It
		/// stops LastConnectionDone from waiting on the relay and marks the failure stage as Relay.
		/// </summary>
		private bool _relayFailed;
		/// <summary>
		/// One-shot timer from StartParallelRelayTimer that requests the relay while direct
		/// attempts continue; AttemptOver disposes it.
		/// </summary>
		private System.Timers.Timer _parallelRelayTimer;
		/// <summary>
		/// Example: if the first successful lookup answer arrives at time t and nothing has
		/// connected by t + 5000 ms, the relay is requested in parallel.
		/// </summary>
		internal const int RelayHeadStartMs = 5000;

		/// <summary>
		/// When "1", no outgoing direct TCP connections are created. Through TestSuppressDirect it
		/// also suppresses UDP, NAT-found and accepted TCP connections.
		/// </summary>
		internal readonly static bool TestNoDirect = System.Environment.GetEnvironmentVariable("GARVIVO_RTC_NO_DIRECT")=="1";
		internal readonly static bool TestNoUdpLookup = System.Environment.GetEnvironmentVariable("GARVIVO_RTC_NO_UDP_LOOKUP")=="1";

		// For testing: every direct IPv4 TCP attempt is sent to an unreachable address so it fails slowly, and
		// the other direct paths are suppressed.
		internal readonly static bool TestDirectBlackhole = System.Environment.GetEnvironmentVariable("GARVIVO_RTC_DIRECT_BLACKHOLE")=="1";
		private static readonly System.Net.IPAddress BlackholeAddress = System.Net.IPAddress.Parse("10.255.255.1");
		internal const int UdpLookupHeadStartMs = 2500;
		private TcpServerListener _tcpListener;
		/// <summary>
		/// Non-null only while the one-second UPnP wait is running. UpnpDoneOrTimeout uses its
		/// nulling as the once-only guard between the timer and the UPnP reply.
		/// </summary>
		private System.Timers.Timer _upnpTimeout;

		/// <summary>
		/// Only stores the inputs; no socket or timer exists until Start is called.
		/// </summary>
		public ConnectionAttempt(IEnumerable<string> connectionCodesV4, IEnumerable<string> connectionCodesV6,
	string connectionKey, X509Certificate serverCertificate, TaskFactory ioTaskFactory, Action<Action> threadCallback,
	MapThoughtsCallback mapThoughtsCallback, MapTleCallback mapTleCallback,
	MapCatGuidCallback mapCatGuidCallback)
		{
			IoTaskFactory = ioTaskFactory;
			InvokeDelegate = threadCallback;
			ConnectionCodesV4 = new List<string>(connectionCodesV4);
			ConnectionCodesV6 = new List<string>(connectionCodesV6);
			ConnectionKey = connectionKey;
			ServerCertificate = serverCertificate;
			_mapThoughtsCallback = mapThoughtsCallback;
			_mapTleCallback = mapTleCallback;
			_mapCatGuidCallback = mapCatGuidCallback;
		}

		/// <summary>
		///     Returns whether the connection attempt has finished, for either success or failure.
		/// </summary>
		internal bool IsDone {
			get { return _done; }
		}

		private static bool TestSuppressDirect {
			get { return TestNoDirect || TestDirectBlackhole; }
		}

		/// <summary>
		/// Disposes the three timers. The listeners are only flagged CloseOnDisconnect, not
		/// disposed here.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Static, so one subscriber sees lookup answers from every attempt. Raised once per
		/// answered lookup with the address family, the list server address and the elapsed time.
		/// </summary>
		public static event EventHandler<LookupCompleteEventArgs> LookupCompleted;

		/// <summary>
		/// Static, and raised at most once per attempt, from AttemptOver via RaiseAttemptCompleted.
		/// </summary>
		public static event EventHandler<AttemptCompleteEventArgs> AttemptCompleted;

		/// <summary>
		/// Returns false only when all three listeners fail to start, after releasing them;
		/// otherwise it returns true. The lookups then start either directly, when there is no TCP
		/// listener or UPnP throws, or later from UpnpDoneOrTimeout.
		/// </summary>
		public bool Start()
		{
			Trace.WriteLine("Starting outgoing collaboration connection attempt.");
			_startTime = NetTime.Now;

			// Continue with available listeners even if some fail
			bool hasAnyListener = false;
			// Records which setups worked for the closing trace line. upnpForwarding is filled in
			// by the UPnP callback, possibly after that line has already run.
			var setupResults = (udpSetup:false, upnpSetup:false, tcpSetup:false, upnpForwarding:false);


			// Try to create UDP listener
			try {
				UdpListener = new UdpListener(IoTaskFactory, true);
				// Port 0 lets the OS pick a free port, which is then read back from each bound
				// socket.
				UdpListener.Start(0, true, true, false);
				// Either socket may be missing, and its port then stays 0.
				if (UdpListener.Client != null) {
					UdpPort = ((IPEndPoint) UdpListener.Client.LocalEndPoint).Port;
				}
				if (UdpListener.ClientV6 != null) {
					UdpPortV6 = ((IPEndPoint) UdpListener.ClientV6.LocalEndPoint).Port;
				}
				// NAT callbacks for this listener are routed to NatCallback with this listener, so
				// any stream found reuses the same socket.
				UdpListener.NatCallback = NatCallbackMainListener;
				setupResults.udpSetup = true;
				hasAnyListener = true;
				Trace.WriteLine($"UDP listener started on port {UdpPort} (IPv6: {UdpPortV6})");
			} catch (Exception ex) {
				Trace.WriteLine("UDP listener failed: " + ex.Message);
				// A listener that failed part-way is disposed and nulled, so later code treats it
				// as absent.
				if (UdpListener != null) {
					UdpListener.Dispose();
					UdpListener = null;
				}
			}


			// Try to create UPnP UDP listener
			try {
				UpnpListener = new UdpListener(IoTaskFactory, true);
				UpnpListener.Start(0, true, false, true);
				// Client is not null-checked here; if it is null, the dereference throws, and the
				// catch discards this listener.
				UdpPortUpnp = ((IPEndPoint) UpnpListener.Client.LocalEndPoint).Port;
				UpnpListener.NatCallback = NatCallbackUpnpListener;
				setupResults.upnpSetup = true;
				hasAnyListener = true;
				Trace.WriteLine($"UPnP UDP listener started on port {UdpPortUpnp}");
			} catch (Exception ex) {
				Trace.WriteLine("UPnP UDP listener failed: " + ex.Message);
				if (UpnpListener != null) {
					UpnpListener.Dispose();
					UpnpListener = null;
				}
			}


			// Try to create TCP listener
			try {
				// Bound on NetConstants.BindAddressV4 only, on an OS-chosen port that is then read
				// into TcpPort and forwarded by UPnP.
				_tcpListener = new TcpServerListener(NetConstants.BindAddressV4, 0);
				_tcpListener.Start();
				TcpPort = ((IPEndPoint) _tcpListener.LocalEndpoint).Port;
				setupResults.tcpSetup = true;
				hasAnyListener = true;
				Trace.WriteLine($"TCP listener started on port {TcpPort}");
			} catch (Exception ex) {
				Trace.WriteLine("TCP listener failed: " + ex.Message);
				if (_tcpListener != null) {
					_tcpListener.Stop();
					_tcpListener = null;
				}
			}

			// Need at least one listener to continue
			if (!hasAnyListener) {
				Trace.WriteLine("All listeners failed - cannot establish connection");
				CleanupResources();
				return false;
			}


			// Set up UPnP forwarding with a timeout if we have a TCP listener
			if (_tcpListener != null) {
                // Whichever comes first, this timer or the UPnP reply, proceeds in
                // UpnpDoneOrTimeout; the second finds _upnpTimeout null and returns. The timer
                // passes itself as sender, which is not this, so the guard applies.
                _upnpTimeout = new System.Timers.Timer(1000d);
                _upnpTimeout.Elapsed += (s, e) => InvokeDelegate(() => UpnpDoneOrTimeout(s, e));
                _upnpTimeout.Enabled = true;
				try {
					// The UPnP reply is also marshalled through InvokeDelegate before it updates
					// the tuple and continues.
					NetUpnp.GetUpnp().ForwardPort(TcpPort, false, success => InvokeDelegate(() => {
						// Forwarding counts as successful only for a non-null, non-empty result.
						var hasUpnp = success != null && success.Count > 0;
						setupResults = (setupResults.udpSetup, setupResults.upnpSetup, setupResults.tcpSetup, hasUpnp);
						Trace.WriteLine("UPnP port forwarding: " + (hasUpnp ? "succeeded" : "failed"));
						// A null sender is not this, so the once-only guard applies.
						UpnpDoneOrTimeout(null, null);
					}));
				} catch (Exception ex) {
					Trace.WriteLine("UPnP setup failed: " + ex.Message);

					// Fall through to try direct connections immediately
					UpnpDoneOrTimeout(null, null);
				}
			} else {
				// No TCP listener, move directly to connection attempts
				UpnpDoneOrTimeout(this, null);
			}

			// upnpForwarding is left out because the UPnP reply may not have arrived yet.
			Trace.WriteLine($"Connection setup completed - UDP: {setupResults.udpSetup}, UPnP: {setupResults.upnpSetup}, TCP: {setupResults.tcpSetup}");
			return true;
		}

		/// <summary>
		///     Cleans up partially created resources when initialization fails.
		/// </summary>
		private void CleanupResources()
		{
			// Used only on Start's all-listeners-failed path; each resource is nulled after
			// release, so a repeat call is harmless.
			if (UdpListener != null) {
				UdpListener.Dispose();
				UdpListener = null;
			}

			if (UpnpListener != null) {
				UpnpListener.Dispose();
				UpnpListener = null;
			}

			if (_tcpListener != null) {
				_tcpListener.Stop();
				_tcpListener = null;
			}

			if (_upnpTimeout != null) {
				_upnpTimeout.Enabled = false;
				_upnpTimeout.Dispose();
				_upnpTimeout = null;
			}
		}

		/// <summary>
		/// Only the disposing path releases anything; _disposed is set on both paths, so a second
		/// call does nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed) {
				if (disposing) {
					if (_upnpTimeout != null) {
						_upnpTimeout.Dispose();
						_upnpTimeout = null;
					}

					if (_relayRequestTimeout != null) {
						_relayRequestTimeout.Dispose();
						_relayRequestTimeout = null;
					}

					if (_parallelRelayTimer != null) {
						_parallelRelayTimer.Dispose();
						_parallelRelayTimer = null;
					}


					if (_relayListener != null) {
						_relayListener.CloseOnDisconnect = true;
					}

					if (UdpListener != null) {
						UdpListener.CloseOnDisconnect = true;
					}

					if (UpnpListener != null) {
						UpnpListener.CloseOnDisconnect = true;
					}
				}
			}
			_disposed = true;
		}


		/// <summary>
		/// Example: the timer fires at 1000 ms, disposes itself and starts accepting and lookups; a
		/// UPnP reply arriving at 1500 ms then finds _upnpTimeout null and returns.
		/// </summary>
		private void UpnpDoneOrTimeout(object sender, ElapsedEventArgs e)
		{
			// Unless called by ourselves without a TCP listener, only continue the first time, ending the UPnP timeout
			if (sender != this) {
				// Null means an earlier call has already continued, so this one stops.
				if (_upnpTimeout == null) {
					return;
				}
				_upnpTimeout.Dispose();
				_upnpTimeout = null;
			}

			// Now start accepting TCP connections
			if (_tcpListener != null) {
				try {
					// The listener travels as the async state, so AcceptTcpClient can read it
					// back; the completion re-enters through InvokeDelegate.
					_tcpListener.BeginAcceptTcpClient(iar => InvokeDelegate(() => AcceptTcpClient(iar)), _tcpListener);
					Trace.WriteLine("TCP listener now accepting connections");
				} catch (Exception ex) {
					Trace.WriteLine("Failed to start accepting TCP connections: " + ex.Message);
					if (_tcpListener != null) {
						_tcpListener.Stop();
						_tcpListener = null;
					}
				}
			}

			// Start lookups - use IPv6 if available
			if (Socket.OSSupportsIPv6 && ConnectionCodesV6.Count > 0) {
				// The IPv6 lookup runs only when the OS supports IPv6 and there are IPv6 codes;
				// otherwise the family is marked complete and failed, so later all-done checks do
				// not wait for it.
				ListConn.LookupCode(this, true, true); // IPv6
			} else {
				_lookupCompleteIPv6 = true;
				_lookupFailedIPv6 = true;
			}

			// Same rule for IPv4, tested with Socket.SupportsIPv4.
			if (Socket.SupportsIPv4 && ConnectionCodesV4.Count > 0) {
				ListConn.LookupCode(this, true, false); // IPv4
			} else {
				_lookupCompleteIPv4 = true;
				_lookupFailedIPv4 = true;
			}

			// Check if we failed to find entries in both address families
			if (_lookupFailedIPv4 && _lookupFailedIPv6) {
				// Reached when both families were skipped above, so nothing was looked up at all.
				StatusCallback(this, new ConnStatusEventArgs(ConnStatusChange.Error, null, "Unable to find a collaboration session entry on collaboration list servers which are compatible with the current machine's Internet connection. The current editor of the sphere may be having Internet connection difficulties. Please try again in a few minutes.\r\n\r\nIt is also possible that the current editor's machine does not support communication with yours, and collaboration is not possible with them."));
			}
		}

		/// <summary>
		/// Called after every lookup answer; the guard keeps at most one timer. It needs at least
		/// one successful list connection, since the relay request is sent over it.
		/// </summary>
		private void StartParallelRelayTimer()
		{
			// The direct path gets a head start; only once it has had that head start without success is the relay
			// requested alongside it.
			if (_parallelRelayTimer != null || _relayRequested || _done || _successfulListConns.Count == 0) {
				return;
			}
			// AutoReset false makes this a single shot.
			_parallelRelayTimer = new System.Timers.Timer(RelayHeadStartMs) { AutoReset = false };
			_parallelRelayTimer.Elapsed += (s, e) => InvokeDelegate(() => {
				// The state is checked again when the timer fires, because the attempt may have
				// succeeded, failed or already asked for the relay in the meantime.
				if (_done || _relayRequested || _successfulListConns.Count == 0) {
					return;
				}
				SafeLogger.LogInfo("No connection after {0} ms - requesting the relay alongside the direct attempts", RelayHeadStartMs);
				StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Still trying a direct connection - also trying the relay server"));
				RequestRelay(); // the direct attempts stay in flight; RequestRelay just adds the relay one
			});
			_parallelRelayTimer.Enabled = true;
		}

		/// <summary>
		/// Decides whether LastConnectionDone may keep waiting on a parallel relay; the cases match
		/// LastConnectionDone's own no-relay rules. Only the "Peer closed" prefix ignores case; the
		/// other words match only all lowercase or with a capital first letter, so "AUTHENTICATION"
		/// does not count.
		/// </summary>
		private static bool IsFatalConnectError(string error)
		{
			if (string.IsNullOrEmpty(error)) {
				return false;
			}
			// An intentional refusal by the peer: the authentication was declined, or the editor deliberately
			// stopped/closed our connection. Retrying through the relay can only produce the same refusal, so this
			// must not fall through to the relay.
			return error == "Peer terminated cleanly."
				|| error.StartsWith("Peer closed our connection:", StringComparison.OrdinalIgnoreCase)
				|| error.Contains("authentication") || error.Contains("Authentication")
				|| error.Contains("certificate") || error.Contains("Certificate")
				|| error.Contains("Invalid message received");
		}

		/// <summary>
		/// Once per attempt, guarded by _relayRequested. It starts a 5-second timeout that calls
		/// CancelRelay and asks every successful list connection for relay details. If that list is
		/// empty, nothing is sent and the timeout ends it.
		/// </summary>
		private void RequestRelay()
		{
			if (_relayRequested) {
				return;
			}
			_relayRequested = true;
			System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.RequestRelay - About to fire StatusCallback, StatusCallback is null: {StatusCallback == null}");
			StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Requesting relay server information from ListServer"));
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.RequestRelay - StatusCallback fired");
			// The first Elapsed runs CancelRelay, which disposes this timer, so AutoReset being
			// left at its default does not make it fire twice.
			_relayRequestTimeout = new System.Timers.Timer(5000d);
			_relayRequestTimeout.Elapsed += (s, e) => InvokeDelegate(CancelRelay);
			_relayRequestTimeout.Enabled = true;
			// Several list servers may answer; EstablishRelay accepts only the first answer.
			foreach (var conn in _successfulListConns) {
				conn.MakeRelayRequest();
			}
		}

		/// <summary>
		/// Returns early when no relay request is pending, meaning it was already answered,
		/// cancelled, or never made; later duplicate answers are dropped this way. Only the first
		/// address in relayInfo is used.
		/// </summary>
		internal void EstablishRelay(RelayServerInformation relayInfo)
		{
			if (_relayRequestTimeout == null) {
				return;
			}
			_relayRequestTimeout.Dispose();
			_relayRequestTimeout = null;
			_relayInfo = relayInfo;
			System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.EstablishRelay - About to fire StatusCallback, StatusCallback is null: {StatusCallback == null}");
			StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, $"Connecting to relay server {relayInfo.Addresses[0]}:{relayInfo.Port}"));
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.EstablishRelay - StatusCallback fired");
			// The handlers are attached before Start, so the relay listener's first status change
			// is not missed.
			_relayListener = new RelayListener(relayInfo.Addresses[0], relayInfo.Port);
			_relayListener.RelayConnect += HandleRelayPartnerConnect;
			_relayListener.StatusChange += HandleRelayStatusChange;
			_relayListener.Start(IoTaskFactory, InvokeDelegate);
		}

		/// <summary>
		/// The stream from the relay partner becomes an ordinary candidate in _outgoingConns, and
		/// it competes and authenticates like a direct one.
		/// </summary>
		private void HandleRelayPartnerConnect(object sender, RelayConnectEventArgs args)
		{
			System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.HandleRelayPartnerConnect - About to fire StatusCallback, StatusCallback is null: {StatusCallback == null}");
			StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Establishing relay connection to collaboration partner"));
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.HandleRelayPartnerConnect - StatusCallback fired");
			AcceptRelayConnection(args.Stream);
		}

		/// <summary>
		/// Connected means the relay server link is up, so the connection key and relay code are
		/// sent to be paired. Error means either the request failed or an established relay link
		/// dropped.
		/// </summary>
		private void HandleRelayStatusChange(object sender, ConnStatusEventArgs args)
		{
			switch (args.Change) {
				case ConnStatusChange.Connected: {
						// _relayInfo is set in EstablishRelay before the listener starts, so it is
						// available here.
						var relayEp = new RelayEndPoint {RelayCode = _relayInfo.RelayCode};
						((RelayListener) sender).WriteMessage(MessageType.RelayConnect,
							new Garvivo.Concepts.GenericDataStructures.Pair<string, RelayEndPoint>(ConnectionKey, relayEp), null, true);
					}
					break;
				case ConnStatusChange.Error: {
						// A pending timeout means the relay was never answered, so this is handled
						// as a failed request.
						if (_relayRequestTimeout != null) {
							CancelRelay();
						} else {
							// The relay connection was lost after the request was answered. The direct path may
							// already have won; only fail the whole attempt if nothing else is left.
							_relayFailed = true;
							// A dropped relay link ends the attempt only when no candidate
							// connection is left.
							if (_outgoingConns.Count == 0 && !_done) {
								AttemptOver("Lost the connection to the relay server.");
							}
						}
					}
					break;
			}
		}

		/// <summary>
		/// Reached from the 5-second timeout or from a relay error before the answer arrived;
		/// nulling the timer makes any repeat call return at once.
		/// </summary>
		internal void CancelRelay()
		{
			if (_relayRequestTimeout == null) {
				return;
			}
			_relayRequestTimeout.Dispose();
			_relayRequestTimeout = null;
			_relayFailed = true;
			// The relay may be running alongside the direct attempts: a failed relay is only the end of it if it was
			// the only thing left - otherwise the direct ones stand.
			if (_outgoingConns.Count > 0) {
				// Direct candidates are still running, so they decide the outcome; the last one to
				// fail will see _relayFailed in LastConnectionDone.
				SafeLogger.LogInfo("Relay request failed; {0} direct connection(s) still trying", _outgoingConns.Count);
				return;
			}
			// In AttemptOver, _relayRequested is already true, so this ends the attempt instead of
			// starting another relay request.
			AttemptOver("Failed to connect to Relay server.");
		}

		/// <summary>
		/// Called once per family's lookup answer. It records completion, opens direct candidates
		/// to the returned addresses, and gives up only after both families have answered with
		/// nothing usable.
		/// </summary>
		internal void ReceiveConnectionInformation(ListServerInformation info, ListConn listConn, bool ipv6)
		{
			Trace.WriteLine("Received outgoing collaboration connection attempt information.");
			// An answer after the attempt ended only closes its list connection, with an empty
			// message.
			if (_done) {
				if (listConn != null) {
					// Close with no error to prevent callback after disposal
					listConn.Close("");
				}
				return;
			}

			// listConn is dereferenced from here on, so only the _done path above tolerates a null
			// one.
			string listAddress = listConn.ListServerAddress;
			LookupCompleted?.Invoke(this, new LookupCompleteEventArgs(ipv6, listAddress, NetTime.Now - _startTime));

			if (ipv6) {
				_lookupCompleteIPv6 = true;
			} else {
				_lookupCompleteIPv4 = true;
			}

			// No addresses means this family's list server has no entry for the session.
			if (info.Addresses.Count == 0) {
				if (ipv6) {
					_lookupFailedIPv6 = true;
				} else {
					_lookupFailedIPv4 = true;
				}
				// Close with no error to prevent callback after disposal
				listConn.Close("");

				// The other address family may still find the entry, so only fail once both families have failed
				if (_lookupFailedIPv4 && _lookupFailedIPv6) {
					// Returns only when both families failed; a single failed family falls through
					// to the candidate loops with an empty address list.
					StatusCallback(this, new ConnStatusEventArgs(ConnStatusChange.Error, null, "Unable to find collaboration session entry on collaboration list servers. The current editor of the sphere may be having Internet connection difficulties. Please try again in a few minutes.\r\n\r\n If the sphere is not in offline editing mode and the current editor remains out of contact for more than five minutes, the service will stop waiting for them, and you will be able to take over as editor."));
					return;
				}
			} else {
				// Kept open, because relay requests go through this connection.
				_successfulListConns.Add(listConn);
				// An error on the list connection goes to AttemptOver. If no relay has been tried
				// yet, AttemptOver turns that error into a relay request rather than ending the
				// attempt.
				listConn.StatusChange += (sender, e) => {
					if (e.Change == ConnStatusChange.Error) {
						InvokeDelegate(() => AttemptOver(e.Message));
					}
				};
			}

			// Example: Addresses [A, B] and UpnpAddressesTcp [C] give attempts to A, B, then C.
			// The loop breaks when the UPnP index passes the end of its list.
			if (info.TcpPort != 0 || info.TcpPortV6 != 0) {
				// First try the provided addresses, then the UPnP ones. Only connect to a TCP client if we got the port number to do so.
				var upnp = false;
				var addressIndex = 0;
				while (true) {
					if (!upnp && addressIndex >= info.Addresses.Count) {
						upnp = true;
						addressIndex = 0;
					}
					if (upnp && addressIndex >= info.UpnpAddressesTcp.Count) {
						break;
					}
					// IPAddress.Parse throws on a malformed string, and nothing in this method
					// catches it.
					var address = IPAddress.Parse(upnp ? info.UpnpAddressesTcp[addressIndex] : info.Addresses[addressIndex]);
					addressIndex++;
					// Each address takes the TCP port of its own family.
					var port = address.AddressFamily == AddressFamily.InterNetworkV6 ? info.TcpPortV6 : info.TcpPort;
					// The test skips come after addressIndex++, so continue still advances the
					// loop.
					if (TestNoDirect) {
						continue;
					}
					if (TestDirectBlackhole) {
						if (address.AddressFamily != AddressFamily.InterNetwork) {
							continue;
						}
						address = BlackholeAddress;
					}
					var newConn = new ClientConn(IoTaskFactory, InvokeDelegate, ConnectionKey, ServerCertificate, false, _mapThoughtsCallback,
						_mapTleCallback, _mapCatGuidCallback);
					SafeLogger.LogInfo(
						"Creating P2P connection - IP: {0}, Port: {1}, IsRelay: false", address, port);
					// Set only for outgoing TCP candidates; it steers the failure stage in
					// RaiseAttemptCompleted.
					_directAttempted = true;
					System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.ReceiveConnectionInformation - About to fire TCP StatusCallback for {address}, StatusCallback is null: {StatusCallback == null}");
					StatusCallback?.Invoke(this,
						new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, $"Attempting direct P2P connection to {address}"));
					System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.ReceiveConnectionInformation - TCP StatusCallback fired for {address}");
					newConn.StatusChange += StatusChange;
					newConn.SharingEvent += SharingEventCallback;
					_outgoingConns.Add(newConn);
					newConn.InitializeConnection(address, port);
				}
			}

			// Connect through the UDP listener as well
			if (UdpListener != null) {
				// Example: Addresses [A (IPv4), B (IPv6)] with UdpPortExternal 40000 give A:40000
				// and B:UdpPortV6. Every UPnP UDP address uses UdpPortUpnp.
				if (info.UdpPort != 0 || info.UdpPortV6 != 0) {
					// First try the provided addresses, then the UPnP ones.
					var upnp = false;
					var addressIndex = 0;
					while (true) {
						if (!upnp && addressIndex >= info.Addresses.Count) {
							upnp = true;
							addressIndex = 0;
						}
						if (upnp && addressIndex >= info.UpnpAddressesUdp.Count) {
							break;
						}
						var address = IPAddress.Parse(upnp ? info.UpnpAddressesUdp[addressIndex] : info.Addresses[addressIndex]);
						// The port is chosen before addressIndex++, so the index-0 test refers to
						// the address being used; in the UPnP phase the upnp branch wins first.
						int port;
						if (upnp) {
							port = info.UdpPortUpnp;
						} else if (addressIndex == 0 && info.UdpPortExternal != 0) {
							port = info.UdpPortExternal;
						} else if (address.AddressFamily == AddressFamily.InterNetworkV6) {
							port = info.UdpPortV6;
						} else {
							port = info.UdpPort;
						}
						addressIndex++;

						// These skips also come after the increment, so the loop still ends.
						if (TestSuppressDirect) {
							continue;
						}
						var endPoint = new IPEndPoint(address, port);
						// Connect may return null, and then no candidate is created for that
						// endpoint.
						var udpStream = UdpListener.Connect(endPoint, false);
						if (udpStream != null) {
							System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.ReceiveConnectionInformation - About to fire UDP StatusCallback for {address}, StatusCallback is null: {StatusCallback == null}");
							StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, $"Attempting UDP P2P connection to {address}"));
							System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.ReceiveConnectionInformation - UDP StatusCallback fired for {address}");
							var newConn = new ClientConn(IoTaskFactory, InvokeDelegate, ConnectionKey, ServerCertificate, false, _mapThoughtsCallback,
								_mapTleCallback, _mapCatGuidCallback);
							newConn.StatusChange += StatusChange;
							newConn.SharingEvent += SharingEventCallback;
							_outgoingConns.Add(newConn);
							newConn.InitializeConnection(udpStream);
						}
					}
				}
			}

			// Start the relay-in-parallel timer once there is a successful lookup.
			StartParallelRelayTimer();

			// Giving up waits until both families have answered, so one family's lack of
			// candidates is not final.
			if (!_lookupCompleteIPv4 || !_lookupCompleteIPv6) {
				return;
			}
			if (UdpListener != null) {
				// From here, the main UDP listener is flagged to close when its connections
				// disconnect.
				UdpListener.CloseOnDisconnect = true;
			}
			// With nothing to try, LastConnectionDone(false) normally requests the relay, since no
			// error has been recorded yet.
			if (_outgoingConns.Count == 0) {
				// IPv4/IPv6 lookups both complete but we can't use either. Give up!
				LastConnectionDone(false);
			}
		}

		/// <summary>
		/// Handles a candidate's Error. It drops the candidate, keeps the last meaningful error and
		/// moves the authentication queue. When nothing is left it hands over to
		/// LastConnectionDone. Calls after _done are ignored.
		/// </summary>
		private void RemoveConnection(ClientConn conn, string message)
		{
			SafeLogger.LogInfo("RemoveConnection called - conn.IsRelay: {0}, message: '{1}', _outgoingConns.Count: {2}",
				conn.IsRelay, message ?? "null", _outgoingConns.Count);
			var done = false;
			if (_done) {
				return;
			}
			// The count is taken after removal, so a zero means this was the last candidate.
			_outgoingConns.Remove(conn);
			// A failed relay candidate marks the relay as failed, so LastConnectionDone stops
			// waiting on it.
			if (conn.IsRelay) {
				_relayFailed = true;
			}
			Trace.WriteLine("Removed connection from attempt, " + _outgoingConns.Count + " remaining");
			if (_outgoingConns.Count == 0) {
				done = true;
			}
			// An empty message leaves the previous error in place.
			if (!string.IsNullOrEmpty(message)) {
				_lastConnectedError = message;
			}
			// Example: A is authenticating and B, C are queued; A fails, so B starts
			// authenticating and the queue becomes [C].
			if (conn == _authenticating) {
				if (_waitingToAuth.Count > 0) {
					_authenticating = _waitingToAuth[0];
					_waitingToAuth.RemoveAt(0);
					_authenticating.Authenticate();
				} else {
					_authenticating = null;
				}
			}
			// A queued candidate that fails is simply taken out of the queue.
			if (_waitingToAuth.Contains(conn)) {
				_waitingToAuth.Remove(conn);
			}

			if (done) {
				LastConnectionDone(conn.IsRelay);
			}
		}

		/// <summary>
		/// Decides what happens when the last candidate has gone: wait for a parallel relay, start
		/// the relay, or end the attempt with a user-facing message.
		/// </summary>
		private void LastConnectionDone(bool relayAttempted)
		{
			// Set _relayFailed before the parallel-relay defer check: if the relay failed there's nothing left to wait for.
			if (relayAttempted) {
				// Setting _relayFailed first means the deferral check below cannot wait on a relay
				// that has already failed.
				_relayFailed = true;
			}
			// With the relay running in parallel with the direct attempts, the last direct attempt failing is not the
			// end - the relay is still in flight. Only defer if the relay hasn't failed and the error isn't a
			// "peer intentionally refused us" error, which would just repeat.
			if (_relayRequested && !_relayFailed && !IsFatalConnectError(_lastConnectedError)) {
				// Example: the relay is pending and the last direct error is "Connection refused",
				// so the method waits; with "Peer terminated cleanly." it would fall through and
				// end the attempt.
				SafeLogger.LogInfo("LastConnectionDone - direct attempts exhausted, relay still in progress; waiting for it");
				return;
			}
			// From here, the parameter is replaced by whether the relay was ever requested, so a
			// second relay request is never made.
			relayAttempted = _relayRequested;

			SafeLogger.LogInfo("LastConnectionDone called - relayAttempted: {0}, _lastConnectedError: '{1}', _done: {2}",
				relayAttempted, _lastConnectedError ?? "null", _done);
			string message;
			if (!string.IsNullOrEmpty(_lastConnectedError)) {
				var shouldAttemptRelay = true;

				// Clean up certain error messages, and decide if relay should be attempted
				if (_lastConnectedError == "Peer terminated cleanly.") {
					// Editor intentionally stopped and terminated connections - don't retry
					message = "The sphere's current editor stopped editing while we were connecting.";
					// An editor who stopped editing would refuse through the relay as well.
					shouldAttemptRelay = false;
				} else if (_lastConnectedError.StartsWith("Peer closed our connection:", StringComparison.OrdinalIgnoreCase)) {
					// Reformat the error message
					const string networkMessage = "Peer closed our connection:";
					// The prefix is matched ignoring case but has the same length, so "Peer closed
					// our connection: kicked" becomes "Editor closed our connection: kicked".
					message = "Editor closed our connection:" + _lastConnectedError.Substring(networkMessage.Length);
					shouldAttemptRelay = false; // Editor intentionally rejected - don't retry
				} else {
					message = _lastConnectedError;
					// Don't retry for authentication/certificate errors - editor is intentionally rejecting us
					if (_lastConnectedError.Contains("authentication") || _lastConnectedError.Contains("Authentication") ||
						_lastConnectedError.Contains("certificate") || _lastConnectedError.Contains("Certificate") ||
						_lastConnectedError.Contains("Invalid message received")) {
						shouldAttemptRelay = false;
					}
				}

				// When the relay is requested, the attempt stays open until a relay candidate wins
				// or fails, or the relay timeout runs out.
				if (shouldAttemptRelay && !relayAttempted) {
					SafeLogger.LogInfo("LastConnectionDone - attempting relay fallback for network error");
					System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.LastConnectionDone - About to fire relay fallback StatusCallback, StatusCallback is null: {StatusCallback == null}");
					StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Direct P2P connection failed, trying relay server"));
					System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.LastConnectionDone - Relay fallback StatusCallback fired");
					RequestRelay();
				} else {
					SafeLogger.LogInfo(
						"LastConnectionDone - not attempting relay (shouldAttempt: {0}, alreadyAttempted: {1})",
						shouldAttemptRelay, relayAttempted);
					AttemptOver(message);
				}
			} else {
				// No candidate reported an error, for example when lookups gave nothing usable.
				message = "Unable to reach collaboration session.";
				if (!relayAttempted) {
					SafeLogger.LogInfo("LastConnectionDone - no specific error but connection failed, attempting relay");
					System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.LastConnectionDone - About to fire general relay fallback StatusCallback, StatusCallback is null: {StatusCallback == null}");
					StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Direct P2P connection failed, trying relay server"));
					System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.LastConnectionDone - General relay fallback StatusCallback fired");
					RequestRelay();
				} else {
					SafeLogger.LogInfo("LastConnectionDone - relay already attempted, giving up");
					AttemptOver(message);
				}
			}
		}

		/// <summary>
		/// Subscribed on every candidate; RemoveUs swaps it out on the winner, and the losers are
		/// unsubscribed before they are closed.
		/// </summary>
		private void StatusChange(object sender, ConnStatusEventArgs e)
		{
			// Ensure all ClientConn event processing happens on the invoking thread
			InvokeDelegate(() => HandleStatusChangeOnCorrectThread(sender, e));
		}

		/// <summary>
		/// Error removes the candidate, Connected queues it for authentication, and Burst declares
		/// it the winner. Disconnected is ignored, so only an Error takes a candidate out.
		/// </summary>
		private void HandleStatusChangeOnCorrectThread(object sender, ConnStatusEventArgs e)
		{
			System.Diagnostics.Trace.WriteLine($"DEBUG: ConnectionAttempt.HandleStatusChangeOnCorrectThread - Received {e.Change} from {sender?.GetType().Name}");
			switch (e.Change) {
				case ConnStatusChange.Error:
					RemoveConnection((ClientConn)e.Conn, e.Message);
					break;
				case ConnStatusChange.Connected:
					System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.HandleStatusChangeOnCorrectThread - Processing Connected event, calling ReadyToAuth");
					ReadyToAuth(e.Conn);
					break;
				case ConnStatusChange.Burst:
					System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.HandleStatusChangeOnCorrectThread - Processing Burst event, calling RemoveUs");
					// Call RemoveUs directly (we're already on the correct thread)
					RemoveUs(e.Conn);
					break;
				case ConnStatusChange.Disconnected:
					break;
			}
		}

		/// <summary>
		/// Only one candidate authenticates at a time; the others wait in _waitingToAuth until
		/// RemoveConnection promotes them.
		/// </summary>
		private void ReadyToAuth(TsConn tsConn)
		{
			var conn = (ClientConn) tsConn;
			if (_authenticating == null) {
				_authenticating = conn;
				conn.Authenticate();
			} else {
				_waitingToAuth.Add(conn);
			}
		}

		/// <summary>
		/// Declares conn the winner. It closes the other candidates, ends the attempt without
		/// error, and gives conn's events to the caller, then sends Burst.
		/// </summary>
		private void RemoveUs(TsConn tsConn)
		{
			var conn = (ClientConn) tsConn;
			// Set before AttemptOver, so the success telemetry names the right path.
			_succeededViaRelay = conn.IsRelay;
			foreach (var otherConn in _outgoingConns) {
				if (otherConn == conn) {
					continue;
				}
				// Unsubscribing before Close keeps a loser's closing status from reaching
				// RemoveConnection.
				otherConn.StatusChange -= StatusChange;
				otherConn.Close("");
			}

			// An empty error marks success: no relay fallback and no Error status, but _done is
			// set and teardown runs.
			AttemptOver("");

			// Hand the connection's status changes over to the caller's callback
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.RemoveUs - Switching event handlers for successful connection");
			conn.StatusChange -= StatusChange;
			// From here, the caller's callback receives this connection's events directly, without
			// passing through InvokeDelegate.
			conn.StatusChange += StatusCallback;

			// Set the global flag BEFORE calling StatusCallback since TryConnect may destroy the ConnectionAttempt
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.RemoveUs - Setting global flag for successful connection before StatusCallback");
			ConnectionSuccess.SetConnectionSuccessful();

			// Pass on the success notification
			var newArgs = new ConnStatusEventArgs(ConnStatusChange.Burst, conn);
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.RemoveUs - Calling StatusCallback (will trigger sphere reload reentrantly)");
			StatusCallback?.Invoke(this, newArgs);
			System.Diagnostics.Trace.WriteLine("DEBUG: ConnectionAttempt.RemoveUs - StatusCallback completed (sphere reload happened reentrantly)");
		}

		/// <summary>
		/// Builds the only candidate with true as the fifth constructor argument, where every
		/// direct path passes false; RemoveConnection and RemoveUs read conn.IsRelay to tell relay
		/// from direct.
		/// </summary>
		private void AcceptRelayConnection(System.IO.Stream stream)
		{
			var newConn = new ClientConn(IoTaskFactory, InvokeDelegate, ConnectionKey, ServerCertificate, true,
				_mapThoughtsCallback, _mapTleCallback, _mapCatGuidCallback);
			newConn.StatusChange += StatusChange;
			newConn.SharingEvent += SharingEventCallback;
			_outgoingConns.Add(newConn);
			newConn.InitializeConnection(stream);
		}

		/// <summary>
		/// Accepts an inbound TCP peer as one more candidate, then re-arms the accept while the
		/// attempt is running and the listener is active.
		/// </summary>
		private void AcceptTcpClient(IAsyncResult iar)
		{
			var listener = (TcpServerListener) iar.AsyncState;
			TcpClient client = null;
			ClientConn newConn = null;
			try {
				// A stopped listener still completes the pending accept, so an unbound socket or a
				// finished attempt skips it.
				if (!listener.Server.IsBound || _done) {
					return;
				}
				client = listener.EndAcceptTcpClient(iar);
				if (_done) {
					// Don't initialize a connection on a completed connection finder
					client.Close();
					return;
				}

				// 30-second receive and send timeouts on the client.
				client.ReceiveTimeout = 30000;
				client.SendTimeout = 30000;

				// Under the test flags, the accepted client is closed rather than used.
				if (TestSuppressDirect) {
					client.Close();
					return;
				}

				newConn = new ClientConn(IoTaskFactory, InvokeDelegate, ConnectionKey, ServerCertificate, false, _mapThoughtsCallback,
					_mapTleCallback, _mapCatGuidCallback);
				newConn.StatusChange += StatusChange;
				newConn.SharingEvent += SharingEventCallback;

				// Set timeouts on the NetworkStream as well
				var stream = client.GetStream();
				// The stream gets the same 30-second timeouts as the client.
				stream.WriteTimeout = 30000;
				stream.ReadTimeout = 30000;
				newConn.InitializeConnection(stream);
				// Added to the list only after InitializeConnection returns, so a throw there
				// leaves the list unchanged and the catch disposes the connection.
				_outgoingConns.Add(newConn);
			} catch {
				// Make sure we clean up properly, and ignore the error
				if (newConn != null) {
					newConn.Dispose();
				}

				if (client != null) {
					client.Close();
				}

				// An inactive listener means accepting has ended, so no new accept is started.
				if (!listener.IsActive) {
					return;
				}
			}

			// Keep accepting connections
			try {
				// Any error while re-arming is swallowed, and accepting then simply stops.
				if (!_done && listener.IsActive) {
					listener.BeginAcceptTcpClient(result => InvokeDelegate(() => AcceptTcpClient(result)), listener);
				}
			} catch { }
		}


		/// <summary>
		/// NAT callback, main listener.
		/// </summary>
		private void NatCallbackMainListener(IPEndPoint endPoint)
		{
			// Both NAT callbacks pass their own listener on, so the stream is opened on the socket
			// that saw the mapping.
			NatCallback(this.UdpListener, endPoint);
		}


		/// <summary>
		/// NAT callback, UPnP listener.
		/// </summary>
		private void NatCallbackUpnpListener(IPEndPoint endPoint)
		{
			NatCallback(UpnpListener, endPoint);
		}


		/// <summary>
		///     Connects through an external NAT mapping reported by a UDP listener.
		/// </summary>
		private void NatCallback(UdpListener listener, IPEndPoint endPoint)
		{
			// Runs through InvokeDelegate and ignores endpoints reported after the attempt is
			// done. Any exception is swallowed, since this path only adds extra candidates.
			InvokeDelegate(() => {
				if (_done) {
					return;
				}
				try {
					if (TestSuppressDirect) {
						return;
					}
					var udpStream = listener.Connect(endPoint, false);
					if (udpStream != null) {
						var newConn = new ClientConn(IoTaskFactory, InvokeDelegate, ConnectionKey, ServerCertificate, false,
							_mapThoughtsCallback, _mapTleCallback, _mapCatGuidCallback);
						newConn.StatusChange += StatusChange;
						newConn.SharingEvent += SharingEventCallback;
						_outgoingConns.Add(newConn);
						newConn.InitializeConnection(udpStream);
					}
				} catch {
					// Ignored - trying to help
				}
			});
		}

		/// <summary>
		/// Fire the attempt-completed telemetry event. Server address is never included; only the path, the stage
		/// and a coarse reason code. Never throws.
		/// </summary>
		private void RaiseAttemptCompleted(string error)
		{
			// The handler is copied once, so the null check and the call use the same delegate.
			try {
				var handler = AttemptCompleted;
				if (handler == null) {
					return;
				}
				var success = string.IsNullOrEmpty(error);
				// Example: an empty error after a relay win gives path Relay, stage Complete and
				// reason None.
				var attemptPath = !success ? "Failed" : _succeededViaRelay ? "Relay" : "Direct";
				// The failure stage is Relay if the relay failed; otherwise Direct if any lookup
				// succeeded or a direct attempt was made; otherwise Lookup.
				var failedAt = success ? "Complete" : _relayFailed ? "Relay" : (_successfulListConns.Count > 0 || _directAttempted) ? "Direct" : "Lookup";
				handler(this, new AttemptCompleteEventArgs(attemptPath, failedAt, success ? "None" : ClassifyFailure(error),
					NetTime.Now - _startTime, _directAttempted, _relayRequested));
			} catch (Exception ex) {
				Trace.WriteLine("RaiseAttemptCompleted failed: " + ex.Message);
			}
		}

		/// <summary>
		/// Maps a failure message to a coarse reason; the first matching rule wins and every match
		/// ignores case.
		/// </summary>
		private static string ClassifyFailure(string error)
		{
			if (string.IsNullOrEmpty(error)) {
				return "Unknown";
			}
			// Keep these in step with IsFatalConnectError's intentional-refusal cases - both are a peer saying
			// "no", not a network fault.
			if (error.IndexOf("Peer terminated cleanly", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("stopped editing", StringComparison.OrdinalIgnoreCase) >= 0) {
				// This also catches LastConnectionDone's rewritten "stopped editing" message.
				return "PeerStoppedEditing";
			}
			if (error.IndexOf("Peer closed our connection", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("Editor closed our connection", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "PeerRefused";
			}
			// Example: "Unable to find collaboration session entry on collaboration list
			// servers..." matches "list server" and gives LookupFailed.
			if (error.IndexOf("list server", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("session entry", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "LookupFailed";
			}
			// Example: "Lost the connection to the relay server." matches here because case is
			// ignored, so it gives RelayUnavailable.
			if (error.IndexOf("Relay server", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "RelayUnavailable";
			}
			if (error.IndexOf("certificate", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("authentication", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("TLS", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "AuthOrCertificate";
			}
			if (error.IndexOf("Invalid message received", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "ProtocolMismatch";
			}
			// Checked before Unreachable since a timeout message could otherwise classify as Unreachable below.
			if (error.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) {
				// "Unable to reach collaboration session." has no timeout wording, so it gives
				// Unreachable below.
				return "TimedOut";
			}
			if (error.IndexOf("Unable to reach", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("refused", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("unreachable", StringComparison.OrdinalIgnoreCase) >= 0 ||
				error.IndexOf("Connection closed", StringComparison.OrdinalIgnoreCase) >= 0) {
				return "Unreachable";
			}
			return "Other";
		}

		/// <summary>
		/// The only way an attempt ends. With an error and no relay tried, and a list connection
		/// open, it requests the relay and returns instead. Otherwise it tears down in order and
		/// sets _done. Then it raises telemetry and reports any error.
		/// </summary>
		internal void AttemptOver(string error)
		{
			SafeLogger.LogInfo(
				"AttemptOver called - error: '{0}', _done: {1}, _relayRequestTimeout: {2}, _relayListener: {3}, _successfulListConns: {4}",
				error ?? "null", _done, _relayRequestTimeout != null, _relayListener != null,
				_successfulListConns.Count);
			// Later calls after the first completed one are ignored.
			if (_done) {
				return;
			}

			// Check if we're giving up but haven't tried relay yet, and we have a successful list connection
			if (!string.IsNullOrEmpty(error) && !_relayRequested && _relayRequestTimeout == null && _relayListener == null && _successfulListConns.Count > 0) {
				// Example: a list connection error before any relay request becomes a relay
				// request, and the attempt continues.
				SafeLogger.LogInfo("AttemptOver called with error '{0}' - attempting relay fallback", error);
				RequestRelay();
				return;
			}

			// Clean up timers
			if (_parallelRelayTimer != null) {
				// Stops a pending parallel relay from firing after the attempt has ended.
				_parallelRelayTimer.Dispose();
				_parallelRelayTimer = null;
			}

			// Clean up TCP listener
			try { _tcpListener?.Stop(); } catch { }

			// Clean up UDP listeners and NAT callbacks
			try {
				// Each cleanup block has its own try, so a failure in one still lets the rest run.
				if (UpnpListener != null) {
					UpnpListener.NatCallback = null;
					UpnpListener.CloseOnDisconnect = true;
				}
				if (UdpListener != null) {
					UdpListener.NatCallback = null;
				}
			} catch { }

			// Clean up relay connections
			try {
				if (_relayListener != null) {
					_relayListener.CloseOnDisconnect = true;
					_relayListener.RelayConnect -= HandleRelayPartnerConnect;
					_relayListener.StatusChange -= HandleRelayStatusChange;
				}
			} catch { }

			// Clean up successful list connections
			try {
				// The list connections are closed with an empty message, and the list is cleared
				// so no later relay request uses them.
				foreach (var listConn in _successfulListConns) {
					listConn.Close("");
				}
				_successfulListConns.Clear();
			} catch { }

			// Removes the TCP forward that Start asked UPnP to create.
			if (TcpPort != 0) {
				NetUpnp.GetUpnp().DeleteForwardingRules(TcpPort, false);
			}

			// Set before telemetry and the status callback, so any reentrant call to AttemptOver
			// returns at the guard above.
			_done = true;
			RaiseAttemptCompleted(error);

			// An Error status is sent only on failure; success is reported by RemoveUs with Burst.
			if (!string.IsNullOrEmpty(error)) {
				StatusCallback?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.Error, null, error));
			}
		}
	}
}
