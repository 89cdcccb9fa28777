using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Garvivo.Mcp.Tests;

// The cloud stand-in as a process on a free port of 127.0.0.1.
public sealed class CloudStandIn : IDisposable
{
    public readonly string Url;
    readonly Process _server;

    public CloudStandIn()
    {
        var dll = typeof(CloudStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "CloudServerDll").Value;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll);
        psi.ArgumentList.Add("--urls");
        psi.ArgumentList.Add("http://127.0.0.1:" + port);
        _server = Process.Start(psi);
        _server.BeginOutputReadLine();
        _server.BeginErrorReadLine();
        Url = "http://127.0.0.1:" + port + "/";
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < until && !_server.HasExited) { }
        }
    }

    // A new account on the stand-in (register takes the raw password as the Authorization header).
    public string Register(string password)
    {
        string email = "mcp-" + Guid.NewGuid().ToString("N") + "@example.test";
        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Post, Url + "user/login/register?install_id=test&email=" + Uri.EscapeDataString(email));
        request.Headers.TryAddWithoutValidation("Authorization", password);
        http.Send(request).EnsureSuccessStatusCode();
        return email;
    }

    public void Dispose()
    {
        try { _server.Kill(entireProcessTree: true); _server.WaitForExit(10000); } catch { }
    }
}

// The program signs in at start from GARVIVO_EMAIL/GARVIVO_PASSWORD or from credentials.json in its cache root.
public class SignInTests : IClassFixture<CloudStandIn>
{
    static readonly string McpDll = typeof(SignInTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "GarvivoMcpDll").Value;

    readonly CloudStandIn _cloud;
    public SignInTests(CloudStandIn cloud) { _cloud = cloud; }

    [Fact]
    public void SignsInFromTheEnvironment()
    {
        var email = _cloud.Register("env-pass-1");
        var (log, search) = Run(new() { ["GARVIVO_EMAIL"] = email, ["GARVIVO_PASSWORD"] = "env-pass-1" }, null, "search_spheres", Mine);
        Assert.Contains("login -> OK", log);
        Assert.True(search.GetProperty("ok").GetBoolean(), search.ToString());
    }

    [Fact]
    public void SignsInFromCredentialsJsonInTheCacheRoot()
    {
        var email = _cloud.Register("file-pass-1");
        var (log, search) = Run(new(), JsonSerializer.Serialize(new { email, password = "file-pass-1" }), "search_spheres", Mine);
        Assert.Contains("login -> OK", log);
        Assert.True(search.GetProperty("ok").GetBoolean(), search.ToString());
    }

    [Fact]
    public void AWrongPasswordIsLoggedAndTheServerStillAnswers()
    {
        var email = _cloud.Register("right-pass-1");
        var (log, ping) = Run(new() { ["GARVIVO_EMAIL"] = email, ["GARVIVO_PASSWORD"] = "wrong-pass-1" }, null, "ping", new JsonObject());
        Assert.Contains("login -> Unauthorized", log);
        Assert.True(ping.GetProperty("ok").GetBoolean(), ping.ToString());
    }

    static JsonObject Mine => new() { ["query"] = "", ["scope"] = "mine" }; // answers only when signed in

    // Starts the program on a fresh cache root (with credentials.json when given), calls one tool, answers its stderr and the tool's answer.
    (string log, JsonElement answer) Run(Dictionary<string, string> env, string credentialsJson, string tool, JsonObject args)
    {
        var cache = Directory.CreateTempSubdirectory("garvivo-mcp-").FullName;
        if (credentialsJson != null)
            File.WriteAllText(Path.Combine(cache, "credentials.json"), credentialsJson);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(McpDll);
        psi.Environment["GARVIVO_CACHE"] = cache;
        psi.Environment["GARVIVO_CLOUD_URL"] = _cloud.Url;
        psi.Environment.Remove("GARVIVO_EMAIL");
        psi.Environment.Remove("GARVIVO_PASSWORD");
        psi.Environment.Remove("GARVIVO_CREDENTIALS");
        foreach (var (key, value) in env)
            psi.Environment[key] = value;

        using var server = Process.Start(psi);
        var stderr = new StringBuilder();
        server.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        try
        {
            Call(server, 1, "initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" },
            });
            Send(server, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });
            var text = (string)Call(server, 2, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = args })["result"]["content"][0]["text"];
            lock (stderr) return (stderr.ToString(), JsonDocument.Parse(text).RootElement.Clone());
        }
        finally
        {
            server.Kill(entireProcessTree: true);
            server.WaitForExit(10000);
            try { Directory.Delete(cache, true); } catch { }
        }
    }

    static JsonNode Call(Process server, int id, string method, JsonObject parameters)
    {
        Send(server, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            var line = server.StandardOutput.ReadLineAsync(timeout.Token).AsTask().Result;
            Assert.NotNull(line);
            var message = JsonNode.Parse(line);
            if (message["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && (int)v == id)
                return message;
        }
    }

    static void Send(Process server, JsonObject message)
    {
        server.StandardInput.WriteLine(message.ToJsonString());
        server.StandardInput.Flush();
    }
}
