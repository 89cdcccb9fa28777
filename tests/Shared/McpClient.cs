/*
 * Runs the MCP server under dotnet on a temporary cache folder of its own and talks JSON-RPC to it
 * over stdin and stdout. The constructor writes credentials.json when it is given, sets the
 * environment and starts the process. It then completes the initialize request and the initialized
 * notification before any other call. Request, and Text and Tool built on it, each send one line
 * and wait for the reply with the same id, while stderr is gathered into Log.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace Garvivo.Tests;

// The 006 program on a cache folder of its own, initialized and spoken to over MCP stdio; its stderr kept.
public sealed class McpClient : IDisposable
{
    /// <summary>
    /// Created before the process starts, so credentials.json can be placed in it first.
    /// </summary>
    readonly string _cache = Directory.CreateTempSubdirectory("garvivo-mcp-").FullName;
    readonly Process _server;
    readonly StringBuilder _stderr = new();
    int _id;
    public readonly JsonNode Initialized;

    // The sign-in variables of the test's own environment, removed (a null value removes one).
    public static Dictionary<string, string> SignedOut => new() { ["GARVIVO_EMAIL"] = null, ["GARVIVO_PASSWORD"] = null, ["GARVIVO_CREDENTIALS"] = null };

    public McpClient(Dictionary<string, string> env, string credentialsJson = null)
    {
        if (credentialsJson != null)
            File.WriteAllText(Path.Combine(_cache, "credentials.json"), credentialsJson);
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(StandIns.Dll("GarvivoMcpDll"));
        psi.Environment["GARVIVO_CACHE"] = _cache;
        foreach (var (key, value) in env)
            if (value == null) psi.Environment.Remove(key); else psi.Environment[key] = value;
        _server = Process.Start(psi);
        // stderr arrives on another thread and is appended under a lock, which Log also takes.
        _server.ErrorDataReceived += (_, e) => { lock (_stderr) _stderr.AppendLine(e.Data); };
        _server.BeginErrorReadLine();
        Initialized = Request("initialize", new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(), ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" } });
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });
    }

    public string Log { get { lock (_stderr) return _stderr.ToString(); } }

    // Calls a tool and answers its text.
    public string Text(string name, object args = null) =>
        (string)Request("tools/call", new JsonObject { ["name"] = name, ["arguments"] = JsonSerializer.SerializeToNode(args ?? new { }) })["result"]["content"][0]["text"];

    // Calls a tool, asserts its answer is ok, and answers its text.
    public string Tool(string name, object args = null)
    {
        var text = Text(name, args);
        Assert.True(JsonNode.Parse(text)["ok"].GetValue<bool>(), name + ": " + text);
        return text;
    }

    public JsonNode Request(string method, JsonObject parameters)
    {
        // Ids count up from 1 for each client, so each reply can be matched to its request.
        int id = ++_id;
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (true)
        {
            // One 60-second limit covers the whole request. A null line means stdout has closed,
            // and lines with another id, such as notifications, are skipped.
            var line = _server.StandardOutput.ReadLineAsync(timeout.Token).AsTask().Result;
            Assert.NotNull(line);
            var message = JsonNode.Parse(line);
            if (message["id"] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && (int)v == id)
                return message;
        }
    }

    void Send(JsonObject message)
    {
        _server.StandardInput.WriteLine(message.ToJsonString());
        _server.StandardInput.Flush();
    }

    public void Dispose()
    {
        _server.End();
        // Deleting the cache folder is best effort; a failure is ignored.
        try { Directory.Delete(_cache, true); } catch { }
    }
}
