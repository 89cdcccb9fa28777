using System.Net;
using System.Net.Sockets;
using Garvivo.Network.Platform;

namespace Garvivo.Network.AbstractManagers;

/// <summary>
/// Provides basic behavior for gathering the list of local interface addresses.
/// </summary>
internal abstract class AbstractLocalInterfacesManager
{
    public abstract bool UpnpSupported { get; }

    /// <summary>
    /// Retrieves unfiltered list of IP addresses for all interfaces.
    /// </summary>
    protected abstract List<IPAddress> GetUnfilteredAddresses();

    /// <summary>
    /// Returns the local addresses, excluding loopbacks and link-local addresses, and includes
    /// IPv6 addresses as requested.
    /// </summary>
    internal List<string> GetLocalAddresses(bool ipv6)
    {
        var possibleAddr = GetUnfilteredAddresses();
        List<string> addrList = new();
        foreach (var addr in possibleAddr)
        {
            // With ipv6 true only IPv6 addresses are kept, otherwise only IPv4, so the two
            // families never mix in one result.
            if (addr.AddressFamily == AddressFamily.InterNetworkV6 && !ipv6) continue;

            if (addr.AddressFamily == AddressFamily.InterNetwork && ipv6) continue;
            if (IPAddress.IsLoopback(addr)) continue;

            if (addr.IsIPv6LinkLocal) continue;
            addrList.Add(addr.ToString());
        }

        return addrList;
    }

    protected AbstractLocalInterfacesManager()
    {
    }

    /// <summary>
    /// Built once when the type is first used, as the platform-specific subclass, and shared by
    /// every caller.
    /// </summary>
    internal static AbstractLocalInterfacesManager Instance { get; } = new LocalInterfacesManager();
}
