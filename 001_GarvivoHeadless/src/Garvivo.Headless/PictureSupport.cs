using System.Net;
using Garvivo.CloudClient;
using Garvivo.Processing;

namespace Garvivo.Headless;

/// <summary>
/// Pictures for a meltetix, through the cloud picture library (004 PictureOperations): searching it, and
/// adopting an image from a url into the user's own library (a meltetix stores a picture id, never a url).
/// Both engines call these off the pump thread.
/// </summary>
internal static class PictureSupport
{
    private const int DefaultLimit = 12;

    /// <summary>The shared library's pictures matching <paramref name="query"/> (by name), at most <paramref name="limit"/>.</summary>
    public static Task<object> SearchAsync(string query, int limit)
    {
        if (limit <= 0) limit = DefaultLimit;
        var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        PictureOperations.SearchPictures(query ?? "", true, null, (code, data) =>
        {
            if (code != HttpStatusCode.OK || data is not PictureListResults found)
            {
                tcs.TrySetResult(new { count = 0, error = "picture search failed (" + (int)code + ")" });
                return;
            }
            var hits = found.PictureListItems.Take(limit).Select(p => new { title = p.Name, pictureId = p.PictureEntityID }).ToList();
            tcs.TrySetResult(new { count = hits.Count, results = hits });
        });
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
