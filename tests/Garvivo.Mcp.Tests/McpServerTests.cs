/*
 * Starts the MCP server with every sign-in variable removed and checks that a signed-out user is
 * still answered over stdio. The checks cover the initialize instructions, the tool list, ping,
 * the cookbook text, a snapshot refused because no sphere is open, and "not logged in" on stderr.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Garvivo.Mcp.Tests;

public class McpServerTests
{
    [Fact]
    public void NewUserWithoutCredentialsIsAnsweredOverStdio()
    {
        using var server = new McpClient(McpClient.SignedOut);
        Assert.StartsWith("Garvivo is a spatial thinking tool", (string)server.Initialized["result"]["instructions"]);

        var list = server.Request("tools/list", new JsonObject());
        // This is the exact tool count, so adding or removing a tool changes this number.
        Assert.Equal(78, list["result"]["tools"].AsArray().Count);

        using var ping = JsonDocument.Parse(server.Text("ping"));
        Assert.True(ping.RootElement.GetProperty("ok").GetBoolean());
        Assert.True(ping.RootElement.GetProperty("result").GetProperty("reachable").GetBoolean());
        Assert.True(ping.RootElement.GetProperty("result").GetProperty("responding").GetBoolean());

        Assert.Contains("BUILD A SPHERE FROM A TOPIC", server.Text("cookbook"));

        using var snapshot = JsonDocument.Parse(server.Text("snapshot"));
        Assert.False(snapshot.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("no_sphere_open", snapshot.RootElement.GetProperty("error").GetProperty("code").GetString());

        Assert.Contains("not logged in", server.Log);
    }
}
