/*
 * Runs a real host-and-joiner collaboration session over loopback TCP. MainThread gives the Server
 * and both conns one ordered thread for everything they hand back through InvokeDelegate, and its
 * Run lets the test read their state on that thread. The Server takes connections from a listener
 * the test owns. The host's own editor conn joins first with the burst password, and then a joiner
 * authenticates with its key and the pinned certificate. An edit and a save sent by the host must
 * then reach the joiner, in that order.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;
using Microsoft.Xna.Framework;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ProtoBuf.Meta;
using Xunit;

namespace Garvivo.Network.Tests;

/// <summary>
/// The program's main thread: everything InvokeDelegate hands over runs here, in order (as HeadlessEngine's pump).
/// </summary>
internal sealed class MainThread : IDisposable
{
    /// <summary>
    /// Actions queued by Invoke; CompleteAdding in Dispose ends the consuming loop below and so the
    /// thread.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public MainThread()
    {
        // Runs each action in queue order on one background thread, so the thread never keeps the
        // test process alive; an exception from an action is dropped and the next action still
        // runs.
        _thread = new Thread(() =>
        {
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try { action(); } catch { }
            }
        }) { IsBackground = true };
        _thread.Start();
    }

    public void Invoke(Action action)
    {
        // After Dispose no action is queued, so a Run issued then waits out its 10 seconds and
        // fails its assertion.
        if (!_queue.IsAddingCompleted) _queue.Add(action);
    }

    /// <summary>
    /// Executes func on the main thread and blocks the caller until it answers; if func throws,
    /// done is never set and the caller gets the same 10-second failure.
    /// </summary>
    public T Run<T>(Func<T> func)
    {
        var done = new TaskCompletionSource<T>();
        Invoke(() => done.SetResult(func()));
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(10)), "main thread did not answer");
        return done.Task.Result;
    }

    public void Dispose() => _queue.CompleteAdding();
}

public class CollaborationTests
{
    /// <summary>
    /// Bounds each wait for a burst or for the save.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    static CollaborationTests()
    {
        // As the program does at start (HeadlessEngine).
        ProtoMessageManager.SetTypeModel(RuntimeTypeModel.Default);
    }

    // The host certificate made with TlsCertificateProvider's calls: RSA-2048, self-signed CN=Client.Garvivo, SHA1WITHRSA, kept as a pfx.
    private static X509Certificate2 HostCertificate()
    {
        var keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keypair = keyGenerator.GenerateKeyPair();
        var generator = new X509V3CertificateGenerator();
        var dn = new X509Name("CN=Client.Garvivo");
        generator.SetSerialNumber(BigInteger.ProbablePrime(120, new SecureRandom()));
        generator.SetIssuerDN(dn);
        generator.SetSubjectDN(dn);
        generator.SetPublicKey(keypair.Public);
        generator.SetNotBefore(DateTime.Today);
        generator.SetNotAfter(DateTime.Today.AddYears(1000));
        generator.SetSignatureAlgorithm("SHA1WITHRSA");
        var cert = generator.Generate(keypair.Private);

        // The pfx is written with DER encoding and converted to definite-length form before .NET
        // loads it, and the password "garvivo" must match on save and on load.
        var store = new Pkcs12StoreBuilder().SetUseDerEncoding(true).Build();
        store.SetKeyEntry("garvivo", new AsymmetricKeyEntry(keypair.Private), new[] { new X509CertificateEntry(cert) });
        using var pfx = new MemoryStream();
        store.Save(pfx, "garvivo".ToCharArray(), new SecureRandom());
        return X509CertificateLoader.LoadPkcs12(Pkcs12Utilities.ConvertToDefiniteLength(pfx.ToArray()), "garvivo",
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }

    private static Thoughts NewSphere()
        => new Thoughts(Thoughts.NewDefault(80f, false, Thoughts.NewContainer().Theme, "test"), false, false);

    private static ClientConn NewConn(TaskFactory io, MainThread main, string key, System.Security.Cryptography.X509Certificates.X509Certificate cert, TaskCompletionSource<bool> burst)
    {
        // Passing main.Invoke makes the conn raise its events on the main thread; the last
        // argument maps each guid to itself.
        var conn = new ClientConn(io, main.Invoke, key, cert, false, null, null, (guid, toNetwork) => guid);
        ((TsConn)conn).StatusChange += (_, e) =>
        {
            // As LoadedSphere: a connected conn authenticates; the burst ends joining.
            if (e.Change == ConnStatusChange.Connected && !conn.Authenticated) conn.Authenticate();
            else if (e.Change == ConnStatusChange.Burst) burst.TrySetResult(true);
            else if (e.Change == ConnStatusChange.Error || e.Change == ConnStatusChange.Disconnected) burst.TrySetException(new IOException(e.Message));
        };
        return conn;
    }

    // Host and joiner as LoadedSphere joins them: the host's Server, the host's own editor conn (burst password, starter),
    // a joiner conn with its key and the host certificate; an edit and a save by the host reach the joiner intact.
    [Fact]
    public void HostEditAndSaveReachTheJoiner()
    {
        using var main = new MainThread();
        // All socket I/O of the server and both conns shares at most four worker threads.
        var io = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4));
        var cert = HostCertificate();
        // The authentication callback accepts only the key "joiner-key" and reports it as
        // joiner@test; it refuses any other key.
        var server = new Server(io, main.Invoke, "host@test", (key, callback) => callback(key == "joiner-key", "joiner@test"), cert, 1, "editing-1", true);

        // Server.Start listens on every interface; here the same accept hand-over (AddClient) runs on 127.0.0.1 only.
        var listener = new TcpServerListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the OS pick a free port, which is read back here for both conns.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Accept throws once listener.Stop runs in the finally block, and that ends this
                // loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                // AddClient runs on the main thread, like every other call into the server.
                main.Invoke(() => server.AddClient((IPEndPoint)client.Client.RemoteEndPoint, client.GetStream()));
            }
        });

        ClientConn host = null, joiner = null;
        try
        {
            var hostThoughts = NewSphere();
            var hostLog = new TransactionLog(hostThoughts, Thoughts.NewSecondaryContainer());
            var hostBurst = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The host's editor conn uses the server's own burst password and certificate, not the
            // joiner's key.
            host = NewConn(io, main, server.BurstPassword, server.TlsCertificate, hostBurst);
            // Gives the host conn hostLog, with "v1", before it connects.
            host.SetStarter("v1", hostLog);
            host.InitializeConnection(IPAddress.Loopback, port);
            // The joiner starts only after the host's burst has arrived.
            Assert.True(hostBurst.Task.Wait(Timeout), "host never sent its burst");

            // The joiner pins the certificate the cloud handed out (public part only).
            var joinerBurst = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Exporting as Cert keeps only the public certificate, so the joiner holds nothing but
            // what it pins.
            joiner = NewConn(io, main, "joiner-key", X509CertificateLoader.LoadCertificate(cert.Export(X509ContentType.Cert)), joinerBurst);
            joiner.InitializeConnection(IPAddress.Loopback, port);
            Assert.True(joinerBurst.Task.Wait(Timeout), "joiner never received the burst");
            // Read through Run, on the thread that handles the conn's events; the expected order
            // is a "Default" entry, then the joiner, then the host.
            Assert.Equal(new[] { "Default", "joiner@test", "host@test" }, main.Run(() => joiner.ClientList.Select(c => c.UserEmail).ToArray()));

            var saved = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before the host sends, so the Saved message cannot be missed; Two is the
            // string half of the pair, here "v2".
            joiner.SharingEvent += (_, e) =>
            {
                if (e.Message.Type == MessageType.Saved) saved.TrySetResult(e.Message.PBooleanString.Two);
            };

            // The host edits (as SphereSession.Commit / LoadedSphere.EndTransaction while collaborating) and saves.
            var added = main.Run(() =>
            {
                // Creating the group and the meltetix records changes in hostLog's MainChanges.
                var group = new MeltetixGroup(hostThoughts.CurrentArrangement);
                group.SetLocationNormalizing(Vector3.Forward, false);
                var meltetix = Meltetix.Create(group);
                meltetix.Text = "from the host";
                // Bundles the recorded main and deleted changes into one transaction; clearing
                // both afterwards leaves the next transaction starting empty.
                var entry = ChangeTracker.GetTransaction(hostLog.MainChanges, hostLog.DeletedChanges);
                hostLog.MainChanges.ClearChangesets();
                hostLog.DeletedChanges.ClearChangesets();
                host.WriteMessage(MessageType.Transaction, entry);
                // Sent after the transaction on the same conn, so the joiner's Saved event comes
                // after the edit.
                host.WriteMessage(MessageType.Saved, new Pair<bool, string>(true, "v2"));
                return meltetix.Guid;
            });

            Assert.True(saved.Task.Wait(Timeout), "the save never reached the joiner");
            Assert.Equal("v2", saved.Task.Result);
            // The save is sent after the edit on the same ordered connection, so the edit has been applied by now.
            Assert.Equal("from the host", main.Run(() => joiner.TransactionLog.Thoughts.Thorts.SingleOrDefault(o => o.Guid == added)?.Text));
        }
        finally
        {
            // Closing runs on the main thread: the joiner first, then the host, then the server.
            // The null checks cover a failure that happened before a conn was made.
            main.Run(() =>
            {
                joiner?.Close("");
                host?.Close("");
                server.Dispose();
                return 0;
            });
            // Stopping the listener also ends the accept loop.
            listener.Stop();
        }
    }
}
