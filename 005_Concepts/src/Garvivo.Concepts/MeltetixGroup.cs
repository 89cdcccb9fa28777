using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts;

/// <summary>
/// A group of members sharing one tangent plane on the arrangement sphere, with key nodes covering
/// them and an outside-node point where the name is anchored.
/// </summary>
public class MeltetixGroup : MeltetixGroupLite, IKeyNode, IPathNode
{
    private bool _forceTextArea;
    private bool _hasReachedEquilibrium;
    private bool _isBeingDragged;
    private bool _isGroupDragged;
    private readonly List<OutsideNodePoint> _onPs = [];
    private Color _color;
    private Color _colorImportantText;
    private Color _colorText;
    public OutsideNodePoint BestOnp;
    internal List<MeltetixGroup> DragAffectedGroups = [];
    internal bool IsDragPushed;
    /// <summary>
    /// Reset to 150 every time HasReachedEquilibrium is assigned.
    /// </summary>
    internal int GiveUpCounter = 150;
    public List<KeyNodeEntry> KeyNodes = [];
    public Matrix RelativeRotationFromGroupCentre;
    internal bool TouchingLocationsDirty = true;
    public List<AppliedCategorySet> AppliedCategorySets = [];
    internal EventHandler<CategorySelectedEventArgs> OurHandleSelectedCategoryChanged;
    internal Vector3 StoredLocation;
    internal Vector3 StoredUpVector;
    internal bool MovedManually;

    internal MeltetixGroup(Arrangement arrangement, Guid guid) : base(arrangement, guid)
    {
        // An empty GUID is rejected even when passed explicitly.
        if (guid == Guid.Empty) throw new BadThoughtsException("Attempting to construct a group with an empty GUID");
        // One stored delegate is used for every += and -=, so unsubscribing removes the same
        // handler that was added.
        OurHandleSelectedCategoryChanged = HandleSelectedCategoryChanged;
    }

    public MeltetixGroup(Arrangement arrangement) : this(arrangement, Guid.NewGuid())
    {
    }

    public MeltetixGroup DraggingInPlaneOfGroup { get; private set; }

    public List<PathStep> PathsIncoming { get; } = [];

    public List<PathStep> PathsOutgoing { get; } = [];

    public bool IsBeingDragged
    {
        get => _isBeingDragged;
        set
        {
            if (_isBeingDragged == value) return;
            _isBeingDragged = value;
            if (value)
            {
                Arrangement.DraggingGroups.Add(this);
            }
            else
            {
                // Shouldn't be only if no-one's dragging it, but only if no-one's
                // dragging with-in its new plane also.  Which we need to find out
                // by scanning.
                foreach (MeltetixGroup tg in DragAffectedGroups)
                {
                    // A pushed group is released only if no other group still lists it as
                    // drag-affected.
                    if (!Arrangement.Groups.Exists(o => o != this && o.DragAffectedGroups.Contains(tg)))
                        tg.IsDragPushed = false;
                }
                DragAffectedGroups.Clear();
                Arrangement.DraggingGroups.Remove(this);
                IsGroupDragged = false;
                IsBeingDraggedOnHorizon = false;
            }
        }
    }

    public bool IsGroupDragged
    {
        get => _isGroupDragged;
        set
        {
            if (_isGroupDragged == value) return;
            _isGroupDragged = value;
            // Only switching on releases the drag-affected groups; switching off does nothing
            // more.
            if (!value) return;
            foreach (MeltetixGroup tg in DragAffectedGroups)
            {
                if (!Arrangement.Groups.Exists(o => o != this && o.DragAffectedGroups.Contains(tg)))
                    tg.IsDragPushed = false;
            }
            DragAffectedGroups.Clear();
        }
    }

    public bool IsBeingDraggedOnHorizon { get; set; }

    public override string Text
    {
        get => base.Text;
        set
        {
            // The limit is on UTF-8 bytes, not characters, and is checked before the name changes.
            if (System.Text.Encoding.UTF8.GetByteCount(value) > Thoughts.SizeLimitNames)
                throw new BadThoughtsException("Changing MeltetixGroup to have too long a name.");
            string old = base.Text;
            base.Text = value;
            // An empty group not yet in Arrangement.Groups raises no GroupRename.
            if (Thorts.Count == 0 && !Arrangement.Groups.Contains(this)) return;
            Arrangement.Thoughts.GroupRename(this, old);
        }
    }

    public bool ForceTextArea
    {
        get => _forceTextArea;
        set
        {
            if (value == _forceTextArea) return;
            _forceTextArea = value;
            // Only an unnamed group's layout depends on this flag, so a rename is raised with the
            // unchanged text.
            if (Thorts.Count > 0 && string.IsNullOrEmpty(Text))
                Arrangement.Thoughts.GroupRename(this, Text);
        }
    }

    internal bool HasReachedEquilibrium
    {
        get => _hasReachedEquilibrium;
        set
        {
            _hasReachedEquilibrium = value;
            GiveUpCounter = 150;
        }
    }

    public Vector3 Location { get; private set; } //position of the group centre on the sphere surface.
    public Vector3 UpVector { get; private set; } //Up vector direction (tangent to the sphere surface)

    Vector2 IKeyNode.NodeLocation => Vector2.Zero;

    public Matrix TextDrawOffsetMatrix => Matrix.Identity;

    public object Data { get; set; }

    public bool Selected
    {
        get
        {
            // An empty group reports Selected as true.
            foreach (MeltetixArrangementData data in Thorts)
            {
                if (!data.Meltetix.Selected)
                    return false;
            }

            return true;
        }
        set
        {
            foreach (MeltetixArrangementData data in Thorts)
                data.Meltetix.Selected = value;
        }
    }

    public bool HasCategoryColor { get; private set; }

    public Color Color => _color;
    public Color ColorText => _colorText;
    public Color ColorImportantText => _colorImportantText;

    internal void UpdateColors()
    {
        // Colours come from the category selected in the currently active category set.
        CategorySet currentSet = Arrangement.Thoughts?.CurrentCategorySetInternal;
        Category selected = null;
        if (currentSet != null)
        {
            foreach (AppliedCategorySet applied in AppliedCategorySets)
            {
                // Only the first applied set matching the active category set is used; no
                // selection leaves HasCategoryColor false and the old colour fields untouched.
                if (applied.CategorySet != currentSet.Guid) continue;
                Guid selectedGuid = applied.SelectedCategory;
                if (selectedGuid != Guid.Empty)
                    selected = currentSet.Categories.Find(o => o.Guid == selectedGuid);
                break;
            }
        }

        if (selected == null)
        {
            HasCategoryColor = false;
            return;
        }

        HasCategoryColor = true;
        _color = selected.Color;
        _colorText = selected.ColorText;
        _colorImportantText = selected.ColorImportantText;
    }

    private void HandleSelectedCategoryChanged(object sender, CategorySelectedEventArgs e)
    {
        Thoughts updateRoot = Arrangement.Thoughts;
        if (updateRoot == null) return;
        // The subscription moves from the previously selected category to the newly selected one;
        // colours are refreshed even when the selection did not change.
        if (e.SelectedCategory.Before != e.SelectedCategory.After)
        {
            if (e.SelectedCategory.Before != Guid.Empty && updateRoot.CategorySets != null)
            {
                Category beforeSlotTarget = FindCategory(updateRoot, e.CategorySet, e.SelectedCategory.Before);
                if (beforeSlotTarget != null)
                    beforeSlotTarget.SelectedCategoryChanged -= OurHandleSelectedCategoryChanged;
            }
            updateRoot.MeltetixGroupCategoryChange(this, e.CategorySet, e.SelectedCategory.Before,
                e.SelectedCategory.After);
            if (e.SelectedCategory.After != Guid.Empty && updateRoot.CategorySets != null)
            {
                Category target = FindCategory(updateRoot, e.CategorySet, e.SelectedCategory.After);
                if (target != null)
                    target.SelectedCategoryChanged += OurHandleSelectedCategoryChanged;
            }
        }

        UpdateColors();
    }

    /// <summary>Looks up a category by set and category GUID in <paramref name="thoughts" />' categories.</summary>
    private static Category FindCategory(Thoughts thoughts, Guid catSetGuid, Guid catGuid)
    {
        CategorySet cs = thoughts.CategorySets?.Find(o => o.Guid == catSetGuid);
        return cs?.Categories.Find(o => o.Guid == catGuid);
    }

    internal void AddNewAppliedCategorySet(CategorySet c) => AddMissingAppliedCategorySets([c]);

    internal void AddMissingAppliedCategorySets(List<CategorySet> categorySets)
    {
        foreach (CategorySet cs in categorySets)
        {
            AppliedCategorySet ac = null;
            for (int i = 0; i < AppliedCategorySets.Count; i++)
            {
                if (AppliedCategorySets[i].CategorySet == cs.Guid) { ac = AppliedCategorySets[i]; break; }
            }
            // Only missing sets are added, each starting with no selected category; existing
            // selections are kept.
            if (ac == null)
            {
                ac = new AppliedCategorySet(cs.Guid, Guid.Empty);
                AppliedCategorySets.Add(ac);
                ac.SelectedCategoryChanged += OurHandleSelectedCategoryChanged;
            }
        }
    }

    internal static MeltetixGroup CreateDraggingInPlane(MeltetixGroupLite groupLite, MeltetixGroup draggedFromGroup)
    {
        MeltetixGroup ret = new MeltetixGroup(groupLite.Arrangement, Guid.NewGuid());
        // Set first so the new group is already in DraggingGroups when members move into it.
        ret.IsBeingDragged = true;
        ret.DraggingInPlaneOfGroup = draggedFromGroup;
        ret.DragAffectedGroups.Add(draggedFromGroup);
        ret.CopyOrderOfThorts(groupLite);
        ret.Text = groupLite.Text;
        // The new group takes the dragged-from group's exact plane, so SharesPlaneWith holds and
        // member 2D locations stay valid without rebasing.
        ret.SetLocationPrecalculated(draggedFromGroup.Location, draggedFromGroup.UpVector, false, false);
        // swapping the group via the dictionary puts the atoms allegedly within it into a different
        // group to the one they were part of, but as they were not really within it (just without an
        // entry in the dictionary to say which group they were in) this will be fixed when the drag
        // ends, position changes get updated etc.
        foreach (MeltetixArrangementData t in groupLite.Thorts)
        {
            t.CurrentGroup = ret;
            // Reapplying the same location marks the move as manual and raises a move event under
            // the new group.
            t.SetLocation(t.Location, false);
        }

        ret.CopyAppliedCategoriesFrom(draggedFromGroup);
        return ret;
    }

    internal static MeltetixGroup Create(MeltetixGroupLite groupLite, Guid guid)
    {
        MeltetixGroup ret = new MeltetixGroup(groupLite.Arrangement, guid);
        ret.CopyOrderOfThorts(groupLite);
        ret.Text = groupLite.Text;
        // The new plane is fixed before members are rebased, since RebaseLocation maps into it.
        ret.SetLocationNormalizing(groupLite.MeanLocation3D(), false);
        // Captured before the loop, which reassigns every member's group.
        MeltetixGroup changeFromGroup = groupLite.Thorts.Count > 0 ? groupLite.Thorts[0].CurrentGroup : null;
        foreach (MeltetixArrangementData tad in groupLite.Thorts)
        {
            // Computed before CurrentGroup changes, because it needs the member's previous group
            // plane.
            Vector2 loc = RebaseLocation(tad.CurrentGroup, ret, tad.Location);
            tad.CurrentGroup = ret;
            tad.SetLocation(loc, false);
        }

        ret.CopyAppliedCategoriesFrom(changeFromGroup);
        return ret;
    }

    internal static MeltetixGroup Create(MeltetixGroupLite groupLite)
    {
        return Create(groupLite, Guid.NewGuid());
    }

    /// <summary>
    ///     Create a blank MeltetixGroup, to take remaining thorts that are currently single-meltetix groups.
    /// </summary>
    /// <param name="arrangement">Arrangement containing the thorts</param>
    /// <param name="thorts">List of Thorts, as currently part of single-meltetix groups, to form a new group</param>
    public static MeltetixGroup Create(Arrangement arrangement, List<Meltetix> thorts)
    {
        var ret = new MeltetixGroup(arrangement, Guid.NewGuid());
        foreach (var t in thorts)
        {
            var tad = t.ArrangementData[ret.Arrangement.Guid];
            tad.CurrentGroup = ret;
        }

        return ret;
    }

    // serialized thought members are located 3d on sphere,
    // will need to be distorted to place into plane
    public static MeltetixGroup Create(Arrangement arrangement, SerializableMeltetixGroup serializedGroup,
        bool silentCategories = false)
    {
        MeltetixGroup group =
            new MeltetixGroup(arrangement,
                serializedGroup.Guid != Guid.Empty ? serializedGroup.Guid : Guid.NewGuid());
        foreach (Guid id in serializedGroup.Thorts)
        {
            // Serialized ids with no matching Meltetix are skipped.
            var t = group.Arrangement.Thoughts.Thorts.Find(o => o.Guid == id);
            if (t != null)
            {
                var tad = t.ArrangementData[group.Arrangement.Guid];
                tad.CurrentGroup = group;
            }
        }

        group.Text = serializedGroup.Text;
        if (serializedGroup.AppliedCategorySets != null)
        {
            foreach (SerializableAppliedCategorySet sAppCatSet in serializedGroup.AppliedCategorySets)
            {
                // Entries without a selected category are ignored.
                if (sAppCatSet.Value?.Selected == null) continue;
                AppliedCategorySet selected =
                    group.AppliedCategorySets.Find(o => o.CategorySet == sAppCatSet.Guid);
                if (selected == null)
                {
                    selected = new AppliedCategorySet(sAppCatSet.Guid, Guid.Empty);
                    group.AppliedCategorySets.Add(selected);
                    selected.SelectedCategoryChanged += group.OurHandleSelectedCategoryChanged;
                }

                if (silentCategories)
                    selected.SetSelectedCategorySilently(sAppCatSet.Value.Selected.Guid);
                else
                    selected.SelectedCategory = sAppCatSet.Value.Selected.Guid;
            }
        }

        group.UpdateColors();
        // Assigned directly, skipping the validation and normalising of the setters; the GroupMove
        // that follows reports a zero previous location and up vector as automatic.
        group.Location = serializedGroup.Location.ToVector3();
        group.UpVector = serializedGroup.UpVector.ToVector3();
        arrangement.Thoughts.GroupMove(group, new Pair<Vector3, Vector3>(Vector3.Zero, Vector3.Zero), true);
        return group;
    }

    // moves the MeltetixGroup, effectively adjusting the upvector to point
    // the same way it was pointing before
    public void SetLocationPrecalculated(Vector3 location, Vector3 upVector)
    {
        SetLocationPrecalculated(location, upVector, false, false);
    }

    // moves the MeltetixGroup, effectively adjusting the upvector to point
    // the same way it was pointing before
    // @suppressEvent is true iff we're constructing the group.  We need the location to
    // get set but don't want the GroupMove to then be raised as persistence will save it twice.
    internal void SetLocationPrecalculated(Vector3 location, Vector3 upVector, bool automatic, bool suppressEvent)
    {
        if (float.IsNaN(location.X) || float.IsNaN(location.Y))
            throw new BadThoughtsException("Setting location including NaNs.");
        if (float.IsNaN(upVector.X) || float.IsNaN(upVector.Y))
            throw new BadThoughtsException("Setting up vector including NaNs.");
        // The up vector must be unit length (squared length within 0.1 of 1) or zero; zero is used
        // for an emptied group.
        if (upVector != Vector3.Zero && Math.Abs(upVector.LengthSquared() - 1.0f) > 0.1f)
            throw new BadThoughtsException("Setting non-unit, non-zero up vector");
        var prevLocation = Location;
        Location = location;
        var prevUpVector = UpVector;
        UpVector = upVector;
        if (!automatic) MovedManually = true;
        TouchingLocationsDirty = true;
        if (!automatic) HasReachedEquilibrium = false;

        if (Arrangement.Thoughts != null && !suppressEvent)
            Arrangement.Thoughts.GroupMove(this, new Pair<Vector3, Vector3>(prevLocation, prevUpVector), automatic);
    }

    // moves the MeltetixGroup, at the same time normalising the group
    // position vector to be of magnitude Radius as well as moving the upvector
    // to be as close as possible to the previous up vector.
    public void SetLocationNormalizing(Vector3 newLocation, bool automatic)
    {
        SetLocationNormalizing(newLocation, UpVector, automatic);
    }

    // moves the MeltetixGroup, at the same time normalising the group
    // position vector to be of magnitude Radius, and the up vector to be normalised
    // and at 90° to the group position vector.
    public void SetLocationNormalizing(Vector3 newLocation, Vector3 newUpVector, bool automatic)
    {
        SetLocationNormalizing(newLocation, newUpVector, automatic, false);
    }

    // moves the MeltetixGroup, at the same time normalising the group
    // position vector to be of magnitude Radius, and the up vector to be normalised
    // and at 90° to the group position vector.
    internal void SetLocationNormalizing(Vector3 newLocation, bool automatic, bool suppressEvent)
    {
        SetLocationNormalizing(newLocation, UpVector, automatic, suppressEvent);
    }

    // moves the MeltetixGroup, at the same time normalising the group
    // position vector to be of magnitude Radius, and the up vector to be normalised
    // and at 90° to the group position vector.
    // @suppressEvent is true iff we're constructing the group.  We need the location to
    // get set but don't want the GroupMove to then be raised as persistence will save it twice.
    internal void SetLocationNormalizing(Vector3 newLocation, Vector3 newUpVector, bool automatic,
        bool suppressEvent)
    {
        var snapped = Vector3.Normalize(newLocation) * Arrangement.Radius;
        var groupDirection = snapped / Arrangement.Radius;
        var resultUpVector = newUpVector;
        if (resultUpVector == Vector3.Zero)
            resultUpVector = Vector3.Dot(groupDirection, Vector3.Up) > 0.5 ? Vector3.Forward : Vector3.Up;

        // Projects out the radial part. Example: direction (0,1,0) with up (0,0.6,0.8) leaves
        // (0,0,0.8), normalised to (0,0,1).
        resultUpVector = Vector3.Normalize(resultUpVector - groupDirection * Vector3.Dot(groupDirection, resultUpVector));
        if (float.IsNaN(resultUpVector.X) || float.IsNaN(resultUpVector.Y))
            throw new BadThoughtsException("Setting up vector including NaNs, given location " +
                                         newLocation +
                                         " and base upvector " + newUpVector);
        SetLocationPrecalculated(snapped, resultUpVector, automatic, suppressEvent);
    }

    // Switches a MeltetixGroup into the dragging in X-Y plane state
    public void SwitchIn(MeltetixGroup draggingInPlaneOfGroup)
    {
        DraggingInPlaneOfGroup = draggingInPlaneOfGroup;
        Vector3 prev = Location;
        Vector3 prevUp = UpVector;
        // If cancelled, don't do the rebase.
        if (Arrangement.Thoughts.RaiseChanged(ThoughtsChangeType.ThortsSwitchedIn, this)) return;
        RebaseOntoPlaneOf(draggingInPlaneOfGroup, prev, prevUp);
    }

    /// <summary>
    ///     Recomputes each meltetix's 2D local position to lie on <paramref name="target" />' group plane,
    ///     preserving each meltetix's 3D world position. No-op when the target is null, the group is empty,
    ///     or the plane is already shared. Reads the thorts' 3D world positions under the CURRENT plane
    ///     (prevLocation/prevUpVector) and writes their 2D coordinates under the target's plane.
    /// </summary>
    private void RebaseOntoPlaneOf(MeltetixGroup target, Vector3 prevLocation, Vector3 prevUpVector)
    {
        if (target == null || Thorts.Count == 0) return;
        // An identical plane needs no rebase.
        if (Location == target.Location && UpVector == target.UpVector) return;
        RebaseOnto(target.Location, target.UpVector, prevLocation, prevUpVector);
    }

    /// <summary>
    ///     Recomputes each member meltetix's 2D local position to lie on the given plane (location/upVector),
    ///     preserving each meltetix's position on the sphere surface as computed from the previous plane.
    /// </summary>
    private void RebaseOnto(Vector3 location, Vector3 upVector, Vector3 prevLocation, Vector3 prevUpVector)
    {
        SphereSurfaceLocationRules rules = new SphereSurfaceLocationRules();
        // Surface directions are read under the old plane before SetLocationPrecalculated replaces
        // it, then mapped back under the new one.
        Vector3[] surfaceDirs = new Vector3[Thorts.Count];
        for (int i = 0; i < Thorts.Count; i++)
            surfaceDirs[i] = rules.GetSurfaceDirection(Thorts[i].Location, prevLocation, prevUpVector,
                Arrangement.Radius);
        SetLocationPrecalculated(location, upVector, false, false);
        for (int i = 0; i < Thorts.Count; i++)
            Thorts[i].SetLocation(MapSphereSurfaceTo2D(surfaceDirs[i]), false);
    }

    // Switches a MeltetixGroup into the normal state
    public void SwitchOut()
    {
        Arrangement.Thoughts.RaiseChanged(ThoughtsChangeType.ThortsSwitchedOut, this);
        if (DraggingInPlaneOfGroup != null) DraggingInPlaneOfGroup = null;
    }

    internal void MoveOntoPlaneOf(MeltetixGroup target)
    {
        RebaseOntoPlaneOf(target, Location, UpVector);
    }

    // Re-surface centre: re-aim the group plane so its radial direction
    // tracks the mean 3D surface location of its child thorts, rebasing each child onto the
    // new plane so their world positions are preserved.
    // No-op for empty groups or when the mean direction is degenerate.
    internal void RecentreOnThorts()
    {
        if (Thorts.Count == 0) return;
        Vector3 sum = Vector3.Zero;
        for (int i = 0; i < Thorts.Count; i++)
            sum += Map2DToSphereSurface(Thorts[i].Location);
        // Members spread so their directions cancel (squared sum under 1e-4) give no usable
        // centre.
        if (sum.LengthSquared() < 1e-4f) return;
        Vector3 newLocation = Vector3.Normalize(sum);
        Vector3 newUp = Vector3.Normalize(UpVector - newLocation * Vector3.Dot(newLocation, UpVector));
        // NaN here means the old up vector was parallel to the new centre direction.
        if (float.IsNaN(newUp.X)) return;
        RebaseOnto(newLocation * Arrangement.Radius, newUp, Location, UpVector);
    }

    public override SerializableMeltetixGroup Serialize()
    {
        SerializableMeltetixGroup ret = base.Serialize();
        ret.Location = new SerializableVector3(Location);
        ret.UpVector = new SerializableVector3(UpVector);
        ret.AppliedCategorySets = new List<SerializableAppliedCategorySet>
        {
            Capacity = AppliedCategorySets.Count
        };
        foreach (AppliedCategorySet cs in AppliedCategorySets) ret.AppliedCategorySets.Add(cs.Serialize());
        return ret;
    }

    // Seed this group's applied categories from another group's selections,
    // skipping category sets this group doesn't have.
    private void CopyAppliedCategoriesFrom(MeltetixGroup other)
    {
        if (other == null) return;
        foreach (AppliedCategorySet theirs in other.AppliedCategorySets)
        {
            if (theirs.SelectedCategory == Guid.Empty) continue;
            AppliedCategorySet ours = AppliedCategorySets.Find(o => o.CategorySet == theirs.CategorySet);
            if (ours != null) ours.SelectedCategory = theirs.SelectedCategory;
        }
    }

    /// <summary>Form the group according to the provided groups</summary>
    /// <param name="groups">The groups to regroup</param>
    /// <param name="targetLocations">Optional list to set the desired results locations</param>
    public static void Regroup(List<MeltetixGroup> groups, List<Vector3> targetLocations = null)
    {
        if (targetLocations != null && groups.Count != targetLocations.Count)
            throw new BadThoughtsException("Trying to regroup with target location list length different to groups list length.");

        List<MeltetixGroup> groupsCopy = new List<MeltetixGroup>(groups);

        foreach (MeltetixGroup tg in groupsCopy)
        {
            if (tg.Thorts.Count < 1) continue;

            // Dragged groups are never reformed; a log line is written only when their mean is
            // over 5 units (25 squared) from the origin.
            if (tg.IsBeingDragged)
            {
                // Never reform a group while it is being dragged; log and skip it.
                Vector2 held = tg.MeanLocation();
                if (held.LengthSquared() > 25f)
                    Trace.WriteLine($"REGROUP-HELD-SKIPPED group={tg.Guid.ToString().Substring(0, 8)} thorts={tg.Thorts.Count} offset={held.Length():0.0}");
                continue;
            }

            // Touching lists are rebuilt and assignment flags cleared before the flood fill.
            tg.ResetGroupMemberTouchingLists();
            foreach (MeltetixArrangementData tad in tg.Thorts) tad.IsAssignedToAGroup = false;
            List<MeltetixGroupLite> currentTouchingGroups = [];
            foreach (MeltetixArrangementData tad in tg.Thorts)
            {
                // flood fill algorithm to gather the thorts all in the same set
                if (!tad.IsAssignedToAGroup)
                {
                    MeltetixGroupLite threadList = new MeltetixGroupLite(tg.Arrangement);
                    foreach (Meltetix t in tad.Meltetix.GetLinkedThorts(tg.Arrangement.Guid))
                        threadList.Add(t.ArrangementData[tg.Arrangement.Guid]);
                    currentTouchingGroups.Add(threadList);
                    // A component holding every member means there is nothing to split.
                    if (threadList.Thorts.Count == tg.Thorts.Count) break;
                }
            }

            // make the second biggest group adjust itself to the biggest group
            currentTouchingGroups.Sort((a, b) => a.Thorts.Count.CompareTo(b.Thorts.Count));
            currentTouchingGroups.Reverse();
            MeltetixGroupLite biggest = currentTouchingGroups.First();
            currentTouchingGroups.RemoveAt(0);


            // Move the group to its target location, if one is given
            if (targetLocations != null && targetLocations[groups.FindIndex(o => o == tg)] != Vector3.Zero)
            {
                Vector3 localLoc = targetLocations[groups.FindIndex(t => t == tg)];
                tg.SetLocationNormalizing(localLoc, false);
            }

            foreach (var group in currentTouchingGroups)
            {
                Pair<MeltetixArrangementData, MeltetixArrangementData> pair =
                    new Pair<MeltetixArrangementData, MeltetixArrangementData>(group.Thorts.First(), biggest.Thorts.First());
                float threadDistance = (pair.One.Location - pair.Two.Location).Length();

                foreach (var myThreadLocator in group.Thorts)
                {
                    foreach (var biggestTaLocator in biggest.Thorts)
                    {
                        if ((myThreadLocator.Location - biggestTaLocator.Location).Length() < threadDistance)
                        {
                            pair = new Pair<MeltetixArrangementData, MeltetixArrangementData>(myThreadLocator, biggestTaLocator);
                            threadDistance = (pair.One.Location - pair.Two.Location).Length();
                        }
                    }
                }

                float distance = 8.66025f;
                Vector2 transformPair = pair.One.Location;
                // Moves the component so the closest pair ends 8.66025 apart. Example: 20 apart
                // shifts it 11.33975 toward the biggest; under 8.66025 shifts it away.
                Vector2 completeDistance = Vector2.Normalize(pair.Two.Location - transformPair) * (threadDistance - distance);

                foreach (var translateMe in group.Thorts)
                {
                    translateMe.SetLocation(translateMe.Location + completeDistance,true);
                }

                // Merged components become part of the biggest, so later components may snap to
                // them.
                biggest.AddRange(group.Thorts);
            }

            // Normalize the newly formed group
            // (but don't do so if they're already normalized as this will cancel out any maths for calculation of GroupMove)
            Vector2 newMean = biggest.MeanLocation();
            // Skipped within 0.1 units (0.01 squared) of the origin.
            if (newMean.LengthSquared() > 0.01f)
            {
                foreach (MeltetixArrangementData t in biggest.Thorts)
                    t.SetLocation(t.Location - newMean, true);
            }
        }
    }

    internal override void Add(MeltetixArrangementData t)
    {
        TouchingLocationsDirty = true;
        InsertBefore(t, t);
    }

    private void InsertBefore(MeltetixArrangementData t, MeltetixArrangementData before)
    {
        // InsertBefore, if t appears earlier. So if t is earlier on in the list it goes after the element 'before'.
        List<Guid> rescrambled = InsertBeforeLite(t, before);
        // Any membership change restarts equilibrium and registers the group with its arrangement
        // if missing.
        HasReachedEquilibrium = false;
        if (!Arrangement.Groups.Contains(this)) Arrangement.GroupAdd(this);
        Arrangement.Thoughts.GroupOrderChange(this, rescrambled);
    }

    // Repositions a given thought to be 'before' another (or at the end of them all, if 'before' is
    // the final thought group member.
    internal void Move(MeltetixArrangementData t, MeltetixArrangementData before)
    {
        // Get old order
        List<Guid> oldOrder = [];
        foreach (MeltetixArrangementData tad in Thorts) oldOrder.Add(tad.Guid);
        // Remove t from group and then put it back in at the destination 'before' point.
        base.Remove(t);
        // Two order changes are raised: one after the removal, one after reinsertion.
        Arrangement.Thoughts.GroupOrderChange(this, oldOrder);
        InsertBefore(t, before);
    }

    internal override void Remove(MeltetixArrangementData t)
    {
        TouchingLocationsDirty = true;
        // The order is captured before removal so GroupOrderChange gets the previous order.
        var oldOrder = new List<Guid>();
        foreach (MeltetixArrangementData tad in Thorts)
            oldOrder.Add(tad.Guid);
        base.Remove(t);
        KeyNodes.RemoveAll(o => o.Node == t);
        if (Thorts.Count == 0)
        {
            // Set while the group is still registered, so this rename is raised before
            // GroupRemove.
            Text = "";
            foreach (PathStep inPath in new List<PathStep>(PathsIncoming))
                Arrangement.PathStepRemove(inPath);
            foreach (PathStep outPath in new List<PathStep>(PathsOutgoing))
                Arrangement.PathStepRemove(outPath);
            // A zero up vector is allowed only by the zero-vector rule of
            // SetLocationPrecalculated.
            SetLocationPrecalculated(Vector3.Zero, Vector3.Zero, false, false);
            // Set on the field, so the setter's DraggingGroups and drag-push bookkeeping is not
            // run.
            _isBeingDragged = false;
            Arrangement.GroupRemove(this);
        }

        HasReachedEquilibrium = false;
        Arrangement.Thoughts.GroupOrderChange(this, oldOrder);
    }

    // Calculate the 'centre of mass' of the member thorts for the next update.
    public void CalculateLocation()
    {
        if (TouchingLocationsDirty)
        {
            TouchingLocationsDirty = false;
            foreach (MeltetixArrangementData meltetixArrangementData in Thorts)
            {
                Vector2 newPos = meltetixArrangementData.Location;
                // Reverse loop so stale entries can be removed in place; both sides are removed to
                // keep touching lists symmetric.
                for (int i = meltetixArrangementData.Touching.Count - 1; i >= 0; i--)
                {
                    var touching = meltetixArrangementData.Touching[i];
                    // Not sure why Touching is not removing thorts when they separate
                    if (!meltetixArrangementData.IsTouching(touching))
                    {
                        meltetixArrangementData.Touching.Remove(touching);
                        touching.Touching.Remove(meltetixArrangementData);
                    }
                    else
                    {
                        newPos += touching.Location;
                    }
                }

                // Mean of the member and those it touches. Example: (0,0) touching (4,0) and (0,4)
                // gives (4/3,4/3).
                newPos /= meltetixArrangementData.Touching.Count + 1;
                meltetixArrangementData.MeanTouchingLocation = newPos;
            }
        }
    }

    private bool ComputePotentialONPs(KeyNodeEntry entry1, KeyNodeEntry entry2, out Vector2 pa, out Vector2 pb)
    {
        // Intersects a circle of entry1's radius around entry1's node with one of entry2's radius
        // around entry2's node; false when the nodes coincide or the circles cannot meet.
        Vector2 difference = entry2.Node.NodeLocation - entry1.Node.NodeLocation;
        if (difference.LengthSquared() < 0.001f)
        {
            pa = Vector2.Zero;
            pb = Vector2.Zero;
            return false;
        }

        // Holds the squared distance between the two nodes.
        float initialDistanceFromGroupCentreSquared = difference.LengthSquared();
        if (initialDistanceFromGroupCentreSquared >
            (entry1.Radius + entry2.Radius) * (entry1.Radius + entry2.Radius))
        {
            pa = Vector2.Zero;
            pb = Vector2.Zero;
            return false;
        }

        Vector2 direction = Vector2.Normalize(difference);
        float r2Squared = entry2.Radius * entry2.Radius;
        float r1Squared = entry1.Radius * entry1.Radius;
        // Law of cosines angle at entry1. Example: both radii 10, nodes 10 apart: cos = 100/200 =
        // 0.5, 60° either side of the direction.
        float alpha = (float)Math.Acos((initialDistanceFromGroupCentreSquared + r1Squared - r2Squared) /
                                       (2.0f * entry1.Radius *
                                        Math.Sqrt(initialDistanceFromGroupCentreSquared)));
        // NaN arises when one circle lies inside the other; both points then fall on the line
        // between the nodes.
        if (float.IsNaN(alpha)) alpha = 0f;
        Vector2 clockwise = entry1.Node.NodeLocation;
        clockwise.Normalize();
        Matrix clockRot = Matrix.CreateFromAxisAngle(Vector3.Forward, alpha);
        Matrix antiClockRot = Matrix.CreateFromAxisAngle(Vector3.Forward, -alpha);
        Vector2 localDiff1 = Vector2.Transform(direction, clockRot);
        localDiff1.Normalize();
        pa = entry1.Node.NodeLocation + entry1.Radius * localDiff1;
        Vector2 localDiff2 = Vector2.Transform(direction, antiClockRot);
        localDiff2.Normalize();
        pb = entry1.Node.NodeLocation + entry1.Radius * localDiff2;
        return true;
    }

    private void AddOnPs(KeyNodeEntry entry1, KeyNodeEntry entry2)
    {
        if (entry1 == entry2) return;
        if (!ComputePotentialONPs(entry1, entry2, out Vector2 pa, out Vector2 pb)) return;
        bool keepA = true;
        bool keepB = true;
        foreach (KeyNodeEntry checker in KeyNodes)
        {
            if (checker != entry1 && checker != entry2 && checker.Node is not OutsideNodePoint)
            {
                float sepA = 15.2f;
                // New candidates need 15.2 units of clearance from every other non-ONP key node.
                if ((checker.Node.NodeLocation - pa).LengthSquared() < sepA * sepA)
                    keepA = false;
                if ((checker.Node.NodeLocation - pb).LengthSquared() < sepA * sepA)
                    keepB = false;
            }
        }

        if (_onPs.Count > 0)
            for (int i = _onPs.Count - 1; i >= 0; i--)
            {
                // Existing points within 95% of entry1's radius of its node are discarded.
                float pruneRadius = entry1.Radius * 0.95f;
                if ((_onPs[i].NodeLocation - entry1.Node.NodeLocation).LengthSquared() <
                    pruneRadius * pruneRadius)
                    _onPs.RemoveAt(i);
            }

        // The last argument is the squared distance from the group centre, used to sort
        // candidates.
        if (keepA) _onPs.Add(new OutsideNodePoint(this, pa, entry1, entry2, true, pa.LengthSquared()));
        if (keepB) _onPs.Add(new OutsideNodePoint(this, pb, entry1, entry2, false, pb.LengthSquared()));
    }

    /// <summary>
    ///     Nudge (shallow) or regenerate (deep) a cached ONP from its live parents.
    ///     Returns false if the ONP should be dropped from _onPs.
    /// </summary>
    private bool AdjustOnp(OutsideNodePoint onp)
    {
        // Dropped once its anchoring member has left the group.
        if (!Thorts.Contains(onp.ToG1.Node)) return false;

        if (onp.ToG2 == null)
        {
            // Fallback ONP: if we know which direction it was computed for,
            // reapply that rule at the current distance. Otherwise fall back
            // to the nudge for non-fallback single-anchor ONPs.
            if (onp.FallbackDirection != Vector2.Zero)
            {
                onp.NodeLocation = onp.FallbackDirection * GetFallbackOnpDistance(onp.FallbackDirection);
                return true;
            }
            
            Vector2 bestVector = -onp.ToG1.Node.NodeLocation;
            // An anchor within 1 unit of the centre gives no direction.
            if (bestVector.LengthSquared() < 1.0f) return false;
            bestVector.Normalize();
            if (onp.IsPositionA)
                onp.NodeLocation = bestVector * 16.0f;
            else
                onp.NodeLocation = bestVector * 16.0f;
            // NB could probably use new Vector2(-onp.ToG1.Node.NodeLocation.Y, onp.ToG1.Node.NodeLocation.X), but that'd need a test,
            // whereas this passes at least one test
            return true;
        }

        if (onp.ToG2.Node is MeltetixArrangementData && !Thorts.Contains(onp.ToG2.Node)) return false;

        // Deep adjustment: recompute full ONP geometry using the same formula as AddOnPs.
        KeyNodeEntry entry1 = onp.ToG1;
        KeyNodeEntry entry2 = onp.ToG2;
        if (!ComputePotentialONPs(entry1, entry2, out Vector2 pa,
                out Vector2 pb)) return false;
        bool paOk = true;
        bool paPr = true;
        foreach (KeyNodeEntry checker in KeyNodes)
        {
            if (checker != entry1 && checker != entry2 && checker.Node is not OutsideNodePoint)
            {
                // Existing points tolerate key nodes down to 12.8 units, closer than the 15.2
                // required for new ones.
                float sepB = 12.8f;
                if ((checker.Node.NodeLocation - pa).LengthSquared() < sepB * sepB) paOk = false;
                if ((checker.Node.NodeLocation - pb).LengthSquared() < sepB * sepB) paPr = false;
            }
        }

        // Dropped only when both positions are blocked.
        if (!paOk && !paPr) return false;
        if (onp.IsPositionA && !float.IsNaN(pa.X))
            onp.NodeLocation = pa;
        else if (!float.IsNaN(pb.X)) onp.NodeLocation = pb;
        if (float.IsNaN(pa.X) || float.IsNaN(pb.X)) return false;
        return true;
    }

    public void EstablishKeyNodes()
    {
        // Key nodes are built from freshly computed touching lists.
        ResetGroupMemberTouchingLists();

        // _onPs needs to have been recalculated each time too. Adjust existing ONPs only if
        // they are to key-thoughts (MeltetixArrangementData) that still exist in {Thorts}.
        if (KeyNodes.Count != 0 && Thorts.Count != 0
                                && ((string.IsNullOrEmpty(Text) && !ForceTextArea) ==
                                    KeyNodes[^1].Node is not
                                    OutsideNodePoint))
        {
            bool repeat = false;
            foreach (MeltetixArrangementData meltetixArrangementData in Thorts)
            {
                meltetixArrangementData.IsCoveredByKeyThought = false;
                // Members at the exact origin count as covered by the group's own key node.
                if (meltetixArrangementData.Location == Vector2.Zero)
                    meltetixArrangementData.IsCoveredByKeyThought = true;
            }

            int keyNodeNum = 0;
            foreach (KeyNodeEntry keyNodeEntry in KeyNodes)
            {
                keyNodeNum++;
                if (keyNodeNum == KeyNodes.Count && keyNodeEntry.Node is OutsideNodePoint o)
                {
                    // Final outside-node point: adjusted in place, or everything is recalculated
                    // if it can't be adjusted or a meltetix lies where the name would be drawn.
                    if (!AdjustOnp(o)) { repeat = true; break; }
                    if (!IsNameAnchorClearOfThorts(o)) { repeat = true; break; }
                    continue;
                }

                Vector2 computeRadius = keyNodeEntry.Node.NodeLocation;
                float maxRadius = float.MinValue;
                foreach (MeltetixArrangementData ta in Thorts)
                {
                    if (ta.IsCoveredByKeyThought) continue;
                    Vector2 difference = ta.Location - computeRadius;
                    float distance = difference.LengthSquared();
                    // Each key node covers uncovered members within 11 units (121 squared).
                    if (distance >= 121.0f) continue;
                    if (maxRadius < distance) maxRadius = distance;
                    ta.IsCoveredByKeyThought = true;
                }
                // With nothing covered maxRadius stays at MinValue; its square root is NaN, which
                // gives the minimum radius of 7.
                keyNodeEntry.Radius =
                    GetNodeRadiusFromFurthestMeltetix((float)Math.Sqrt(maxRadius));
            }

            foreach (MeltetixArrangementData tan in Thorts)
                if (!tan.IsCoveredByKeyThought)
                {
                    repeat = true;
                    break;
                }

            if (!repeat)
                return;
        }
        KeyNodes.Clear();
        _onPs.Clear();
        foreach (MeltetixArrangementData tan in Thorts)
            tan.DistanceFromMeltetixGroupCentreSquared = tan.Location.LengthSquared();

        // Members within 10.45 units of a key node (109.2025 squared) are covered by it.
        float threadRadiusDistanceSquared = 109.2025f;
        // The group itself is the first key node, located at the plane origin.
        if (Thorts.Count > 0) KeyNodes.Add(new KeyNodeEntry(this));
        else return;
        bool repeatDo = false;
        float maxRadiusDo = float.MinValue;
        foreach (MeltetixArrangementData tad in Thorts)
            // does the thread arrangement data origin fall inside the group's key node?
            if (tad.Location == Vector2.Zero)
            {
                tad.IsCoveredByKeyThought = true;
            }
            else if (tad.DistanceFromMeltetixGroupCentreSquared < threadRadiusDistanceSquared)
            {
                if (maxRadiusDo < tad.DistanceFromMeltetixGroupCentreSquared)
                    maxRadiusDo = tad.DistanceFromMeltetixGroupCentreSquared;
                tad.IsCoveredByKeyThought = true;
            }
            else
            {
                tad.IsCoveredByKeyThought = false;
                repeatDo = true;
            }

        KeyNodes[0].Radius =
            GetNodeRadiusFromFurthestMeltetix((float)Math.Sqrt(maxRadiusDo));
        BestOnp = null;
        if (repeatDo)
        {
            List<MeltetixArrangementData> meltetixSort = new List<MeltetixArrangementData>(Thorts);
            meltetixSort.Sort((a, b) =>
                (int)(a.DistanceFromMeltetixGroupCentreSquared - b.DistanceFromMeltetixGroupCentreSquared));
            foreach (MeltetixArrangementData tan in meltetixSort)
            {
                if (tan.IsCoveredByKeyThought) continue;
                KeyNodeEntry entry = new KeyNodeEntry(tan);
                KeyNodes.Add(entry);
                tan.IsCoveredByKeyThought = true;
                // A member's key node sits at its MeanTouchingLocation from the last
                // CalculateLocation, not at its own Location.
                Vector2 entryLocation = entry.Node.NodeLocation;
                Vector2 difference = tan.Location - entryLocation;
                float maxRadiusSquared = difference.LengthSquared();
                foreach (MeltetixArrangementData touching in tan.Touching)
                {
                    if (!touching.IsCoveredByKeyThought && touching.CurrentGroup == this)
                    {
                        difference = touching.Location - entryLocation;
                        float touchingDistance = difference.LengthSquared();
                        if (touchingDistance < threadRadiusDistanceSquared)
                        {
                            if (maxRadiusSquared < touchingDistance)
                                maxRadiusSquared = touchingDistance;
                            touching.IsCoveredByKeyThought = true;
                        }

                        foreach (MeltetixArrangementData furtherTouching in touching.Touching)
                            if (!furtherTouching.IsCoveredByKeyThought)
                            {
                                difference = furtherTouching.Location - tan.MeanTouchingLocation;
                                float furtherTouchingDistance = difference.LengthSquared();
                                if (furtherTouchingDistance < threadRadiusDistanceSquared)
                                {
                                    if (maxRadiusSquared < furtherTouchingDistance)
                                        maxRadiusSquared = furtherTouchingDistance;
                                    furtherTouching.IsCoveredByKeyThought = true;
                                }
                            }
                    }
                }

                entry.Radius = GetNodeRadiusFromFurthestMeltetix((float)Math.Sqrt(maxRadiusSquared));
                // Candidates are paired with every existing non-ONP key node, including the
                // group's own; pairing with itself is skipped.
                foreach (KeyNodeEntry pair in KeyNodes)
                    if (pair.Node is not OutsideNodePoint)
                        AddOnPs(entry, pair);
            }

            // Nearest to the centre first; PickBestOnp scans in this order.
            _onPs.Sort((a, b) => a.InitialDistanceFromGroupCentreSquared.CompareTo(b.InitialDistanceFromGroupCentreSquared));

            // If no outside-node candidate leaves room for the name, add the lateral fallback
            // candidates so a name always has an anchor point.
            if (_onPs.Count == 0 || !HasClearOnpCandidate())
                AddFallbackOnPs();
        }
        else
        {
            // All thorts are covered by the group's own key node: place candidates around the
            // first meltetix that is far enough from the centre to give a direction.
            for (int i = 0; i < Thorts.Count; i++)
            {
                MeltetixArrangementData tad = Thorts[i];
                Vector2 away = -tad.Location;
                // Members within 2 units of the centre give no direction and are skipped.
                if (away.Length() < 2.0f) continue;
                away.Normalize();
                // Four candidates 16 units out: opposite this member, beyond it, and on both
                // sides.
                OutsideNodePoint candidate = new OutsideNodePoint(this, away * 16.0f,
                    new KeyNodeEntry(tad), null, true, 256.0f);
                _onPs.Add(candidate);
                candidate = new OutsideNodePoint(this, -away * 16.0f,
                    new KeyNodeEntry(tad), null, false, 256.0f);
                _onPs.Add(candidate);
                Vector2 side = PositionUtility.RotateCounterClockwise(away);
                side.Normalize();
                candidate = new OutsideNodePoint(this, -side * 16.0f,
                    new KeyNodeEntry(tad), null, false, 256.0f);
                _onPs.Add(candidate);
                candidate = new OutsideNodePoint(this, side * 16.0f,
                    new KeyNodeEntry(tad), null, false, 256.0f);
                _onPs.Add(candidate);
                break;
            }

            // Only when every member is within 2 units of the centre: four axis candidates at 16 −
            // 7 = 9 units.
            if (Thorts.Count > 0 && _onPs.Count == 0)
            {
                Vector2 crudeGuess = new Vector2(0.0f, 1.0f);
                Vector2 placeholder = new Vector2(1.0f, 0.0f);
                OutsideNodePoint emergency = new OutsideNodePoint(this,
                    -placeholder * (16.0f - GetNodeRadiusFromFurthestMeltetix(0f)),
                    new KeyNodeEntry(Thorts[0]), null, false, 256.0f);
                _onPs.Add(emergency);
                emergency = new OutsideNodePoint(this,
                    placeholder * (16.0f - GetNodeRadiusFromFurthestMeltetix(0f)),
                    new KeyNodeEntry(Thorts[0]), null, false, 256.0f);
                _onPs.Add(emergency);
                emergency = new OutsideNodePoint(this,
                    crudeGuess * (16.0f - GetNodeRadiusFromFurthestMeltetix(0f)),
                    new KeyNodeEntry(Thorts[0]), null, true, 256.0f);
                _onPs.Add(emergency);
                emergency = new OutsideNodePoint(this,
                    -crudeGuess * (16.0f - GetNodeRadiusFromFurthestMeltetix(0f)),
                    new KeyNodeEntry(Thorts[0]), null, false, 256.0f);
                _onPs.Add(emergency);
            }
        }
    }

    private bool HasClearOnpCandidate()
    {
        foreach (OutsideNodePoint onp in _onPs)
            if (IsNameAnchorClearOfThorts(onp)) return true;
        return false;
    }

    /// <summary>
    ///     True when the name anchor placed beyond this outside-node point stays clear of every meltetix,
    ///     so a name laid there never has to overlap a thought. Directions are radial out from the
    ///     group centre.
    /// </summary>
    private bool IsNameAnchorClearOfThorts(OutsideNodePoint onp)
    {
        Vector2 loc = onp.NodeLocation;
        if (loc.LengthSquared() < 0.0001f) return false;
        // The name anchor is 5.3333335 units beyond the point radially and must be more than 5
        // units from every member.
        Vector2 anchor = loc + Vector2.Normalize(loc) * 5.3333335f;
        foreach (MeltetixArrangementData tad in Thorts)
            if ((tad.Location - anchor).LengthSquared() < 5.0f * 5.0f) return false;
        return true;
    }

    /// <summary>Distance from the group centre along <paramref name="direction"/> which clears every meltetix.</summary>
    private float GetFallbackOnpDistance(Vector2 direction)
    {
        float furthest = 0f;
        foreach (MeltetixArrangementData tad in Thorts)
        {
            float extent = Vector2.Dot(tad.Location, direction);
            if (extent > furthest) furthest = extent;
        }

        // Furthest projection plus 7, never under 16. Example: projection 12 gives 19; projection
        // 5 gives 16.
        return Math.Max(16.0f, GetNodeRadiusFromFurthestMeltetix(furthest));
    }

    /// <summary>
    ///     Lateral fallback ONPs for when no thought pair yields a usable outside-node point.
    ///     Four candidates are placed around the group, starting opposite the furthest thought,
    ///     each at a distance that clears every thought in that direction.
    /// </summary>
    private void AddFallbackOnPs()
    {
        // Furthest thought from the group centre: direction of the cluster.
        MeltetixArrangementData furthest = null;
        float furthestLen = 0f;
        foreach (MeltetixArrangementData tad in Thorts)
        {
            float len = tad.Location.LengthSquared();
            if (furthest == null || len > furthestLen)
            {
                furthest = tad;
                furthestLen = len;
            }
        }
        // No fallback when every member is within 1 unit of the centre.
        if (furthest == null || furthestLen < 1.0f) return;

        // Desired outward normal: "away" from the cluster, fixed per call.
        Vector2 direction = -Vector2.Normalize(furthest.Location);

        const int normalsToTry = 4;
        for (int i = 0; i < normalsToTry; i++)
        {
            float radius = GetFallbackOnpDistance(direction);
            // Each candidate is 90° counter-clockwise from the previous; only the first is marked
            // as position A.
            OutsideNodePoint onp = new OutsideNodePoint(this, direction * radius,
                new KeyNodeEntry(furthest), null, i == 0, radius * radius);
            onp.FallbackDirection = direction;
            _onPs.Add(onp);
            direction = PositionUtility.RotateCounterClockwise(direction);
            direction.Normalize();
        }

        _onPs.Sort((a, b) => a.InitialDistanceFromGroupCentreSquared.CompareTo(b.InitialDistanceFromGroupCentreSquared));
    }

    public static float GetNodeRadiusFromFurthestMeltetix(float furthestMeltetixDistance)
    {
        // Adds 7 units of padding; NaN or a distance under 0.01 gives exactly 7.
        if (float.IsNaN(furthestMeltetixDistance) || furthestMeltetixDistance < 0.01f) return 7.0f;
        return furthestMeltetixDistance + 7.0f;
    }

    public void PickBestOnp()
    {
        if (KeyNodes.Count == 0) return;
        // Nothing to pick once an ONP is already the last key node or the group shows no name.
        if (KeyNodes[^1].Node is OutsideNodePoint) return;
        if (string.IsNullOrEmpty(Text) && !ForceTextArea) return;
        // Two passes: prefer a `_onPs` candidate that's outside every other
        // group's exclusion zone. Pass 1 also requires the name anchor to
        // clear the group's own thorts; if nothing qualifies, pass 2 drops
        // that requirement.
        for (int pass = 0; pass < 2 && BestOnp == null; pass++)
        {
        foreach (OutsideNodePoint candidateOnp in _onPs)
        {
            if (pass == 0 && !IsNameAnchorClearOfThorts(candidateOnp)) continue;
            bool excludedByOtherGroup = false;
            bool excludedBecauseTooCloseToOthers = false;
            foreach (MeltetixGroup otherGroup in Arrangement.Groups)
            {
                if (otherGroup == this) continue;
                foreach (KeyNodeEntry otherKeyNode in otherGroup.KeyNodes)
                {
                    Vector2 otherLoc = otherKeyNode.Node.NodeLocation;
                    // Outer exclusion: other group's KeyNode radius plus a margin.
                    float candidateRadiusForExclusion = 16.16f + otherKeyNode.Radius;
                    if ((otherLoc - candidateOnp.NodeLocation).LengthSquared() <
                        candidateRadiusForExclusion * candidateRadiusForExclusion)
                    {
                        excludedByOtherGroup = true;
                    }
                    // Inner exclusion: the candidate would land on top of the other group's KeyNode. Reject.
                    float blankExclusion = 14.4f + otherKeyNode.Radius;
                    if ((otherLoc - candidateOnp.NodeLocation).LengthSquared() <
                        blankExclusion * blankExclusion)
                    {
                        excludedBecauseTooCloseToOthers = true;
                        break;
                    }
                }
                if (excludedBecauseTooCloseToOthers) break;
            }
            if (excludedBecauseTooCloseToOthers) continue;
            // A candidate inside only the outer zone is kept as a tentative choice while scanning
            // continues for a fully clear one.
            if (BestOnp == null || !excludedByOtherGroup)
                BestOnp = candidateOnp;
            if (!excludedByOtherGroup) break;       // found one fully clear, stop scanning
        }
        }   // end of pass loop
        // Falls back to the candidate nearest the centre.
        if (BestOnp == null && _onPs.Count > 0)
            BestOnp = _onPs[0];         // last resort — anything is better than no key node

        if (BestOnp != null)
        {
            KeyNodeEntry newOnpEntry = new KeyNodeEntry(BestOnp);
            KeyNodes.Add(newOnpEntry);
            newOnpEntry.Radius = Thoughts.OnpRadius;
        }
    }

    public void UpdateBestOnp()
    {
        if (BestOnp != null)
            if (IsGroupDragged || IsDragPushed)
                return;
        PickBestOnp();
    }

    public void RepickOnp()
    {
        if (IsGroupDragged || IsDragPushed) return;
        if (KeyNodes.Count > 0 && KeyNodes[^1].Node is OutsideNodePoint)
            KeyNodes.RemoveAt(KeyNodes.Count - 1);

        BestOnp = null;
        // Clearing the key nodes forces EstablishKeyNodes down its full rebuild.
        KeyNodes.Clear();
        EstablishKeyNodes();
        PickBestOnp();
    }

    internal List<Meltetix> ResetGroupMemberTouchingLists()
    {
        // Reset the touching lists
        foreach (MeltetixArrangementData tad in Thorts)
        {
            if (tad.Touching == null) tad.Touching = [];
            tad.Touching.Clear();
        }

        // Every pair is tested once and both lists updated, so touching stays symmetric.
        for (int i = 0; i < Thorts.Count; i++)
        {
            for (int j = i + 1; j < Thorts.Count; j++)
            {
                if (Thorts[i].IsTouching(Thorts[j]))
                {
                    Thorts[i].Touching.Add(Thorts[j]);
                    Thorts[j].Touching.Add(Thorts[i]);
                }
            }
        }

        // Members touching nobody are returned.
        var untouchedThorts = new List<Meltetix>();
        foreach (MeltetixArrangementData tad in Thorts)
            if (tad.Touching.Count == 0)
                untouchedThorts.Add(tad.Meltetix);
        return untouchedThorts;
    }

    internal void Join(MeltetixGroup tgMerging)
    {
        // A copy is iterated because changing CurrentGroup removes members from the merging group.
        foreach (MeltetixArrangementData t in new List<MeltetixArrangementData>(tgMerging.Thorts))
        {
            if (!Thorts.Contains(t)) t.CurrentGroup = this;
        }
        CalculateLocation();
        EstablishKeyNodes();
        PickBestOnp();
    }

    internal bool IsCloseTo(MeltetixGroup other)
    {
        bool touch = false;
        if (this != other && other != null)
        {
            foreach (KeyNodeEntry thisKeyNode in KeyNodes)
            {
                Vector3 thisPos = Map2DToSphereSurface(thisKeyNode.Node.NodeLocation);
                foreach (KeyNodeEntry otherKeyNode in other.KeyNodes)
                {
                    Vector3 otherPos = other.Map2DToSphereSurface(otherKeyNode.Node.NodeLocation);
                    // Sphere-surface positions of key nodes are compared against the sum of their
                    // radii.
                    if ((thisPos - otherPos).LengthSquared() <
                        (thisKeyNode.Radius + otherKeyNode.Radius) *
                        (thisKeyNode.Radius + otherKeyNode.Radius))
                    {
                        touch = true;
                        break;
                    }
                }

                if (touch) break;
            }
        }

        return touch;
    }

    /// <summary>
    ///     True when this group's thoughts overlap <paramref name="other" />'s key nodes (or, for a
    ///     single untitled thought, that thought) in the shared plane. Restricted to the plane being
    ///     dragged in (one group or the other is the <see cref="DraggingInPlaneOfGroup" />).
    /// </summary>
    internal bool ThortsTouchingInPlane(MeltetixGroup other)
    {
        if (DraggingInPlaneOfGroup != other && other.DraggingInPlaneOfGroup != this) return false;

        const float threadRadius = Thoughts.MeltetixRadius;
        bool touch = false;
        if (this != other && other != null)
        {
            foreach (MeltetixArrangementData t in Thorts)
            {
                Vector2 loc = t.Location;
                // Groups with several thorts or a name are compared against their key nodes.
                if (other.Thorts.Count > 1 || !string.IsNullOrEmpty(other.Text))
                {
                    foreach (KeyNodeEntry otherKeyNode in other.KeyNodes)
                    {
                        Vector2 otherLoc = otherKeyNode.Node.NodeLocation;
                        float otherRadius = other.Thorts.Count > 1 || !string.IsNullOrEmpty(other.Text)
                            ? otherKeyNode.Radius : Thoughts.MeltetixRadius;
                        Vector2 difference = loc - otherLoc;
                        if (difference.LengthSquared() <
                            (threadRadius + otherRadius) * (threadRadius + otherRadius))
                        {
                            touch = true;
                            break;
                        }
                    }
                    if (touch) break;
                    continue;
                }

                // A single untitled meltetix: compare against that meltetix's location.
                if (other.Thorts.Count > 0)
                {
                    Vector2 otherLoc = other.Thorts[0].Location;
                    // A single untitled member touches within 10 units (100 squared).
                    if ((loc - otherLoc).LengthSquared() < 100.0f)
                    {
                        touch = true;
                        break;
                    }
                }
            }
        }

        return touch;
    }

    /// <summary>Map a 2D position into 3D space.</summary>
    internal Vector3 Map2DTo3D(Vector2 position)
    {
        return Map2DTo3DOn(Location, UpVector, position);
    }

    /// <summary>
    ///     Inverse of <see cref="Map3Dto2D(Vector3)"/>. The plane's X axis is
    ///     normalize(normalize(location) × upVector), its Y axis is upVector. Not on sphere.
    /// </summary>
    internal static Vector3 Map2DTo3DOn(Vector3 location, Vector3 upVector, Vector2 position)
    {
        Vector3 normal = Vector3.Normalize(location);
        Vector3 currentPlaneXVector = Vector3.Cross(normal, upVector);
        currentPlaneXVector = Vector3.Normalize(currentPlaneXVector);
        // The result lies in the tangent plane at the group centre, not on the sphere.
        return location + upVector * position.Y + currentPlaneXVector * position.X;
    }

    /// <summary>
    ///     Inverse of <see cref="Map2DTo3D(Vector2)"/>. Tangent frame from
    ///     this group's Location/UpVector. No sphere-surface resnap.
    /// </summary>
    internal Vector2 Map3Dto2D(Vector3 position)
    {
        Vector3 normal = Vector3.Normalize(Location);
        Vector3 posRelation = position - Location;
        // The normal component is removed before projecting onto the plane axes.
        Vector3 presized = posRelation - normal * Vector3.Dot(posRelation, normal);
        Vector3 currentPlaneXVector = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(Location), UpVector));
        Vector2 ret = new Vector2(Vector3.Dot(presized, currentPlaneXVector), Vector3.Dot(presized, UpVector));
        if (float.IsNaN(ret.X) || float.IsNaN(ret.Y))
        {
            if (Debugger.IsAttached) Debugger.Break();
            throw new InvalidOperationException(
                "Generated NaN location when mapping 3D location to 2D group location.");
        }

        return ret;
    }

    public Vector3 Map2DToSphereSurface(Vector2 position)
    {
        return new SphereSurfaceLocationRules().GetSurfaceDirection(position, Location, UpVector, Arrangement.Radius);
    }

    internal bool SharesPlaneWith(MeltetixGroup other)
    {
        return other != null && Location == other.Location && UpVector == other.UpVector;
    }

    /// <summary>Inverse of <see cref="Map2DToSphereSurface(Vector2)"/>: 3D surface point back to 2D meltetix coords.</summary>
    public Vector2 MapSphereSurfaceTo2D(Vector3 surfacePoint)
    {
        Vector3 point = Vector3.Normalize(surfacePoint);
        Vector3 prevNormal = Vector3.Normalize(Location);
        Vector3 prevUpOrtho = Vector3.Normalize(UpVector - prevNormal * Vector3.Dot(prevNormal, UpVector));
        Vector3 zAxis = Vector3.Normalize(Vector3.Cross(prevNormal, prevUpOrtho));
        // Arc angles scaled by the radius: the group centre maps to (0,0), and a point 90° toward
        // the up vector to (0, π/2 × Radius).
        float x = (float)Math.Asin(-MathHelper.Clamp(Vector3.Dot(point, zAxis), -1.0f, 1.0f));
        float y = (float)Math.Atan2(Vector3.Dot(point, prevUpOrtho), Vector3.Dot(point, prevNormal));
        return new Vector2(x * Arrangement.Radius, y * Arrangement.Radius);
    }

    public static Vector2 RebaseLocation(MeltetixGroup prevGroup, MeltetixGroup newGroup, Vector2 location)
    {
        // Goes through the tangent planes, not the sphere surface; both groups need a valid plane.
        return newGroup.Map3Dto2D(prevGroup.Map2DTo3D(location));
    }
}
