/*
 * Exercises the picture tools through the bridge while an HttpListener on a free loopback port
 * serves the images. It answers /pic.png with the PNG bytes and every other path with 404, which
 * gives the tests a failing URL. Each test signs in a new account, made paid through the cloud
 * stub when asked, and puts one meltetix on a freshly opened sphere. Results are read back from
 * the snapshot's pictureId. xUnit builds a new instance per test, so each test gets its own
 * listener, which Dispose closes.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Garvivo.Processing;
using Xunit;

namespace Garvivo.Headless.Tests;

// search_pictures, set_meltetix_picture and clear_meltetix_picture through the bridge, against the cloud stand-in;
// images come from a tiny server of the test's own on 127.0.0.1.
[Collection("engine")]
public sealed class PictureTests : IDisposable
{
    // A 1x1 PNG.
    static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC");

    /// <summary>
    /// Shared across the collection; only held here.
    /// </summary>
    readonly AgentFixture _f;
    /// <summary>
    /// Serves the test images for this instance.
    /// </summary>
    readonly HttpListener _images = new();
    /// <summary>
    /// Ends with a slash, so image paths are appended directly.
    /// </summary>
    readonly string _imageBase;

    public PictureTests(AgentFixture f)
    {
        _f = f;
        // Binding to port 0 lets the OS pick a free port; the probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _imageBase = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _images.Prefixes.Add(_imageBase);
        _images.Start();
        // Serves requests in the background until the listener stops listening.
        Task.Run(async () =>
        {
            while (_images.IsListening)
            {
                var ctx = await _images.GetContextAsync();
                // Only this exact path returns the image; "missing.png" and "missing-small.png"
                // fall to the 404 branch.
                if (ctx.Request.Url.AbsolutePath == "/pic.png")
                    ctx.Response.OutputStream.Write(Png);
                else
                    ctx.Response.StatusCode = 404;
                // Closing the response sends it; a 404 goes out with no body.
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Stops the background serving loop.
    /// </summary>
    public void Dispose() => _images.Close();

    // A new user signed in; paid when asked (the stand-in's test control).
    static string SignIn(bool paid)
    {
        string email = "pictures-" + Guid.NewGuid().ToString("N") + "@example.test";
        Call("register", new { email, password = "picture-pass-1" });
        Call("login", new { email, password = "picture-pass-1" });
        // GARVIVO_CLOUD_URL must end with a slash. The email is escaped for the path, and
        // EnsureSuccessStatusCode throws if the stub refuses.
        if (paid)
            using (var http = new HttpClient())
                http.PostAsync(Environment.GetEnvironmentVariable("GARVIVO_CLOUD_URL") + "stub/accounts/" + Uri.EscapeDataString(email) + "/paid", null).Result.EnsureSuccessStatusCode();
        return email;
    }

    // A meltetix on a newly opened sphere of the signed-in user.
    static string NewMeltetix()
    {
        // The sphere is opened so that add_meltetix puts the meltetix on it.
        var sphereId = Call("create_sphere", new { name = "Pictures", @public = true }).GetProperty("sphereId").GetString();
        Call("open_sphere", new { sphereId });
        return Call("add_meltetix", new { text = "Harbour" }).GetProperty("meltetixId").GetString();
    }

    // The picture id the snapshot shows on the meltetix.
    static string PictureOn(string meltetixId) =>
        Call("snapshot").GetProperty("thorts").EnumerateArray().First(t => t.GetProperty("id").GetString() == meltetixId).GetProperty("pictureId").GetString();

    [Fact]
    public void SearchPicturesFindsAPictureByNameOnAPaidAccount()
    {
        SignIn(paid: true);
        // The guid keeps the name unique, so the search matches exactly one picture even though
        // other tests store pictures too.
        string name = "Lighthouse " + Guid.NewGuid().ToString("N");
        Assert.True(Call("set_meltetix_picture", new { meltetixId = NewMeltetix(), url = _imageBase + "pic.png", name }).GetProperty("ok").GetBoolean());

        // The query is lowercased to check that the search matches regardless of case.
        var found = Call("search_pictures", new { query = name.ToLowerInvariant(), limit = 5 });
        var hit = Assert.Single(found.GetProperty("results").EnumerateArray());
        Assert.Equal(name, hit.GetProperty("title").GetString());

        // The hit is what set_meltetix_picture takes.
        Assert.True(Call("set_meltetix_picture", new { meltetixId = Call("add_meltetix", new { text = "Coast" }).GetProperty("meltetixId").GetString(),
            url = hit.GetProperty("url").GetString(), thumbnailUrl = hit.GetProperty("thumbnailUrl").GetString() }).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void SearchPicturesIsRefusedOnAFreeAccount()
    {
        SignIn(paid: false);
        var found = Call("search_pictures", new { query = "lighthouse" });
        // A refused search still answers, with a zero count and an error that mentions "paid".
        Assert.Equal(0, found.GetProperty("count").GetInt32());
        Assert.Contains("paid", found.GetProperty("error").GetString());
    }

    [Fact]
    public void SetMeltetixPictureAttachesAnImageFromAUrl()
    {
        SignIn(paid: false);
        var meltetixId = NewMeltetix();
        // set.ToString() becomes the assert message, showing the whole answer on failure.
        var set = Call("set_meltetix_picture", new { meltetixId, url = _imageBase + "pic.png", name = "Harbour" });
        Assert.True(set.GetProperty("ok").GetBoolean(), set.ToString());
        var pictureId = set.GetProperty("pictureId").GetString();
        Assert.Equal(pictureId, PictureOn(meltetixId));
        Assert.Contains("/", PictureOperations.CloudPictureIdFor(pictureId)); // adopted as a cloud picture
    }

    [Fact]
    public void AUrlThatFailsAnswersTheToolsErrorAndTheThumbnailIsTheFallback()
    {
        SignIn(paid: false);
        var meltetixId = NewMeltetix();
        // Both URLs hit the 404 branch, so nothing can be fetched.
        var failed = Call("set_meltetix_picture", new { meltetixId, url = _imageBase + "missing.png", thumbnailUrl = _imageBase + "missing-small.png" });
        Assert.False(failed.GetProperty("ok").GetBoolean());
        Assert.Contains("could not fetch that image", failed.GetProperty("error").GetString());
        // `?? ""` lets a missing (null) pictureId count the same as an empty one.
        Assert.Equal("", PictureOn(meltetixId) ?? "");

        // The main URL still fails, but the thumbnail resolves to /pic.png, so the thumbnail is
        // attached.
        var fallback = Call("set_meltetix_picture", new { meltetixId, url = _imageBase + "missing.png", thumbnailUrl = _imageBase + "pic.png" });
        Assert.Equal(fallback.GetProperty("pictureId").GetString(), PictureOn(meltetixId));
    }

    [Fact]
    public void ClearMeltetixPictureRemovesIt()
    {
        SignIn(paid: false);
        var meltetixId = NewMeltetix();
        Assert.True(Call("set_meltetix_picture", new { meltetixId, url = _imageBase + "pic.png" }).GetProperty("ok").GetBoolean());
        Call("clear_meltetix_picture", new { meltetixId });
        // After clearing, the snapshot gives an empty string here, not null.
        Assert.Equal("", PictureOn(meltetixId));
    }
}
