using System.Diagnostics;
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
        (_server, Url) = StandIns.Web("CloudServerDll");
    }

    // A new account on the stand-in (register takes the raw password as the Authorization header).
    public string Register(string password)
    {
        string email = "mcp-" + Guid.NewGuid().ToString("N") + "@example.test";
        using var http = new HttpClient();
        var request = new HttpRequestMessage(HttpMethod.Post, Url + "user/login/register?install_id=test&email=" + Uri.EscapeDataString(email));
        // Added without validation so the raw password goes out exactly as given, without the
        // typed header parser checking its format.
        request.Headers.TryAddWithoutValidation("Authorization", password);
        http.Send(request).EnsureSuccessStatusCode();
        return email;
    }

    public void Dispose()
    {
        _server.End();
    }
}

// The program signs in at start from GARVIVO_EMAIL/GARVIVO_PASSWORD or from credentials.json in its cache root.
public class SignInTests : IClassFixture<CloudStandIn>
{
    readonly CloudStandIn _cloud;
    public SignInTests(CloudStandIn cloud) { _cloud = cloud; }

    [Fact]
    public void SignsInFromTheEnvironment()
    {
        var email = _cloud.Register("env-pass-1");
        // The "mine" search answers only when signed in, so an ok answer shows the login took
        // effect, not only that it was logged.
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
        // Ping answers without a sign-in, so this checks that a failed login leaves the server
        // running.
        var (log, ping) = Run(new() { ["GARVIVO_EMAIL"] = email, ["GARVIVO_PASSWORD"] = "wrong-pass-1" }, null, "ping", new JsonObject());
        Assert.Contains("login -> Unauthorized", log);
        Assert.True(ping.GetProperty("ok").GetBoolean(), ping.ToString());
    }

    static JsonObject Mine => new() { ["query"] = "", ["scope"] = "mine" }; // answers only when signed in

    // Starts the program on a fresh cache root (with credentials.json when given), calls one tool, answers its stderr and the tool's answer.
    (string log, JsonElement answer) Run(Dictionary<string, string> env, string credentialsJson, string tool, JsonObject args)
    {
        // Starts from SignedOut so the runner's own sign-in variables never reach the program; the
        // test's entries then override.
        var all = McpClient.SignedOut;
        all["GARVIVO_CLOUD_URL"] = _cloud.Url;
        foreach (var (key, value) in env)
            all[key] = value;
        using var server = new McpClient(all, credentialsJson);
        var text = server.Text(tool, args);
        // Cloned so the element no longer depends on the parsed document.
        return (server.Log, JsonDocument.Parse(text).RootElement.Clone());
    }
}
