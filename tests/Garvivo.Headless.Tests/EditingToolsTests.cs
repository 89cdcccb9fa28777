/*
 * Calls the GarvivoTools methods directly; each returns the bridge's JSON answer as a
 * Task<string>. The engine's state is then read back through the snapshot tool. Each test begins
 * on a new local or cloud sphere in the shared engine of the "engine" collection. Bridge.Ok and
 * Bridge.Refused, from the global using, assert success or return the expected error code. Ids
 * returned by one tool are passed to the next, so each test runs as an ordered sequence against
 * the same sphere.
 */
using System.Text.Json;
using Xunit;

namespace Garvivo.Headless.Tests;

// The editing, layout and look tools as the MCP server registers them: GarvivoTools -> GarvivoBridge -> CommandServer -> engine.
[Collection("engine")]
public class EditingToolsTests
{
    readonly AgentFixture _f;
    public EditingToolsTests(AgentFixture f) { _f = f; }

    /// <summary>
    /// Thort and Group use Single, so a missing or duplicated id throws, unlike the text lookup in
    /// AgentTests. Location returns raw JSON text so positions compare as strings.
    /// </summary>
    static JsonElement Snapshot() => Ok(GarvivoTools.Snapshot());
    static JsonElement Thort(JsonElement s, string id) => s.GetProperty("thorts").EnumerateArray().Single(t => t.GetProperty("id").GetString() == id);
    static JsonElement Group(JsonElement s, string id) => s.GetProperty("groups").EnumerateArray().Single(g => g.GetProperty("id").GetString() == id);
    static string GroupOf(string id) => Thort(Snapshot(), id).GetProperty("groupId").GetString();
    static string Location(JsonElement node) => node.GetProperty("location").GetRawText();
    /// <summary>
    /// Gives a fresh GUID each time it is read, naming nothing in the sphere.
    /// </summary>
    static string Unknown => Guid.NewGuid().ToString();

    /// <summary>
    /// AddThorts puts all the texts into one new group and answers that group's id along with the
    /// new ids, in the order given.
    /// </summary>
    static (string group, string[] ids) Thorts(params string[] texts)
    {
        var added = Ok(GarvivoTools.AddThorts(texts));
        return (added.GetProperty("groupId").GetString(), added.GetProperty("meltetixIds").EnumerateArray().Select(i => i.GetString()).ToArray());
    }

    void NewLocalSphere() => Ok(GarvivoBridge.Instance.Call("new_local_sphere"));

    /// <summary>
    /// Registers and logs in a new account on every call, so after two calls the second account is
    /// the one signed in. The id returned is the sphereId the snapshot shows after creation.
    /// </summary>
    static string NewCloudSphere(string name)
    {
        string email = "tools-" + Guid.NewGuid().ToString("N") + "@example.test";
        Ok(GarvivoBridge.Instance.Call("register", new { email, password = "tools-pass-1" }));
        Ok(GarvivoBridge.Instance.Call("login", new { email, password = "tools-pass-1" }));
        Ok(GarvivoTools.CreateSphere(name, isPublic: true));
        return Snapshot().GetProperty("sphereId").GetString();
    }

    [Fact]
    public void ThortsAreAddedPlacedEditedMovedSeparatedAndDeleted()
    {
        NewLocalSphere();
        var first = Ok(GarvivoTools.AddMeltetix("Find a removal firm")).GetProperty("meltetixId").GetString();
        // groupId puts the new meltetix into that group. nearMeltetixId and nearGroupId each give
        // it a group of its own, as the asserts below check.
        var inGroup = Ok(GarvivoTools.AddMeltetix("Book the van", groupId: GroupOf(first))).GetProperty("meltetixId").GetString();
        var nearThort = Ok(GarvivoTools.AddMeltetix("Pack the kitchen", nearMeltetixId: first)).GetProperty("meltetixId").GetString();
        var nearGroup = Ok(GarvivoTools.AddMeltetix("Label boxes", nearGroupId: GroupOf(nearThort))).GetProperty("meltetixId").GetString();
        var linked = Ok(GarvivoTools.AddMeltetix("Parking permit", link: "https://example.org/permit")).GetProperty("meltetixId").GetString();
        var (meters, readings) = Thorts("Gas reading", "Water reading", "Broadband");

        var s = Snapshot();
        Assert.Equal(GroupOf(first), Thort(s, inGroup).GetProperty("groupId").GetString());
        Assert.NotEqual(GroupOf(first), Thort(s, nearThort).GetProperty("groupId").GetString());
        Assert.NotEqual(GroupOf(nearThort), Thort(s, nearGroup).GetProperty("groupId").GetString());
        Assert.Equal("https://example.org/permit", Thort(s, linked).GetProperty("link").GetString());
        // The group lists the three ids in the order they were added.
        Assert.Equal(readings, Group(s, meters).GetProperty("meltetixIds").EnumerateArray().Select(i => i.GetString()));

        Ok(GarvivoTools.SetMeltetixText(nearThort, "Pack the kitchen first"));
        Assert.Equal("no_such_meltetix", Refused(GarvivoTools.SetMeltetixText(Unknown, "Lost")));
        Ok(GarvivoTools.MoveMeltetix(nearGroup, groupId: meters));
        // x and y without a groupId place the meltetix at (10, -5), which the snapshot reports as
        // {"x":10,"y":-5}.
        Ok(GarvivoTools.MoveMeltetix(inGroup, x: 10, y: -5));
        s = Snapshot();
        Assert.Equal("Pack the kitchen first", Thort(s, nearThort).GetProperty("text").GetString());
        Assert.Equal(meters, Thort(s, nearGroup).GetProperty("groupId").GetString());
        Assert.Equal("""{"x":10,"y":-5}""", Location(Thort(s, inGroup)));

        // Separating takes nearGroup out of meters and into a group other than meters.
        Ok(GarvivoTools.SeparateMeltetix(nearGroup));
        Ok(GarvivoTools.DeleteMeltetix(readings[2]));
        // Deleting the same id a second time is refused with no_such_meltetix.
        Assert.Equal("no_such_meltetix", Refused(GarvivoTools.DeleteMeltetix(readings[2])));
        s = Snapshot();
        Assert.NotEqual(meters, Thort(s, nearGroup).GetProperty("groupId").GetString());
        Assert.DoesNotContain(s.GetProperty("thorts").EnumerateArray(), t => t.GetProperty("id").GetString() == readings[2]);
    }

    [Fact]
    public void GroupsAreCreatedMovedAndRenamed()
    {
        NewLocalSphere();
        var (tasks, ids) = Thorts("Dig beds", "Compost", "Sow seeds");
        var (_, shop) = Thorts("Buy tools");
        // The new group takes one meltetix from each of two existing groups and keeps them in the
        // order passed.
        var made = Ok(GarvivoTools.CreateGroup(new[] { ids[2], shop[0] })).GetProperty("groupId").GetString();
        Ok(GarvivoTools.MoveGroup(tasks, 1, 0, 0));
        Ok(GarvivoTools.RenameGroup(tasks, "Groundwork"));
        Assert.Equal("no_such_group", Refused(GarvivoTools.RenameGroup(Unknown, "Lost")));

        var s = Snapshot();
        Assert.Equal(new[] { ids[2], shop[0] }, Group(s, made).GetProperty("meltetixIds").EnumerateArray().Select(i => i.GetString()));
        Assert.Equal("Groundwork", Group(s, tasks).GetProperty("name").GetString());
        var at = Group(s, tasks).GetProperty("location");
        // After MoveGroup(tasks, 1, 0, 0), the group must sit at a positive x with y within 0.01
        // of zero.
        Assert.True(at.GetProperty("x").GetSingle() > 0 && Math.Abs(at.GetProperty("y").GetSingle()) < 0.01f, at.ToString());
    }

    [Fact]
    public void PathsConnectDisconnectAndTheirTypesAreRenamedRecolouredAndReordered()
    {
        NewLocalSphere();
        var (group, ids) = Thorts("Cause", "Effect");
        var (_, other) = Thorts("Help");
        Ok(GarvivoTools.Connect(ids[0], ids[1], "leads-to"));
        // A path can end at a group: here it runs from a meltetix to the group holding Cause and
        // Effect.
        Ok(GarvivoTools.Connect(other[0], group, "supports"));
        Assert.Equal("connect_failed", Refused(GarvivoTools.Connect(ids[0], Unknown, "leads-to")));
        Ok(GarvivoTools.Disconnect(ids[0], ids[1]));
        // Disconnecting the already removed path is refused with no_such_path. One path remains,
        // Help to the group, with its type renamed from "supports" to "helps".
        Assert.Equal("no_such_path", Refused(GarvivoTools.Disconnect(ids[0], ids[1])));
        Ok(GarvivoTools.RenamePathType("supports", "helps"));
        Ok(GarvivoTools.RecolourPathType("helps", 10, 20, 200));

        var s = Snapshot();
        var path = Assert.Single(s.GetProperty("paths").EnumerateArray());
        Assert.Equal((other[0], group, "helps"), (path.GetProperty("from").GetString(), path.GetProperty("to").GetString(), path.GetProperty("relationship").GetString()));
        var helps = s.GetProperty("pathTypes").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "helps");
        // The new colour shows in the snapshot as the raw rgb object.
        Assert.Equal("""{"r":10,"g":20,"b":200}""", helps.GetProperty("rgb").GetRawText());

        // Takes the path type ids in reverse snapshot order; afterwards the snapshot must list
        // them in exactly that order.
        var order = s.GetProperty("pathTypes").EnumerateArray().Select(p => p.GetProperty("id").GetString()).Reverse().ToArray();
        Ok(GarvivoTools.ReorderPathTypes(order));
        Assert.Equal(order, Snapshot().GetProperty("pathTypes").EnumerateArray().Select(p => p.GetProperty("id").GetString()));
    }

    [Fact]
    public void CategoriesAndCategorySetsColourThortsAndGroups()
    {
        NewLocalSphere();
        var (group, ids) = Thorts("Budget overrun", "Early launch");
        var (other, _) = Thorts("New market");
        var palette = Snapshot().GetProperty("categorySet").GetProperty("categories").EnumerateArray().ToArray();
        // The second and third categories of the set a new sphere starts with, chosen by position
        // only.
        string red = palette[1].GetProperty("id").GetString(), green = palette[2].GetProperty("id").GetString();

        Ok(GarvivoTools.RenameCategory(red, "Risk"));
        // Categories can be given by name ("Risk", right after the rename) or by id, and an
        // unknown name is refused. Setting ids[1] to green after SetCategories replaces its Risk.
        Ok(GarvivoTools.SetCategories(ids, "Risk"));
        Ok(GarvivoTools.SetCategory(ids[1], green));
        Assert.Equal("set_category_failed", Refused(GarvivoTools.SetCategory(ids[0], "No such category")));
        Ok(GarvivoTools.SetGroupCategories(new[] { group, other }, "Risk"));
        // "none" clears the group's category, which the snapshot shows as JSON null.
        Ok(GarvivoTools.SetGroupCategory(other, "none"));
        var s = Snapshot();
        Assert.Equal(red, Thort(s, ids[0]).GetProperty("categoryId").GetString());
        Assert.Equal(green, Thort(s, ids[1]).GetProperty("categoryId").GetString());
        Assert.Equal(red, Group(s, group).GetProperty("categoryId").GetString());
        Assert.Equal(JsonValueKind.Null, Group(s, other).GetProperty("categoryId").ValueKind);

        var blocked = Ok(GarvivoTools.AddCategory("Blocked", 120, 0, 0)).GetProperty("categoryId").GetString();
        Ok(GarvivoTools.RecolourCategory(blocked, 200, 10, 10));
        Ok(GarvivoTools.SetDefaultCategory(blocked));
        s = Snapshot().GetProperty("categorySet");
        Assert.Equal(blocked, s.GetProperty("defaultId").GetString());
        Assert.Contains(s.GetProperty("categories").EnumerateArray(), c => c.GetProperty("name").GetString() == "Blocked" && c.GetProperty("rgb").GetRawText() == """{"r":200,"g":10,"b":10}""");
        // Removing the same category twice: the second call answers no_such_category.
        Ok(GarvivoTools.RemoveCategory(red));
        Assert.Equal("no_such_category", Refused(GarvivoTools.RemoveCategory(red)));

        var status = Ok(GarvivoTools.AddCategorySet("Status")).GetProperty("categorySetId").GetString();
        var owner = Ok(GarvivoTools.AddCategorySet("Owner")).GetProperty("categorySetId").GetString();
        Ok(GarvivoTools.RenameCategorySet(status, "Progress"));
        // The new set is named by its new name "Progress" here and by id in SetCategory. A
        // category from that set shows under otherCategories, keyed by the set's id.
        var done = Ok(GarvivoTools.AddCategory("Done", categorySetId: "Progress")).GetProperty("categoryId").GetString();
        Ok(GarvivoTools.SetCategory(ids[0], "Done", status));
        Ok(GarvivoTools.RemoveCategorySet(owner));
        s = Snapshot();
        // After Owner is removed, only the starting "Colours" set and "Progress" remain, in that
        // order.
        Assert.Equal(new[] { "Colours", "Progress" }, s.GetProperty("categorySets").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        Assert.Equal(done, Thort(s, ids[0]).GetProperty("otherCategories").GetProperty(status).GetString());
    }

    [Fact]
    public void ArrangementsAreCreatedSwitchedRenamedReorderedAndDeleted()
    {
        NewLocalSphere();
        var (group, _) = Thorts("Anchor");
        // The arrangement that is current when the sphere is new.
        var first = Snapshot().GetProperty("arrangementId").GetString();
        var second = Ok(GarvivoTools.CreateArrangement("By theme")).GetProperty("arrangementId").GetString();
        var third = Ok(GarvivoTools.CreateArrangement("Timeline")).GetProperty("arrangementId").GetString();
        Ok(GarvivoTools.SwitchArrangement(second));
        Assert.Equal("no_such_arrangement", Refused(GarvivoTools.SwitchArrangement(Unknown)));
        Ok(GarvivoTools.MoveGroup(group, 0, 1, 0));
        var moved = Location(Group(Snapshot(), group));
        // Switching back to the first arrangement shows the group at its old position, so each
        // arrangement keeps its own group positions.
        Ok(GarvivoTools.SwitchArrangement(first));
        Assert.NotEqual(moved, Location(Group(Snapshot(), group)));

        Ok(GarvivoTools.RenameArrangement(second, "By colour"));
        Ok(GarvivoTools.ReorderArrangements(new[] { second, first, third }));
        Ok(GarvivoTools.DeleteArrangement(third));
        var s = Snapshot();
        // The third arrangement is deleted, the order is second then first, and the first, named
        // "Initial", is current again after the switch back.
        Assert.Equal(new[] { ("By colour", false), ("Initial", true) },
            s.GetProperty("arrangements").EnumerateArray().Select(a => (a.GetProperty("name").GetString(), a.GetProperty("current").GetBoolean())));
    }

    [Fact]
    public void LayoutToolsMoveWhatTheySayAndReport()
    {
        NewLocalSphere();
        var groups = new List<string>();
        var thorts = new List<string[]>();
        // Five groups of three meltetix each.
        for (int i = 0; i < 5; i++)
        {
            var (g, ids) = Thorts("T" + i + " a", "T" + i + " b", "T" + i + " c");
            groups.Add(g);
            thorts.Add(ids);
        }
        // Connects group 0 to the first meltetix of each other group; for i = 1..4, i % 3 picks
        // meltetix 1, 2, 0 and 1 of group 0.
        for (int i = 1; i < 5; i++)
            Ok(GarvivoTools.Connect(thorts[0][i % 3], thorts[i][0], "leads-to"));
        Ok(GarvivoTools.Connect(thorts[1][1], thorts[3][1], "supports"));
        // The six meltetix of groups 0 and 1 get category "red", and the other nine keep theirs,
        // which is why GroupByCategory later yields two groups.
        Ok(GarvivoTools.SetCategories(thorts[0].Concat(thorts[1]).ToArray(), "red"));

        string Groups() => string.Join(";", Snapshot().GetProperty("groups").EnumerateArray().Select(Location));
        string Members(string group) => string.Join(";", Group(Snapshot(), group).GetProperty("meltetixIds").EnumerateArray().Select(id => Location(Thort(Snapshot(), id.GetString()))));
        // Asserts that the tool answers ok and that the watched locations, compared as text,
        // change.
        void Moves(Func<string> where, Func<Task<string>> tool)
        {
            var before = where();
            Ok(tool());
            Assert.NotEqual(before, where());
        }

        Moves(Groups, () => GarvivoTools.Relayout());
        Moves(() => Members(groups[1]), () => GarvivoTools.ArrangeGroup(groups[1], "line"));
        var spread = Groups();
        // Coagulate answers ok but must leave the group locations exactly as they were here.
        Ok(GarvivoTools.Coagulate());
        Assert.Equal(spread, Groups());
        // The star-style arrange reports all five groups as arranged.
        Assert.Equal(5, Ok(GarvivoTools.Arrange(style: "star")).GetProperty("groupsArranged").GetInt32());
        Moves(Groups, () => GarvivoTools.DistributeGroups());
        Moves(Groups, () => GarvivoTools.OptimiseLayout());
        Moves(Groups, () => GarvivoTools.EncircleGroup(groups[0]));
        Assert.Equal("encircle_group_failed", Refused(GarvivoTools.EncircleGroup(Unknown)));
        var untangled = Ok(GarvivoTools.Untangle());
        // Untangle's crossingsAfter must equal the snapshot's pathCrossings, and an untangle
        // limited to an unknown id is refused.
        Assert.Equal(untangled.GetProperty("crossingsAfter").GetInt32(), Snapshot().GetProperty("pathCrossings").GetInt32());
        Assert.Equal("untangle_failed", Refused(GarvivoTools.Untangle(new[] { Unknown })));
        // ArrangeLinks reports that nothing moved for this layout.
        Assert.Equal(0, Ok(GarvivoTools.ArrangeLinks()).GetProperty("moved").GetInt32());
        // Regrouping by category leaves exactly two groups in place of the five.
        Assert.Equal(2, Ok(GarvivoTools.GroupByCategory()).GetProperty("groups").GetInt32());
        Assert.Equal(2, Snapshot().GetProperty("groups").GetArrayLength());
    }

    [Fact]
    public void ThemesAndTheSphereRadiusSetHowItLooks()
    {
        NewLocalSphere();
        Assert.Contains(Ok(GarvivoTools.ListThemes()).GetProperty("themes").EnumerateArray(), t => t.GetProperty("name").GetString() == "Earth");
        // Sets the named theme with its backdrop overridden to black. The current theme then
        // reports that backdrop together with the theme's surface texture.
        Ok(GarvivoTools.SetTheme("Earth", backdropR: 0, backdropG: 0, backdropB: 0));
        Assert.Equal("set_theme_failed", Refused(GarvivoTools.SetTheme("No such theme")));
        var current = Ok(GarvivoTools.ListThemes()).GetProperty("current");
        Assert.Equal("""{"r":0,"g":0,"b":0}""", current.GetProperty("backdrop").GetRawText());
        Assert.Equal("Planets - Earth.jpg", current.GetProperty("surfaceTexture").GetString());

        Ok(GarvivoTools.SetSphereRadius(200));
        // 1000 lies outside the range given in the refusal message, so the radius stays at 200.
        var refused = Answer(GarvivoTools.SetSphereRadius(1000));
        Assert.Equal("radius must be between 40 and 420", refused.GetProperty("error").GetProperty("message").GetString());
        Assert.Equal(200, Snapshot().GetProperty("radius").GetSingle());
    }

    [Fact]
    public void InAppOnlyToolsSayTheyAreNotAvailableHeadless()
    {
        NewLocalSphere();
        var id = Ok(GarvivoTools.AddMeltetix("Look here")).GetProperty("meltetixId").GetString();
        // Each in-app-only tool answers an error whose message says it is not available headless.
        foreach (var tool in new[] { GarvivoTools.PlayTrip("trip"), GarvivoTools.NavigateTo(id), GarvivoTools.SetWorkingMode("think"),
                     GarvivoTools.PointAtMeltetix(id, "Type here"), GarvivoTools.ClearCallout(), GarvivoTools.TellAi("hello") })
            Assert.Contains("not available headless", Answer(tool).GetProperty("error").GetProperty("message").GetString());
        // FrameStats and OnboardingTest answer ok, but their result text starts with
        // "unsupported:".
        Assert.StartsWith("unsupported:", Ok(GarvivoTools.FrameStats()).GetString());
        Assert.StartsWith("unsupported:", Ok(GarvivoTools.OnboardingTest("state")).GetString());
        // The engine still answers normally after these refusals.
        Ok(GarvivoTools.SetMeltetixText(id, "Still answering"));
    }

    [Fact]
    public void AChangeToAnOpenCloudSphereIsPushedAsSphereChanged()
    {
        var sphereId = NewCloudSphere("Pushed");
        var events = new List<JsonElement>();
        // Events are added under the same lock that the polling loop reads under.
        Action<JsonElement> seen = e => { lock (events) events.Add(e); };
        // The bridge is shared by every test, so the handler is removed in finally; otherwise
        // later tests would keep adding to this list.
        GarvivoBridge.Instance.Event += seen;
        try
        {
            var id = Ok(GarvivoTools.AddMeltetix("Announced")).GetProperty("meltetixId").GetString();
            JsonElement announced = default;
            // Polls every 100 ms for up to 10 s for an event whose sphere contains the new id. If
            // none arrives, announced stays Undefined and GetProperty below throws, failing the
            // test.
            for (var until = DateTime.UtcNow.AddSeconds(10); announced.ValueKind == JsonValueKind.Undefined && DateTime.UtcNow < until; Thread.Sleep(100))
                lock (events)
                    announced = events.FirstOrDefault(e => e.GetProperty("sphere").GetProperty("thorts").EnumerateArray().Any(t => t.GetProperty("id").GetString() == id));
            // The event must be named sphere_changed and carry the open sphere's id.
            Assert.Equal(("sphere_changed", sphereId), (announced.GetProperty("event").GetString(), announced.GetProperty("sphereId").GetString()));
        }
        finally { GarvivoBridge.Instance.Event -= seen; }
    }

    [Fact]
    public void SomeoneElsesSphereIsReadOnlyButJourneysMayBeAuthored()
    {
        // The first call makes "Shared garden" under one account. The second call signs in a new
        // account, so that sphere now belongs to someone else.
        NewCloudSphere("Shared garden");
        NewCloudSphere("Mine");
        // Public search finds the sphere by name, and its sphereId opens it for the second
        // account.
        var theirs = Ok(GarvivoTools.SearchSpheres("Shared garden", "public")).GetProperty("results")[0].GetProperty("sphereId").GetString();
        Ok(GarvivoTools.OpenSphere(theirs));
        Assert.True(Snapshot().GetProperty("isReadOnly").GetBoolean());
        // Edits and layout are refused with read_only_sphere, yet creating a trip still succeeds.
        Assert.Equal("read_only_sphere", Refused(GarvivoTools.AddMeltetix("Not mine")));
        Assert.Equal("read_only_sphere", Refused(GarvivoTools.Relayout()));
        Ok(GarvivoTools.CreateTrip("A tour of their garden"));
    }
}
