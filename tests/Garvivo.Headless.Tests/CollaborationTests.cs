/*
 * Runs live collaboration between separate program processes. CollaborationFixture starts the
 * cloud server and a list server started with ListServerLog, which the tests scan for "listed
 * sphere" and "delisted" lines. EngineProcess starts this test assembly again under dotnet, and
 * its Main runs one engine on the bridge, answering each command line with one JSON line. The
 * EngineProcess constructor waits for Main's first line before any command is sent.
 * CollaborationTests builds accounts and sessions from these processes, polls snapshots until
 * hosting, joining or edits appear, and disposes every process it started in a finally block.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Garvivo.Concepts;
using Garvivo.Network;
using Xunit;

namespace Garvivo.Headless.Tests;

// The cloud and list server stand-ins as processes on 127.0.0.1 (the list server at the port the client dials).
public sealed class CollaborationFixture : IDisposable
{
    readonly List<Process> _servers = new();
    public readonly string CloudUrl;
    public readonly ConcurrentQueue<string> ListServerLog = new();

    public CollaborationFixture()
    {
        (var cloud, CloudUrl) = StandIns.Web("CloudServerDll");
        _servers.Add(cloud);
        // Unlike the cloud server, the list server is started on the fixed ListConn.ListPort.
        _servers.Add(StandIns.Start(ListConn.ListPort, ListServerLog, StandIns.Dll("ListServerDll")));
    }

    public void Dispose()
    {
        foreach (var server in _servers)
            server.End();
    }
}

// One program process: a headless engine joined to the bridge as the program joins it, its own cache folder,
// bridge commands in on stdin and their answers out on stdout (one JSON line each).
public sealed class EngineProcess : IDisposable
{
    /// <summary>
    /// Entry point when EngineProcess launches this assembly; args[0] is the cache folder.
    /// </summary>
    public static void Main(string[] args)
    {
        var answers = Console.Out;
        Console.SetOut(Console.Error); // the engine's own output stays off the answer channel
        var engine = new HeadlessEngine(args[0]);
        GarvivoBridge.Instance.Init(engine);
        // The "{}" line tells the parent the engine is ready; the EngineProcess constructor reads
        // it before returning.
        answers.WriteLine("{}");
        answers.Flush();
        // Handles one request per line until stdin closes. Each answer is written and flushed
        // before the next line is read, so answers pair with requests in order.
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Each request has the form {"cmd":…, "args":…}; Call always sends args, as an empty
            // object when none are given.
            var request = JsonDocument.Parse(line).RootElement;
            var cmd = request.GetProperty("cmd").GetString();
            // StopSession is the engine's own leave (LoadedSphere.StopNetworkedEditing); the bridge has no command for it.
            answers.WriteLine(cmd == "stop_session"
                ? JsonSerializer.Serialize(new { ok = engine.StopSession() })
                : GarvivoBridge.Instance.Call(cmd, request.GetProperty("args")).Result);
            answers.Flush();
        }
    }

    readonly Process _process;
    public readonly string Cache = Directory.CreateTempSubdirectory("garvivo-collab-").FullName;

    public EngineProcess(string cloudUrl)
    {
        // Standard error is redirected and drained by BeginErrorReadLine, so the child process
        // doesn't stall on a full pipe.
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The child runs this same test assembly, whose Main is above, with the cache folder as
        // its only argument.
        psi.ArgumentList.Add(typeof(EngineProcess).Assembly.Location);
        psi.ArgumentList.Add(Cache);
        // Both variables go into the child's environment only, not into this process's.
        psi.Environment["GARVIVO_CLOUD_URL"] = cloudUrl;
        psi.Environment["GARVIVO_LOOPBACK_ONLY"] = "1";
        _process = Process.Start(psi);
        _process.BeginErrorReadLine();
        // Waits for the ready line.
        ReadLine();
    }

    string ReadLine()
    {
        var line = _process.StandardOutput.ReadLineAsync();
        // Fails after 60 s, or when stdout closes and the read returns null.
        Assert.True(line.Wait(TimeSpan.FromSeconds(60)) && line.Result != null, "the engine process did not answer");
        return line.Result;
    }

    public JsonElement Call(string cmd, object args = null)
    {
        // Writes one JSON line to stdin, then reads back exactly one answer line.
        _process.StandardInput.WriteLine(JsonSerializer.Serialize(new { cmd, args = args ?? new { } }));
        _process.StandardInput.Flush();
        return JsonDocument.Parse(ReadLine()).RootElement;
    }

    public JsonElement Ok(string cmd, object args = null)
    {
        var answer = Call(cmd, args);
        Assert.True(answer.GetProperty("ok").GetBoolean(), cmd + ": " + answer);
        return answer.TryGetProperty("result", out var result) ? result : answer;
    }

    /// <summary>
    /// Returns only the texts of the meltetix in the process's snapshot.
    /// </summary>
    public string[] Texts() => Ok("snapshot").GetProperty("thorts").EnumerateArray().Select(t => t.GetProperty("text").GetString()).ToArray();

    public JsonElement Share() => Ok("snapshot").GetProperty("share");

    public void Dispose()
    {
        _process.End();
        try { Directory.Delete(Cache, true); } catch { }
    }
}

/// <summary>
/// Uses its own fixture rather than the "engine" collection, since every engine here runs in a
/// child process.
/// </summary>
public class CollaborationTests : IClassFixture<CollaborationFixture>
{
    const string Password = "collab-pass-1";
    readonly CollaborationFixture _f;
    /// <summary>
    /// Holds every process a test starts, so KillEngines can end them even when an assert fails.
    /// </summary>
    readonly List<EngineProcess> _engines = new();

    public CollaborationTests(CollaborationFixture f) { _f = f; }

    /// <summary>
    /// Polls every 250 ms for up to 60 s; the failure message names what was awaited.
    /// </summary>
    static void WaitFor(Func<bool> condition, string what)
    {
        for (var until = DateTime.UtcNow.AddSeconds(60); !condition(); Thread.Sleep(250))
            Assert.True(DateTime.UtcNow < until, "timed out: " + what);
    }

    EngineProcess Engine()
    {
        var engine = new EngineProcess(_f.CloudUrl);
        _engines.Add(engine);
        return engine;
    }

    // A new account (paid by the test's own call, or left free) with a public sphere holding "seed", saved and open.
    (EngineProcess engine, string email, string cloudId) OpenSharedSphere(bool paid)
    {
        var engine = Engine();
        var email = "collab-" + Guid.NewGuid().ToString("N") + "@example.test";
        engine.Ok("register", new { email, password = Password });
        // The paid flag is set between register and login, so the following login already sees a
        // paid account.
        if (paid)
            using (var http = new HttpClient())
                Assert.True(http.PostAsync(_f.CloudUrl + "stub/accounts/" + email + "/paid", null).Result.IsSuccessStatusCode);
        engine.Ok("login", new { email, password = Password });
        // The sphere is created public and holds one saved meltetix, "seed", which the takeover
        // test later checks for.
        var created = engine.Ok("create_sphere", new { name = "Together", @public = true });
        engine.Ok("open_sphere", new { sphereId = created.GetProperty("sphereId").GetString() });
        engine.Ok("add_meltetix", new { text = "seed" });
        engine.Ok("save");
        return (engine, email, created.GetProperty("cloudId").GetString());
    }

    // The same account in a second program process, hosting or joining the sphere as host_session's answer decides.
    EngineProcess Join(string email, string cloudId)
    {
        var engine = Engine();
        engine.Ok("login", new { email, password = Password });
        // open_sphere is retried until it answers ok, for up to 60 s.
        WaitFor(() => engine.Call("open_sphere", new { sphereId = cloudId }).GetProperty("ok").GetBoolean(), "the sphere opens in the second process");
        engine.Ok("host_session");
        return engine;
    }

    (EngineProcess host, EngineProcess joiner) Session()
    {
        var (host, email, cloudId) = OpenSharedSphere(true);
        host.Ok("host_session");
        // The first process must be hosting before the second starts, so the second's host_session
        // joins instead of hosting.
        WaitFor(() => host.Share().GetProperty("isMain").GetBoolean(), "the first engine hosts");
        var joiner = Join(email, cloudId);
        WaitFor(() => joiner.Share().GetProperty("isCollaborationShare").GetBoolean(), "the second engine joins");
        return (host, joiner);
    }

    void KillEngines()
    {
        foreach (var engine in _engines)
            engine.Dispose();
    }

    [Fact]
    public void EditsFlowBothWaysAndTheHostSeesTheJoinerLeave()
    {
        try
        {
            var (host, joiner) = Session();
            joiner.Ok("add_meltetix", new { text = "from the joiner" });
            WaitFor(() => host.Texts().Contains("from the joiner"), "the joiner's meltetix in the host's snapshot");
            host.Ok("add_meltetix", new { text = "from the host" });
            WaitFor(() => joiner.Texts().Contains("from the host"), "the host's meltetix in the joiner's snapshot");
            // The host lists exactly one user, the joiner.
            Assert.Single(host.Share().GetProperty("users").EnumerateArray());

            // Disposing the joiner ends its process; the host must then list no users.
            joiner.Dispose();
            WaitFor(() => host.Share().GetProperty("users").GetArrayLength() == 0, "the host sees the joiner leave");
        }
        finally { KillEngines(); }
    }

    [Fact]
    public void AFreeAccountIsRefusedLiveCollaboration()
    {
        try
        {
            var (engine, _, _) = OpenSharedSphere(false);
            // Call rather than Ok: host_session must be refused with a message containing "402",
            // and the engine must not become main.
            var answer = engine.Call("host_session");
            Assert.False(answer.GetProperty("ok").GetBoolean(), answer.ToString());
            Assert.Contains("402", answer.GetProperty("error").GetProperty("message").GetString());
            Assert.False(engine.Share().GetProperty("isMain").GetBoolean());
        }
        finally { KillEngines(); }
    }

    [Fact]
    public void TheHostRefusesAConnectionKeyTheCloudDidNotIssue()
    {
        try
        {
            var (host, _, cloudId) = OpenSharedSphere(true);
            host.Ok("host_session");
            string listed = null;
            // Waits for the list server's line for this sphere. From a line such as "listed sphere
            // 7 as k1 (tcp 50123,…" the port is read after "(tcp " up to the comma, giving 50123.
            WaitFor(() => (listed = _f.ListServerLog.LastOrDefault(l => l.StartsWith("listed sphere " + cloudId + " "))) != null, "the host is listed");
            int port = int.Parse(listed.Substring(listed.IndexOf("(tcp ") + 5).Split(',')[0]);
            // Loads the host's certificate from its cache folder; only its public part, exported
            // as Cert, is given to the client.
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(host.Cache, "collaboration.pfx"), "garvivo");

            // A joiner as ConnectionAttempt makes one, with the host's certificate but a key of its own making.
            ProtoMessageManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
            // Actions the connection passes to main.Add run one at a time on a background thread,
            // and any exception they throw is swallowed.
            var main = new BlockingCollection<Action>();
            new Thread(() => { foreach (var action in main.GetConsumingEnumerable()) try { action(); } catch { } }) { IsBackground = true }.Start();
            var ended = new TaskCompletionSource<string>();
            // "not-issued-by-the-cloud" is the connection key the host must reject.
            var conn = new ClientConn(new TaskFactory(TaskScheduler.Default), main.Add, "not-issued-by-the-cloud",
                X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)), false, null, null, (guid, toNetwork) => guid);
            ((TsConn)conn).StatusChange += (_, e) =>
            {
                // On Connected the client authenticates once. Burst means it was admitted; Error
                // or Disconnected records the message. TrySetResult keeps only the first outcome.
                if (e.Change == ConnStatusChange.Connected && !conn.Authenticated) conn.Authenticate();
                else if (e.Change == ConnStatusChange.Burst) ended.TrySetResult("admitted");
                else if (e.Change == ConnStatusChange.Error || e.Change == ConnStatusChange.Disconnected) ended.TrySetResult(e.Message);
            };
            conn.InitializeConnection(IPAddress.Loopback, port);
            Assert.True(ended.Task.Wait(TimeSpan.FromSeconds(30)), "the host neither admitted nor refused the connection");
            // The recorded outcome must be the host's authorization-failure message, not
            // "admitted".
            Assert.EndsWith("Authorization failed when connecting to collaboration.", ended.Task.Result);
        }
        finally { KillEngines(); }
    }

    [Fact]
    public void OpeningAnotherSphereLeavesTheSessionAndDoesNotHostTheNewOne()
    {
        try
        {
            var (host, _, cloudId) = OpenSharedSphere(true);
            host.Ok("host_session");
            string listed = null;
            WaitFor(() => (listed = _f.ListServerLog.LastOrDefault(l => l.StartsWith("listed sphere " + cloudId + " "))) != null, "the engine is listed");
            var other = host.Ok("create_sphere", new { name = "Elsewhere", @public = true });
            host.Ok("open_sphere", new { sphereId = other.GetProperty("sphereId").GetString() });
            // The name after " as " in the listed line (k1 in "listed sphere 7 as k1 (tcp …") must
            // then appear in a "delisted k1" line.
            WaitFor(() => _f.ListServerLog.Contains("delisted " + listed.Split(" as ")[1].Split(' ')[0]), "the first sphere's session ends");
            Thread.Sleep(15000); // past the engine's 10 s rejoin check
            Assert.False(host.Share().GetProperty("isMain").GetBoolean());
            // The newly opened sphere's cloudId must never have been listed.
            Assert.DoesNotContain(_f.ListServerLog, l => l.StartsWith("listed sphere " + other.GetProperty("cloudId").GetString() + " "));
        }
        finally { KillEngines(); }
    }

    [Fact]
    public void WhenTheHostLeavesTheJoinerTakesOver()
    {
        try
        {
            var (host, joiner) = Session();
            // stop_session is handled in Main rather than by the bridge.
            host.Ok("stop_session");
            WaitFor(() => joiner.Share().GetProperty("isMain").GetBoolean(), "the joiner becomes host");
            joiner.Ok("add_meltetix", new { text = "after the host left" });
            // The joiner still holds the content saved before the session began.
            Assert.Contains("seed", joiner.Texts());
        }
        finally { KillEngines(); }
    }
}
