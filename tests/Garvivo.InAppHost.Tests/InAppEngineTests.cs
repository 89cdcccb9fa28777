/*
 * Drives the headless engine through GarvivoBridge the way an in-app host would. A Host on a fresh
 * temporary cache folder hands its Engine to the bridge's shared Instance, and each command then
 * goes through Call and comes back as parsed JSON. The test adds two thorts, links them, checks
 * both and their single path in a snapshot, and expects navigate_to to fail.
 */
using System.Text.Json;
using Garvivo.Headless;
using Xunit;

namespace Garvivo.InAppHost.Tests;

public class InAppEngineTests
{
    /// <summary>
    /// Blocks on the bridge's task and parses its JSON text; the tests read "ok" and then either
    /// "result" or "error" from it.
    /// </summary>
    private static JsonElement Call(string cmd, object args = null)
        => JsonDocument.Parse(GarvivoBridge.Instance.Call(cmd, args).Result).RootElement;

    [Fact]
    public void HostedEngine_AddsAndConnectsThorts_AndOpsWithoutTheirHookAreUnavailable()
    {
        // A new GUID-named folder on each run keeps runs apart, and the path ends with a directory
        // separator.
        var host = new Host(Path.Combine(Path.GetTempPath(), "garvivo-inapp-tests-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar);
        GarvivoBridge.Instance.Init(host.Engine);

        var a = Call("add_meltetix", new { text = "Water the seedlings" }).GetProperty("result").GetProperty("meltetixId").GetString();
        var b = Call("add_meltetix", new { text = "Plant out in May" }).GetProperty("result").GetProperty("meltetixId").GetString();
        Assert.True(Call("connect", new { fromId = a, toId = b, relationship = "leads to" }).GetProperty("ok").GetBoolean());

        var snapshot = Call("snapshot").GetProperty("result");
        var texts = snapshot.GetProperty("thorts").EnumerateArray().ToDictionary(t => t.GetProperty("id").GetString(), t => t.GetProperty("text").GetString());
        Assert.Equal("Water the seedlings", texts[a]);
        Assert.Equal("Plant out in May", texts[b]);
        var path = Assert.Single(snapshot.GetProperty("paths").EnumerateArray());
        Assert.Equal((a, b), (path.GetProperty("from").GetString(), path.GetProperty("to").GetString()));

        // In this host, navigate_to is refused: it answers ok false, with an error message that
        // contains "not available".
        var navigate = Call("navigate_to", new { nodeId = a });
        Assert.False(navigate.GetProperty("ok").GetBoolean());
        Assert.Contains("not available", navigate.GetProperty("error").GetProperty("message").GetString());
        host.Engine.Dispose();
    }
}
