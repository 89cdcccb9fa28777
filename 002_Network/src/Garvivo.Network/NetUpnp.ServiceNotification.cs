/*
 * Keeps the UPnP gateway bookkeeping current as SSDP announcements arrive. _mDeviceIds holds
 * devices sorted by expiry and drives _timeoutTimer. _mDeviceServiceUrls and _mServiceUrls map a
 * device to its control URL and that URL to our local address. Ports already requested are
 * replayed on each newly found gateway, and the results go out through _callbackQueue.
 */
namespace Garvivo.Network
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading.Tasks;
	using System.Xml;

	using Concepts.GenericDataStructures;

	public partial class NetUpnp
	{
		/// <summary>
		/// Handles an SSDP search reply or "alive" notification: remembers the device until its max-age runs out and,
		/// for a device not yet known, reads its description for the WANIPConnection control URL and forwards every
		/// port already asked for on it.
		/// </summary>
		private async Task HandleServiceNotification(IPEndPoint end, string usn, string cacheControl, string serviceUrl) {
			var deviceId = usn;

			// A USN like uuid:X::urn:...:WANIPConnection:1 is cut at its last "::" to uuid:X, so
			// all services of one device share one id.
			if (deviceId.Contains("::", StringComparison.Ordinal)) {
				deviceId = deviceId[..deviceId.LastIndexOf("::", StringComparison.Ordinal)];
			}

			// Default lifetime is 1800 s. For "max-age = 900, x" the tail " = 900, x" trims to
			// "900, x" and splits to "900". A value that fails to parse leaves maxAge at 0.
			var maxAge = 1800;
			var maxAgeIndex = cacheControl.IndexOf("max-age", StringComparison.OrdinalIgnoreCase);
			if (maxAgeIndex >= 0) {
				var value = cacheControl[(maxAgeIndex + 7)..].TrimStart(' ', '=').Split(',', ';', ' ')[0];
				int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maxAge);
			}

			var expiry = NetTime.Now + maxAge;
			bool known;
			// The list stays sorted by expiry: the old entry goes, the new one is inserted before
			// the first later expiry, and the timer is armed for the earliest, e.g. 30 s away
			// gives 30000 ms.
			lock (this) {
				known = _mDeviceIds.RemoveAll(o => o.One == deviceId) > 0;
				var index = _mDeviceIds.FindIndex(o => o.Two > expiry);
				_mDeviceIds.Insert(index < 0 ? _mDeviceIds.Count : index, new Pair<string, double>(deviceId, expiry));
				if (_mDeviceIds[0].Two - NetTime.Now > 0) {
					_timeoutTimer.Interval = (_mDeviceIds[0].Two - NetTime.Now) * 1000;
					_timeoutTimer.Enabled = true;
				}
			}

			// A known device with a control URL only needs its expiry refreshed.
			if (known && _mDeviceServiceUrls.ContainsKey(deviceId)) {
				return;
			}

			var description = new XmlDocument();
			description.LoadXml(await _httpClient.GetStringAsync(serviceUrl));
			XmlNamespaceManager nsMgr = new(description.NameTable);
			nsMgr.AddNamespace("tns", "urn:schemas-upnp-org:device-1-0");
			var controlPath = description.SelectSingleNode(
				"//tns:service[tns:serviceType='urn:schemas-upnp-org:service:WANIPConnection:1']/tns:controlURL/text()", nsMgr)?.Value;
			if (controlPath is null) {
				return;
			}

			// A relative controlURL resolves against URLBase when present, else against the
			// description's own URL.
			var baseUrl = description.SelectSingleNode("//tns:URLBase/text()", nsMgr)?.Value ?? serviceUrl;
			var controlUrl = new Uri(new Uri(baseUrl), controlPath.Trim()).ToString();

			// The local address the router reaches us on is the one our socket would use towards it.
			IPAddress localAddress;
			using (var probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
				probe.Connect(end);
				localAddress = ((IPEndPoint) probe.LocalEndPoint).Address;
			}

			List<int> udpPorts;
			List<int> tcpPorts;
			// Port lists are copied under the lock so the awaited ForwardPort calls run without
			// it.
			lock (this) {
				_mServiceUrls[controlUrl] = localAddress;
				_mDeviceServiceUrls[deviceId] = controlUrl;
				udpPorts = new List<int>(_udpPortForwards.Keys);
				tcpPorts = new List<int>(_tcpPortForwards.Keys);
			}

			foreach (var port in udpPorts) {
				IPAddress? addr = await ForwardPort(localAddress, controlUrl, port, true);
				// Only ports with an add callback and a non-null address queue a callback; all run
				// together at the end.
				if (addr is not null && _udpAddCallback.ContainsKey(port)) {
					_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(_udpAddCallback[port], [addr]));
				}
			}

			foreach (var port in tcpPorts) {
				IPAddress? addr = await ForwardPort(localAddress, controlUrl, port, false);
				if (addr is not null && _tcpAddCallback.ContainsKey(port)) {
					_callbackQueue.Enqueue(new Pair<UpnpCallback, List<IPAddress>>(_tcpAddCallback[port], [addr]));
				}
			}

			RunCallbacks();
		}
	}
}
