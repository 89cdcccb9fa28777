using System.Text.Json;
using Garvivo.Headless;
using Xunit;

namespace Garvivo.InAppHost.Tests;

public class InAppEngineTests
{
    private static JsonElement Call(string cmd, object args = null)
        => JsonDocument.Parse(GarvivoBridge.Instance.Call(cmd, args).Result).RootElement;

    // The snapshot's keys are read either way: guid/name/pathSteps{beginGuid,gotoGuid} or id/text/paths{from,to}.
    private static string Str(JsonElement e, string key, string other)
        => (e.TryGetProperty(key, out var v) || e.TryGetProperty(other, out v)) ? v.GetString() : null;

    private static JsonElement Arr(JsonElement e, string key, string other)
        => e.TryGetProperty(key, out var v) ? v : e.GetProperty(other);

    [Fact]
    public void HostedEngine_AddsAndConnectsThorts_AndOpsWithoutTheirHookAreUnavailable()
    {
        var host = new Host(Path.Combine(Path.GetTempPath(), "garvivo-inapp-tests-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar);
        GarvivoBridge.Instance.Init(host.Engine);

        var a = Call("add_meltetix", new { text = "Water the seedlings" }).GetProperty("result").GetProperty("meltetixId").GetString();
        var b = Call("add_meltetix", new { text = "Plant out in May" }).GetProperty("result").GetProperty("meltetixId").GetString();
        Assert.True(Call("connect", new { fromId = a, toId = b, relationship = "leads to" }).GetProperty("ok").GetBoolean());

        var snapshot = Call("snapshot").GetProperty("result");
        var texts = Arr(snapshot, "thorts", "meltetix").EnumerateArray().ToDictionary(t => Str(t, "id", "guid"), t => Str(t, "text", "name"));
        Assert.Equal("Water the seedlings", texts[a]);
        Assert.Equal("Plant out in May", texts[b]);
        var path = Assert.Single(Arr(snapshot, "paths", "pathSteps").EnumerateArray());
        Assert.Equal((a, b), (Str(path, "from", "beginGuid"), Str(path, "to", "gotoGuid")));

        var navigate = Call("navigate_to", new { nodeId = a });
        Assert.False(navigate.GetProperty("ok").GetBoolean());
        Assert.Contains("not available", navigate.GetProperty("error").GetProperty("message").GetString());
        host.Engine.Dispose();
    }
}
