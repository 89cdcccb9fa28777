using Garvivo.Processing;

namespace Garvivo.Headless;

/// <summary>
/// Drives the sphere list generator's searches directly and gathers what they find.
/// </summary>
internal static class SearchSupport
{
    public const int Polls = 4;
    public const int PollMs = 1300;

    /// <summary>Every phase a request covers.</summary>
    public static List<string> Phases(string scope) =>
        string.Equals(scope, "public", StringComparison.OrdinalIgnoreCase) ? ["public"]
            : string.Equals(scope, "all", StringComparison.OrdinalIgnoreCase) ? ["main", "public"]
            : ["main"];

    /// <summary>Sets the search text of the public listing or, for any other scope, of the main one.</summary>
    public static void SetSearch(string baseType, string query)
    {
        SphereListGenerator generator = MetadataManager.SphereListGenerator;
        if (generator is null) return;
        // Matched case-sensitively here, while Phases ignores case. A null query is sent as empty.
        if (baseType == "public") { generator.SetPublicSearch(query ?? ""); return; }
        generator.SetMainSearch(query ?? "");
    }

    /// <summary>Adds the current search results to <paramref name="into"/>, keyed by sphere id, until it holds
    /// <paramref name="limit"/> entries.</summary>
    public static void Collect(Dictionary<string, object> into, int limit)
    {
        SphereListGenerator generator = MetadataManager.SphereListGenerator;
        if (generator is null) return;
        foreach (string sphereId in generator.GetSearchResults(limit))
        {
            // The limit counts entries already in into, so a filled dictionary takes nothing more.
            if (into.Count >= limit) return;
            // Duplicates and ids unknown to MetadataManager are skipped and do not count toward
            // the limit.
            if (sphereId is null || into.ContainsKey(sphereId) || !MetadataManager.Has(sphereId)) continue;
            ISphereMetadataProvider meta = MetadataManager.Get(sphereId);
            if (meta is null) continue;
            long cloudId = 0;
            // If the cloud id lookup fails, the entry is still added with cloudId "0".
            try { cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId); }
            catch { }
            into[sphereId] = new Dictionary<string, object>
            {
                ["sphereId"] = sphereId,
                ["cloudId"] = cloudId.ToString(),
                ["title"] = meta.Name ?? "",
                ["owner"] = meta.Owner ?? "",
                ["ownedByMe"] = string.IsNullOrEmpty(meta.Owner),
                ["sharedWithMe"] = meta.SharedWithUs == 2,
                ["public"] = meta.Public,
                ["paywalled"] = meta.Paywalled,
                ["canCopy"] = meta.CanCopy,
                ["canEdit"] = meta.CanEdit,
            };
        }
    }
}
