using System.Net;
using System.Net.NetworkInformation;
using Garvivo.Network.AbstractManagers;

namespace Garvivo.Network.Platform;

/// <summary>
/// Gathers this machine's own interface addresses.
/// </summary>
internal class LocalInterfacesManager : AbstractLocalInterfacesManager
{
    /// <summary>
    /// This headless platform does no UPnP: nothing is multicast to or forwarded on a router.
    /// </summary>
    public override bool UpnpSupported => false;

    /// <summary>
    /// Only interfaces that are up contribute, but their addresses are not filtered here, so
    /// loopback, link-local, IPv4 and IPv6 entries all pass through.
    /// </summary>
    protected override List<IPAddress> GetUnfilteredAddresses()
    {
        List<IPAddress> addresses = new();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                addresses.Add(unicast.Address);
            }
        }

        return addresses;
    }
}
