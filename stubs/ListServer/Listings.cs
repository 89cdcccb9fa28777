// Stands in for the Garvivo collaboration list server: the sessions hosts have listed, by connection code.
using System.Net;
using Garvivo.Network;

namespace Garvivo.ListServer;

internal sealed class Listings
{
    private readonly Dictionary<string, (ListServerConn Host, ListServerInformation Info)> _byCode = new();

    /// <summary>Lists a host's session; answers its connection code "&lt;list server ip&gt;:&lt;token&gt;", or "" when refused.</summary>
    public string Register(ListServerConn host, ListServerInformation info)
    {
        if (info == null || info.TcpPort == 0)
        {
            Console.WriteLine("listing refused: no TCP port given");
            return "";
        }
        Remove(host); // a relisting replaces the host's earlier entry
        var code = IPAddress.Loopback + ":" + Guid.NewGuid().ToString("N");
        _byCode[code] = (host, info);
        Console.WriteLine("listed sphere " + info.SphereId + " editing " + info.EditingId + " as " + code + " (tcp " + info.TcpPort + ", udp " + info.UdpPort + ")");
        return code;
    }

    /// <summary>The listed host's ports on the loopback address only; no addresses when the code is not listed.</summary>
    public ListServerInformation Lookup(ListServerRequest request)
    {
        if (request == null || !_byCode.TryGetValue(request.Code, out var listed))
        {
            Console.WriteLine("lookup of unknown code " + request?.Code);
            return new ListServerInformation();
        }
        Console.WriteLine("lookup of " + request.Code + ": 127.0.0.1 tcp " + listed.Info.TcpPort);
        return new ListServerInformation
        {
            Addresses = new List<string> { IPAddress.Loopback.ToString() },
            TcpPort = listed.Info.TcpPort,
            UdpPort = listed.Info.UdpPort,
            EditingId = listed.Info.EditingId,
            SphereId = listed.Info.SphereId,
        };
    }

    public void Remove(ListServerConn host)
    {
        foreach (var code in _byCode.Where(e => e.Value.Host == host).Select(e => e.Key).ToList())
        {
            _byCode.Remove(code);
            Console.WriteLine("delisted " + code);
        }
    }
}
