// Stands in for the Garvivo collaboration list server, which can't be had here: TCP and UDP on 127.0.0.1 at the port the
// client dials (ListConn.ListPort, 2808). A host registers its session; a joiner's lookup is answered with the host's ports on
// the loopback address only; relay requests are answered that no relay is available. Nothing leaves this machine.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Garvivo.Concepts;
using Garvivo.ListServer;
using Garvivo.Network;

// The client frames its messages with protobuf-net's default runtime model: read and write them the same way.
ProtoMessageManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);

// Every connection's messages are handled one at a time on this thread, so the listings need no lock.
var pump = new BlockingCollection<Action>();
new Thread(() =>
{
    foreach (var action in pump.GetConsumingEnumerable())
    {
        try { action(); }
        catch (Exception e) { Console.Error.WriteLine("list server: " + e); }
    }
}) { IsBackground = true, Name = "list-server-pump" }.Start();

var listings = new Listings();
var io = new TaskFactory(TaskScheduler.Default);

// Hosts list themselves over UDP first and joiners look up over UDP first: answer there too, on the same port.
var udp = new UdpListener(io, false, (endPoint, stream) => pump.Add(() => new ListServerConn(io, pump.Add, listings).InitializeConnection(stream)), IPAddress.Loopback, IPAddress.IPv6Loopback);
udp.Start(ListConn.ListPort, true, false, false);

var listener = new TcpListener(IPAddress.Loopback, ListConn.ListPort);
listener.Start();
Console.WriteLine("Garvivo list server stand-in listening on " + listener.LocalEndpoint + " (TCP and UDP)");

while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var conn = new ListServerConn(io, pump.Add, listings);
    conn.InitializeConnection(client.GetStream());
}
