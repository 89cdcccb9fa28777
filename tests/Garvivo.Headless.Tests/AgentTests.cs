/*
 * Tests the headless engine's AI agent and its bridge commands against local server processes.
 * AgentFixture starts a cloud server and an LLM server, puts their URLs into environment
 * variables, and joins one HeadlessEngine to the GarvivoBridge singleton. The "engine" collection
 * shares that fixture with the other Headless test classes and runs them one at a time. Bridge
 * turns each command's JSON answer into a JsonElement and asserts ok or refused along the way.
 * AgentTests drives the agent end to end, through connect_agent and instruction text, and also
 * directly, by handing a model reply to the private ExecuteActions through reflection.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Garvivo.CloudClient;
using Xunit;

namespace Garvivo.Headless.Tests;

// The engine rests on process-wide state (Auth, MetadataManager): one engine, no parallel engine tests.
[CollectionDefinition("engine", DisableParallelization = true)]
public class EngineCollection : ICollectionFixture<AgentFixture> { }

// Both stand-ins as processes on free ports of 127.0.0.1, and one headless engine joined to the bridge as the program joins it.
public sealed class AgentFixture : IDisposable
{
    /// <summary>
    /// Holds every server process this fixture started, so Dispose can end each one.
    /// </summary>
    readonly List<Process> _servers = new();
    /// <summary>
    /// A fresh temp folder for each fixture instance, used as the engine's cache and deleted in
    /// Dispose.
    /// </summary>
    readonly string _cache = Directory.CreateTempSubdirectory("garvivo-agent-").FullName;
    public string CacheDir => _cache;
    public readonly string LlmBaseUrl;
    public readonly HeadlessEngine Engine;

    public AgentFixture()
    {
        // The cloud server starts first because both GARVIVO_CLOUD_URL and the picture URL come
        // from its URL. The LLM URL gets "v1" appended, so the agent's base URL is the server root
        // plus that path.
        var cloud = Start("CloudServerDll");
        LlmBaseUrl = Start("LlmServerDll") + "v1";
        // These variables are set before the engine is constructed and joined to the bridge.
        // InCloud and CloudLibraryTests later read GARVIVO_CLOUD_URL back from the process
        // environment.
        Environment.SetEnvironmentVariable("GARVIVO_CLOUD_URL", cloud);
        Environment.SetEnvironmentVariable("GARVIVO_PICTURE_URL", cloud + "picture-bucket/");
        Engine = new HeadlessEngine(_cache);
        // GarvivoBridge.Instance is one shared instance, so every bridge call in these tests
        // reaches this engine.
        GarvivoBridge.Instance.Init(Engine);
    }

    string Start(string dllKey)
    {
        // StandIns.Web returns the started process along with its base URL; the process is kept so
        // Dispose can end it.
        var (server, url) = StandIns.Web(dllKey);
        _servers.Add(server);
        return url;
    }

    public void Dispose()
    {
        foreach (var server in _servers)
            server.End();
        // Any failure while deleting the cache is ignored, so disposal still finishes.
        try { Directory.Delete(_cache, true); } catch { }
    }
}

// The bridge as the MCP tools call it, each command's answer parsed; the Headless test classes use these (a global using static).
public static class Bridge
{
    /// <summary>
    /// Blocks on the bridge call and parses the answer text without checking ok, so a refused
    /// answer comes back whole.
    /// </summary>
    public static JsonElement Answer(string cmd, object args = null) => Answer(GarvivoBridge.Instance.Call(cmd, args));

    /// <summary>
    /// .Result blocks the test thread until the tool's task has completed.
    /// </summary>
    public static JsonElement Answer(Task<string> tool) => JsonDocument.Parse(tool.Result).RootElement;

    // Asserts the answer is ok; answers its result.
    public static JsonElement Call(string cmd, object args = null) => Ok(GarvivoBridge.Instance.Call(cmd, args), cmd + ": ");

    /// <summary>
    /// If the answer has no "result" property, the whole answer is returned. When ok is false, the
    /// failure message is the prefix followed by the full answer.
    /// </summary>
    public static JsonElement Ok(Task<string> tool, string what = "")
    {
        var answer = Answer(tool);
        Assert.True(answer.GetProperty("ok").GetBoolean(), what + answer);
        return answer.TryGetProperty("result", out var result) ? result : answer;
    }

    // Asserts the answer is refused; answers its error code.
    public static string ErrorCode(string cmd, object args) => Refused(GarvivoBridge.Instance.Call(cmd, args), cmd + ": ");

    /// <summary>
    /// Reads error.code; if the answer has no such property, GetProperty throws instead of
    /// returning null.
    /// </summary>
    public static string Refused(Task<string> tool, string what = "")
    {
        var answer = Answer(tool);
        Assert.False(answer.GetProperty("ok").GetBoolean(), what + answer);
        return answer.GetProperty("error").GetProperty("code").GetString();
    }

    // What the cloud stand-in itself answers to a GET (e.g. "trips/retrieve"), asked as the account from another install.
    public static T InCloud<T>(string email, string password, string pathAndQuery)
    {
        // Uses a new HttpClient on the cloud URL the fixture set, and logs in under install id
        // "probe".
        using var http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("GARVIVO_CLOUD_URL")) };
        var login = new HttpRequestMessage(HttpMethod.Post, "user/login/login?install_id=probe&email=" + Uri.EscapeDataString(email));
        // The login POST carries the password as its raw Authorization header.
        login.Headers.TryAddWithoutValidation("Authorization", password);
        var info = CloudSerializationManager.Deserialize<LoginInfo>(http.Send(login).EnsureSuccessStatusCode().Content.ReadAsStream());
        var get = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
        // The token header combines the user id and token from the login answer with the same
        // "probe" install id. If either response has a failure status, EnsureSuccessStatusCode
        // throws.
        get.Headers.TryAddWithoutValidation("Authorization", "TokenAuth:auth_user_id=" + info.UserId + "&auth_install_id=probe&auth_token=" + info.Token);
        return CloudSerializationManager.Deserialize<T>(http.Send(get).EnsureSuccessStatusCode().Content.ReadAsStream());
    }
}

[Collection("engine")]
public class AgentTests
{
    readonly AgentFixture _f;
    public AgentTests(AgentFixture f) { _f = f; }

    /// <summary>
    /// Looks up a meltetix by its exact text. When none matches, the result is a default
    /// JsonElement with ValueKind Undefined, and the tests assert on that kind.
    /// </summary>
    static JsonElement Thort(JsonElement snapshot, string text) =>
        snapshot.GetProperty("thorts").EnumerateArray().FirstOrDefault(t => t.GetProperty("text").GetString() == text);

    static JsonElement WaitForThorts(params string[] texts)
    {
        // Polls the snapshot every 250 ms for up to 20 s. On timeout it still returns the last
        // snapshot, so the asserts that follow show which texts are missing.
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(250))
        {
            var snapshot = Call("snapshot");
            if (texts.All(t => Thort(snapshot, t).ValueKind == JsonValueKind.Object) || DateTime.UtcNow > until)
                return snapshot;
        }
    }

    [Fact]
    public void AnAiInstructionMeltetixIsCarriedOutUntilTheAgentIsDisconnected()
    {
        string email = "agent-" + Guid.NewGuid().ToString("N") + "@example.test";
        Call("register", new { email, password = "agent-pass-1" });
        Call("login", new { email, password = "agent-pass-1" });
        var sphereId = Call("create_sphere", new { name = "Agent at work", @public = true }).GetProperty("sphereId").GetString();
        Call("open_sphere", new { sphereId });
        Assert.Equal("openai-compatible/stand-in",
            Call("connect_agent", new { provider = "openai-compatible", apiKey = "local", model = "stand-in", baseUrl = _f.LlmBaseUrl }).GetProperty("model").GetString());

        // The instruction's own id is kept so its group can be compared with the groups of the
        // items the agent adds.
        var instructionId = Call("add_meltetix", new { text = "@ai add Budget overrun; Scope creep" }).GetProperty("meltetixId").GetString();
        var snapshot = WaitForThorts("Budget overrun", "Scope creep");
        var instructionGroup = snapshot.GetProperty("thorts").EnumerateArray().First(t => t.GetProperty("id").GetString() == instructionId).GetProperty("groupId").GetString();
        // Both added items must land in the same group as the instruction.
        Assert.Equal(instructionGroup, Thort(snapshot, "Budget overrun").GetProperty("groupId").GetString());
        Assert.Equal(instructionGroup, Thort(snapshot, "Scope creep").GetProperty("groupId").GetString());

        // A group the sphere doesn't have: the agent makes one for the items, and keeps going.
        Call("add_meltetix", new { text = "AI: add to No such group: Alpha; Beta" });
        snapshot = WaitForThorts("Alpha", "Beta");
        Assert.Equal(Thort(snapshot, "Alpha").GetProperty("groupId").GetString(), Thort(snapshot, "Beta").GetProperty("groupId").GetString());
        // The group made for the unknown name must be a different group from the instruction's.
        Assert.NotEqual(instructionGroup, Thort(snapshot, "Alpha").GetProperty("groupId").GetString());

        Call("disconnect_agent");
        // This instruction is added after disconnect_agent. The fixed 5 s sleep gives any
        // remaining turn time to act; after it, neither item may be in the snapshot.
        Call("add_meltetix", new { text = "@ai add Gamma; Delta" });
        Thread.Sleep(5000);
        snapshot = Call("snapshot");
        Assert.Equal(JsonValueKind.Undefined, Thort(snapshot, "Gamma").ValueKind);
        Assert.Equal(JsonValueKind.Undefined, Thort(snapshot, "Delta").ValueKind);
    }

    // ExecuteActions as a turn calls it: the model's reply, whether the user spoke (chat) this turn.
    object Execute(AgentController agent, string reply, bool userSpoke) =>
        typeof(AgentController).GetMethod("ExecuteActions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, new object[] { reply, userSpoke, false });

    /// <summary>
    /// Each call opens a new local sphere on the shared engine. It then builds an AgentController
    /// on that engine directly, outside the bridge, with an LLM client aimed at the fixture's
    /// server.
    /// </summary>
    AgentController LocalAgent()
    {
        _f.Engine.NewLocalSphere();
        return new AgentController(_f.Engine, LlmClientFactory.Create("openai-compatible", "local", "stand-in", _f.LlmBaseUrl), null);
    }

    [Fact]
    public void RefsNamedEarlierInTheReplyResolveLaterInIt()
    {
        // The first two actions set refs "a" and "b", and connect uses them later in the same
        // reply. "risks" names no group in the new sphere, yet both items must end up in one
        // shared group.
        Execute(LocalAgent(), """
            {"actions":[
              {"op":"add_meltetix","ref":"a","text":"Cause","groupId":"risks"},
              {"op":"add_meltetix","ref":"b","text":"Effect","groupId":"risks"},
              {"op":"connect","from":"a","to":"b","relationship":"leads-to"}]}
            """, false);

        // The snapshot is taken from the engine directly rather than through the bridge, because
        // the agent acted on the engine itself.
        var snapshot = JsonSerializer.SerializeToElement(_f.Engine.Snapshot());
        var cause = Thort(snapshot, "Cause").GetProperty("id").GetString();
        var effect = Thort(snapshot, "Effect").GetProperty("id").GetString();
        Assert.Equal(Thort(snapshot, "Cause").GetProperty("groupId").GetString(), Thort(snapshot, "Effect").GetProperty("groupId").GetString());
        // A path must run from Cause to Effect, matching "from":"a" and "to":"b" in the reply.
        Assert.Contains(snapshot.GetProperty("paths").EnumerateArray(), p => p.GetProperty("from").GetString() == cause && p.GetProperty("to").GetString() == effect);
    }

    [Fact]
    public void UnknownIdsAreSkippedAndTheRestOfTheReplyRuns()
    {
        var agent = LocalAgent();
        // userSpoke is true, so edits are permitted; anything refused in the next reply is refused
        // only because its id is unknown.
        Execute(agent, """{"actions":[{"op":"add_meltetix","ref":"a","text":"Kept"}]}""", true);
        var kept = Thort(JsonSerializer.SerializeToElement(_f.Engine.Snapshot()), "Kept").GetProperty("id").GetString();

        // "a" was a ref of the previous reply only; the GUID names nothing.
        Execute(agent, $$"""
            {"actions":[
              {"op":"set_meltetix_text","meltetixId":"a","text":"Renamed"},
              {"op":"connect","from":"a","to":"{{kept}}"},
              {"op":"connect","from":"{{Guid.NewGuid()}}","to":"{{kept}}"},
              {"op":"delete_meltetix","meltetixId":"no-such-meltetix"},
              {"op":"add_meltetix","text":"After"}]}
            """, true);

        // Each action that names an unknown id is skipped. "Kept" keeps its id and its text,
        // neither connect makes a path, and the delete removes nothing. The final add still runs.
        var snapshot = JsonSerializer.SerializeToElement(_f.Engine.Snapshot());
        Assert.Equal(kept, Thort(snapshot, "Kept").GetProperty("id").GetString());
        Assert.Equal(JsonValueKind.Object, Thort(snapshot, "After").ValueKind);
        Assert.Empty(snapshot.GetProperty("paths").EnumerateArray());
    }

    [Fact]
    public void WithoutTheUserSpeakingTheAgentMayAddButNotChangeTheirThorts()
    {
        var agent = LocalAgent();
        // Added directly on the engine rather than by the agent.
        var mine = _f.Engine.AddMeltetix("The user's own");
        string reply = $$"""
            {"actions":[
              {"op":"set_meltetix_text","meltetixId":"{{mine}}","text":"Rewritten"},
              {"op":"add_meltetix","text":"Suggested"}]}
            """;

        // With userSpoke false, the rewrite is dropped but the add goes through, so both the
        // original text and "Suggested" are present.
        Execute(agent, reply, false);
        var snapshot = JsonSerializer.SerializeToElement(_f.Engine.Snapshot());
        Assert.Equal(JsonValueKind.Object, Thort(snapshot, "The user's own").ValueKind);
        Assert.Equal(JsonValueKind.Object, Thort(snapshot, "Suggested").ValueKind);

        // Headless posture is autonomous: asked in chat, it may rewrite the user's meltetix.
        Execute(agent, reply, true);
        // The same reply sent with userSpoke true now rewrites the text.
        snapshot = JsonSerializer.SerializeToElement(_f.Engine.Snapshot());
        Assert.Equal(JsonValueKind.Object, Thort(snapshot, "Rewritten").ValueKind);
    }
}
