/*
 * Produces link titles from three sources. GetTitleFromUrl asks the cloud service through
 * Auth.Request, and IsTitleGeneric flags titles that are too short or only repeat the host name.
 * TryGetOEmbedTitle queries the public Twitter oEmbed endpoint for X or Twitter links and strips
 * the returned HTML to plain text. For other URLs, or when oEmbed fails, it falls back to
 * SuggestTitleFromUrlPath, which builds a title from the host and path. Every path ends by
 * invoking the callback once, with null meaning no title.
 */
using Garvivo.CloudClient;

namespace Garvivo.Processing;

using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

public static class UrlTitleHelper {
    private static readonly HttpClient OEmbedClient = new();

    public static void GetTitleFromUrl(string url, Action<string> callback) {
        // The URL is posted as the "url" field of a multipart form. Each form is built by the
        // factory lambda with a fresh GUID boundary.
        Auth.Request(HttpMethod.Post, "url/get_title",
            () => new MultipartFormDataContent(Guid.NewGuid().ToString())
            {
                { new StringContent(url), "url" }
            }, 1,
            (code, data, newAttemptCount) => {
                // A non-OK status, a missing body, a read error and an empty body all become a
                // null title, so callers only have to test for null.
                if (code != HttpStatusCode.OK || data == null) {
                    callback?.Invoke(null);
                    return;
                }

                string title;
                try {
                    title = new StreamReader(data).ReadToEnd();
                }
                catch {
                    callback?.Invoke(null);
                    return;
                }

                callback?.Invoke(string.IsNullOrEmpty(title) ? null : title);
            }, true, true);
    }

    public static bool IsTitleGeneric(string title, string url) {
        // Null, blank and titles of five or fewer characters are generic before the URL is looked
        // at.
        if (string.IsNullOrWhiteSpace(title) || title.Length <= 5) return true;

        try {
            var host = new Uri(url).Host.ToLowerInvariant();
            var normalizedTitle = title.Trim().ToLowerInvariant();

            if (host.StartsWith("www.")) {
                host = host.Substring(4);
            }

            // Extract meaningful part from host (e.g. "youtube" from "youtube.com" or "shop" from "shop.example.com")
            var baseName = host.Split('.')[0];

            if (normalizedTitle == baseName) return true;
            if (normalizedTitle == host) return true;
        }
        catch {
            // ignore
        }

        return false;
    }

    /// <summary>
    ///     Platform-agnostic async title safety net for social URLs.
    ///     For platforms that support OEmbed (Twitter/X), fetches the post content as the title.
    ///     For all other URLs, tries to suggest a better title from the URL path structure.
    /// </summary>
    public static async void TryGetOEmbedTitle(string url, Action<string> callback) {
        var endpoint = GetOEmbedEndpoint(url);
        if (endpoint == null) {
            callback?.Invoke(SuggestTitleFromUrlPath(url));
            return;
        }

        try {
            // Because of ConfigureAwait(false), the callback may run on a thread-pool thread. As
            // the method is async void, the catch below is what keeps network and parse failures
            // from escaping.
            var oembed = await OEmbedClient.GetStringAsync(endpoint).ConfigureAwait(false);
            var extracted = ExtractOEmbedText(oembed);
            callback?.Invoke(extracted ?? SuggestTitleFromUrlPath(url));
        }
        catch {
            callback?.Invoke(SuggestTitleFromUrlPath(url));
        }
    }

    private static string GetOEmbedEndpoint(string url) {
        try {
            var uri = new Uri(url);
            var host = uri.Host.ToLowerInvariant();

            // Only these five hosts get an oEmbed endpoint. Every other host, and any URL that
            // fails to parse, returns null.
            if (host is "x.com" or "www.x.com" or "twitter.com" or "www.twitter.com" or "mobile.twitter.com") {
                // The host is rewritten to twitter.com while the path and query are kept, and the
                // whole URL is escaped into the url parameter.
                var normalized = new UriBuilder(uri) { Host = "twitter.com" };
                return $"https://publish.twitter.com/oembed?omit_script=1&url={Uri.EscapeDataString(
                    normalized.Uri.ToString())}";
            }
        }
        catch {
            // ignore
        }

        return null;
    }

    private static string ExtractOEmbedText(string json) {
        string html;
        try {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("html", out var htmlEl) || htmlEl.ValueKind != JsonValueKind.String)
                return null;

            html = htmlEl.GetString();
        }
        catch (JsonException) {
            return null;
        }

        if (string.IsNullOrEmpty(html)) return null;

        // Only the first paragraph is used. The lazy match stops at the first closing p tag.
        var pMatch = Regex.Match(html, @"<p[^>]*>(.*?)</p>", RegexOptions.Singleline);
        if (!pMatch.Success) return null;

        // Remove pic.twitter.com media links and any other HTML tags, decode entities
        var text =
            Regex.Replace(
                Regex.Replace(pMatch.Groups[1].Value, @"<a\s[^>]*>\s*pic\.twitter\.com/[^<\s]*\s*</a>", "",
                    RegexOptions.IgnoreCase),
                @"<[^>]+>", " ");
        // Entities are decoded after the tags have been replaced with spaces. The whitespace those
        // spaces leave is then collapsed to single spaces.
        text = WebUtility.HtmlDecode(text).Trim();
        text = Regex.Replace(text, @"\s+", " ");
        if (string.IsNullOrEmpty(text)) return null;

        // Cap body at 25 words
        var words = text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        // For example, a 30-word post keeps its first 25 words followed by "...".
        if (words.Length > 25) {
            text = string.Join(" ", words, 0, 25) + "...";
        }

        return text;
    }

    // For non-OEmbed platforms, suggest a better title based on URL path structure.
    // Returns null if no useful pattern is detected, leaving the domain fallback intact.
    private static string SuggestTitleFromUrlPath(string url) {
        try {
            var uri = new Uri(url);
            var host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www."))
                host = host.Substring(4);

            var parts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            // X/Twitter: /username or /username/status/id
            if (host is "x.com" or "twitter.com" or "mobile.twitter.com") {
                if (parts.Length >= 1)
                    return $"@{parts[0]} on X";
            }

            // YouTube: /watch?v=id, /shorts/id, /channel/id
            if (host is "youtube.com" or "m.youtube.com") {
                // Any YouTube page that is not a short is labelled a video, including channel
                // pages.
                if (parts.Length >= 1 && parts[0] == "shorts") return "YouTube short";
                return "YouTube video";
            }

            if (host == "youtu.be") return "YouTube video";

            // Reddit: /r/subreddit/comments/id/slug -> r/subreddit
            if (host is "reddit.com" or "old.reddit.com") {
                // "/r/dotnet/comments/1/slug" gives "r/dotnet". Other Reddit paths return null.
                if (parts.Length >= 2 && parts[0] == "r")
                    return $"r/{parts[1]}";
            }
        }
        catch {
            // ignore
        }

        return null;
    }
}
