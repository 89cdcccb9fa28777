/*
 * Checks the cloud client's sign-in and its protobuf messages. Login is driven against an
 * HttpListener that plays the server by hand: the test reads each request the client sends, checks
 * it, writes the answer, and then sees what reaches the callback and the token manager. Two more
 * tests cover search-word stemming and a SphereList that is serialized and read back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Garvivo.CloudClient;
using ProtoBuf.Meta;
using Xunit;

namespace Garvivo.CloudClient.Tests;

public class AuthTests
{
    /// <summary>
    /// Keeps in memory whatever the client hands over on sign-in, so the test can read it back.
    /// AppId is fixed, and it is the install_id value the login request must carry.
    /// </summary>
    private sealed class TestTokenManager : ITokenManager
    {
        public string Token { get; private set; }
        public string UserId { get; private set; }
        public string AppId => "install-1";
        public void Login(string userId, string token) { UserId = userId; Token = token; }
        public void Clear() { UserId = null; Token = null; }
    }

    [Fact]
    public async Task LoginSendsTheRequestAndHandsTheAnswerToTheTokenManager()
    {
        // Binding a listener to port 0 makes the OS pick a free port; it is stopped at once so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The client must send its requests to this listener, since the test waits for them there;
        // the variable is set before Auth.Initialize.
        Environment.SetEnvironmentVariable("GARVIVO_CLOUD_URL", $"http://127.0.0.1:{port}/");

        CloudSerializationManager.SetTypeModel(RuntimeTypeModel.Default);
        var tokens = new TestTokenManager();
        // a => a() runs each callback inline, so the TaskCompletionSource below is completed
        // without any dispatcher.
        Auth.Initialize(tokens, TaskScheduler.Default, a => a(), "test");

        var answered = new TaskCompletionSource<HttpStatusCode>();
        Auth.Login("a@b.c", "secret", (code, data) => answered.TrySetResult(code));
        // Every wait has a ten-second limit, so a request or answer that never comes fails the
        // test instead of hanging it.
        var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("POST", ctx.Request.HttpMethod);
        // The query carries install_id before email, and the '@' is percent-encoded.
        Assert.Equal("/user/login/login?install_id=install-1&email=a%40b.c", ctx.Request.RawUrl);
        Assert.Equal("secret", ctx.Request.Headers["Authorization"]);
        CloudSerializationManager.Serialize(ctx.Response.OutputStream, new LoginInfo { UserId = "u1", Token = "t1" });
        ctx.Response.Close();
        Assert.Equal(HttpStatusCode.OK, await answered.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("u1", tokens.UserId);
        Assert.Equal("t1", tokens.Token);

        var refused = new TaskCompletionSource<HttpStatusCode>();
        Auth.Login("a@b.c", "wrong", (code, data) => refused.TrySetResult(code));
        ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        // A bare 401 with no body is the refusal. The check after it shows the token manager still
        // holds the earlier token.
        ctx.Response.StatusCode = 401;
        ctx.Response.Close();
        Assert.Equal(HttpStatusCode.Unauthorized, await refused.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal("t1", tokens.Token);
    }

    // Searches match words by their Porter2 stems (sphere list and trip search): a word and its inflections stem alike.
    [Fact]
    public void SearchWordsStemAsPorter2()
    {
        foreach (var (word, stem) in new[] { ("agreed", "agre"), ("agreedly", "agre"), ("cry", "cri"), ("cries", "cri"), ("hope", "hope"), ("hoped", "hope") })
            Assert.Equal(stem, Tokenizer.Stem(new StringBuilder(word)));
    }

    [Fact]
    public void SphereListRoundTrips()
    {
        CloudSerializationManager.SetTypeModel(RuntimeTypeModel.Default);
        // MaximumSphereCount is checked against 5UL below because it is an unsigned long.
        var list = new SphereList { UserId = "u1", SphereOrders = new long[] { 7 }, UpdatedSpheres = new long[] { 7, 9 },
            MaximumSphereCount = 5, AllowedSphereSync = true, LogFinished = true, AccountType = "Trial" };
        list.Spheres.Add(new Sphere { Id = 7, Name = "Plans" });
        list.Options.SingleOrgMode = 2;

        var stream = new MemoryStream();
        CloudSerializationManager.Serialize(stream, list);
        stream.Position = 0;
        var back = CloudSerializationManager.Deserialize<SphereList>(stream);

        Assert.Equal("u1", back.UserId);
        Assert.Equal(new long[] { 7 }, back.SphereOrders);
        Assert.Equal(new long[] { 7, 9 }, back.UpdatedSpheres);
        Assert.Equal(5UL, back.MaximumSphereCount);
        Assert.True(back.AllowedSphereSync && back.LogFinished);
        Assert.Equal("Trial", back.AccountType);
        Assert.Equal("Plans", Assert.Single(back.Spheres).Name);
        Assert.Equal(2, back.Options.SingleOrgMode);
    }
}
