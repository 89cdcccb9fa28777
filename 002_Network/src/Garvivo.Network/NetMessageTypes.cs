namespace Garvivo.Network;

/// <summary>
/// Designates the possible formats of a unique UDP packet.
/// </summary>
internal enum NetMessageType
{
    /// <summary>
    /// No type
    /// </summary>
    None = 0,

    /// <summary>
    /// A data chunk traveling in either direction
    /// </summary>
    Data = 1,

    /// <summary>
    /// A request from a peer endpoint to open a connection with a stream
    /// </summary>
    Connect = 2,

    /// <summary>
    /// An Ack to a datagram, with no new data yet, sent on a brief timeout
    /// </summary>
    Acknowledge = 3,

    /// <summary>
    /// A link check packet that returns a Pong
    /// </summary>
    Ping = 4,

    /// <summary>
    /// A link check response that confirms a link is active
    /// </summary>
    Pong = 5,

    /// <summary>
    /// A packet that mediates NAT traversal in peer-to-peer connections.
    /// </summary>
    NatTraversal = 6
}
