/*
 * Tests trips (journeys): authoring and editing them through the bridge, the error codes for bad
 * input, and syncing to the cloud. NewAccountWithSphere registers an account and, when asked,
 * marks it paid at the cloud stub before logging in again. It then waits until
 * MetadataManager.UserInfo shows that email with AllowedTripsSync equal to the requested tier, and
 * opens a new public sphere. Sync tests push with the engine's FlushTripsAsync, then read the
 * stub's copy through TripsInCloud or restore it by deleting the local trip files and logging in
 * again.
 */
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Processing;
using Xunit;

namespace Garvivo.Headless.Tests;

// Journeys (trips): authored and read in the session, kept in the cloud when the account may sync them.
[Collection("engine")]
public class TripTests
{
    /// <summary>
    /// One password serves register, login and the cloud read in TripsInCloud.
    /// </summary>
    const string Password = "trip-pass-1";
    /// <summary>
    /// One client is reused for every stub request.
    /// </summary>
    static readonly HttpClient Http = new();
    /// <summary>
    /// Paths are appended directly to this value, so it must end with a slash.
    /// </summary>
    static string CloudUrl => Environment.GetEnvironmentVariable("GARVIVO_CLOUD_URL");
    readonly AgentFixture _f;
    public TripTests(AgentFixture f) { _f = f; }

    // A new account, logged in, once the cloud has told the client what it may do; then a public sphere, open.
    static (string email, string sphereId) NewAccountWithSphere(bool paid)
    {
        string email = "trips-" + Guid.NewGuid().ToString("N") + "@example.test";
        Call("register", new { email, password = Password });
        // Only the paid branch logs in. On the free path, the wait below ends only if register
        // itself signed the account in.
        if (paid)
        {
            // The account is marked paid before login, so the login picks up the right to sync
            // trips.
            Http.PostAsync(CloudUrl + "stub/accounts/" + email + "/paid", null).Result.EnsureSuccessStatusCode();
            Call("login", new { email, password = Password });
        }
        // Polls every 100 ms for up to 20 seconds; the assert fails the test once the deadline
        // passes.
        for (var until = DateTime.UtcNow.AddSeconds(20); MetadataManager.UserInfo.Email != email || MetadataManager.UserInfo.AllowedTripsSync != paid; Thread.Sleep(100))
            Assert.True(DateTime.UtcNow < until, "the cloud's account details never arrived");
        var sphereId = Call("create_sphere", new { name = "Journey ground", @public = true }).GetProperty("sphereId").GetString();
        Call("open_sphere", new { sphereId });
        return (email, sphereId);
    }

    // The trips the stand-in holds for an account, asked as the cloud API is asked.
    static Trips TripsInCloud(string email) => InCloud<Trips>(email, Password, "trips/retrieve");

    /// <summary>
    /// The steps of a trip, in their current order, as get_trip reports them.
    /// </summary>
    static JsonElement[] Steps(string tripId) => Call("get_trip", new { tripId }).GetProperty("steps").EnumerateArray().ToArray();

    [Fact]
    public void AJourneyIsAuthoredAndReadInTheSession()
    {
        NewAccountWithSphere(paid: false);
        var neighbour = Call("create_sphere", new { name = "Next door", @public = true }).GetProperty("sphereId").GetString();
        var first = Call("add_meltetix", new { text = "Where it starts" }).GetProperty("meltetixId").GetString();
        var arrangementId = Call("create_arrangement", new { name = "Second view" }).GetProperty("arrangementId").GetString();

        var tripId = Call("create_trip", new { name = "Tour" }).GetProperty("tripId").GetString();
        // Step 0 carries an arrangement, a focus meltetix and a framing, which read back as
        // "arrangement" and "raisedMeltetix".
        Call("add_trip_step", new { tripId, name = "Start", description = "Here", arrangementId, focusMeltetixId = first, framing = "meltetix" });
        Call("add_trip_step", new { tripId, name = "Over there", networkSphereId = neighbour });
        Call("add_trip_step", new { tripId, name = "Last" });
        Call("rename_trip", new { tripId, name = "Grand tour" });
        Call("set_trip_public", new { tripId, isPublic = true });
        Call("edit_trip_step", new { tripId, stepIndex = 0, description = "Right here" });
        // The order lists old indices in their new positions. Here {1, 0, 2} turns (Start, Over
        // there, Last) into (Over there, Start, Last), and deleting index 2 then removes Last.
        Call("reorder_trip_steps", new { tripId, order = new[] { 1, 0, 2 } });
        Call("delete_trip_step", new { tripId, stepIndex = 2 });

        var listed = Call("list_trips").GetProperty("trips").EnumerateArray().Single(t => t.GetProperty("id").GetString() == tripId);
        Assert.Equal("Grand tour", listed.GetProperty("name").GetString());
        // In list_trips, "steps" is a count, not the steps themselves.
        Assert.Equal(2, listed.GetProperty("steps").GetInt32());
        var steps = Steps(tripId);
        Assert.Equal(neighbour, steps[0].GetProperty("networkSphereId").GetString());
        Assert.Equal("Right here", steps[1].GetProperty("description").GetString());
        Assert.Equal(arrangementId, steps[1].GetProperty("arrangement").GetString());
        Assert.Equal(first, steps[1].GetProperty("raisedMeltetix").GetString());

        Call("delete_trip", new { tripId });
        // After delete_trip, the trip id no longer resolves.
        Assert.Equal("no_such_trip", ErrorCode("get_trip", new { tripId }));
    }

    [Fact]
    public void BadStepIndicesAndUnknownTripsAnswerErrors()
    {
        NewAccountWithSphere(paid: false);
        var tripId = Call("create_trip", new { name = "One stop" }).GetProperty("tripId").GetString();
        Call("add_trip_step", new { tripId, name = "Only" });

        // The trip has one step, so index 1 is past the end, -1 is negative, and {0, 0} repeats an
        // index.
        Assert.Equal("edit_trip_step_failed", ErrorCode("edit_trip_step", new { tripId, stepIndex = 1, description = "x" }));
        Assert.Equal("delete_trip_step_failed", ErrorCode("delete_trip_step", new { tripId, stepIndex = -1 }));
        Assert.Equal("reorder_trip_steps_failed", ErrorCode("reorder_trip_steps", new { tripId, order = new[] { 0, 0 } }));
        var unknown = Guid.NewGuid().ToString();
        // A fresh guid names a trip that exists nowhere.
        Assert.Equal("no_such_trip", ErrorCode("get_trip", new { tripId = unknown }));
        Assert.Equal("add_trip_step_failed", ErrorCode("add_trip_step", new { tripId = unknown, name = "x" }));
        Assert.Equal("rename_trip_failed", ErrorCode("rename_trip", new { tripId = unknown, name = "x" }));
        Assert.Equal("no_such_trip", ErrorCode("delete_trip", new { tripId = unknown }));
        // The failed calls left the one real trip's single step in place.
        Assert.Single(Steps(tripId));
    }

    [Fact]
    public void OnAFreeAccountAJourneyStaysInTheSession()
    {
        var (email, _) = NewAccountWithSphere(paid: false);
        var tripId = Call("create_trip", new { name = "Kept here" }).GetProperty("tripId").GetString();
        Call("add_trip_step", new { tripId, name = "Stop" });

        // The flush reports success on a free account even though nothing reaches the cloud.
        Assert.True(_f.Engine.FlushTripsAsync().Result);
        Assert.Single(Steps(tripId));
        Assert.Empty(TripsInCloud(email).Results);
    }

    [Fact]
    public void OnAPaidAccountAJourneyComesBackFromTheCloudAfterLoggingInAgain()
    {
        var (email, sphereId) = NewAccountWithSphere(paid: true);
        var neighbour = Call("create_sphere", new { name = "Next door", @public = true }).GetProperty("sphereId").GetString();
        var tripId = Call("create_trip", new { name = "Tour" }).GetProperty("tripId").GetString();
        Call("add_trip_step", new { tripId, name = "Start" });
        Call("add_trip_step", new { tripId, name = "Over there", networkSphereId = neighbour });
        Call("rename_trip", new { tripId, name = "Synced tour" });
        Assert.True(_f.Engine.FlushTripsAsync().Result);
        // Built from the current UserId before switching accounts.
        string userDir = Path.Combine(_f.CacheDir, "meta", _f.Engine.UserId);

        // Log out (into another account), forget this account's trips on the device, and log in again.
        Call("register", new { email = "trips-other-" + Guid.NewGuid().ToString("N") + "@example.test", password = Password });
        // With both local trip files gone, the trip can only come back from the cloud.
        File.Delete(Path.Combine(userDir, "trips"));
        File.Delete(Path.Combine(userDir, "edited_trips"));
        Call("login", new { email, password = Password });
        Call("open_sphere", new { sphereId });
        // Polls list_trips every 200 ms for up to 20 seconds until the synced trip reappears.
        for (var until = DateTime.UtcNow.AddSeconds(20); !Call("list_trips").GetProperty("trips").EnumerateArray().Any(t => t.GetProperty("id").GetString() == tripId); Thread.Sleep(200))
            Assert.True(DateTime.UtcNow < until, "the journey never came back from the cloud");

        var trip = Call("get_trip", new { tripId });
        Assert.Equal("Synced tour", trip.GetProperty("name").GetString());
        // The restored steps keep their names and their order.
        Assert.Equal(new[] { "Start", "Over there" }, trip.GetProperty("steps").EnumerateArray().Select(s => s.GetProperty("name").GetString()));
        Assert.Equal(neighbour, trip.GetProperty("steps")[1].GetProperty("networkSphereId").GetString());
    }
}
