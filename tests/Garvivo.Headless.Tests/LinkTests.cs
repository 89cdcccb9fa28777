/*
 * Drives the sphere-composing tools through the bridge and checks the results in both the session
 * snapshot and the cloud's metadata. Each test signs in a fresh account with a unique email,
 * creates spheres, opens one so later calls act on it, and then calls link_sphere, embed_sphere or
 * connect. The "engine" collection shares one AgentFixture, so these tests run one at a time
 * against the same engine. The link test also reads the engine's private session by reflection to
 * compare the portal's position with its group's.
 */
using System.Reflection;
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Microsoft.Xna.Framework;
using Xunit;

namespace Garvivo.Headless.Tests;

// Composing spheres through the bridge as the MCP tools send them: link_sphere, embed_sphere, connect between portals.
[Collection("engine")]
public class LinkTests
{
    /// <summary>
    /// Shared across the collection; only its Engine is used here.
    /// </summary>
    readonly AgentFixture _f;
    public LinkTests(AgentFixture f) { _f = f; }

    /// <summary>
    /// Finds the thort with this id in the snapshot's "thorts" array; when none matches,
    /// FirstOrDefault yields a default JsonElement whose ValueKind is Undefined, which is what the
    /// embed test's Object check tells apart.
    /// </summary>
    static JsonElement Thort(JsonElement snapshot, string id) =>
        snapshot.GetProperty("thorts").EnumerateArray().FirstOrDefault(t => t.GetProperty("id").GetString() == id);
    /// <summary>
    /// Direction matters: a path from b to a does not satisfy a check for a to b.
    /// </summary>
    static bool HasPath(JsonElement snapshot, string from, string to) =>
        snapshot.GetProperty("paths").EnumerateArray().Any(p => p.GetProperty("from").GetString() == from && p.GetProperty("to").GetString() == to);

    /// <summary>
    /// Registers and then logs in, so the new account is the session's signed-in user; the guid
    /// makes the email unique across runs. The default password must match the one CloudMetadata
    /// signs in with.
    /// </summary>
    static string Account(string password = "link-pass-1")
    {
        string email = "link-" + Guid.NewGuid().ToString("N") + "@example.test";
        Call("register", new { email, password });
        Call("login", new { email, password });
        return email;
    }

    static JsonElement Create(string name) => Call("create_sphere", new { name, @public = true });

    // The stand-in's own answer to get_metadata, asked with a token of our own for the account.
    static Sphere CloudMetadata(string email, long cloudId) => InCloud<Sphere>(email, "link-pass-1", "sphere/get_metadata?sphere=" + cloudId);

    /// <summary>
    /// Polls every 250 ms until done holds or 20 seconds have passed. After the deadline it returns
    /// the last value instead of throwing, so the caller's assert reports the failure. read always
    /// runs at least once.
    /// </summary>
    static T Eventually<T>(Func<T> read, Func<T, bool> done)
    {
        for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(250))
        {
            var value = read();
            if (done(value) || DateTime.UtcNow > until)
                return value;
        }
    }

    [Fact]
    public void LinkingMakesTwoSpheresNeighboursAnchoredNearTheGroup()
    {
        var email = Account();
        // cloudId arrives as a string; it is parsed to long because LinkedSpheres holds longs.
        long other = long.Parse(Create("Spoke").GetProperty("cloudId").GetString());
        long hub = long.Parse(Create("Hub").GetProperty("cloudId").GetString());
        // Opening the hub puts the anchor meltetix, and later the link portal, on it.
        Call("open_sphere", new { sphereId = hub.ToString() });
        var meltetixId = Call("add_meltetix", new { text = "Anchor" }).GetProperty("meltetixId").GetString();
        // The new meltetix's group id is read back from the snapshot to tell link_sphere where to
        // anchor.
        var groupId = Thort(Call("snapshot"), meltetixId).GetProperty("groupId").GetString();

        var linked = Call("link_sphere", new { sphereId = other.ToString(), nearGroupId = groupId });
        Assert.Equal(other.ToString(), linked.GetProperty("cloudId").GetString());

        // The link is checked from both sides: the other sphere's metadata is polled for up to 20
        // seconds, then the hub's is read once.
        Assert.Contains(hub, Eventually(() => CloudMetadata(email, other), s => s.LinkedSpheres.Contains(hub)).LinkedSpheres);
        Assert.Contains(other, CloudMetadata(email, hub).LinkedSpheres);

        // The link portal sits where the group is, on the open sphere.
        var session = typeof(HeadlessEngine).GetField("_session", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_f.Engine);
        var thoughts = (Thoughts)session.GetType().GetProperty("Thoughts").GetValue(session);
        var arrangement = thoughts.CurrentArrangement;
        // The portal is found by the sphereId in link_sphere's answer; indexing it by an
        // arrangement's guid gives its position on that arrangement.
        var portal = thoughts.LinkLocations.Single(l => l.Id == linked.GetProperty("sphereId").GetString());
        var group = arrangement.Groups.Single(g => g.Guid == Guid.Parse(groupId));
        // The group's location is normalised to unit length before comparing, with a tolerance of
        // 0.001.
        Assert.True(Vector3.Distance(Vector3.Normalize(group.Location), portal[arrangement.Guid]) < 0.001f);
    }

    [Fact]
    public void EmbeddingAnotherAccountsPublicSphereAddsItsPortal()
    {
        // The first account makes the public sphere; the second Account call switches to a new
        // user, so the embed crosses accounts.
        Account();
        long theirs = long.Parse(Create("Somebody's map").GetProperty("cloudId").GetString());
        Account();
        Call("open_sphere", new { sphereId = Create("My hub").GetProperty("sphereId").GetString() });

        // embed_sphere answers with the id of the portal meltetix it added to the open sphere.
        var portalId = Call("embed_sphere", new { sphereId = theirs.ToString() }).GetProperty("embeddedMeltetixId").GetString();

        // An Object kind means the portal appears among the snapshot's thorts.
        Assert.Equal(JsonValueKind.Object, Thort(Call("snapshot"), portalId).ValueKind);
    }

    [Fact]
    public void ConnectingTwoEmbeddedPortalsMakesAPath()
    {
        Account();
        long first = long.Parse(Create("First").GetProperty("cloudId").GetString());
        long second = long.Parse(Create("Second").GetProperty("cloudId").GetString());
        Call("open_sphere", new { sphereId = Create("Network").GetProperty("sphereId").GetString() });
        // Both portals go onto the open "Network" sphere.
        var a = Call("embed_sphere", new { sphereId = first.ToString() }).GetProperty("embeddedMeltetixId").GetString();
        var b = Call("embed_sphere", new { sphereId = second.ToString() }).GetProperty("embeddedMeltetixId").GetString();

        // The connection runs from a to b, which HasPath then checks in that direction.
        Call("connect", new { fromId = a, toId = b, relationship = "leads-to" });

        Assert.True(HasPath(Call("snapshot"), a, b));
    }

    [Fact]
    public void LinkingToAnUnknownSphereAnswersTheToolsError()
    {
        Account();
        Call("open_sphere", new { sphereId = Create("Alone").GetProperty("sphereId").GetString() });

        // Answer is used instead of Call so the failed envelope, with ok and error, can be
        // inspected. The id is one that no test here has created.
        var answer = Answer("link_sphere", new { sphereId = "999999999999" });

        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("link_sphere_failed", answer.GetProperty("error").GetProperty("code").GetString());
    }
}
