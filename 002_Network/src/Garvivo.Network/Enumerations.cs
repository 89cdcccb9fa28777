using ProtoBuf;

namespace Garvivo.Network;

/// <summary>
/// Describes the change in state of a CouchClient.
/// </summary>
public enum ConnStatusChange
{
    /// <summary>
    /// A new connection was established, and could be outbound or inbound.
    /// </summary>
    Connected,

    /// <summary>
    /// CloudBursting started or finished.
    /// </summary>
    Burst,

    /// <summary>
    /// A previously connected connection was closed.
    /// </summary>
    Disconnected,

    /// <summary>
    /// There was a connection error of some sort, and the CouchClient is now closed.
    /// </summary>
    Error,

    /// <summary>
    /// The list server accepted an ex-nihilo entry and service request.
    /// </summary>
    Listed,

    /// <summary>
    /// The list server denied an entry and no service will be forthcoming.
    /// </summary>
    Delisted,

    /// <summary>
    /// The list server returned the list of available spheres;
    /// </summary>
    LookupDone
}

/// <summary>
/// Specifies what kind of message follows.
/// </summary>
[ProtoContract]
public enum MessageType
{
    /// <summary>
    /// Unknown or unspecified type.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Indicates the recipient should apply the Capabilities object to itself.
    /// </summary>
    Capabilities = 1,

    /// <summary>
    /// Indicates the recipient should respond with a Pong, whose body is the same as the Ping's body.
    /// </summary>
    Ping = 2,

    /// <summary>
    /// Indicates the recipient should correlate this to a prior Ping by matching the body.
    /// </summary>
    Pong = 3,

    /// <summary>
    /// Indicates the server is closing the connection due to an error.
    /// </summary>
    Close = 4,

    /// <summary>
    /// These explicit numbers are what protobuf writes on the wire, so each must stay fixed;
    /// renumbering or reusing one makes peers misread messages. A type field that was never set
    /// reads back as 0, Unknown.
    /// </summary>
    Authentication = 5,

    /// <summary>
    /// Indicates the sender wants to begin CloudBursting.
    /// </summary>
    Bursting = 6,

    /// <summary>
    /// Contents of the Cloud transmitted during the CloudBursting process.
    /// </summary>
    Burst = 7,

    DefaultCategorySetChange = 8,

    /// <summary>
    /// Indicates a new client (identified by EditingID) has joined the Cloud.
    /// </summary>
    ClientConnect = 9,

    /// <summary>
    /// Indicates a client (identified by EditingID) has left the Cloud.
    /// </summary>
    ClientDisconnect = 10,

    /// <summary>
    /// Indicates a category set was applied but not tied to any thought in particular.
    /// </summary>
    CategorySetChange = 11,

    /// <summary>
    /// Indicates whether editing permission was granted or revoked to the recipient.
    /// </summary>
    EditingPermissionOnOff = 12,

    /// <summary>
    /// Indicates that a Thoughtful Messaging System message should be created.
    /// </summary>
    UserMessage = 13,

    /// <summary>
    /// Indicates some external change in state.
    /// </summary>
    OperationChange = 14,

    /// <summary>
    /// Indicates the change of one or more Thoughts in a Cloud.
    /// </summary>
    Transaction = 15,

    /// <summary>
    /// Contains one or more Resource Objects in the body, one per each picture being transmitted.
    /// </summary>
    PictureAdd = 16,

    /// <summary>
    /// Indicates an HTTP response containing list services.
    /// </summary>
    ListServerList = 17,

    /// <summary>
    /// A list update request.
    /// </summary>
    ListRegister = 18,

    /// <summary>
    /// An HTTP GET for fresh service data.
    /// </summary>
    ListRequest = 19,

    ListUpnpUpdate = 20,

    /// <summary>
    /// A list request with a relay agent wanted.
    /// </summary>
    ListRequestRelay = 21,

    Saved = 22,

    ConnectivityFailureStart = 23,

    ConnectivityFailureStop = 24,

    RelayRegister = 25,

    /// <summary>
    /// All further traffic is data being relayed to the other side of the relay.
    /// </summary>
    RelayedData = 26,

    RelayConnect = 27,

    /// <summary>
    /// New codes go after this one with the next unused number, so existing values keep their
    /// meaning for peers.
    /// </summary>
    RelayDisconnect = 28
}
