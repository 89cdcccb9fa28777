using System.Net;
using System.Net.Sockets;
using Garvivo.Concepts;

namespace Garvivo.Network;

/// <summary>
/// A pre-application callback allowing recognition of an incoming connection before
/// it is supplied to the client program for reconciliation and authentication.
/// </summary>
/// <param name="key">The key purporting to identity an incoming connection.</param>
/// <param name="callback">The callback on the local side that will be executed with the result of the check.</param>
public delegate void ConnKeyCheckCallback(string key, ConnKeyCheckResultCallback callback);

/// <summary>
/// The result delegate given to a ConnKeyCheckCallback to confirm or deny an incoming connection.
/// </summary>
/// <param name="success">Whether the connection key could be confirmed to match a known sphere.</param>
/// <param name="nickname">The nickname of the sphere described by the key, if it did match, or otherwise blank.</param>
public delegate void ConnKeyCheckResultCallback(bool success, string nickname);

/// <summary>
/// A method implemented by the host application that handles translation of category GUIDs
/// </summary>
/// <param name="guid">The native GUID. View this as a Local ID, even if it is in a different sphere than the data being
/// examined,</param>
/// <param name="toNetwork">True if the purpose is to transform a category GUID being sent over the net to its native
/// local ID. False if the transform should be from a net category presence GUIDs to native local IDs.</param>
public delegate Guid MapCatGuidCallback(Guid guid, bool toNetwork);

/// <summary>
/// A method implemented by the host application that handles translation of all or part of a ThoughtsReader object's
/// contents.
/// </summary>
/// <param name="thoughts">The Thoughts to translate</param>
/// <param name="toNetwork">True if the purpose is to transform from native to network.</param>
public delegate bool MapThoughtsCallback(ThoughtsReader thoughts, bool toNetwork);

/// <summary>
/// A method implemented by the host application that handles translation of all or part of a TransactionLogEntry
/// object's
/// contents.
/// </summary>
/// <param name="tle">The TLE to translate.</param>
/// <param name="toNetwork">True if the purpose is to transform from native to network.</param>
public delegate bool MapTleCallback(TransactionLogEntry tle, bool toNetwork);

/// <summary>
/// A method implemented by the CouchClient that publicizes the result of a UPnP operations, because they are highly
/// asynchronous.
/// </summary>
/// <param name="endPoint">The external UPnP NAT address</param>
public delegate void NatCallback(IPEndPoint endPoint);

/// <summary>
/// Signals that a UDP connection with a remote endpoint has been established.
/// </summary>
/// <param name="endPoint">The remote endpoint that connected</param>
/// <param name="stream">The stream for the connection</param>
public delegate void UdpConnectCallback(IPEndPoint endPoint, Stream stream);
