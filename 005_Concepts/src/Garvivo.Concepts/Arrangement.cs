/*
 * Keeps the groups and path steps of one arrangement of thorts laid out on a sphere of adjustable
 * radius, and reports most changes through Thoughts.RaiseChanged. Path steps join two IPathNode
 * ends, each either a meltetix's arrangement data or a group, and every step is also registered on
 * both ends. An ordinary drag runs SeparateDraggingGroups, then
 * IdentifyTouchingChangesDuringDragging on each update, then IdentifyGroupJoins. A path drag runs
 * FindPathMembers, then StartPathDrag, then EndPathDrag or CancelPathDrag, with its state held in
 * _pathDragging and three dictionaries that ClearDragging wipes. AutocoagulateThorts and
 * RepulseGroupsInternal are relaxation steps meant to be called repeatedly until they return true,
 * and both do nothing while a path drag is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts;

/// <summary>
/// Each meltetix stores its per-arrangement data in ArrangementData, keyed by this arrangement's
/// Guid, so every lookup here indexes that dictionary with Guid.
/// </summary>
public class Arrangement
{
    /// <summary>
    /// Bounds checked by SetRadiusInternal; allowZero only skips this lower bound, so for example
    /// 20 passes with it while 0 still throws.
    /// </summary>
    public const float LimitMinRadius = 40f;
    public const float LimitMaxRadius = 420f;

    /// <summary>
    /// Key into each meltetix's ArrangementData, and the identifier sent with reorder and path-step
    /// change events.
    /// </summary>
    public readonly Guid Guid;
    /// <summary>
    /// Owning object that supplies the thorts, the selection, the path types and the archive of
    /// groups, and that raises change events.
    /// </summary>
    public readonly Thoughts Thoughts;

    /// <summary>
    /// Set only by StartPathDrag when it planned at least one group, and cleared by ClearDragging;
    /// while true, the touch tracking, autocoagulation and repulsion methods return at once.
    /// </summary>
    private bool _pathDragging;
    private string _name = "";
    /// <summary>
    /// Groups that thorts were pulled out of, or that were pushed, during an ordinary drag;
    /// IdentifyGroupJoins re-lays them out after the drop.
    /// </summary>
    private readonly List<MeltetixGroup> _draggedFromGroups = new List<MeltetixGroup>();

    /// <summary>
    /// Read here as the groups currently moving; ClearDragging resets their flags but does not
    /// empty this list.
    /// </summary>
    public List<MeltetixGroup> DraggingGroups = new List<MeltetixGroup>();
    /// <summary>
    /// Order matters: GroupOrderReinsert changes it and reports the previous order as a list of
    /// guids.
    /// </summary>
    public List<MeltetixGroup> Groups = new List<MeltetixGroup>();
    /// <summary>
    /// Each step here is also held in its begin node's PathsOutgoing and its goto node's
    /// PathsIncoming; PathStepAdd and PathStepRemove update all three together.
    /// </summary>
    public List<PathStep> PathSteps = new List<PathStep>();
    /// <summary>Guids of the thorts pinned in this arrangement.</summary>
    public List<Guid> Pins;

    /// <summary>
    /// Maps the guid of each dragging-in-plane group made by StartPathDrag to the guid of the group
    /// its thorts came from.
    /// </summary>
    private readonly Dictionary<Guid, Guid> _pathDragSources = new Dictionary<Guid, Guid>();
    /// <summary>
    /// Location and up vector of each planned group when the path drag started, keyed by group
    /// guid; CancelPathDrag restores them.
    /// </summary>
    private readonly Dictionary<Guid, Pair<Vector3, Vector3>> _pathDragStarts =
        new Dictionary<Guid, Pair<Vector3, Vector3>>();
    /// <summary>
    /// Meltetix guid order of each split source group before the path drag, keyed by source guid,
    /// so CancelPathDrag can put it back.
    /// </summary>
    private readonly Dictionary<Guid, List<Guid>> _pathDragSourceOrders = new Dictionary<Guid, List<Guid>>();

    public string Name
    {
        get => _name;
        // Raises ArrangementRename with the previous name, even when the new value equals the old
        // one.
        set
        {
            var oldName = _name;
            _name = value;
            Thoughts.RaiseChanged(ThoughtsChangeType.ArrangementRename, this, oldName);
        }
    }

    /// <summary>
    /// Stays at the default 0 until SetRadiusInternal accepts a value; that is the only place it is
    /// set.
    /// </summary>
    public float Radius { get; private set; }

    /// <summary>
    /// Rejects the same object twice, another group with the same guid, an empty group, a group
    /// built for another arrangement, and a 10000th add; category colouring runs before the add
    /// event is raised.
    /// </summary>
    internal void GroupAdd(MeltetixGroup tg)
    {
        if (Groups.Contains(tg))
            throw new BadThoughtsException("Adding group twice.");

        // The Contains check above catches the same object; this one catches a different object
        // that reuses a guid.
        if (Groups.Exists(o => o.Guid == tg.Guid))
            throw new BadThoughtsException("Adding group with duplicate GUID.");

        if (tg.Thorts.Count == 0)
            throw new BadThoughtsException("Adding an empty group to Thoughts.");

        if (tg.Arrangement != this)
            throw new BadThoughtsException("Adding a group which does not belong to this Arrangement object.");

        // Tested with ==, so this method throws on the add that would come after 10000 groups.
        if (Groups.Count == 10000)
            throw new BadThoughtsException("Added too many groups, despite permitting up to a group per meltetix.");

        Groups.Add(tg);

        // Without category sets loaded, the group is added without applied sets or updated
        // colours.
        if (Thoughts.CategorySets != null)
        {
            tg.AddMissingAppliedCategorySets(Thoughts.CategorySets);
            tg.UpdateColors();
        }

        Thoughts.RaiseChanged(ThoughtsChangeType.MeltetixGroupAdd, tg, null);
    }

    /// <summary>
    /// Path steps go first because PathStepRemove finds both ends through Groups; removing the
    /// group first would make it throw InvalidOperationException.
    /// </summary>
    internal void GroupRemove(MeltetixGroup tg)
    {
        // Iterates a copy, since PathStepRemove removes the step from this same list.
        foreach (var ps in new List<PathStep>(tg.PathsIncoming))
            PathStepRemove(ps);

        foreach (var ps in new List<PathStep>(tg.PathsOutgoing))
            PathStepRemove(ps);

        DraggingGroups.Remove(tg);

        // A group that was not listed has still had its paths removed and been taken out of
        // DraggingGroups, but no remove event is raised.
        if (!Groups.Remove(tg))
        {
            Trace.WriteLine("Tried to remove a group that did not exist.");
            return;
        }

        Thoughts.RaiseChanged(ThoughtsChangeType.MeltetixGroupRemove, tg, null);
    }

    /// <summary>
    /// Moves the meltetix at previousIndex so it sits before the one at newIndex, passing null when
    /// newIndex is past the end, then hands the previous guid order to Thoughts.GroupOrderChange.
    /// </summary>
    public void GroupReinsertMeltetix(int previousIndex, int newIndex, int groupIndex)
    {
        var group = Groups[groupIndex];

        List<Guid> oldOrder = new List<Guid>();
        foreach (MeltetixArrangementData datum in group.Thorts)
            oldOrder.Add(datum.Guid);

        var moving = group.Thorts[previousIndex];
        // newIndex is read from the list before the move, so it refers to the original positions.
        group.Move(moving, newIndex < group.Thorts.Count ? group.Thorts[newIndex] : null);

        Thoughts.GroupOrderChange(group, oldOrder);
    }

    /// <summary>
    /// Removes first and then inserts, so newIndex counts positions after removal: [A,B,C] with old
    /// 0 and new 2 becomes [B,C] and then [B,C,A]. Equal indices return with no event.
    /// </summary>
    public void GroupOrderReinsert(int oldIndex, int newIndex)
    {
        if (newIndex == oldIndex)
            return;

        List<Guid> oldOrderGroups = new List<Guid>();
        foreach (MeltetixGroup tg in Groups)
            oldOrderGroups.Add(tg.Guid);

        var grt = Groups[oldIndex];
        Groups.RemoveAt(oldIndex);
        Groups.Insert(newIndex, grt);

        // The event carries this arrangement's guid and the guid order from before the move.
        Thoughts.RaiseChanged(ThoughtsChangeType.MeltetixGroupReorder, Guid, oldOrderGroups);
    }

    /// <summary>
    /// Rebuilds grouping by one category set: it archives the current groups, makes one temporary
    /// group per category, moves each grouped meltetix into the group of its selected category,
    /// then names and applies the category to each group that ended up non-empty.
    /// </summary>
    public void GroupByCategory(CategorySet catSet)
    {
        foreach (MeltetixGroup grp in Groups)
            Thoughts.ArchiveGroup(grp);

        var categoryTemporaryGroups = new List<Pair<Guid, MeltetixGroup>>();

        foreach (Category cat in catSet.Categories)
        {
            var insertGroup = new MeltetixGroup(this);
            categoryTemporaryGroups.Add(new Pair<Guid, MeltetixGroup>(cat.Guid, insertGroup));
        }

        foreach (Meltetix t in Thoughts.Thorts)
        {
            // Thorts not in a group in this arrangement are left where they are.
            if (t.ArrangementData[Guid].CurrentGroup == null)
                continue;

            // Expects every grouped meltetix to carry an applied set for catSet whose selected
            // category belongs to catSet, because both Find results are used without a null check.
            var ourCat = t.AppliedCategorySets.Find((AppliedCategorySet o) => o.CategorySet == catSet.Guid);
            var grp = categoryTemporaryGroups.Find(o => o.One == ourCat.SelectedCategory).Two;

            // The Thorts counts checked below reflect these reassignments.
            t.ArrangementData[Guid].CurrentGroup = grp;
        }

        foreach (Pair<Guid, MeltetixGroup> tg in categoryTemporaryGroups)
        {
            // Categories that received no thorts get no name and no category applied.
            if (tg.Two.Thorts.Count == 0)
                continue;

            //Retrieve the category we need
            var catSetAborted = catSet;
            // Finds the category paired with this temporary group so its name can become the
            // group's title.
            var ourCat = catSetAborted.Categories.Find(o => o.Guid == tg.One);

            tg.Two.Text = ourCat.Name;
            Thoughts.ApplyCategoryToGroup(catSet, tg.Two, ourCat);
        }

        // make sure the newly formed groups are touching temporarily
        MeltetixGroup.Regroup(Groups);
    }

    /// <summary>
    /// Adds a path step to the arrangement.
    /// </summary>
    /// <exception cref="BadThoughtsException">One or more checks for sanity failed.</exception>
    public PathStep PathStepAdd(Guid pathTypeGuid, Guid beginGuid, Guid gotoGuid)
    {
        #region Checks

        // Rejects a self-loop, a repeated pair in either direction (A→B blocks both A→B and B→A),
        // a step beyond the 10000 cap, and an unknown path type.
        if (beginGuid == gotoGuid)
            throw new BadThoughtsException("Adding path step from an object to itself.");

        if (PathSteps.Exists(o => o.BeginGuid == beginGuid && o.GotoGuid == gotoGuid) ||
            PathSteps.Exists(o => o.BeginGuid == gotoGuid && o.GotoGuid == beginGuid))
            throw new BadThoughtsException("Adding path step between two already connected thorts.");

        if (PathSteps.Count == 10000)
            throw new BadThoughtsException("Added too many path steps.");

        if (!Thoughts.PathTypes.Exists(o => o.Guid == pathTypeGuid))
            throw new BadThoughtsException("Adding path step with invalid path type.");

        #endregion

        // Built before the lookup because GetPathNodes resolves ends from a PathStep.
        var newPath = new PathStep(beginGuid, gotoGuid, pathTypeGuid);

        // Clones are not accepted, so both ends must be live thorts or groups in this arrangement.
        GetPathNodes(newPath, out IPathNode? begin, out IPathNode? @goto, false);
        if (begin == null || @goto == null)
            throw new BadThoughtsException("Tried to add path to arrangement between non-existent nodes.");

        // Both nodes are linked before the step is listed and the event is raised, so listeners
        // see a fully connected step.
        begin.PathsOutgoing.Add(newPath);
        @goto.PathsIncoming.Add(newPath);

        PathSteps.Add(newPath);

        Thoughts.RaiseChanged(ThoughtsChangeType.PathStepAdd,
            new Pair<Guid, PathStep>(
                Guid,
                newPath
            ));

        return newPath;
    }

    /// <summary>
    /// Removes given path step from arrangement.
    /// </summary>
    /// <exception cref="BadThoughtsException">The specified path is not in the collection.</exception>
    /// <exception cref="InvalidOperationException">Nodes referenced by path are not where they should be.</exception>
    public void PathStepRemove(PathStep ps)
    {
        // A step not in the list throws before any node is changed.
        if (!PathSteps.Remove(ps))
            throw new BadThoughtsException("Tried to remove path step which wasn't in list of path steps.");

        // Looked up without clones, which is why nodes must still exist; GroupRemove clears a
        // group's paths before removing it.
        GetPathNodes(ps, out var begin, out var @goto, false);
        if (begin == null || @goto == null)
            throw new InvalidOperationException(
                "Removing path with non-existent node at one end; paths must be removed before their nodes are.");

        begin.PathsOutgoing.Remove(ps);
        @goto.PathsIncoming.Remove(ps);

        Thoughts.RaiseChanged(ThoughtsChangeType.PathStepRemove,
            new Pair<Guid, PathStep>(
                Guid,
                ps
            ));
    }

    /// <summary>
    /// Resolves each end on its own: first a meltetix with the guid (returning its data for this
    /// arrangement), then a group with the guid. With useClones, when no live match exists, it
    /// falls back to the last item in list order whose ClonedFromGuid matches. Ends that match
    /// nothing come back null.
    /// </summary>
    public void GetPathNodes(PathStep ps, out IPathNode? beginItem, out IPathNode? gotoItem, bool useClones)
    {
        var bits = Thoughts.Thorts.Find(o => o.Guid == ps.BeginGuid);
        // The clone fallback runs only after the direct guid lookup fails.
        if (bits == null && useClones)
        {
            var lastArchived = Thoughts.Thorts.FindAll(o => o.ClonedFromGuid == ps.BeginGuid);
            if (lastArchived.Count > 0)
                bits = lastArchived.Last();
        }

        // A meltetix match, direct or cloned, wins over any group with the same guid.
        if (bits != null)
            beginItem = bits.ArrangementData[Guid];
        else
        {
            beginItem = Groups.Find(o => o.Guid == ps.BeginGuid);
            if (beginItem == null && useClones)
            {
                var lastArchived = Groups.FindAll(o => o.ClonedFromGuid == ps.BeginGuid);
                if (lastArchived.Count > 0)
                    beginItem = lastArchived.Last();
            }
        }

        bits = Thoughts.Thorts.Find(o => o.Guid == ps.GotoGuid);
        if (bits == null && useClones)
        {
            var lastArchived = Thoughts.Thorts.FindAll(o => o.ClonedFromGuid == ps.GotoGuid);
            if (lastArchived.Count > 0)
                bits = lastArchived.Last();
        }

        if (bits != null)
            gotoItem = bits.ArrangementData[Guid];
        else
        {
            gotoItem = Groups.Find(o => o.Guid == ps.GotoGuid);
            if (gotoItem == null && useClones)
            {
                var lastArchived = Groups.FindAll(o => o.ClonedFromGuid == ps.GotoGuid);
                if (lastArchived.Count > 0)
                    gotoItem = lastArchived.Last();
            }
        }
    }

    /// <summary>
    /// Splits the selection into one lite group per linked cluster: the whole group when every one
    /// of its thorts is linked, a matching archived group when there is one, or else a new lite
    /// group of just those thorts.
    /// </summary>
    public List<MeltetixGroupLite> GetSelectedMeltetixGroups()
    {
        var selectedGroups = new List<MeltetixGroupLite>();

        // Flags are reset for all selected thorts first, so the skip test below sees only marks
        // made during this call.
        foreach(Meltetix t in Thoughts.SelectedThorts)
            t.ArrangementData[Guid].IsAssignedToAGroup = false;

        foreach (Meltetix t in Thoughts.SelectedThorts)
        {
            var data = t.ArrangementData[Guid];
            if (data.IsAssignedToAGroup || data.CurrentGroup == null)
                continue;

            var foundLinked = t.GetLinkedSelectedThorts(Guid);
            // An equal count is taken to mean the whole group is selected.
            if (foundLinked.Count == data.CurrentGroup.Thorts.Count)
            {
                selectedGroups.Add(data.CurrentGroup.CloneLite());
            }
            else
            {
                var group = Thoughts.FindMatchingArchivedGroup(foundLinked);
                if (group != null)
                    selectedGroups.Add(new MeltetixGroupLite(this, group));
                else
                {
                    var newTg = new MeltetixGroupLite(this);

                    foreach (Meltetix datum in foundLinked)
                        newTg.Add(datum.ArrangementData[Guid]);

                    // A single pulled-out meltetix gets no title; two or more keep the source
                    // group's title.
                    if (foundLinked.Count > 1)
                        newTg.Text = data.CurrentGroup.Text;

                    selectedGroups.Add(newTg);
                }
            }
        }

        return selectedGroups;
    }

    /// <summary>
    /// Marks wholly selected groups as dragged and splits partly selected ones into
    /// dragging-in-plane groups, recording their sources in _draggedFromGroups. Returns true if at
    /// least one whole group is being dragged.
    /// </summary>
    public bool SeparateDraggingGroups()
    {
        Trace.WriteLineIf(false, "SeparateDraggingGroups START", "Dragging");
        var groupAllPlanned = false;

        _draggedFromGroups.Clear();

        foreach (var tgl in GetSelectedMeltetixGroups())
        {
            var actualTg = tgl.Thorts[0].CurrentGroup;
            if (actualTg == null)
                throw new BadThoughtsException("Selected meltetix group is not part of a regular meltetix group.");

            if (tgl.Thorts.Count == actualTg.Thorts.Count)
            {
                actualTg.IsBeingDragged = true;
                groupAllPlanned = true;
            }
            else
            {
                // Exactly one meltetix left behind (3 of 4 selected, say) archives the source
                // before the split.
                if (tgl.Thorts.Count == actualTg.Thorts.Count - 1)
                    Thoughts.ArchiveGroup(actualTg);

                if (!_draggedFromGroups.Contains(actualTg))
                    _draggedFromGroups.Add(actualTg);

                MeltetixGroup.CreateDraggingInPlane(tgl, actualTg);
                Trace.WriteLineIf(true, "TWO");
            }
        }

        // Every group recalculates its location and key nodes before any group runs PickBestOnp in
        // the second loop.
        foreach (var tg in Groups)
        {
            tg.CalculateLocation();
            tg.EstablishKeyNodes();
        }

        foreach (var tg in Groups)
        {
            tg.PickBestOnp();
        }

        return groupAllPlanned;
    }

    //Core function that deals with drag-assimilation.
    public void IdentifyTouchingChangesDuringDragging()
    {
        // Touching groups are not tracked while a path drag is in progress.
        if (_pathDragging)
            return;

        // All previous marks are cleared before any new marks are made; resetting and marking in
        // one loop would let a later dragger unmark a group an earlier one had just pushed.
        foreach (var dg in DraggingGroups)
        {
            // Whole groups moved by a path drag are skipped in both loops.
            if (dg.IsGroupDragged)
                continue;

            foreach (var affectedGroup in dg.DragAffectedGroups)
            {
                affectedGroup.IsDragPushed = false;
            }

            dg.DragAffectedGroups.Clear();
        }

        foreach (var draggingGroup in DraggingGroups)
        {
            if (draggingGroup.IsGroupDragged)
                continue;

            // Each in-plane dragger's location and key nodes are refreshed before it is tested
            // against every group.
            draggingGroup.DragAffectedGroups = new List<MeltetixGroup>();

            draggingGroup.CalculateLocation();
            draggingGroup.EstablishKeyNodes();
            draggingGroup.PickBestOnp();

            foreach (var textGroup in Groups)
            {
                // The group the dragger came from always counts as affected, even when IsCloseTo
                // is false.
                if (draggingGroup.IsCloseTo(textGroup) ||
                    draggingGroup.DraggingInPlaneOfGroup == textGroup)
                {
                    draggingGroup.DragAffectedGroups.Add(textGroup);
                    if (!_draggedFromGroups.Contains(textGroup))
                        _draggedFromGroups.Add(textGroup);
                    textGroup.IsDragPushed = true;
                }
            }
        }
    }

    /// <summary>
    /// Ends an ordinary drag: merges each dragging-in-plane group whose thorts touch its source
    /// plane back into that source, then re-lays out the dragging and dragged-from groups. Returns
    /// the first dragging group, or its source if it was merged, or null when nothing was dragging.
    /// </summary>
    public MeltetixGroup? IdentifyGroupJoins()
    {
        Trace.WriteLineIf(true, "Identifying group joins...");
        MeltetixGroup? primaryGroup = null;

        var actualDraggingGroups = new List<MeltetixGroup>();
        foreach (var dg in DraggingGroups)
        {
            if (primaryGroup == null)
                primaryGroup = dg;
            if (!dg.IsGroupDragged)
                actualDraggingGroups.Add(dg);
        }

        var actualDraggedFromGroups = new List<MeltetixGroup>();
        foreach (var dg in _draggedFromGroups)
        {
            // Filtered by IsBeingDragged before ClearDragging resets that flag and empties
            // _draggedFromGroups, which is why both lists are copied first.
            if (!dg.IsBeingDragged)
                actualDraggedFromGroups.Add(dg);
        }

        ClearDragging();

        var seenInActualDraggingGroups = new List<MeltetixGroup>();
        foreach (var tg in actualDraggingGroups)
        {
            var drag = tg.DraggingInPlaneOfGroup;
            if (drag == null)
                continue;
            if (tg.ThortsTouchingInPlane(drag))
            {
                // The dragging group is merged into its source, so the primary result is moved to
                // the source.
                JoinGroups(drag, tg);
                if (primaryGroup == tg)
                    primaryGroup = drag;
            }

            seenInActualDraggingGroups.Add(drag);
            Trace.WriteLineIf(true, "Identified group joins.");
        }

        foreach (MeltetixGroup tg in actualDraggingGroups)
        {
            // Groups emptied by a join are skipped; dragged-from groups are switched out and
            // relocated even when empty, but only non-empty ones run PickBestOnp.
            if (tg.Thorts.Count > 0)
            {
                tg.SwitchOut();
                tg.CalculateLocation();
                tg.EstablishKeyNodes();
            }
        }

        foreach (MeltetixGroup tg in actualDraggedFromGroups)
        {
            tg.SwitchOut();
            tg.CalculateLocation();
            tg.EstablishKeyNodes();
        }

        // PickBestOnp runs only after every affected group has been relocated and had its key
        // nodes set.
        foreach (MeltetixGroup tg in actualDraggingGroups)
        {
            if (tg.Thorts.Count > 0)
            {
                tg.PickBestOnp();
            }
        }

        foreach (MeltetixGroup tg in actualDraggedFromGroups)
        {
            if (tg.Thorts.Count > 0)
            {
                tg.PickBestOnp();
            }
        }

        return primaryGroup;
    }

    /// <summary>
    /// Clear presence of dragging graphic.
    /// </summary>
    public void ClearDragging()
    {
        // Loops over a snapshot, so the loop stays valid even if clearing the flag changes
        // DraggingGroups.
        foreach (var group in new List<MeltetixGroup>(DraggingGroups))
        {
            group.IsBeingDragged = false;
        }

        _draggedFromGroups.Clear();

        // Also ends any path drag and drops its sources, start poses and orders; EndPathDrag and
        // CancelPathDrag copy what they need before calling this.
        _pathDragging = false;
        _pathDragSources.Clear();
        _pathDragStarts.Clear();
        _pathDragSourceOrders.Clear();
    }

    /// <summary>
    /// True while the whole linked path selection is being dragged in one sweep.
    /// </summary>
    public bool IsPathDragging => _pathDragging;

    /// <summary>
    /// Gathers everything transitively linked to the given path step: thorts and groups
    /// reachable through path steps of the same path type.
    /// </summary>
    public PathDragMembers FindPathMembers(PathStep step)
    {
        // Depth-first search on a stack, despite the variable name. It visits each step and node
        // once and follows only steps of the starting step's path type, in both directions. For
        // A→B and B→C of that type plus C→D of another type, starting from A→B gives thorts or
        // groups A, B, C and Steps 2.
        var members = new PathDragMembers();
        var visitedSteps = new System.Collections.Generic.HashSet<PathStep>();
        var visitedNodes = new System.Collections.Generic.HashSet<IPathNode>();
        var queue = new System.Collections.Generic.Stack<PathStep>();
        queue.Push(step);

        while (queue.Count > 0)
        {
            var current = queue.Pop();
            if (!visitedSteps.Add(current))
                continue;

            GetPathNodes(current, out var beginItem, out var gotoItem, false);
            foreach (IPathNode? node in new IPathNode?[] { beginItem, gotoItem })
            {
                // Ends that do not resolve are skipped, and a node reached twice is expanded only
                // once.
                if (node == null || !visitedNodes.Add(node))
                    continue;

                // classify the node as a group or a meltetix
                if (node is MeltetixGroup g)
                    members.Groups.Add(g);
                else
                    members.Thorts.Add((MeltetixArrangementData)node);

                foreach (var incoming in node.PathsIncoming)
                {
                    if (incoming.PathTypeGuid == step.PathTypeGuid)
                        queue.Push(incoming);
                }

                foreach (var outgoing in node.PathsOutgoing)
                {
                    if (outgoing.PathTypeGuid == step.PathTypeGuid)
                        queue.Push(outgoing);
                }
            }
        }

        members.Steps = visitedSteps.Count;
        return members;
    }

    /// <summary>
    /// Starts a path drag over the linked selection. Thorts are gathered per source
    /// group (archiving sources left with a single meltetix), then one dragging-in-plane group
    /// is created per source group; the user drags them together.
    /// </summary>
    public List<MeltetixGroup> StartPathDrag(PathDragMembers members)
    {
        // Starts from a clean state, so any previous drag's records are discarded.
        ClearDragging();

        // whole source groups move directly rather than through a dragging-in-plane group
        var plannedGroups = new List<MeltetixGroup>();
        foreach (var tg in members.Groups)
        {
            // Only non-empty groups that are in this arrangement's list are moved whole, each
            // listed once.
            if (tg.Thorts.Count > 0 && Groups.Contains(tg) && !plannedGroups.Contains(tg))
                plannedGroups.Add(tg);
        }

        var touchedGroups = new List<MeltetixGroup>();
        var membersPerGroup = new Dictionary<MeltetixGroup, List<MeltetixArrangementData>>();

        foreach (var meltetix in members.Thorts)
        {
            var source = meltetix.CurrentGroup;
            // Ungrouped thorts, and those whose whole group is already planned, move with nothing
            // extra.
            if (source == null || plannedGroups.Contains(source))
                continue;

            // touchedGroups keeps the source groups in the order they are first seen, which sets
            // the processing order below.
            if (!membersPerGroup.TryGetValue(source, out var list))
            {
                list = new List<MeltetixArrangementData>();
                membersPerGroup.Add(source, list);
                touchedGroups.Add(source);
            }

            // Guards against the same meltetix appearing twice in the members.
            if (!list.Contains(meltetix))
                list.Add(meltetix);
        }

        foreach (var source in touchedGroups)
        {
            var thortsOfThisGroup = membersPerGroup[source];

            // whole group linked: drag it directly
            if (thortsOfThisGroup.Count == source.Thorts.Count)
            {
                plannedGroups.Add(source);
                continue;
            }

            // The order is captured before CreateDraggingInPlane takes thorts out of the source.
            var sourceOrder = new List<Guid>();
            foreach (var datum in source.Thorts)
                sourceOrder.Add(datum.Guid);

            var foundLinked = new List<Meltetix>();
            foreach (var datum in thortsOfThisGroup)
                foundLinked.Add(datum.Meltetix);

            MeltetixGroupLite tgl;
            var group = Thoughts.FindMatchingArchivedGroup(foundLinked);
            if (group != null)
                tgl = new MeltetixGroupLite(this, group);
            else
            {
                tgl = new MeltetixGroupLite(this);
                foreach (var datum in thortsOfThisGroup)
                    tgl.Add(datum);

                if (thortsOfThisGroup.Count > 1)
                    tgl.Text = source.Text;
            }

            // As in SeparateDraggingGroups, a source left with exactly one meltetix is archived
            // before the split.
            if (thortsOfThisGroup.Count == source.Thorts.Count - 1)
                Thoughts.ArchiveGroup(source);

            var dragGroup = MeltetixGroup.CreateDraggingInPlane(tgl, source);
            dragGroup.SwitchOut();
            dragGroup.RecentreOnThorts();
            // The source map is keyed by the drag group's guid and the order by the source's guid,
            // matching how EndPathDrag and CancelPathDrag look them up.
            _pathDragSources[dragGroup.Guid] = source.Guid;
            _pathDragSourceOrders[source.Guid] = sourceOrder;
            plannedGroups.Add(dragGroup);
        }

        foreach (var dg in plannedGroups)
        {
            dg.IsBeingDragged = true;
            dg.IsGroupDragged = true;
            // Each planned group, whole or split off, gets a start pose so CancelPathDrag can put
            // it back.
            _pathDragStarts[dg.Guid] = new Pair<Vector3, Vector3>(dg.Location, dg.UpVector);
        }

        // With nothing planned the flag stays false, so EndPathDrag and CancelPathDrag only clear
        // state.
        _pathDragging = plannedGroups.Count > 0;
        RefreshAllKeyNodes();
        return plannedGroups;
    }

    /// <summary>
    /// Commits the current path drag: dragging-in-plane groups that have landed on their
    /// source group are joined back into it; the others join the nearest touching group, if any.
    /// </summary>
    public void EndPathDrag()
    {
        // Without a path drag running there is nothing to commit, so only the clearing is done.
        if (!_pathDragging)
        {
            ClearDragging();
            return;
        }

        // Copied before ClearDragging wipes the source map.
        var dragGroups = new List<MeltetixGroup>(DraggingGroups);
        var sourceMap = new Dictionary<Guid, Guid>(_pathDragSources);
        ClearDragging();
        // Key nodes are refreshed first because TouchesOnSurface reads each target's KeyNodes.
        RefreshAllKeyNodes();

        var unresolved = new List<MeltetixGroup>();
        foreach (var dragGroup in dragGroups)
        {
            // Skips groups that were emptied or are no longer listed.
            if (dragGroup.Thorts.Count == 0 || !Groups.Contains(dragGroup))
                continue;

            // Whole groups have no source entry; only one holding a single untitled meltetix with
            // no paths is considered for joining a neighbour, and the rest stay where they were
            // dropped.
            if (!sourceMap.TryGetValue(dragGroup.Guid, out var sourceGuid))
            {
                // a lone untitled, unlinked meltetix may rejoin a neighbouring group
                if (dragGroup.Thorts.Count == 1 &&
                    string.IsNullOrEmpty(dragGroup.Text) &&
                    dragGroup.PathsIncoming.Count == 0 &&
                    dragGroup.PathsOutgoing.Count == 0)
                {
                    unresolved.Add(dragGroup);
                }
                continue;
            }

            var source = Groups.Find(o => o.Guid == sourceGuid);
            // A split-off group returns to its source only if the source still exists, is
            // non-empty and is touched on the sphere surface; otherwise it waits for the
            // nearest-neighbour pass.
            if (source == null || source.Thorts.Count == 0 || !TouchesOnSurface(dragGroup, source))
            {
                unresolved.Add(dragGroup);
                continue;
            }

            JoinAcrossPlanes(source, dragGroup);
        }

        // thorts that landed where no source group was rejoin their nearest neighbour
        foreach (var dragGroup in unresolved)
        {
            // Checked again because joins in the first pass may have emptied or removed this
            // group.
            if (dragGroup.Thorts.Count == 0 || !Groups.Contains(dragGroup))
                continue;

            // With no touching neighbour the group stays on its own.
            var nearest = NearestTouchingGroup(dragGroup);
            if (nearest != null)
                JoinAcrossPlanes(nearest, dragGroup);
        }

        MeltetixGroup.Regroup(Groups);
        RefreshAllKeyNodes();
    }

    /// <summary>
    /// Cancels the path drag, restoring dragging groups to their recorded start.
    /// </summary>
    public void CancelPathDrag()
    {
        // Without a path drag running only the clearing is done.
        if (!_pathDragging)
        {
            ClearDragging();
            return;
        }

        // All four records are copied because ClearDragging empties them.
        var dragGroups = new List<MeltetixGroup>(DraggingGroups);
        var sourceMap = new Dictionary<Guid, Guid>(_pathDragSources);
        var starts = new Dictionary<Guid, Pair<Vector3, Vector3>>(_pathDragStarts);
        var orders = new Dictionary<Guid, List<Guid>>(_pathDragSourceOrders);
        ClearDragging();

        foreach (var dragGroup in dragGroups)
        {
            // Every planned group with a recorded start, whole or split off, is put back to its
            // starting pose first.
            if (dragGroup.Thorts.Count > 0 && starts.TryGetValue(dragGroup.Guid, out var start))
                dragGroup.SetLocationPrecalculated(start.One, start.Two, false, false);
        }

        foreach (var dragGroup in dragGroups)
        {
            // Only split-off groups that still have thorts and a live, non-empty source are merged
            // back.
            if (dragGroup.Thorts.Count == 0 || !sourceMap.TryGetValue(dragGroup.Guid, out var sourceGuid))
                continue;

            var source = Groups.Find(o => o.Guid == sourceGuid);
            if (source == null || source.Thorts.Count == 0)
                continue;

            // The group is moved onto the source's plane before its thorts are handed back to the
            // source.
            dragGroup.MoveOntoPlaneOf(source);

            // Loops over a snapshot, so the loop is unaffected if reassigning CurrentGroup changes
            // this list.
            foreach (var datum in new List<MeltetixArrangementData>(dragGroup.Thorts))
                datum.CurrentGroup = source;

            if (orders.TryGetValue(sourceGuid, out var order))
                RestoreMeltetixOrder(source, order);
        }

        RefreshAllKeyNodes();
    }

    /// <summary>
    /// Reorders thorts in a group to match a recorded guid order; thorts absent from
    /// the order keep their position at the end.
    /// </summary>
    private static void RestoreMeltetixOrder(MeltetixGroup group, List<Guid> order)
    {
        // Compares only the shared prefix, so a group [a,b,c] with order [a,b] counts as matching
        // and is left alone.
        bool match = true;
        for (int i = 0; i < order.Count && i < group.Thorts.Count; i++)
        {
            if (group.Thorts[i].Guid != order[i])
            {
                match = false;
                break;
            }
        }

        if (match)
            return;

        // Moves each listed meltetix in recorded order with a null target; guids no longer in the
        // group are skipped.
        foreach (var id in order)
        {
            var datum = group.Thorts.Find(o => o.Guid == id);
            if (datum != null)
                group.Move(datum, null);
        }
    }

    /// <summary>
    /// The merging group is moved onto the target's plane before JoinGroups combines them.
    /// </summary>
    private static void JoinAcrossPlanes(MeltetixGroup target, MeltetixGroup merging)
    {
        merging.MoveOntoPlaneOf(target);
        JoinGroups(target, merging);
    }

    /// <summary>
    /// Finds the existing group whose nearest keynode is closest to the given moved group.
    /// </summary>
    private MeltetixGroup? NearestTouchingGroup(MeltetixGroup mover)
    {
        // Among touching candidates, keeps the one with the smallest gap. Gaps are negative
        // overlaps, so gaps of -2 and -5 pick the -5 group, the deepest overlap.
        MeltetixGroup? best = null;
        float bestGap = float.MaxValue;
        foreach (var candidate in Groups)
        {
            // Skips the mover itself and empty groups, which the single-meltetix branch of
            // TouchesOnSurface needs because it reads Thorts[0].
            if (ReferenceEquals(candidate, mover) || candidate.Thorts.Count == 0)
                continue;

            float gap;
            if (TouchesOnSurface(mover, candidate, out gap) && gap < bestGap)
            {
                best = candidate;
                bestGap = gap;
            }
        }

        return best;
    }

    /// <summary>
    /// Whether a moved group's thorts come within touching distance
    /// of a target group's surface shapes.
    /// </summary>
    private static bool TouchesOnSurface(MeltetixGroup mover, MeltetixGroup other)
    {
        return TouchesOnSurface(mover, other, out _);
    }

    /// <summary>
    /// Whether a moved group's thorts come within touching distance
    /// of a target group's surface shapes, measured on the sphere surface.
    /// </summary>
    private static bool TouchesOnSurface(MeltetixGroup mover, MeltetixGroup other, out float gap)
    {
        // Maps each mover meltetix onto the sphere and tests it against the other group. gap keeps
        // the smallest distance minus wanted distance over all touching pairs, so it is negative
        // when touching (distance 7 against a wanted 10 gives -3) and stays float.MaxValue when
        // nothing touches.
        gap = float.MaxValue;
        bool touching = false;
        // A group of several thorts, or a titled one, is treated as a shape made of its key nodes;
        // an untitled single meltetix is tested directly.
        bool otherIsShape = other.Thorts.Count > 1 || !string.IsNullOrEmpty(other.Text);

        foreach (var datum in mover.Thorts)
        {
            var moverSurface = mover.Map2DToSphereSurface(datum.Location);

            if (otherIsShape)
            {
                foreach (var kn in other.KeyNodes)
                {
                    var wantDist = Thoughts.MeltetixRadius + kn.Radius;
                    var surface = other.Map2DToSphereSurface(kn.Node.NodeLocation);
                    var calc = moverSurface - surface;
                    var calcDist = calc.Length();
                    if (calcDist < wantDist)
                    {
                        touching = true;
                        gap = System.Math.Min(gap, calcDist - wantDist);
                    }
                }
            }
            else
            {
                var otherDatum = other.Map2DToSphereSurface(other.Thorts[0].Location);
                var calc = moverSurface - otherDatum;
                var calcDist = calc.Length();
                // Two single thorts touch when closer than two meltetix radii.
                if (calcDist < 2 * Thoughts.MeltetixRadius)
                {
                    touching = true;
                    gap = System.Math.Min(gap, calcDist - 2 * Thoughts.MeltetixRadius);
                }
            }
        }

        return touching;
    }

    /// <summary>
    /// Recalculates every group's location and key nodes, then runs PickBestOnp in a second pass
    /// once all of them are updated.
    /// </summary>
    private void RefreshAllKeyNodes()
    {
        foreach (var tg in Groups)
        {
            tg.CalculateLocation();
            tg.EstablishKeyNodes();
        }

        foreach (var tg in Groups)
        {
            tg.PickBestOnp();
        }
    }

    public void SetRadius(float newRadius)
    {
        // The public path always enforces the minimum radius and moves groups to follow the new
        // radius.
        SetRadiusInternal(newRadius, true, false);
    }

    internal void SetRadiusInternal(float newRadius, bool autoMovement, bool allowZero)
    {
        // Checks run in order: NaN or infinity, zero or negative, below LimitMinRadius unless
        // allowZero, above LimitMaxRadius. Any failure leaves Radius unchanged.
        if (float.IsNaN(newRadius) || float.IsInfinity(newRadius))
            throw new BadThoughtsException("Setting radius to NaN or infinity.");

        if (newRadius <= 0)
            throw new BadThoughtsException("Setting radius to zero or negative.");

        if (newRadius < LimitMinRadius && !allowZero)
            throw new BadThoughtsException("Setting radius too low.");

        if (newRadius > LimitMaxRadius)
            throw new BadThoughtsException("Setting radius too high.");

        var oldRad = Radius;
        Radius = newRadius;

        // Each group's location is passed back through SetLocationNormalizing after Radius
        // changes.
        if (autoMovement)
        {
            foreach (var tg in Groups)
            {
                tg.SetLocationNormalizing(tg.Location, true);
            }
        }

        // The event carries the previous radius.
        Thoughts.RaiseChanged(ThoughtsChangeType.SphereResize,
            null,
            oldRad);
    }

    /// <summary>
    /// Autocoagulation function, which puts all linked thorts together
    /// and then ensures they are not too close together, or too far apart,
    /// within the planes they are in.
    /// </summary>
    /// <returns>True when equilibrium is reached.</returns>
    internal bool AutocoagulateThorts(bool suppressMoveEvents)
    {
        // no autocoagulation while a path drag is in progress
        if (_pathDragging)
            return true;

        // First phase: in-plane dragging groups press against their source group, nudging each
        // touching pair and marking the source as not at equilibrium when a pair is still off.
        // wasNear records any touching pair.
        var wasNear = false;
        foreach (var tg in DraggingGroups)
        {
            // Path-dragged groups, groups dragged on the horizon, and those with no source plane
            // are skipped.
            if (tg.IsGroupDragged || tg.IsBeingDraggedOnHorizon || tg.DraggingInPlaneOfGroup == null)
                continue;

            for (var l = 0; l < tg.Thorts.Count; l++)
            {
                var t1 = tg.Thorts[l];
                for (var k = 0; k < tg.DraggingInPlaneOfGroup.Thorts.Count; k++)
                {
                    var t2 = tg.DraggingInPlaneOfGroup.Thorts[k];

                    // Far pairs are skipped before the touching test.
                    if (t1.IsFarFrom(t2))
                        continue;

                    if (t1.IsTouching(t2))
                    {
                        if (!MoveToEquilibriumPosition(t1, t2, suppressMoveEvents))
                            tg.DraggingInPlaneOfGroup.HasReachedEquilibrium = false;

                        wasNear = true;
                    }
                }
            }
        }

        // Second phase: each unsettled group nudges every pair of its own thorts once (3 thorts
        // give 3 pairs) and is marked settled when every pair is at equilibrium or its
        // GiveUpCounter has run out.
        bool doHasReachedEquilibrium = false;

        foreach (var tg in Groups)
        {
            if (!tg.HasReachedEquilibrium)
            {
                doHasReachedEquilibrium = true;
                int eqCount = 0,
                    count = 0;
                for (int l = 0; l < tg.Thorts.Count; l++)
                {
                    for (int k = l + 1; k < tg.Thorts.Count; k++)
                    {
                        count++;
                        if (MoveToEquilibriumPosition(tg.Thorts[l], tg.Thorts[k], suppressMoveEvents))
                            eqCount++;
                    }
                }

                // A group of 0 or 1 thorts has count 0, so 0 >= 0 marks it settled at once.
                if (eqCount >= count || tg.GiveUpCounter <= 0)
                {
                    tg.HasReachedEquilibrium = true;
                }
                else
                {
                    tg.GiveUpCounter--;
                }
            }
        }

        // True only when no group needed work in this call and no pair was touching, so a call
        // that marks the last group settled still returns false and the next call returns true.
        return (!doHasReachedEquilibrium && !wasNear);
    }

    internal bool RepulseGroupsInternal(bool suppressMoveEvents)
    {
        // no overlap repulsion while a path drag is in progress
        if (_pathDragging)
            return true;

        // Key nodes are refreshed in two passes, as in RefreshAllKeyNodes, before overlaps are
        // measured.
        foreach (var tg in Groups)
        {
            tg.CalculateLocation();
            tg.EstablishKeyNodes();
        }

        foreach (var tg in Groups)
        {
            tg.PickBestOnp();
        }

        var doneRepulsion = true;
        // Tests each ordered pair of groups. tg1 must not be dragged, while tg2 is skipped only
        // when it is dragged but not as a whole path-drag group.
        foreach (var tg1 in Groups)
        {
            if (tg1.IsBeingDragged)
                continue;

            foreach (var tg2 in Groups)
            {
                if (tg2.IsBeingDragged && !tg2.IsGroupDragged)
                    continue;

                if (tg1 == tg2)
                    continue;

                // Only the first overlapping key-node pair of each group pair triggers a
                // separation; both loops then break to the next tg2.
                for (int i = 0; i < tg1.KeyNodes.Count; i++)
                {
                    var p1KeyNode = tg1.KeyNodes[i];
                    var p1surf = tg1.Map2DToSphereSurface(p1KeyNode.Node.NodeLocation);

                    bool shouldContinue = false;
                    for (int j = 0; j < tg2.KeyNodes.Count; j++)
                    {
                        var p2KeyNode = tg2.KeyNodes[j];
                        var p2surf = tg2.Map2DToSphereSurface(p2KeyNode.Node.NodeLocation);

                        float wantDist = 0;
                        wantDist += p1KeyNode.Radius;
                        wantDist += p2KeyNode.Radius;
                        // Overlap test on squared lengths with a small tolerance: radii 5 and 5
                        // want 10, and points 9 apart give 81 - 100 = -19, which counts as
                        // overlap.
                        if ((p1surf - p2surf).LengthSquared() - wantDist * wantDist < -0.001)
                        {
                            // The cross product of the two surface points is the axis of the
                            // great-circle rotation that carries one toward or away from the
                            // other.
                            var axis = Vector3.Cross(p1surf, p2surf);
                            // Parallel or opposite points give a zero axis, so a fixed axis is
                            // chosen instead.
                            if (axis == Vector3.Zero)
                            {
                                //Use consistent guid comparison;
                                var b = BitConverter.ToInt64(tg1.Guid.ToByteArray(), 8);
                                var c = BitConverter.ToInt64(tg2.Guid.ToByteArray(), 8);
                                if (b > c)
                                {
                                    if (Vector3.Cross(p1surf, Vector3.Up) == Vector3.Zero)
                                        axis = Vector3.Forward;
                                    else
                                        axis = Vector3.Up;
                                }
                                else
                                {
                                    if (Vector3.Cross(p1surf, Vector3.Up) == Vector3.Zero)
                                        axis = Vector3.Backward;
                                    else
                                        axis = Vector3.Down;
                                }
                            }

                            axis.Normalize();
                            // The distance passed is the signed overlap (length minus wanted
                            // distance), which is negative here; SeparateGroups squares it.
                            SeparateGroups(tg1, tg2, axis, (p1surf - p2surf).Length() - wantDist, suppressMoveEvents);
                            doneRepulsion = false;

                            shouldContinue = true;
                            break;
                        }
                    }

                    if (shouldContinue)
                        break;
                }
            }
        }

        return doneRepulsion;
    }
    
    /// <summary>
    /// Rotates two meltetix groups away from each other. Preferentially,
    /// move groups that are not locked. (i.e. tg1 only)
    /// </summary>
    /// <param name="tg1">Group 1</param>
    /// <param name="tg2">Group 2</param>
    /// <param name="axis">Axis of rotation.</param>
    /// <param name="distance">Current distance between the two groups.</param>
    private void SeparateGroups(MeltetixGroup tg1, MeltetixGroup tg2, Vector3 axis, float distance,
        bool suppressMoveEvents)
    {
        // Both groups must belong to this arrangement.
        if (tg1.Arrangement != this || tg2.Arrangement != this)
            throw new BadThoughtsException(
                "Trying to separate groups which aren't in the current arrangement.");

        // A NaN axis means no usable direction, so nothing moves.
        if (float.IsNaN(axis.X))
            return;

        // Law of cosines on the sphere: a chord of length d on radius R subtends theta. With R 100
        // and d -10, cos is 19900/20000 = 0.995 and theta is about 0.1 radians.
        var cosresult = (2 * Math.Pow(Radius, 2) - Math.Pow(distance, 2)) / (2 * Math.Pow(Radius, 2));
        var theta = (float)Math.Acos(cosresult);


        // Each call turns a fifth of the angle (0.02 radians in the example), or the full angle
        // once a fifth falls below 0.001, so overlaps close over several steps.
        var fract = theta / 5;
        if (fract < 0.001f)
            fract = theta;

        if (float.IsNaN(fract)) return;

        
        var t = Matrix.CreateFromAxisAngle(axis, -fract);
        // tg1 moves when it has been pushed and tg2 is neither pushed nor dragged, or when tg1 is
        // not pushed and tg2 is being dragged; in the second case tg1 is recorded as pushed by
        // tg2. Every other case moves tg2.
        if ((tg1.IsDragPushed && !tg2.IsDragPushed && !tg2.IsBeingDragged) ||
            (!tg1.IsDragPushed && tg2.IsBeingDragged))
        {
            if (!tg1.IsDragPushed && tg2.IsBeingDragged)
            {
                tg2.DragAffectedGroups.Add(tg1);
                tg1.IsDragPushed = true;
            }

            tg1.SetLocationNormalizing(Vector3.Transform(tg1.Location, t), true, suppressMoveEvents);
        }
        else
        {
            // The inverse of the rotation turns by the opposite angle, so tg2 moves the other way
            // round the same axis.
            Matrix.Invert(ref t, out t);
            tg2.SetLocationNormalizing(Vector3.Transform(tg2.Location, t), true, suppressMoveEvents);
        }
    }

    /// <summary>
    /// Move two thorts in the vicinity of each other to an equilibrium position.
    /// The equilibrium position is where they are about 8.66 units apart.
    /// </summary>
    /// <param name="t1">First affected meltetix.</param>
    /// <param name="t2">Second affected meltetix.</param>
    private static bool MoveToEquilibriumPosition(MeltetixArrangementData t1, MeltetixArrangementData t2,
        bool suppressMoveEvents)
    {
        // Both thorts need groups, and those groups must be the same or one must be dragging in
        // the other's plane; other pairs throw. The same meltetix twice returns false.
        if (t1.CurrentGroup == null || t2.CurrentGroup == null)
            throw new BadThoughtsException(
                "Can't move thorts which aren't both in non-null groups to an equilibrium position.");

        if (t1 == t2)
            return false;

        bool wasInEquilibrium = false;

        if (t1.CurrentGroup == t2.CurrentGroup ||
            t1.CurrentGroup.DraggingInPlaneOfGroup == t2.CurrentGroup ||
            t2.CurrentGroup.DraggingInPlaneOfGroup == t1.CurrentGroup)
        {
            var difference = t1.Location - t2.Location;
            var c = difference.LengthSquared();

            // Pairs at least 10 units apart (squared length 100) count as settled and are not
            // moved.
            if (c >= 100)
                return true;

            float dist = (float)Math.Sqrt(c);

            // dv points from t2 toward t1.
            Vector2 dv = difference / dist;
            // Coincident thorts give NaN when divided by a zero distance, so a random direction is
            // used instead.
            if (float.IsNaN(dv.X) || float.IsNaN(dv.Y))
            {
                var rnd = new Random();
                dv = new Vector2((float)rnd.NextDouble(), (float)rnd.NextDouble());
                dv.Normalize();
            }

            // Each meltetix whose group is not being dragged moves a fifth of the error: at
            // distance 6 the error is 2.66025 and each moves about 0.532 apart; at 9.5 the error
            // is 0.83975 and each moves about 0.168 closer.
            float reqDist = (float)Math.Abs(8.66025 - dist);
            if (dist > 8.67025f)
            {
                if (!t1.CurrentGroup.IsBeingDragged)
                    t1.SetLocation(t1.Location - dv * reqDist * 0.2f, true, suppressMoveEvents);
                if (!t2.CurrentGroup.IsBeingDragged)
                    t2.SetLocation(t2.Location + dv * reqDist * 0.2f, true, suppressMoveEvents);
            }
            else if (dist < 8.6502495f)
            {
                if (!t2.CurrentGroup.IsBeingDragged)
                    t2.SetLocation(t2.Location - dv * reqDist * 0.2f, true, suppressMoveEvents);
                if (!t1.CurrentGroup.IsBeingDragged)
                    t1.SetLocation(t1.Location + dv * reqDist * 0.2f, true, suppressMoveEvents);
            }
            else
                wasInEquilibrium = true;
        }
        else
        {
            throw new InvalidOperationException(
                "Trying to autocoagulate thorts in groups which are not in the same plane");
        }

        return wasInEquilibrium;
    }

    private static void JoinGroups(MeltetixGroup tgPrimary, MeltetixGroup tgMerging)
    {
        // Two untitled groups may be replaced by an archived group holding exactly their combined
        // thorts; that group is placed at the primary's location and up vector and recreated.
        MeltetixGroup? joinedGroup = null;
        if (string.IsNullOrEmpty(tgPrimary.Text) && string.IsNullOrEmpty(tgMerging.Text))
        {
            // The combined list holds the primary's thorts first, then the merging group's.
            var thorts = new List<Meltetix>();
            foreach (var item in tgPrimary.Thorts)
                thorts.Add(item.Meltetix);
            foreach (var item in tgMerging.Thorts)
                thorts.Add(item.Meltetix);
            
            var clone = tgPrimary.Arrangement.Thoughts.FindMatchingArchivedGroup(thorts);
            if (clone != null)
            {
                clone.Location = new SerializableVector3(tgPrimary.Location);
                clone.UpVector = new SerializableVector3(tgPrimary.UpVector);
                joinedGroup = MeltetixGroup.Create(tgPrimary.Arrangement, clone, false);
            }
        }

        // With no archived match, or when either group has a title, the merging group is archived
        // and then joined into the primary.
        if (joinedGroup == null)
        {
            tgPrimary.Arrangement.Thoughts.ArchiveGroup(tgMerging);
            
            tgPrimary.Join(tgMerging);
        }
    }

    /// <summary>
    /// Radius stays 0 until SetRadiusInternal is called.
    /// </summary>
    internal Arrangement(Guid guid, Thoughts thoughts)
    {
        Guid = guid;
        Thoughts = thoughts;
    }
}
