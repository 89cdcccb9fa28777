// Stands in for the Garvivo collaboration list server: one client connection (a host listing itself, or a joiner looking
// a session up), spoken in the client's own protocol by reusing its TsConn and Message classes.
using Garvivo.Network;

namespace Garvivo.ListServer;

/// <summary>The list server's end of a ListConn: the incoming side of the capability handshake, no TLS.</summary>
internal sealed class ListServerConn : TsConn
{
    private readonly Listings _listings;

    public ListServerConn(TaskFactory ioTaskFactory, Action<Action> threadCallback, Listings listings)
        : base(ioTaskFactory, threadCallback, true)
    {
        _listings = listings;
        StatusChange += (sender, e) =>
        {
            switch (e.Change)
            {
                case ConnStatusChange.Connected:
                    // Hosts stay listed and joiners keep their lookup open: no time limit on either.
                    DisableSuccessTimeLimit();
                    break;
                case ConnStatusChange.Disconnected:
                case ConnStatusChange.Error:
                    _listings.Remove(this);
                    break;
            }
        };
    }

    protected override void HandleMessage(Message message)
    {
        switch (message.Type)
        {
            case MessageType.ListRegister:
                WriteMessage(MessageType.ListRegister, _listings.Register(this, message.ListServerInformation));
                break;
            case MessageType.ListRequest:
                WriteMessage(MessageType.ListRequest, _listings.Lookup(message.ListServerRequest));
                break;
            case MessageType.ListRequestRelay:
                // No relay server here: an answer without addresses tells the joiner so.
                Console.WriteLine("relay requested for " + message.RelayServerInformation?.RequestCode + ": none available");
                WriteMessage(MessageType.ListRequestRelay, new RelayServerInformation { RequestCode = message.RelayServerInformation?.RequestCode ?? "" });
                break;
            // ListUpnpUpdate: UPnP is off on this machine, there is nothing to record.
        }
    }
}
