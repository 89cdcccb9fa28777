// Stands in for an OpenAI-compatible LLM (POST /v1/chat/completions, 127.0.0.1 only, port from --urls): no model, it computes the {"actions":[…]} the agent asked for from the instructions in the request's user message.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.Error); // we bind 127.0.0.1 ourselves, whatever --urls names

int port = 8765;
var urls = builder.Configuration["urls"];
if (!string.IsNullOrEmpty(urls) && Uri.TryCreate(urls.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var firstUrl))
    port = firstUrl.Port;
builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, port));

var app = builder.Build();
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Garvivo LLM stand-in listening on http://127.0.0.1:" + port + "/v1"));

app.MapPost("/v1/chat/completions", async (HttpContext ctx) =>
{
    using var request = await JsonDocument.ParseAsync(ctx.Request.Body);
    string user = request.RootElement.GetProperty("messages").EnumerateArray()
        .LastOrDefault(m => m.GetProperty("role").GetString() == "user") is { ValueKind: JsonValueKind.Object } u ? u.GetProperty("content").GetString() ?? "" : "";
    string model = request.RootElement.TryGetProperty("model", out var m) ? m.GetString() : "stand-in";
    var content = JsonSerializer.Serialize(new { actions = Answer(user) });
    return Results.Json(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("N"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model,
        choices = new[] { new { index = 0, finish_reason = "stop", message = new { role = "assistant", content } } },
    });
});

app.Run();

// The prompt AgentController builds: line 1 "CURRENT SPHERE (…):", line 2 the snapshot JSON (thorts id/text/groupId, groups id/name/meltetixIds),
// then "The collaborator gives you these INSTRUCTIONS …:" followed by one "- <instruction>" line each (the @ai/ai:/… marker stripped).
// "add [to <group>:] A; B" -> one add_meltetix per item into <group> (its id if the snapshot has a group of that name or id, else the name
// as a new-group ref), or, with no group named, into the group of the meltetix that carries the instruction; plus a say.
static List<object> Answer(string user)
{
    var actions = new List<object>();
    var lines = user.Split('\n');
    int at = Array.FindIndex(lines, l => l.StartsWith("The collaborator gives you these INSTRUCTIONS", StringComparison.Ordinal));
    if (at < 0)
        return actions;
    JsonElement sphere = default;
    try { sphere = JsonDocument.Parse(lines.Length > 1 ? lines[1] : "{}").RootElement; } catch (JsonException) { }
    for (int i = at + 1; i < lines.Length && lines[i].StartsWith("- ", StringComparison.Ordinal); i++)
    {
        string instruction = lines[i].Substring(2).Trim();
        var add = Regex.Match(instruction, @"^add\s+(?:(?:to|into)\s+(?<group>[^:]+):\s*)?(?<items>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!add.Success)
        {
            actions.Add(new { op = "say", text = "I can only add thorts here: write \"@ai add A; B\" or \"@ai add to <group>: A; B\"." });
            continue;
        }
        string group = add.Groups["group"].Success ? GroupNamed(sphere, add.Groups["group"].Value.Trim()) : GroupOfInstruction(sphere, instruction);
        var items = add.Groups["items"].Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var item in items)
            actions.Add(group == null ? new { op = "add_meltetix", text = item } : (object)new { op = "add_meltetix", text = item, groupId = group });
        actions.Add(new { op = "say", text = "Added " + items.Length + (items.Length == 1 ? " meltetix: " : " thorts: ") + string.Join(", ", items) + "." });
    }
    return actions;
}

// The id of the group with that name or id in the snapshot, else the name itself (the agent then makes a new group under that ref).
static string GroupNamed(JsonElement sphere, string name)
{
    foreach (var g in Items(sphere, "groups"))
        if (string.Equals(Text(g, "name"), name, StringComparison.OrdinalIgnoreCase) || string.Equals(Text(g, "id"), name, StringComparison.OrdinalIgnoreCase))
            return Text(g, "id");
    return name;
}

// The group of the meltetix whose text, marker stripped, is the instruction; null when the snapshot has none.
static string GroupOfInstruction(JsonElement sphere, string instruction)
{
    foreach (var t in Items(sphere, "thorts"))
    {
        string text = (Text(t, "text") ?? "").TrimStart();
        string marker = new[] { "@ai", "/ai", "ai:", "ai," }.FirstOrDefault(x => text.StartsWith(x, StringComparison.OrdinalIgnoreCase));
        if (marker == null || text.Substring(marker.Length).TrimStart(' ', ':', ',', '-').Trim() != instruction)
            continue;
        if (Text(t, "groupId") is { Length: > 0 } groupId)
            return groupId;
        string id = Text(t, "id");
        foreach (var g in Items(sphere, "groups"))
            if (Items(g, "meltetixIds").Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == id))
                return Text(g, "id");
    }
    return null;
}

static IEnumerable<JsonElement> Items(JsonElement e, string key) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray() : Enumerable.Empty<JsonElement>();

static string Text(JsonElement e, string key) =>
    e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
