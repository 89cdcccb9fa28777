/*
 * Keeps UDP and TCP ports forwarded on UPnP internet gateways. It listens on the SSDP multicast
 * group and sends its own M-SEARCH, turns replies into gateway service URLs, and calls
 * AddPortMapping, GetExternalIPAddress and DeletePortMapping as SOAP requests over HTTP. One
 * shared instance is created lazily by GetUpnp and released when closed. Socket receives, forward
 * and delete requests, and the stale-device timer each queue their work on one task factory; that
 * work updates the device, service and forward maps, taking lock(this) around the forward maps.
 * Results reach callers through per-port add and remove callbacks, which are queued and then run
 * by RunCallbacks at the end of each piece of work.
 */
namespace Garvivo.Network
{
	using Garvivo.Network.AbstractManagers;

	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Globalization;
	using System.Linq;
	using System.Net;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Timers;
	using System.Xml;

	using Concepts;
	using Concepts.GenericDataStructures;

	public partial class NetUpnp : IDisposable
	{
		/// <summary>
		/// Guards reading and replacing _upnp in GetUpnp, TryGetUpnp and CloseWithoutClearingRules.
		/// </summary>
		private static readonly object SingletonLock = new();
		/// <summary>
		/// Callbacks waiting to run, each paired with the addresses to pass. They are filled while
		/// state is updated and drained by RunCallbacks, so callbacks run after the maps already
		/// reflect the change.
		/// </summary>
		private readonly Queue<Pair<UpnpCallback, List<IPAddress>>> _callbackQueue = [];
		private readonly HttpClient _httpClient = new();

		/// <summary>
		/// Device ids paired with an expiry on the NetTime.Now clock. RemoveStale treats the gap as
		/// seconds and multiplies it by 1000 for the timer interval.
		/// </summary>
		private readonly List<Pair<string, double>> _mDeviceIds = [];
		/// <summary>
		/// Maps a device id to its gateway service URL, so a byebye or an expiry can find which
		/// service's forwards to drop.
		/// </summary>
		private readonly Dictionary<string, string> _mDeviceServiceUrls = [];

		/// <summary>
		/// Maps a service URL to the local address sent as NewInternalClient; ForwardPort requests
		/// a mapping from every entry.
		/// </summary>
		private readonly Dictionary<string, IPAddress> _mServiceUrls = [];
		private readonly Socket _multicastSock;
		/// <summary>
		/// One buffer per socket, because each socket keeps its own pending receive. EndReceive
		/// copies the bytes out before re-arming, so the next datagram cannot overwrite them.
		/// </summary>
		private readonly byte[] _readBufferMulticast = new byte[1500];
		private readonly byte[] _readBufferSearch = new byte[1500];

		private readonly Socket _searchSock;

		/// <summary>
		/// Callbacks are keyed by port; registering again for the same port replaces the earlier
		/// callback.
		/// </summary>
		private readonly Dictionary<int, UpnpCallback> _tcpAddCallback = [];

		/// <summary>
		/// Maps a port to (external address, service URL) pairs, one per gateway that accepted the
		/// mapping. A key with an empty list still makes ForwardPort treat the port as already
		/// forwarded.
		/// </summary>
		private readonly Dictionary<int, List<Pair<IPAddress, string>>> _tcpPortForwards = [];
		private readonly Dictionary<int, UpnpCallback> _tcpRemoveCallback = [];
		/// <summary>
		/// A one-shot timer (AutoReset false) that RemoveStale re-arms for the next device expiry.
		/// </summary>
		private readonly System.Timers.Timer _timeoutTimer = new();
		private readonly Dictionary<int, UpnpCallback> _udpAddCallback = [];

		private readonly Dictionary<int, List<Pair<IPAddress, string>>> _udpPortForwards = [];
		private readonly Dictionary<int, UpnpCallback> _udpRemoveCallback = [];
		private readonly TaskFactory _upnpTaskFactory = new(new OrderedTaskScheduler(null));
		private static NetUpnp? _upnp;
		private bool _disposed;

		/// <summary>
		/// When UPnP is unsupported, the instance is marked closed with no sockets, so the queued
		/// operations that check Closed return at once. Otherwise it opens both sockets, starts
		/// receiving and sends one discovery.
		/// </summary>
		private NetUpnp(
			string description) {
			if( !AbstractLocalInterfacesManager.Instance.UpnpSupported ) {
				Closed = true;
				return;
			}

			Description = description;
			_timeoutTimer.Elapsed += RemoveStale;
			_timeoutTimer.AutoReset = false;

			try {
				EndPoint remoteEP = new IPEndPoint(IPAddress.Any, 0);

				_multicastSock = new Socket(
					AddressFamily.InterNetwork, SocketType.Dgram,
					ProtocolType.Udp);
				// Limits what this socket sends: unicast to one hop and multicast to the local
				// host.
				_multicastSock.SetSocketOption(
					SocketOptionLevel.Socket,
					SocketOptionName.IpTimeToLive, 1);
				_multicastSock.Bind(new IPEndPoint(IPAddress.Any, 1900));
				_multicastSock.SetSocketOption(
					SocketOptionLevel.IP,
					SocketOptionName.MulticastTimeToLive, 0);
				MulticastOption optionValue = new(
					IPAddress.Parse("239.255.255.250"));
				_multicastSock.SetSocketOption(
					SocketOptionLevel.IP,
					SocketOptionName.AddMembership, optionValue);
				// The socket itself is the async state, so EndReceive can tell which buffer
				// received the data.
				_multicastSock.BeginReceiveFrom(
					_readBufferMulticast, 0, _readBufferMulticast.Length,
					SocketFlags.None, ref remoteEP, EndReceive, _multicastSock);

				remoteEP = new IPEndPoint(IPAddress.Any, 0);

				// Uses an ephemeral port to send M-SEARCH and to receive the unicast replies. The
				// socket is non-blocking, so Discover's send may report WouldBlock.
				_searchSock = new Socket(
					AddressFamily.InterNetwork, SocketType.Dgram,
					ProtocolType.Udp);
				_searchSock.Bind(new IPEndPoint(IPAddress.Any, 0));
				_searchSock.EnableBroadcast = true;
				_searchSock.Blocking = false;
				_searchSock.BeginReceiveFrom(
					_readBufferSearch, 0, _readBufferSearch.Length,
					SocketFlags.None, ref remoteEP, EndReceive, _searchSock);

				Discover();
			}
			catch {
				// A setup failure closes the sockets and timer, but the constructor still returns
				// this closed instance to its caller.
				CloseWithoutClearingRules();
			}
		}

		/// <summary>
		/// Set by the constructor or by CloseWithoutClearingRules and never reset; the queued
		/// operations check it before touching state.
		/// </summary>
		internal bool Closed {
			get;
			private set;
		}

		internal string Description {
			get;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Builds the shared instance on first call. Once CloseWithoutClearingRules clears the
		/// slot, the next call builds a new one.
		/// </summary>
		internal static NetUpnp GetUpnp() {
			lock( SingletonLock ) {
				return _upnp ??= new NetUpnp("Garvivo");
			}
		}

		/// <summary>
		/// Returns the current instance, or null, without creating one.
		/// </summary>
		public static NetUpnp? TryGetUpnp() {
			lock( SingletonLock ) {
				return _upnp;
			}
		}

		/// <summary>
		/// Sends DeletePortMapping for the external port and protocol ("UDP" or "TCP") with an
		/// empty remote host. The reply is ignored and any failure is swallowed, so callers carry
		/// on either way.
		/// </summary>
		private async Task DeleteForwardingRule(
			string serviceUrl, int port, bool udp) {
			var protocol = udp ? ProtocolType.Udp : ProtocolType.Tcp;

			try {
				await SoapRequest(serviceUrl,
					"<u:DeletePortMapping " +
					"xmlns:u=\"urn:schemas-upnp-org:service:" +
					"WANIPConnection:1\">" + "<NewRemoteHost>" +
					"</NewRemoteHost>" + "<NewExternalPort>" +
					port.ToString(CultureInfo.InvariantCulture) +
					"</NewExternalPort>" +
					$"<NewProtocol>{protocol.ToString().ToUpperInvariant()}</NewProtocol>" +
					"</u:DeletePortMapping>", "DeletePortMapping");
			} catch { }
		}

		/// <summary>
		/// Returns null when the request fails, when the reply has no NewExternalIPAddress element
		/// anywhere (the XPath starts with //), or when its text is not a valid IP.
		/// </summary>
		private async Task<IPAddress?> GetExternalIp(string serviceUrl) {
			try {
				XmlDocument xdoc = await SoapRequest(serviceUrl,
					"<u:GetExternalIPAddress xmlns:u=\"urn:schemas-upnp-org:service:" +
					"WANIPConnection:1\">" + "</u:GetExternalIPAddress>", "GetExternalIPAddress").ConfigureAwait(false);
				XmlNamespaceManager nsMgr = new(xdoc.NameTable);
				nsMgr.AddNamespace("tns", "urn:schemas-upnp-org:device-1-0");
				string? IP = xdoc.SelectSingleNode(
					"//NewExternalIPAddress/text()", nsMgr)?.Value;

				return( IP is not null) ? IPAddress.Parse(IP) : null;
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Wraps the body in a SOAP envelope and posts it with a SOAPACTION header such as
		/// "urn:schemas-upnp-org:service:WANIPConnection:1#AddPortMapping". The response status is
		/// not checked; the body is parsed as XML, and a body that is not XML throws to the caller.
		/// </summary>
		private async Task<XmlDocument> SoapRequest(
			string url, string soap, string function) {
			var req =
				"<?xml version=\"1.0\"?>" +
				"<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
				$"<s:Body>{soap}</s:Body>" + "</s:Envelope>";

			var msg = new HttpRequestMessage {
				RequestUri = new Uri(url),
				Method = HttpMethod.Post
			};
			msg.Headers.TryAddWithoutValidation("SOAPACTION", $"urn:schemas-upnp-org:service:WANIPConnection:1#{function}");
			StringContent cont = new(req);
			cont.Headers.ContentType = MediaTypeHeaderValue.Parse("text/xml; charset=\"utf-8\"");
			msg.Content = cont;

			// The 20-second token covers only SendAsync; if it expires, the send is cancelled and
			// throws.
			using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(20));

			HttpResponseMessage resp = await _httpClient.SendAsync(msg, timeoutCts.Token);

			XmlDocument respXDoc = new();
			respXDoc.Load(await resp.Content.ReadAsStreamAsync());

			return respXDoc;
		}

		/// <summary>
		/// Registers callbacks and queues the request. A port already in the map is not requested
		/// again; its current addresses go straight to the add callback. Otherwise every known
		/// gateway service is asked for a mapping, and the add callback gets the external addresses
		/// that succeeded.
		/// </summary>
		internal void ForwardPort(int port, bool udp, UpnpCallback? addCallback, UpnpCallback? removeCallback = null) {
			if (!AbstractLocalInterfacesManager.Instance.UpnpSupported) {
				return;
			}

			_upnpTaskFactory.StartNew(() => {
				if (Closed) {
					return;
				}

				// Callbacks are stored before the already-forwarded check, so they stay registered
				// for later removals on this port even when no new request is made.
				if (udp) {
					if (addCallback is not null) {
						_udpAddCallback[port] = addCallback;
					}

					if (removeCallback is not null) {
						_udpRemoveCallback[port] = removeCallback;
					}
				}
				else {
					if (addCallback is not null) {
						_tcpAddCallback[port] = addCallback;
					}

					if (removeCallback is not null) {
						_tcpRemoveCallback[port] = removeCallback;
					}
				}

				var alreadyForwarded = false;

				// Under the lock, a new port gets an empty list as a marker, so a second call for
				// it takes the already-forwarded branch.
				lock (this) {
					if (udp && _udpPortForwards.ContainsKey(port)) {
						if (_udpPortForwards[port].Count > 0 && addCallback is not null) {
							List<IPAddress> addrs = [];

							foreach (Pair<IPAddress, string> pair in _udpPortForwards[port]) {
								addrs.Add(pair.One);
							}

							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(addCallback, addrs));
						}

						alreadyForwarded = true;
					}
					else if (!udp && _tcpPortForwards.ContainsKey(port)) {
						if (_tcpPortForwards[port].Count > 0 && addCallback is not null) {
							List<IPAddress> addrs = [];

							foreach (Pair<IPAddress, string> pair in _tcpPortForwards[port]) {
								addrs.Add(pair.One);
							}

							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(addCallback, addrs));
						}

						alreadyForwarded = true;
					}
					else if (udp) {
						_udpPortForwards[port] = [];
					}
					else {
						_tcpPortForwards[port] = [];
					}
				}

				if (!alreadyForwarded) {
					// Example: with two services where one returns an external address and the
					// other fails, the list holds that one address and the add callback receives
					// it.
					List<IPAddress> localAddrsList = [];

					foreach (KeyValuePair<string, IPAddress> pair in _mServiceUrls) {
						// Waiting synchronously holds this queued task until each gateway answers
						// or its 20-second timeout passes.
						IPAddress? addr = ForwardPort(
							pair.Value, pair.Key, port, udp).GetAwaiter().
							GetResult();
						if (addr is not null) {
							localAddrsList.Add(addr);
						}
					}

					// If no gateway succeeded, no callback runs and the empty marker stays. Later
					// ForwardPort calls for this port then take the already-forwarded branch and
					// queue nothing.
					if (localAddrsList.Count > 0) {
						if (udp && _udpAddCallback.ContainsKey(port)) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_udpAddCallback[port], localAddrsList));
						}
						else if (!udp && _tcpAddCallback.ContainsKey(port)) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_tcpAddCallback[port], localAddrsList));
						}
					}
				}

				RunCallbacks();
			});
		}

		/// <summary>
		/// Queues deletion of every recorded mapping for the port, then notifies the remove
		/// callback with the distinct external addresses that were forwarded.
		/// </summary>
		internal void DeleteForwardingRules(int port, bool udp) {
			if (!AbstractLocalInterfacesManager.Instance.UpnpSupported) {
				return;
			}

			_upnpTaskFactory.StartNew(() => {
				if (Closed) {
					return;
				}

				List<IPAddress> localAddrsList = [];
				// A copy is used, so the SOAP calls run without holding the lock.
				List<Pair<IPAddress, string>> localServiceUrlForwards = GetPortForwards(udp, port);

				foreach (Pair<IPAddress, string> pair in localServiceUrlForwards) {
					DeleteForwardingRule(pair.Two, port, udp).GetAwaiter().GetResult();

					// If two services report the same external address, it is passed to the
					// callback only once.
					if (!localAddrsList.Contains(pair.One)) {
						localAddrsList.Add(pair.One);
					}
				}

				lock (this) {
					// The key is removed only if at least one forward existed; an empty marker
					// left by a failed ForwardPort stays in place.
					if (localServiceUrlForwards.Count > 0) {
						if (udp) {
							_udpPortForwards.Remove(port);
						}
						else {
							_tcpPortForwards.Remove(port);
						}
					}
				}

				// The remove callback stays registered after it runs.
				if (localAddrsList.Count > 0) {
					if (udp && _udpRemoveCallback.ContainsKey(port)) {
						_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
							_udpRemoveCallback[port], localAddrsList));
					}
					else if (!udp && _tcpRemoveCallback.ContainsKey(port)) {
						_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
							_tcpRemoveCallback[port], localAddrsList));
					}
				}

				RunCallbacks();
			});
		}

		/// <summary>
		/// Returns a copy that the caller may change freely; the list is empty when the port is
		/// unknown.
		/// </summary>
		internal List<Pair<IPAddress, string>> GetPortForwards(bool udp, int port) {
			lock( this ) {
				if( udp ) {
					return(
						_udpPortForwards.ContainsKey( port ) ?
							new List<Pair<IPAddress, string>>( _udpPortForwards[ port ] )
							: new List<Pair<IPAddress, string>>( )
					);
				}

				return (
					_tcpPortForwards.ContainsKey( port ) ?
						new List<Pair<IPAddress, string>>( _tcpPortForwards[ port ] )
						: [ ]
				);
			}
		}

		private void Discover() {
			// MX:3 lets devices spread their replies over up to three seconds. The replies arrive
			// on the search socket, and EndReceive matches them by "ST:" with "UPNP:ROOTDEVICE".
			const string req = "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nST:upnp:rootdevice\r\nMAN:\"ssdp:discover\"\r\nMX:3\r\n\r\n";
			var reqBytes = Encoding.ASCII.GetBytes(req);
			try {
				_searchSock.SendTo(reqBytes,
					new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
			} catch(SocketException ex) {
				// WouldBlock is expected from the non-blocking socket and ignored; other errors
				// reach the constructor's catch.
				if(ex.SocketErrorCode != SocketError.WouldBlock) {
					throw;
				}
			}
		}

		/// <summary>
		/// Drops the device named by a byebye USN, removes its service's forwards, and notifies
		/// remove callbacks. Any exception is swallowed.
		/// </summary>
		private void HandleDeviceByeBye(string usn) {
			try {
				var deviceId = usn;

				// Strips the part after the last "::"; for example "uuid:abc::urn:x:1" becomes
				// "uuid:abc", which matches the id form kept in the device maps.
				if (deviceId.Contains("::", StringComparison.Ordinal)) {
					deviceId = deviceId[..deviceId.LastIndexOf("::", StringComparison.Ordinal)];
				}

				if (Closed) {
					return;
				}

				_mDeviceIds.RemoveAll(o => o.One == deviceId);

				// DeleteService reports only addresses that no remaining service still forwards,
				// and empty lists are skipped, so callbacks hear only about addresses that are
				// really gone.
				if (_mDeviceServiceUrls.ContainsKey(deviceId)) {
					Pair<Dictionary<int, List<IPAddress>>, Dictionary<int, List<IPAddress>>> result =
						DeleteService(_mDeviceServiceUrls[deviceId]);

					foreach (KeyValuePair<int, List<IPAddress>> pair in result.One) {
						if (_udpRemoveCallback.ContainsKey(pair.Key) && pair.Value.Count != 0) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_udpRemoveCallback[pair.Key], pair.Value));
						}
					}

					foreach (KeyValuePair<int, List<IPAddress>> pair in result.Two) {
						if (_tcpRemoveCallback.ContainsKey(pair.Key) && pair.Value.Count != 0) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_tcpRemoveCallback[pair.Key], pair.Value));
						}
					}
				}

				RunCallbacks();
			}
			catch {
			}
		}

		/// <summary>
		/// Asks one gateway to map the same external and internal port with lease 0. It then asks
		/// that gateway for its external IP and records (external IP, service URL) under the port.
		/// It returns null if either call throws or no IP comes back.
		/// </summary>
		private async Task<IPAddress?> ForwardPort(IPAddress? localAddress, string serviceUrl, int port, bool udp) {
			var protocol = udp ? ProtocolType.Udp : ProtocolType.Tcp;
			IPAddress? publicAddress;

			try {
				// Example: Description "Garvivo", UDP, port 5000 gives "Garvivo (UDP 5000)".
				var pmDescription = $"{Description} ({protocol.ToString().ToUpperInvariant()} {port.ToString(CultureInfo.InvariantCulture)})";
				// The AddPortMapping reply is not read; only a thrown exception stops the method
				// here.
				await SoapRequest(serviceUrl, $"<u:AddPortMapping xmlns:u=\"urn:schemas-upnp-org:service:WANIPConnection:1\"><NewRemoteHost></NewRemoteHost><NewExternalPort>{port.ToString(CultureInfo.InvariantCulture)}</NewExternalPort><NewProtocol>{protocol.ToString().ToUpperInvariant()}</NewProtocol><NewInternalPort>{port.ToString(CultureInfo.InvariantCulture)}</NewInternalPort><NewInternalClient>{localAddress?.ToString()}</NewInternalClient><NewEnabled>1</NewEnabled><NewPortMappingDescription>{pmDescription}</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration></u:AddPortMapping>", "AddPortMapping");

				publicAddress = await GetExternalIp(serviceUrl);
			}
			catch {
				return null;
			}

			if( publicAddress is null ) {
				return null;
			}

			lock( this ) {
				Dictionary<int, List<Pair<IPAddress, string>>> baseMap = udp ? _udpPortForwards : _tcpPortForwards;

				List<Pair<IPAddress, string>> list;
				// The list is created if the key is absent, so the result is recorded even without
				// a marker entry.
				if (baseMap.ContainsKey(port)) {
					list = baseMap[port];
				}
				else {
					list = [];
					baseMap[port] = list;
				}

				list.Add(new Pair<IPAddress, string>(publicAddress, serviceUrl));
			}

			return publicAddress;
		}

		/// <summary>
		/// Removes a service URL and its forwards. For each port it returns the external addresses,
		/// UDP then TCP, that were served by this URL and by no other remaining service. Example:
		/// for port 5000 with (A,url1), (A,url2), (B,url1), removing url1 leaves (A,url2) and
		/// returns [B].
		/// </summary>
		private Pair<Dictionary<int, List<IPAddress>>, Dictionary<int, List<IPAddress>>> DeleteService(
			string serviceUrl) {
			lock (this) {
				_mServiceUrls.Remove(serviceUrl);

				// Stops right after the first removal, which also ends the enumeration before the
				// changed dictionary is read again; only the first device mapped to this URL is
				// unlinked.
				foreach (KeyValuePair<string, string> pair in _mDeviceServiceUrls) {
					if (pair.Value == serviceUrl) {
						_mDeviceServiceUrls.Remove(pair.Key);

						break;
					}
				}

				Dictionary<int, List<IPAddress>> udpResults = [];
				Dictionary<int, List<IPAddress>> tcpResults = [];

				// Every existing port gets an entry, possibly empty, so the later lookups
				// tcpResults[pair.Key] and udpResults[pair.Key] cannot miss.
				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _tcpPortForwards) {
					tcpResults.Add(pair.Key, []);

					foreach (Pair<IPAddress, string> p in pair.Value) {
						if (p.Two != serviceUrl || tcpResults[pair.Key].Contains(p.One)) {
							continue;
						}
						tcpResults[pair.Key].Add(p.One);
					}
				}

				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _udpPortForwards) {
					udpResults.Add(pair.Key, []);

					foreach (Pair<IPAddress, string> p in pair.Value) {
						if (p.Two != serviceUrl || udpResults[pair.Key].Contains(p.One)) {
							continue;
						}
						udpResults[pair.Key].Add(p.One);
					}
				}

				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _tcpPortForwards) {
					pair.Value.RemoveAll(o => o.Two == serviceUrl);
				}

				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _udpPortForwards) {
					pair.Value.RemoveAll(o => o.Two == serviceUrl);
				}

				// Addresses still forwarded by another service are taken out of the results, using
				// a copy while removing.
				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _tcpPortForwards) {
					foreach (IPAddress addr in new List<IPAddress>(tcpResults[pair.Key]).Where(addr => pair.Value.Exists(o => o.One.Equals(addr)))) {
						tcpResults[pair.Key].Remove(addr);
					}
				}

				foreach (KeyValuePair<int, List<Pair<IPAddress, string>>> pair in _udpPortForwards) {
					foreach (IPAddress addr in new List<IPAddress>(udpResults[pair.Key]).Where(addr => pair.Value.Exists(o => o.One.Equals(addr)))) {
						udpResults[pair.Key].Remove(addr);
					}
				}

				return new Pair<Dictionary<int, List<IPAddress>>, Dictionary<int, List<IPAddress>>>(udpResults, tcpResults);
			}
		}

		/// <summary>
		/// For each protocol, it snapshots the forwards under the lock and clears them, then sends
		/// the DeletePortMapping calls outside the lock, UDP first and then TCP. It then forgets
		/// all devices and queues remove callbacks. _mServiceUrls is left as it is.
		/// </summary>
		private async Task DeleteAllForwardingRules() {
			Dictionary<int, List<IPAddress>> udpPortAddrs = new();
			Dictionary<int, List<IPAddress>> tcpPortAddrs = new();

			List<Pair<int, string>> localForwardingRules = new();
			lock( this ) {
				foreach( var (port, pairs) in _udpPortForwards ) {
					udpPortAddrs.Add( port, new() );

					foreach( Pair<IPAddress, string> pair in pairs ) {
						localForwardingRules.Add( new Pair<int, string>( port, pair.Two ) );

						if( !udpPortAddrs[ port ].Contains( pair.One ) ) {
							udpPortAddrs[ port ].Add( pair.One );
						}
					}
				}

				_udpPortForwards.Clear( );
			}

			foreach( Pair<int, string> pair in localForwardingRules ) {
				await DeleteForwardingRule( pair.Two, pair.One, true );
			}

			// A fresh list keeps the UDP rules from being deleted again as TCP.
			localForwardingRules = new();
			lock( this ) {
				foreach( var (port, pairs) in _tcpPortForwards ) {
					tcpPortAddrs.Add( port, new() );

					foreach( Pair<IPAddress, string> pair in pairs ) {
						localForwardingRules.Add( new Pair<int, string>( port, pair.Two ) );

						if( !tcpPortAddrs[ port ].Contains( pair.One ) ) {
							tcpPortAddrs[ port ].Add( pair.One );
						}
					}
				}

				_tcpPortForwards.Clear( );
			}

			foreach( Pair<int, string> pair in localForwardingRules ) {
				await DeleteForwardingRule( pair.Two, pair.One, false );
			}

			lock( this ) {
				_mDeviceIds.Clear( );
				_mDeviceServiceUrls.Clear( );
			}

			// Unlike the other removal paths, this one has no empty check, so a port recorded with
			// no forwards gets its remove callback with an empty list.
			foreach( var pair in udpPortAddrs ) {
				if( _udpRemoveCallback.ContainsKey( pair.Key ) ) {
					_callbackQueue.Enqueue( new Pair<UpnpCallback, List<IPAddress>>(
						_udpRemoveCallback[ pair.Key ], pair.Value
					) );
				}
			}

			foreach( var pair in tcpPortAddrs ) {
				if( _tcpRemoveCallback.ContainsKey( pair.Key ) ) {
					_callbackQueue.Enqueue( new Pair<UpnpCallback, List<IPAddress>>(
						_tcpRemoveCallback[ pair.Key ], pair.Value
					) );
				}
			}

			RunCallbacks( );
		}

		/// <summary>
		/// Timer handler that queues an expiry pass: devices whose expiry has passed lose their
		/// service and forwards, and remove callbacks are queued as in HandleDeviceByeBye.
		/// </summary>
		private void RemoveStale(object? sender, ElapsedEventArgs e) {
			_upnpTaskFactory.StartNew(() => {
				var now = NetTime.Now;

				if (Closed) {
					return;
				}

				// Iterating a copy allows expired entries to be removed from _mDeviceIds during
				// the loop.
				foreach (Pair<string, double> pair in new List<Pair<string, double>>(_mDeviceIds)) {
					// The pass stops at the first entry not yet expired and re-arms the timer for
					// it. Example: expiry 105 and now 100 give 5000 ms. If every entry has
					// expired, the timer is not re-armed here.
					if (pair.Two > now) {
						_timeoutTimer.Interval = (pair.Two - now) * 1000;
						_timeoutTimer.Enabled = true;

						break;
					}

					_mDeviceIds.Remove(pair);

					if (!_mDeviceServiceUrls.ContainsKey(pair.One)) {
						continue;
					}
					Pair<Dictionary<int, List<IPAddress>>, Dictionary<int, List<IPAddress>>> result = DeleteService(_mDeviceServiceUrls[pair.One]);

					foreach (KeyValuePair<int, List<IPAddress>> addrs in result.One) {
						if (_udpRemoveCallback.ContainsKey(addrs.Key) && addrs.Value.Count != 0) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_udpRemoveCallback[addrs.Key], addrs.Value));
						}
					}

					foreach (KeyValuePair<int, List<IPAddress>> addrs in result.Two) {
						if (_tcpRemoveCallback.ContainsKey(addrs.Key) && addrs.Value.Count != 0) {
							_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(
								_tcpRemoveCallback[addrs.Key], addrs.Value));
						}
					}
				}

				RunCallbacks();
			});
		}

		/// <summary>
		/// Completes a receive on either socket, re-arms it, and parses the datagram as SSDP text,
		/// sending alive or search replies to HandleServiceNotification and byebye messages to
		/// HandleDeviceByeBye.
		/// </summary>
		private void EndReceive(IAsyncResult iar) {
			_upnpTaskFactory.StartNew(() => {
				IPEndPoint? end = null;
				byte[]? data = null;

				if (Closed) {
					return;
				}

				var socket = (Socket) iar.AsyncState;
				var hasError = false;

				try {
					EndPoint remoteEp = new IPEndPoint(IPAddress.Any, 0);
					var length = socket.EndReceiveFrom(iar, ref remoteEp);

					end = (IPEndPoint) remoteEp;

					// The bytes are copied before BeginReceiveFrom is called again, because the
					// new receive reuses the same buffer.
					if (socket == _multicastSock) {
						data = new byte[length];
						Array.Copy(_readBufferMulticast, data, length);
						remoteEp = new IPEndPoint(IPAddress.Any, 1900);
						socket.BeginReceiveFrom(
							_readBufferMulticast, 0, _readBufferMulticast.Length,
							SocketFlags.None, ref remoteEp, EndReceive, socket);
					}
					else {
						data = new byte[length];
						Array.Copy(_readBufferSearch, data, length);
						remoteEp = new IPEndPoint(IPAddress.Any, 0);
						socket.BeginReceiveFrom(
							_readBufferSearch, 0, _readBufferSearch.Length,
							SocketFlags.None, ref remoteEp, EndReceive, socket);
					}
				}
				catch {
					hasError = true;
				}

				// A receive error closes everything, including deleting all rules, when the socket
				// is no longer bound; an IsBound that throws counts as unbound. Otherwise the
				// method just returns.
				if (hasError) {
					bool? isBound;
					try {
						isBound = socket.IsBound;
					} catch {
						isBound = false;
					}

					if (!isBound.Value) {
						Close().GetAwaiter().GetResult();
					}

					return;
				}

				if (data.Length == 0) {
					return;
				}

				try {
					var dataString = Encoding.ASCII.GetString(data);
					var dataStringUpper = dataString.ToUpperInvariant();

					// && binds tighter than ||, so this matches either a search reply (ST with
					// rootdevice) or an alive NOTIFY for WANIPConnection:1.
					if (dataStringUpper.Contains("ST:") && dataStringUpper.Contains("UPNP:ROOTDEVICE") || dataStringUpper.Contains("SSDP:ALIVE") && dataStringUpper.Contains("URN:SCHEMAS-UPNP-ORG:SERVICE:WANIPCONNECTION:1")) {
						// All three headers are required; if any is missing, the datagram is
						// ignored.
						if (!dataStringUpper.Contains("LOCATION:")) {
							return;
						}

						if (!dataStringUpper.Contains("USN:")) {
							return;
						}

						if (!dataStringUpper.Contains("CACHE-CONTROL:")) {
							return;
						}

						// The offsets 9, 4 and 14 are the lengths of "LOCATION:", "USN:" and
						// "CACHE-CONTROL:". Indexes found in the upper-case copy also fit the
						// original, because upper-casing ASCII keeps the length. Each value runs
						// to the next "\r"; if there is none, the code throws and the catch below
						// handles it.
						var serviceUrl = dataString[(dataStringUpper.IndexOf("LOCATION:", StringComparison.Ordinal) + 9)..];
						serviceUrl = serviceUrl[..serviceUrl.IndexOf("\r", StringComparison.Ordinal)].Trim();

						var usn = dataString[(dataStringUpper.IndexOf("USN:", StringComparison.Ordinal) + 4)..];
						usn = usn[..usn.IndexOf("\r", StringComparison.Ordinal)].Trim();

						var cacheControl = dataString[(dataStringUpper.IndexOf("CACHE-CONTROL:", StringComparison.Ordinal) + 14)..];
						cacheControl = cacheControl[..cacheControl.IndexOf("\r", StringComparison.Ordinal)].Trim();

						HandleServiceNotification(end, usn, cacheControl, serviceUrl).GetAwaiter().GetResult();
					}

					// A byebye needs only a USN; if it is missing, the slicing throws and the
					// catch below reports it.
					if (dataStringUpper.Contains("SSDP:BYEBYE") && dataStringUpper.Contains("URN:SCHEMAS-UPNP-ORG:SERVICE:WANIPCONNECTION:1")) {
						var usn = dataString[(dataStringUpper.IndexOf("USN:", StringComparison.Ordinal) + 4)..];
						usn = usn[..usn.IndexOf("\r", StringComparison.Ordinal)].Trim();

						HandleDeviceByeBye(usn);
					}
				}
				catch (Exception ex) {
					// Parse and handling errors are traced and reported through ExceptionAlerter;
					// they do not stop the receive loop, because the socket was already re-armed.
					Trace.WriteLine(ex.Message + ": " + ex.StackTrace);
					ExceptionAlerter.Send();
				}
			});
		}

		/// <summary>
		/// Receives the external addresses gained or lost for a port.
		/// </summary>
		public delegate void UpnpCallback(List<IPAddress> addrs);

		/// <summary>
		/// Runs queued callbacks in FIFO order on the calling task. A callback that throws ends the
		/// drain, and the rest stay queued for the next call.
		/// </summary>
		private void RunCallbacks() {
			while (_callbackQueue.Count > 0) {
				Pair<UpnpCallback, List<IPAddress>> callback = _callbackQueue.Dequeue();
				callback.One(callback.Two);
			}
		}

		/// <summary>
		/// The sockets and timer are shut first, so no new receive or expiry work starts while the
		/// rules are deleted.
		/// </summary>
		private async Task Close() {
			CloseWithoutClearingRules();
			await DeleteAllForwardingRules();
		}

		/// <summary>
		/// Repeat calls do nothing once Closed is set. The singleton slot is cleared only if it
		/// still points to this instance, so the next GetUpnp builds a fresh one.
		/// </summary>
		private void CloseWithoutClearingRules() {
			if (Closed) {
				return;
			}

			if (_multicastSock is not null) {
				try {
					_multicastSock.Close();
				} catch {
				}
			}

			if (_searchSock is not null) {
				try {
					_searchSock.Close();
				} catch {
				}
			}

			_timeoutTimer.Dispose();
			Closed = true;
			lock (SingletonLock) {
				if (ReferenceEquals(_upnp, this)) {
					_upnp = null;
				}
			}
		}

		/// <summary>
		/// The managed path clears all callbacks before Close, so deleting the rules notifies
		/// nobody. The finalizer path only marks the object disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!_disposed) {
				if (disposing) {
					if (!AbstractLocalInterfacesManager.Instance.UpnpSupported) {
						_upnp = null;
					}
					else {
						_ = _upnpTaskFactory.StartNew(() => {
							_udpAddCallback.Clear();
							_udpRemoveCallback.Clear();
							_tcpAddCallback.Clear();
							_tcpRemoveCallback.Clear();
							Close().GetAwaiter().GetResult();
						});
					}
				}
			}
			_disposed = true;
		}

		/// <summary>
		/// Does the same shutdown as Dispose, but returns a manual-reset handle that is set once
		/// Close has finished, so the caller can wait for the DeletePortMapping calls.
		/// </summary>
		public EventWaitHandle Terminate() {
			if( !AbstractLocalInterfacesManager.Instance.UpnpSupported ) {
				_upnp = null;
			}

			EventWaitHandle waitHandle = new(false, EventResetMode.ManualReset);
			_ = _upnpTaskFactory.StartNew(async () => {
				_udpAddCallback.Clear();
				_udpRemoveCallback.Clear();
				_tcpAddCallback.Clear();
				_tcpRemoveCallback.Clear();
				await Close();
				waitHandle.Set();
			});

			return waitHandle;
		}

		~NetUpnp() {
			Dispose(false);
		}
	}
}
