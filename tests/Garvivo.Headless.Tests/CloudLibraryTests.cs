/*
 * Tests the sphere library commands through the bridge against the cloud server that AgentFixture
 * started; the fixture is taken only to share its engine and environment. Each test signs in a
 * fresh account. All but the first test wait until MetadataManager reports the account's sphere
 * list confirmed for this session. Results are checked three ways: the bridge answer, a second
 * program process reached through McpClient, and direct GETs to the cloud server made as the same
 * account through Bridge.InCloud. A paid account is made by POSTing to the server's stub accounts
 * endpoint and then logging in again.
 */
using System.Net.Http;
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Processing;
using Xunit;

namespace Garvivo.Headless.Tests;

// The sphere library jobs through the bridge against the cloud stand-in: sign-in, create/open/list, save, rename,
// publish, delete and search; a second engine is the 006 program in its own process on its own cache folder.
[Collection("engine")]
public class CloudLibraryTests
{
    const string Password = "library-pass-1";
    /// <summary>
    /// Read from the process environment that AgentFixture set, so it names the same server the
    /// engine uses.
    /// </summary>
    static string Cloud => Environment.GetEnvironmentVariable("GARVIVO_CLOUD_URL");

    /// <summary>
    /// The fixture is taken only so that xUnit builds it, and so its engine and environment exist,
    /// before these tests run.
    /// </summary>
    public CloudLibraryTests(AgentFixture f) { }

    /// <summary>
    /// Polls every 250 ms. Unlike WaitForThorts, this fails the test once the deadline passes while
    /// done is still false.
    /// </summary>
    static void Until(Func<bool> done, int seconds = 30)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); !done(); Thread.Sleep(250))
            Assert.True(DateTime.UtcNow < until, "timed out");
    }

    // A new account signed in, its sphere list synced; paid when asked (the stand-in's test control, then a fresh login).
    static string SignIn(bool paid = false)
    {
        // A unique address on every call, so accounts made by different tests or runs never
        // collide.
        string email = "library-" + Guid.NewGuid().ToString("N") + "@example.test";
        Call("register", new { email, password = Password });
        if (paid)
        {
            using (var http = new HttpClient())
                http.PostAsync(Cloud + "stub/accounts/" + Uri.EscapeDataString(email) + "/paid", null).Result.EnsureSuccessStatusCode();
            Call("login", new { email, password = Password });
        }
        // OwnSphereSync must match the requested tier: true after the paid login, false for a free
        // account. If it never matches, the wait times out.
        Until(() => MetadataManager.OwnSphereListConfirmedThisSession && MetadataManager.UserInfo.OwnSphereSync == paid);
        return email;
    }

    // Creates and opens a sphere; answers its cloud id.
    static string NewOpenSphere(string name, bool isPublic = true)
    {
        // create_sphere answers a sphereId, which is used to open the sphere, and a cloudId, which
        // the tests compare with list, search and cloud answers.
        var created = Call("create_sphere", new { name, @public = isPublic });
        Call("open_sphere", new { sphereId = created.GetProperty("sphereId").GetString() });
        return created.GetProperty("cloudId").GetString();
    }

    // The 006 program as a second engine: its own process and cache folder, signed in from the environment, spoken to over MCP stdio.
    static McpClient Other(string email) => new(new() { ["GARVIVO_EMAIL"] = email, ["GARVIVO_PASSWORD"] = Password });

    /// <summary>
    /// Asks for up to 50 results and keeps only their cloudIds, as strings.
    /// </summary>
    static List<string> Search(string query, string scope) =>
        Call("search_spheres", new { query, scope, limit = 50 }).GetProperty("results").EnumerateArray().Select(r => r.GetProperty("cloudId").GetString()).ToList();

    // What the stand-in itself answers (e.g. "public/spheres?query=x"), asked as the account from another install.
    static List<string> StandIn(string email, string pathAndQuery) =>
        (InCloud<SearchResults>(email, Password, pathAndQuery).Results ?? []).Select(id => id.ToString()).ToList();

    [Fact]
    public void RegisterLoginAndNewLocalSphereAnswerThroughTheBridge()
    {
        string email = "library-" + Guid.NewGuid().ToString("N") + "@example.test";
        // Both register and login report httpStatus 200 in their results.
        Assert.Equal(200, Call("register", new { email, password = Password }).GetProperty("httpStatus").GetInt32());
        Assert.Equal(200, Call("login", new { email, password = Password }).GetProperty("httpStatus").GetInt32());
        Assert.Equal("local", Call("new_local_sphere").GetProperty("mode").GetString());
        Call("add_meltetix", new { text = "Only here" });
        // Saving a local sphere is refused with local_only. Answer is used here because Call would
        // fail the test on a refusal.
        Assert.Equal("local_only", Answer("save").GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public void PublicAndPrivateSpheresOpenByTheirIdsAndListShowsThem()
    {
        SignIn(paid: true);
        foreach (var isPublic in new[] { true, false })
        {
            // The account is paid so the private sphere reaches the cloud as well. Each sphere
            // needs a cloud id other than "0" and must appear in list_spheres.
            var cloudId = NewOpenSphere("Listed " + isPublic, isPublic);
            Assert.NotEqual("0", cloudId);
            Assert.Contains(cloudId, Call("list_spheres").GetProperty("spheres").EnumerateArray().Select(s => s.GetString()));
        }
    }

    [Fact]
    public void AnEditSavedReachesTheCloudAndAFreshEngineSeesIt()
    {
        var email = SignIn();
        var cloudId = NewOpenSphere("Tides");
        var text = "Neap tide " + Guid.NewGuid().ToString("N");
        Call("add_meltetix", new { text });
        Assert.Equal(200, Call("save").GetProperty("httpStatus").GetInt32());

        // The second process signs in as the same account from its environment and opens the
        // sphere by cloudId. The saved text must appear in its snapshot, which comes back as raw
        // text.
        using var other = Other(email);
        other.Tool("open_sphere", new { sphereId = cloudId });
        Assert.Contains(text, other.Tool("snapshot"));
    }

    [Fact]
    public void APrivateSphereOfAFreeAccountIsKeptOnTheDeviceAndItsSaveAnswersFrozen()
    {
        SignIn();
        // create_sphere is not ok here, yet its result carries httpStatus 402 and a sphereId that
        // still opens on this device. The later save also answers not ok, with httpStatus 400.
        var created = Answer("create_sphere", new { name = "Diary", @public = false }).GetProperty("result");
        Assert.Equal(402, created.GetProperty("httpStatus").GetInt32());
        Call("open_sphere", new { sphereId = created.GetProperty("sphereId").GetString() });
        Call("add_meltetix", new { text = "Dear diary" });
        var saved = Answer("save");
        Assert.False(saved.GetProperty("ok").GetBoolean());
        Assert.Equal(400, saved.GetProperty("result").GetProperty("httpStatus").GetInt32());
    }

    [Fact]
    public void ASaveOnAnOutdatedVersionIsAConflict()
    {
        var email = SignIn();
        // The other process saves a newer version in between. This engine's next save, still based
        // on the older version, must answer 412.
        var cloudId = NewOpenSphere("Contested");
        Call("add_meltetix", new { text = "First" });
        Assert.Equal(200, Call("save").GetProperty("httpStatus").GetInt32());
        Thread.Sleep(11000); // past this engine's first update check of the opened sphere (3-10 s after opening)

        using (var other = Other(email))
        {
            other.Tool("open_sphere", new { sphereId = cloudId });
            other.Tool("add_meltetix", new { text = "Second, elsewhere" });
            other.Tool("save");
        }
        Call("add_meltetix", new { text = "Third" });
        var saved = Answer("save");
        Assert.False(saved.GetProperty("ok").GetBoolean());
        Assert.Equal(412, saved.GetProperty("result").GetProperty("httpStatus").GetInt32());
    }

    [Fact]
    public void RenamePublishAndDeleteChangeTheCloudAndListAndSearchAgree()
    {
        var email = SignIn(paid: true);
        // The random suffix makes the search word unique to this test run.
        string word = "atoll" + Guid.NewGuid().ToString("N")[..8];
        var cloudId = NewOpenSphere("Draft " + word);
        Call("rename_sphere", new { name = "Renamed " + word });
        Call("set_sphere_public", new { @public = false });
        // Waits until the cloud itself finds the renamed sphere among the account's spheres and
        // drops it from public search. Only then is the bridge's own search checked.
        Until(() => StandIn(email, "user/spheres_search?query=renamed%20" + word).Contains(cloudId) && !StandIn(email, "public/spheres?query=" + word).Contains(cloudId));
        Assert.Contains(cloudId, Search("renamed " + word, "mine"));
        Assert.DoesNotContain(cloudId, Search(word, "public"));

        // A new local sphere is opened first, so the sphere being deleted is no longer the open
        // one.
        Call("new_local_sphere");
        Call("delete_sphere", new { sphereId = cloudId });
        // Waits for the cloud to drop the sphere; list_spheres and search must then agree with it.
        Until(() => !StandIn(email, "user/spheres_search?query=" + word).Contains(cloudId));
        Assert.DoesNotContain(cloudId, Call("list_spheres").GetProperty("spheres").EnumerateArray().Select(s => s.GetString()));
        Assert.DoesNotContain(cloudId, Search(word, "mine"));
    }

    [Fact]
    public void DeleteRefusesAnIdThatNamesNoSphere()
    {
        SignIn();
        Assert.Equal("delete_sphere_failed", ErrorCode("delete_sphere", new { sphereId = "bogus" }));
        // A non-numeric id and a numeric id that names no sphere are both refused with the same
        // code.
        Assert.Equal("delete_sphere_failed", ErrorCode("delete_sphere", new { sphereId = "987654321" }));
    }

    [Fact]
    public void AFreeAccountCannotMakeASpherePrivate()
    {
        var email = SignIn();
        string word = "skerry" + Guid.NewGuid().ToString("N")[..8];
        var cloudId = NewOpenSphere("Open " + word);
        // Answer rather than Call, because a refusal is expected here. The sphere must still
        // appear in the cloud's public search.
        var refused = Answer("set_sphere_public", new { @public = false });
        Assert.False(refused.GetProperty("ok").GetBoolean());
        Assert.Equal("private_needs_paid_account", refused.GetProperty("error").GetProperty("code").GetString());
        Assert.Contains(cloudId, StandIn(email, "public/spheres?query=" + word));
    }

    [Fact]
    public void SearchFindsSpheresByTitleAndByMeltetixTextInEachScope()
    {
        SignIn();
        string title = "reef" + Guid.NewGuid().ToString("N")[..8], text = "coral" + Guid.NewGuid().ToString("N")[..8];
        var cloudId = NewOpenSphere("Survey " + title);
        Call("add_meltetix", new { text });
        Assert.Equal(200, Call("save").GetProperty("httpStatus").GetInt32());

        // Both the title and the saved meltetix text find the sphere. Being public, it also
        // appears in the public and all scopes.
        Assert.Contains(cloudId, Search(title, "mine"));
        Assert.Contains(cloudId, Search(text, "mine"));
        Assert.Contains(cloudId, Search(text, "public"));
        Assert.Contains(cloudId, Search(title, "all"));
        Assert.Contains(cloudId, Search("", "public")); // an empty query: the most recent
    }
}
