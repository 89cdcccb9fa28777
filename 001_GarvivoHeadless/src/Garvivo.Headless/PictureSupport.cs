using System.Net;
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Processing;

namespace Garvivo.Headless;

/// <summary>
/// Pictures for a meltetix: searching the web for them through the sphere server, and
/// adopting an image from a url into the user's own library (a meltetix stores a picture id, never a url).
/// Both engines call these off the pump thread.
/// </summary>
internal static class PictureSupport
{
    private const int DefaultLimit = 12;

    /// <summary>Web image search through the sphere server's /api/search/pictures (a paid feature, refused for a
    /// free account): its ranked hits { title, url, thumbnailUrl, sourceUrl, width, height }, at most <paramref name="limit"/>.</summary>
    public static Task<object> SearchAsync(string query, int limit)
    {
        if (limit <= 0) limit = DefaultLimit;
        var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        Auth.Request(HttpMethod.Get, "api/search/pictures?query=" + Uri.EscapeDataString(query ?? "") + "&limit=" + limit, null, 1, (code, data, attempt) =>
        {
            if (code != HttpStatusCode.OK)
            {
                tcs.TrySetResult(new { count = 0, error = code == HttpStatusCode.PaymentRequired ? "picture search needs a paid account (Premium)" : "picture search failed (" + (int)code + ")" });
                return;
            }
            var hits = JsonDocument.Parse(data).RootElement.GetProperty("results").EnumerateArray().Take(limit).ToList();
            tcs.TrySetResult(new { count = hits.Count, results = hits });
        }, true, false);
        return tcs.Task;
    }

    /// <summary>Copies the image at <paramref name="url"/> (else its thumbnail) into the user's library;
    /// returns its picture id, or null when both fail.</summary>
    public static async Task<string> AdoptAsync(string url, string thumbnailUrl, string name)
    {
        string pictureId = string.IsNullOrEmpty(url) ? null : await UploadFromUrlAsync(url, name).ConfigureAwait(false);
        if (string.IsNullOrEmpty(pictureId) && !string.IsNullOrEmpty(thumbnailUrl))
            pictureId = await UploadFromUrlAsync(thumbnailUrl, name).ConfigureAwait(false);
        return pictureId;
    }

    private static Task<string> UploadFromUrlAsync(string url, string name)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        PictureOperations.UploadFromUrl(url, name ?? "", (code, data) =>
            tcs.TrySetResult(code == HttpStatusCode.OK ? data as string : null));
        return tcs.Task;
    }
}
