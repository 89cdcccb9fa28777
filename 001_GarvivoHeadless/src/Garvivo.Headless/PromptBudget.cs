using System.Text;
using System.Text.Json;

namespace Garvivo.Headless;

/// <summary>
/// Fits an agent turn's user prompt into the character budget. When the system prompt and the user prompt
/// together are too large, the long text values of the sphere snapshot and of the new-content lines are cut
/// shorter each round (ids and structure kept) until the two fit.
/// </summary>
internal static class PromptBudget
{
    private const int Budget = 190000;
    private static readonly int[] TextLimits = { 4000, 1000, 300, 100 };

    /// <summary>The compacted user prompt, or null when even the shortest cut does not fit.</summary>
    public static string Fit(int systemLength, string user, string json, List<string> content)
    {
        int room = Budget - systemLength;
        if (room <= 0 || user == null)
            return null;
        if (user.Length <= room)
            return user;
        string lines = content != null && content.Count > 0 ? string.Join("\n", content) : null;
        foreach (int limit in TextLimits)
        {
            string fitted = user;
            if (!string.IsNullOrEmpty(json))
                fitted = fitted.Replace(json, CutStrings(json, limit));
            if (lines != null)
                fitted = fitted.Replace(lines, string.Join("\n", content.Select(l => Cut(l, limit))));
            if (fitted.Length <= room)
                return fitted;
        }
        return null;
    }

    private static string CutStrings(string json, int limit)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
                Write(writer, doc.RootElement, limit);
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element, int limit)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject())
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value, limit);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                    Write(writer, item, limit);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(Cut(element.GetString(), limit));
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }

    private static string Cut(string text, int limit)
        => text == null || text.Length <= limit ? text : text.Substring(0, limit) + "…";
}
