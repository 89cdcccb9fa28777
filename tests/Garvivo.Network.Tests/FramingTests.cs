/*
 * Checks the network layer's wire formats at the byte level. Serialize writes a value with
 * ProtoMessageManager, using the default protobuf type model that the static constructor sets
 * once. The tests cover the round-trip of each MessageType and the length-prefixed frames of a TCP
 * conn, with the test acting as its peer. They also cover several NetMessages packed into one UDP
 * datagram, and UdpListener streams used both as raw byte pipes and as the carrier of a TLS
 * handshake.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Garvivo.Concepts;
using ProtoBuf.Meta;
using Xunit;

namespace Garvivo.Network.Tests;

public class FramingTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    static FramingTests()
    {
        // Must run before any Serialize or Deserialize call in this class.
        ProtoMessageManager.SetTypeModel(RuntimeTypeModel.Default);
    }

    private static byte[] Serialize(object value)
    {
        using var ms = new MemoryStream();
        ProtoMessageManager.Serialize(ms, value);
        return ms.ToArray();
    }

    // Every message type has a wire id and comes back as itself; Ping is the two bytes 08 02.
    [Fact]
    public void EveryMessageTypeCrossesTheWireAsItself()
    {
        Assert.Equal(new byte[] { 0x08, 0x02 }, Serialize(new Message(MessageType.Ping, null)));
        // Every enum value must come back with the same type and the same "x" payload, so two
        // types sharing a wire id would fail here.
        foreach (var type in Enum.GetValues<MessageType>())
        {
            using var ms = new MemoryStream(Serialize(new Message(type, "x")));
            var read = ProtoMessageManager.Deserialize<Message>(ms);
            Assert.Equal(type, read.Type);
            Assert.Equal("x", read.String);
        }
    }

    // A connection opens with one frame: base-128 length, then the capability list. A frame longer than 127 bytes
    // (two length bytes) from the peer is read whole: here a Close whose reason ends the connection.
    [Fact]
    public void ConnectionFramesItsCapabilitiesAndReadsLongFrames()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ended = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // a => a() runs the conn's handed-over callbacks inline on its I/O threads, so
        // StatusChange fires there.
        var conn = new ClientConn(new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4)), a => a(), "key", null, false, null, null, (g, t) => g);
        ((TsConn)conn).StatusChange += (_, e) =>
        {
            if (e.Change == ConnStatusChange.Error || e.Change == ConnStatusChange.Disconnected) ended.TrySetResult(e.Message);
        };
        try
        {
            // The conn connects out to this listener, and the test takes the peer side of the
            // socket.
            conn.InitializeConnection(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            using var peer = listener.AcceptTcpClient();
            var stream = peer.GetStream();
            // A read that waits more than 10 seconds throws instead of hanging the test.
            stream.ReadTimeout = 10000;

            // The capability list holds one 25-character string, written as protobuf tag 0x0A,
            // then length 0x19 (25), then the text. That is 27 bytes in all, so the one-byte frame
            // length is 0x1B.
            var capabilities = Serialize(new TsConn.ListString(new[] { "Encoding::ProtocolBuffers" }));
            var expected = new byte[] { 0x1B }.Concat(capabilities).ToArray();
            var first = new byte[expected.Length];
            stream.ReadExactly(first);
            Assert.Equal(expected, first);
            Assert.Equal(new byte[] { 0x0A, 0x19 }, capabilities.Take(2));

            var reason = new string('r', 300);
            var close = Serialize(new Message(MessageType.Close, reason));
            // Any length from 128 to 16383 needs exactly two base-128 bytes.
            Assert.InRange(close.Length, 128, 16383);
            // The peer answers with the same capability frame before it sends its Close.
            stream.Write(expected);
            // The low seven bits go first with the continuation bit set, then the rest; a length
            // of 310, for example, is sent as 0xB6, 0x02.
            stream.Write(new[] { (byte)(close.Length & 0x7F | 0x80), (byte)(close.Length >> 7) });
            stream.Write(close);

            Assert.True(ended.Task.Wait(Timeout), "the connection never ended");
            // The full 300-character reason in the message shows that both length bytes and the
            // whole frame were read.
            Assert.Equal("Peer closed our connection: " + reason, ended.Task.Result);
        }
        finally
        {
            conn.Close("");
            listener.Stop();
        }
    }

    // UDP datagrams carry several 10-byte-header messages back to back; a truncated one yields nothing and ends the datagram.
    [Fact]
    public void DatagramMessagesDecodeInOrderAndTruncationStops()
    {
        var buffer = new NetBuffer();
        // The stream id 0x1_0005 reads back as 5, so only its low 16 bits cross; sequence 1023 is
        // written as 03 FF, and the three data bytes follow the 10-byte header.
        var data = new NetMessage(0x1_0005, NetMessageType.Data, new NetBuffer(new byte[] { 1, 2, 3 })) { MSequenceNumber = 1023 };
        data.Encode(buffer);
        // A second message with no data, encoded directly after the first in the same buffer.
        new NetMessage(5, NetMessageType.Acknowledge) { MSequenceNumber = 7 }.Encode(buffer);
        Assert.Equal(new byte[] { 0, 5, 0, 1, 0x03, 0xFF, 0, 0, 0, 3, 1, 2, 3 }, buffer.Data.Take(13));

        // The four extra bytes are shorter than a header, so they form a truncated third message.
        var read = new NetBuffer(buffer.Data.Take((int)buffer.Length).Concat(new byte[] { 0, 5, 0, 1 }).ToArray());
        var one = NetMessage.Decode(read);
        var two = NetMessage.Decode(read);
        Assert.Equal("5 Data 1023 1,2,3", $"{one.MStreamId} {one.MType} {one.MSequenceNumber} {string.Join(",", one.MData.Data)}");
        Assert.Equal("5 Acknowledge 7 0", $"{two.MStreamId} {two.MType} {two.MSequenceNumber} {two.MData.Length}");
        // The truncated tail yields null and leaves the read position at the end, which finishes
        // the datagram.
        Assert.Null(NetMessage.Decode(read));
        Assert.Equal(read.Length, read.Position);
    }

    // A UdpListener hands an incoming Connect to its callback as a stream; bytes written on either end arrive intact and in order.
    [Fact]
    public void UdpStreamCarriesBytesBothWays()
    {
        var io = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4));
        var accepted = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The server side passes each accepted stream to this callback; the client side has no
        // callback and only connects out.
        var server = new UdpListener(io, false, (ep, s) => accepted.TrySetResult(s), IPAddress.Loopback);
        var client = new UdpListener(io, true, null, IPAddress.Loopback);
        Stream outgoing = null;
        try
        {
            server.Start(0, true, false, false);
            client.Start(0, true, false, false);
            // The port comes from the server's bound socket, because both listeners started on
            // port 0.
            outgoing = client.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)server.Client.LocalEndPoint).Port), false);

            // 200,000 bytes from a generator seeded with 1, so they are the same on every run and
            // too many for a single datagram.
            var sent = new byte[200_000];
            new Random(1).NextBytes(sent);
            // The write runs on its own task, because a write this large may not return until the
            // other side reads.
            var writing = Task.Run(() => outgoing.Write(sent, 0, sent.Length));
            Assert.True(accepted.Task.Wait(Timeout), "no connection arrived");
            var incoming = accepted.Task.Result;
            Assert.Equal(sent, ReadAll(incoming, sent.Length));
            Assert.True(writing.Wait(Timeout));

            // Then the opposite direction, from the accepted stream back to the connecting one.
            incoming.Write(sent, 0, 1000);
            Assert.Equal(sent.Take(1000), ReadAll(outgoing, 1000));
        }
        finally
        {
            outgoing?.Close();
            client.Dispose();
            server.Dispose();
        }
    }

    // A connection over UDP runs TLS on the UdpStream, and SslStream reads zero bytes before each read: the handshake completes.
    [Fact]
    public void TlsHandshakeCompletesOverAUdpStream()
    {
        var io = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4));
        var accepted = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        var server = new UdpListener(io, false, (ep, s) => accepted.TrySetResult(s), IPAddress.Loopback);
        var client = new UdpListener(io, true, null, IPAddress.Loopback);
        try
        {
            server.Start(0, true, false, false);
            client.Start(0, true, false, false);
            // The client accepts any server certificate, so a fresh self-signed one is enough.
            var outgoing = new SslStream(client.Connect(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)server.Client.LocalEndPoint).Port), false), false, (_, _, _, _) => true);
            // The client handshake starts first, because the server's stream exists only after the
            // connection has been accepted.
            var clientSide = outgoing.AuthenticateAsClientAsync("peer");
            Assert.True(accepted.Task.Wait(Timeout), "no connection arrived");
            using var key = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=peer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // The certificate is loaded back from a PFX export, so the server side has it together
            // with its private key.
            var serverSide = new SslStream(accepted.Task.Result).AuthenticateAsServerAsync(X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null));
            // Both handshakes must finish within Timeout, or the test fails.
            Assert.True(Task.WaitAll(new[] { clientSide, serverSide }, Timeout), "the TLS handshake stalled");
        }
        finally
        {
            client.Dispose();
            server.Dispose();
        }
    }

    /// <summary>
    /// Read may return fewer bytes than asked for, so this loops until length bytes have arrived; a
    /// stream that stops short fails the wait after Timeout.
    /// </summary>
    private static byte[] ReadAll(Stream stream, int length)
    {
        var read = new byte[length];
        var task = Task.Run(() =>
        {
            for (var at = 0; at < length;)
                at += stream.Read(read, at, length - at);
        });
        Assert.True(task.Wait(Timeout), "data did not arrive");
        return read;
    }
}
