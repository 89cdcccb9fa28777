/*
 * Checks the sphere model through whole cycles: protobuf save and load, undo and redo from the
 * transaction log, one copy's change merged into another copy, the saved flag, and repair of a
 * meltetix with no group. The helpers build a sphere, add a group of two thorts, and commit
 * tracked changes the way the app does. Each test then checks the result on the loaded or merged
 * copy.
 */
using Garvivo.Concepts;
using Microsoft.Xna.Framework;
using ProtoBuf.Meta;
using Xunit;

namespace Garvivo.Concepts.Tests;

public class ThoughtsTests
{
    /// <summary>
    /// A static constructor runs once, before any test touches ProtoMessageManager, so every
    /// serialize and deserialize uses the same type model.
    /// </summary>
    static ThoughtsTests()
    {
        // As the program does at start (HeadlessEngine).
        ProtoMessageManager.SetTypeModel(RuntimeTypeModel.Default);
    }

    // A new sphere as 004 opens one: the default reader loaded into a Thoughts.
    private static Thoughts NewSphere()
        => new Thoughts(Thoughts.NewDefault(80f, false, Thoughts.NewContainer().Theme, "test"), false, false);

    private static byte[] Bytes<T>(T value)
    {
        using var ms = new MemoryStream();
        ProtoMessageManager.Serialize(ms, value);
        return ms.ToArray();
    }

    private static T Read<T>(byte[] data)
    {
        using var ms = new MemoryStream(data);
        return ProtoMessageManager.Deserialize<T>(ms);
    }

    /// <summary>
    /// The group is placed first. Its two members sit at x = -4.33 and x = 4.33 in the current
    /// arrangement, one on each side of it. Callers get all three back so they can edit them or
    /// find them again by Guid.
    /// </summary>
    private static (MeltetixGroup group, Meltetix a, Meltetix b) AddGroupOfTwo(Thoughts thoughts)
    {
        var arr = thoughts.CurrentArrangement;
        var group = new MeltetixGroup(arr);
        group.SetLocationNormalizing(Vector3.Forward, false);
        var a = Meltetix.Create(group);
        a.SetLocation(arr.Guid, new Vector2(-4.33f, 0), false);
        a.Text = "alpha";
        var b = Meltetix.Create(group);
        b.SetLocation(arr.Guid, new Vector2(4.33f, 0), false);
        b.Text = "beta";
        group.Text = "Greek";
        return (group, a, b);
    }

    // Commit as SphereSession.Commit does: the tracked changes become one log entry.
    private static TransactionLogEntry Commit(TransactionLog log)
    {
        // GetTransaction turns both trackers' pending changes into one entry. Clearing the
        // trackers right after means the next Commit holds only later changes.
        var entry = ChangeTracker.GetTransaction(log.MainChanges, log.DeletedChanges);
        log.MainChanges.ClearChangesets();
        log.DeletedChanges.ClearChangesets();
        // An empty entry is returned to the caller but never added to the log.
        if (entry.ChangeSet.Count > 0)
            log.Add(entry, true, false);
        return entry;
    }

    [Fact]
    public void SphereSavedAndLoadedIsUnchanged()
    {
        var thoughts = NewSphere();
        var (group, a, b) = AddGroupOfTwo(thoughts);
        var catSet = thoughts.CurrentCategorySet;
        var cat = thoughts.CategoryAdd(catSet, Guid.NewGuid());
        thoughts.CategoryRename(cat, "Risk");
        thoughts.CategoryChangeBackColor(cat, Color.Red);     // as SphereSession.AddCategory colours a new category
        thoughts.CategoryChangeTextColor(cat, Color.Black);
        thoughts.CategoryChangeImportantTextColor(cat, Color.Red);
        a.AppliedCategorySets.Find(o => o.CategorySet == catSet.Guid).SelectedCategory = cat.Guid;
        var pathType = thoughts.PathTypes[0].Guid;
        thoughts.CurrentArrangement.PathStepAdd(pathType, a.Guid, b.Guid);

        byte[] saved = Bytes(thoughts.Serialize(false, false));
        var loaded = new Thoughts(Read<ThoughtsReader>(saved), false, false);

        var la = loaded.Thorts.Single(o => o.Guid == a.Guid);
        Assert.Equal("alpha", la.Text);
        Assert.Equal(cat.Guid, la.AppliedCategorySets.Single(o => o.CategorySet == catSet.Guid).SelectedCategory);
        var lg = loaded.CurrentArrangement.Groups.Single(o => o.Guid == group.Guid);
        Assert.Equal("Greek", lg.Text);
        Assert.Equal(group.Location, lg.Location);
        Assert.Equal(2, lg.Thorts.Count);
        Assert.Contains(loaded.CurrentArrangement.PathSteps, o => o.BeginGuid == a.Guid && o.GotoGuid == b.Guid && o.PathTypeGuid == pathType);
        // Saving the loaded copy again must give the same bytes, so loading neither loses nor adds
        // data.
        Assert.Equal(saved, Bytes(loaded.Serialize(false, false)));
    }

    [Fact]
    public void UndoAndRedoOfATextChange()
    {
        var thoughts = NewSphere();
        var log = new TransactionLog(thoughts, Thoughts.NewSecondaryContainer());
        var (_, a, _) = AddGroupOfTwo(thoughts);
        // The setup is committed first, so the next entry holds only the text change.
        Commit(log);

        a.Text = "gamma";
        var edit = Commit(log);

        log.Reverse(edit);
        Assert.Equal("alpha", a.Text);
        // Reversing an entry is itself a tracked change. Committing it gives the undo entry, and
        // reversing that entry again is the redo.
        var undo = Commit(log);
        log.Reverse(undo);
        Assert.Equal("gamma", a.Text);
    }

    [Fact]
    public void ChangeSentOverTheWireAppliesOnAnotherCopy()
    {
        var mine = NewSphere();
        var (group, a, _) = AddGroupOfTwo(mine);
        var theirs = new Thoughts(Read<ThoughtsReader>(Bytes(mine.Serialize(false, false))), false, false);
        var myLog = new TransactionLog(mine, Thoughts.NewSecondaryContainer());
        var theirLog = new TransactionLog(theirs, Thoughts.NewSecondaryContainer());

        a.Text = "gamma";
        group.SetLocationNormalizing(Vector3.Right, false);
        // The entry goes through protobuf and back, as it would over the network, before the other
        // copy merges it.
        var sent = Read<TransactionLogEntry>(Bytes(Commit(myLog)));
        theirLog.ApplyMerge(sent, true);

        Assert.Equal("gamma", theirs.Thorts.Single(o => o.Guid == a.Guid).Text);
        Assert.Equal(group.Location, theirs.CurrentArrangement.Groups.Single(o => o.Guid == group.Guid).Location);
    }

    [Fact]
    public void SelectingDoesNotMarkUnsavedButEditingDoes()
    {
        var thoughts = NewSphere();
        var log = new TransactionLog(thoughts, Thoughts.NewSecondaryContainer());
        var (_, a, _) = AddGroupOfTwo(thoughts);
        Commit(log);
        // Once the flag is set by hand, any later tracked change must clear it.
        log.MainChanges.IsSaved = true;

        a.Selected = true;
        Assert.True(log.MainChanges.IsSaved);

        a.Text = "gamma";
        Assert.False(log.MainChanges.IsSaved);
    }

    [Fact]
    public void AMeltetixInNoGroupLoadsIntoAGroup()
    {
        var thoughts = NewSphere();
        AddGroupOfTwo(thoughts);
        var reader = Read<ThoughtsReader>(Bytes(thoughts.Serialize(false, false)));
        var orphan = new SerializableMeltetix { Guid = Guid.NewGuid(), Text = "orphan" };
        // The orphan gets a location in every arrangement but belongs to no group, so loading has
        // to place it in one.
        foreach (var arrangement in reader.Arrangements.Keys)
            orphan.Locations[arrangement] = new SerializableVector2(Vector2.Zero);
        reader.Thorts.Add(orphan);

        var loaded = new Thoughts(reader, false, false);

        var meltetix = loaded.Thorts.Single(o => o.Guid == orphan.Guid);
        Assert.NotNull(meltetix.ArrangementData[loaded.CurrentArrangement.Guid].CurrentGroup);
    }

    [Fact]
    public void AMoveFromAnotherCopyIntoAGroupMergedHereLandsInTheMergedGroup()
    {
        var mine = NewSphere();
        var myLog = new TransactionLog(mine, Thoughts.NewSecondaryContainer());
        var (merged, a, b) = AddGroupOfTwo(mine);
        var (into, _, _) = AddGroupOfTwo(mine);
        // The three groups are moved apart so each has its own location.
        into.SetLocationNormalizing(Vector3.Right, false);
        var (from, moved, _) = AddGroupOfTwo(mine);
        from.SetLocationNormalizing(Vector3.Left, false);
        Commit(myLog);
        var theirs = new Thoughts(Read<ThoughtsReader>(Bytes(mine.Serialize(false, false))), false, false);
        var theirLog = new TransactionLog(theirs, Thoughts.NewSecondaryContainer());
        // Loading the copy can itself record changes. Committing them here keeps the entry sent
        // later down to the one move.
        Commit(theirLog); // what loading the copy changed
        var arr = mine.CurrentArrangement.Guid;

        // On their copy, moved joins the group that will soon be emptied here.
        theirs.Thorts.Single(o => o.Guid == moved.Guid).ArrangementData[arr].CurrentGroup = theirs.CurrentArrangement.Groups.Single(o => o.Guid == merged.Guid);
        var sent = Read<TransactionLogEntry>(Bytes(Commit(theirLog)));
        // Meanwhile, here, the group's members move into another, which merges it away.
        a.ArrangementData[arr].CurrentGroup = into;
        b.ArrangementData[arr].CurrentGroup = into;
        // Now merged has no members on this side. The remote entry is added after this, so its
        // target group has already been merged away here.
        Commit(myLog);
        myLog.Add(sent, false, true);

        // The move is expected to follow the merge and land in the group that took over merged's
        // members.
        Assert.Same(into, moved.ArrangementData[arr].CurrentGroup);
    }
}
