using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Garvivo.Mcp.Tests;

public class McpServerTests
{
    static readonly string McpDll = typeof(McpServerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "GarvivoMcpDll").Value;

    [Fact]
    public async Task NewUserWithoutCredentialsIsAnsweredOverStdio()
    {
        var cache = Directory.CreateTempSubdirectory("garvivo-mcp-").FullName;
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(McpDll);
        psi.Environment["GARVIVO_CACHE"] = cache;
        psi.Environment.Remove("GARVIVO_EMAIL");
        psi.Environment.Remove("GARVIVO_PASSWORD");
        psi.Environment.Remove("GARVIVO_CREDENTIALS");

        using var server = Process.Start(psi);
        var stderr = new StringBuilder();
        server.ErrorDataReceived += (_, e) => { lock (stderr) stderr.AppendLine(e.Data); };
        server.BeginErrorReadLine();
        try
        {
            var init = await Call(server, 1, "initialize", new JsonObject
            {
                ["protocolVersion"] = "2025-06-18",
                ["capabilities"] = new JsonObject(),
                ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" },
            });
            Assert.StartsWith("Garvivo is a spatial thinking tool", (string)init["result"]["instructions"]);
            await Send(server, new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });

            var list = await Call(server, 2, "tools/list", new JsonObject());
            Assert.Equal(78, list["result"]["tools"].AsArray().Count);

            using var ping = JsonDocument.Parse(await CallTool(server, 3, "ping"));
            Assert.True(ping.RootElement.GetProperty("ok").GetBoolean());
            Assert.True(ping.RootElement.GetProperty("result").GetProperty("reachable").GetBoolean());
            Assert.True(ping.RootElement.GetProperty("result").GetProperty("responding").GetBoolean());

            Assert.Contains("BUILD A SPHERE FROM A TOPIC", await CallTool(server, 4, "cookbook"));

            using var snapshot = JsonDocument.Parse(await CallTool(server, 5, "snapshot"));
            Assert.False(snapshot.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal("no_sphere_open", snapshot.RootElement.GetProperty("error").GetProperty("code").GetString());

            lock (stderr) Assert.Contains("not logged in", stderr.ToString());
        }
        finally
        {
            server.Kill(entireProcessTree: true);
            server.WaitForExit(10000);
            try { Directory.Delete(cache, true); } catch { }
        }
    }

    static async Task<string> CallTool(Process server, int id, string name)
    {
        var answer = await Call(server, id, "tools/call", new JsonObject { ["name"] = name, ["arguments"] = new JsonObject() });
        return (string)answer["result"]["content"][0]["text"];
    }

    static async Task<JsonNode> Call(Process server, int id, string method, JsonObject parameters)
    {
        await Send(server, new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            var line = await server.StandardOutput.ReadLineAsync(timeout.Token);
            Assert.NotNull(line);
            var message = JsonNode.Parse(line);
            if (message["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && (int)v == id)
                return message;
        }
    }

    static async Task Send(Process server, JsonObject message)
    {
        await server.StandardInput.WriteLineAsync(message.ToJsonString());
        await server.StandardInput.FlushAsync();
    }
}
