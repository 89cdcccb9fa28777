// Stands in for the Garvivo cloud's pictures: picture/upload and picture/upload_url put a picture in the caller's library
// (the one picture/list answers), /picture-bucket/ serves the bytes (GARVIVO_PICTURE_URL points the client's bucket there),
// and api/search/pictures is the web image search, over the pictures held here (by name). Web image search is Premium:
// a free account is refused (402).
using System.Buffers.Binary;
using System.Net;
using Garvivo.CloudClient;

namespace Garvivo.CloudServer;

public static class Pictures
{
    private sealed class Stored
    {
        public string Id;                                                  // "<userId>/<guid>": the client tells cloud ids by their '/'
        public string Name;
        public string SourceUrl;                                           // where upload_url fetched it from
        public byte[] Bytes;
    }

    private static readonly object Gate = new();
    private static readonly List<Stored> Held = new();                    // newest first
    private static readonly HttpClient Fetcher = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Registers the picture routes on the cloud stand-in.</summary>
    public static void MapPictures(this WebApplication app, CloudStore store)
    {
        Account Caller(HttpContext ctx) => store.Authenticate(ctx.Request.Headers.Authorization.ToString());

        // Both answer the new cloud picture id as plain text, read untrimmed.
        app.MapPost("/picture/upload_url", async ctx =>
        {
            var caller = Caller(ctx);
            var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
            byte[] bytes = null;
            if (caller != null && form != null)
                try { bytes = await Fetcher.GetByteArrayAsync(form["url"].ToString()); } catch (Exception) { }
            await (caller == null ? Results.StatusCode((int)HttpStatusCode.Unauthorized)
                : bytes == null || bytes.Length == 0 ? Results.StatusCode((int)HttpStatusCode.BadRequest)
                : Results.Text(Add(caller, form["name"], form["url"], bytes))).ExecuteAsync(ctx);
        });

        app.MapPost("/picture/upload", async ctx =>
        {
            var caller = Caller(ctx);
            var file = ctx.Request.HasFormContentType ? (await ctx.Request.ReadFormAsync()).Files["image"] : null;
            var body = new MemoryStream();
            if (file != null)
                await file.CopyToAsync(body);
            await (caller == null ? Results.StatusCode((int)HttpStatusCode.Unauthorized)
                : body.Length == 0 ? Results.StatusCode((int)HttpStatusCode.BadRequest)
                : Results.Text(Add(caller, ctx.Request.Query["name"], null, body.ToArray()))).ExecuteAsync(ctx);
        });

        // The bucket: every size of a picture is its bytes as uploaded.
        app.MapGet("/picture-bucket/{user}/{picture}/{size}", (string user, string picture) =>
        {
            lock (Gate)
            {
                var held = Held.FirstOrDefault(p => p.Id == user + "/" + picture);
                return held == null ? Results.NotFound() : Results.Bytes(held.Bytes, "application/octet-stream");
            }
        });

        app.MapGet("/api/search/pictures", (HttpContext ctx) =>
        {
            var caller = Caller(ctx);
            if (caller == null)
                return Results.StatusCode((int)HttpStatusCode.Unauthorized);
            if (!caller.Paid)
                return Results.StatusCode((int)HttpStatusCode.PaymentRequired);
            string query = ctx.Request.Query["query"].ToString().Trim();
            int limit = int.TryParse(ctx.Request.Query["limit"], out var n) && n > 0 ? n : 12;
            string bucket = ctx.Request.Scheme + "://" + ctx.Request.Host + "/picture-bucket/";
            lock (Gate)
            {
                var hits = Held.Where(p => p.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(limit).Select(p => new
                {
                    title = p.Name,
                    url = bucket + p.Id + "/Jpeg80",
                    thumbnailUrl = bucket + p.Id + "/Jpeg80-Small",
                    sourceUrl = p.SourceUrl ?? bucket + p.Id + "/Jpeg80",
                    width = PngSize(p.Bytes, 16),
                    height = PngSize(p.Bytes, 20),
                }).ToList();
                return Results.Json(new { results = hits });
            }
        });
    }

    private static string Add(Account caller, string name, string sourceUrl, byte[] bytes)
    {
        var picture = new Stored { Id = caller.UserId + "/" + Guid.NewGuid().ToString("N"), Name = name ?? "", SourceUrl = sourceUrl, Bytes = bytes };
        lock (Gate)
            Held.Insert(0, picture);
        lock (caller.Pictures)
            caller.Pictures.Insert(0, new PictureListResult { Name = picture.Name, PictureEntityID = picture.Id });
        return picture.Id;
    }

    // A PNG's width (offset 16) or height (20) from its header; null for other formats.
    private static int? PngSize(byte[] bytes, int offset) =>
        bytes.Length >= 24 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G' ? BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(offset)) : null;
}
