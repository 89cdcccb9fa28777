/*
 * Records and replays, per arrangement, which group each meltetix belongs to, together with the
 * arrangement's group order. The nested tracker coalesces group-membership events and, at
 * Generate, compares the group order captured by Reset with the current one. Any pending
 * membership change or order difference becomes one serialized GroupChangeData change. Run
 * deserializes that data and applies it forward or as undo, rebuilding the arrangement's Groups
 * list. When resolving conflicts, Run also trims the data and writes it back into the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class MeltetixGroupChangesChangeType : ChangeType
    {
        internal override bool TrackOnRecycleBin => true;

        internal override List<TransactionLogEntryType> EntryTypes
        {
            get
            {
                return new List<TransactionLogEntryType>()
                {
                    TransactionLogEntryType.MeltetixGroupChanges
                };
            }
        }

        /// <summary>
        /// Packs the arguments into a GroupChangeData and writes it with ProtoMessageManager to a
        /// new byte array. Both the tracker and Run write through here. Empty order lists are how
        /// "no reorder" is stored.
        /// </summary>
        public static byte[] Serialize(Guid arrangement, List<Pair<Guid, BeforeAfter<Guid>>> changeGroup, BeforeAfter<List<Guid>> groupOrder, bool recycleBin)
        {
            using (var stream = new MemoryStream())
            {
                GroupChangeData data = new GroupChangeData()
                {
                    Arrangement = arrangement,
                    ChangeGroup = changeGroup,
                    GroupOrder = groupOrder,
                    RecycleBin = recycleBin
                };

                ProtoMessageManager.Serialize(stream, data);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads a GroupChangeData back and swaps null membership or order lists for empty ones, so
        /// Run can count and iterate them without null checks.
        /// </summary>
        public override object Deserialize(TransactionLogEntryType changeType, byte[] changeData)
        {
            using (var stream = new MemoryStream(changeData))
            {
                var deserial = ProtoMessageManager.Deserialize<GroupChangeData>(stream);

                if (deserial.ChangeGroup == null)
                {
                    deserial.ChangeGroup = new List<Pair<Guid, BeforeAfter<Guid>>>();
                }
                if (deserial.GroupOrder.Before == null)
                {
                    deserial.GroupOrder.Before = new List<Guid>();
                }
                if (deserial.GroupOrder.After == null)
                {
                    deserial.GroupOrder.After = new List<Guid>();
                }

                return deserial;
            }
        }

        internal override ChangeTypeTracker NewTracker()
        {
            return new MeltetixGroupChangesChangeTracker();
        }

        /// <summary>
        /// Applies the change in the undo or redo direction and always returns true. It builds the
        /// target set of groups, points each meltetix at its target group, and rebuilds Groups from
        /// that set. On undo or resolution it restores dropped groups, then reserializes the
        /// possibly edited data into change.Data.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            GroupChangeData data = (GroupChangeData)dataObj;

            // A missing arrangement leaves nothing to apply, so the change counts as handled.
            if (!thoughts.Arrangements.ContainsKey(data.Arrangement)) return true;

            // Maps group guid to group object. The new Groups list follows its key order, and
            // TryAdd keeps the first of any duplicate guid.
            Dictionary<Guid, MeltetixGroup> pregenGroups = new Dictionary<Guid, MeltetixGroup>();
            // Non-empty order lists mean a reorder was recorded, so the order for this direction
            // is used. Existing group objects are reused and missing ones are created.
            if (data.GroupOrder.Before.Count > 0 || data.GroupOrder.After.Count > 0)
            {
                foreach (Guid guid in (undo ? data.GroupOrder.Before : data.GroupOrder.After))
                {
                    MeltetixGroup tg = thoughts.Arrangements[data.Arrangement].Groups.FirstOrDefault(o => o.Guid == guid) ?? new MeltetixGroup(thoughts.Arrangements[data.Arrangement], guid);
                    pregenGroups.TryAdd(guid, tg);
                }
            }
            else
            {
                // No recorded reorder, so the current order is kept. On undo or resolution, a
                // group is added for every non-empty After guid not already present.
                foreach (MeltetixGroup tg in thoughts.Arrangements[data.Arrangement].Groups) pregenGroups.TryAdd(tg.Guid, tg);
                if (undo || resolveConflicts)
                {
                    List<Guid> collectionGroupOrder = new List<Guid>(pregenGroups.Keys);
                    foreach (var group in data.ChangeGroup)
                    {
                        if (group.Two.After == Guid.Empty) continue;
                        if (pregenGroups.ContainsKey(group.Two.After)) continue;
                        MeltetixGroup tg = new MeltetixGroup(thoughts.Arrangements[data.Arrangement], group.Two.After);
                        pregenGroups.TryAdd(group.Two.After, tg);
                    }
                    // While resolving, GroupOrder becomes the current order versus the current
                    // order plus the added groups.
                    if (resolveConflicts) data.GroupOrder = new BeforeAfter<List<Guid>>(collectionGroupOrder, pregenGroups.Keys.ToList());
                }
            }

            // Walks backwards so removing entry i does not shift the unvisited indices 0..i-1.
            for (int i = data.ChangeGroup.Count - 1; i >= 0; i--)
            {
                var groupChanged = data.ChangeGroup[i];
                if (resolveConflicts && groupChanged.Two.Before == groupChanged.Two.After)
                {
                    data.ChangeGroup.Remove(groupChanged);
                    continue;
                }

                Meltetix meltetix = thoughts.Thorts.Find(o => o.Guid == groupChanged.One);
                // For a meltetix that no longer exists, resolution sets After to Guid.Empty and
                // writes the entry back. It then drops the entry if Before was empty too, since it
                // no longer describes a change.
                if (meltetix == null)
                {
                    if (resolveConflicts) //Done this since there are circumstances in which ChangeGroup can possibly trigger a change to Meltetix specific Group Changes.
                    {
                        groupChanged.Two.After = Guid.Empty;
                        data.ChangeGroup[i] = groupChanged;
                        if (groupChanged.Two.Before == groupChanged.Two.After)
                        {
                            data.ChangeGroup.Remove(groupChanged);
                        }
                    }
                    continue;
                }

                // A non-empty target guid not yet known gets a new group registered in
                // pregenGroups. Guid.Empty leaves changeNewGroup null, so the meltetix ends up
                // with no current group.
                pregenGroups.TryGetValue(undo ? groupChanged.Two.Before : groupChanged.Two.After, out MeltetixGroup changeNewGroup);
                if (changeNewGroup == null && (undo ? groupChanged.Two.Before : groupChanged.Two.After) != Guid.Empty)
                {
                    changeNewGroup = new MeltetixGroup(thoughts.Arrangements[data.Arrangement], undo ? groupChanged.Two.Before : groupChanged.Two.After);
                    pregenGroups.TryAdd(undo ? groupChanged.Two.Before : groupChanged.Two.After, changeNewGroup);
                }

                meltetix.ArrangementData[data.Arrangement].CurrentGroup = changeNewGroup;
            }

            // The old list supplies the group objects for the new list, and oldOrder goes out with
            // the reorder event.
            var oldGroups = thoughts.Arrangements[data.Arrangement].Groups;
            List<Guid> oldOrder = new List<Guid>();
            foreach (var group in oldGroups) oldOrder.Add(group.Guid);

            thoughts.Arrangements[data.Arrangement].Groups = new List<MeltetixGroup>();

            // Only guids that have an object in oldGroups are added. When resolving, a skipped
            // guid is also removed from GroupOrder.After so the stored order matches the list.
            foreach (Guid guid in pregenGroups.Keys)
            {
                MeltetixGroup tg = oldGroups.Find(o => o.Guid == guid);
                if (tg != null) thoughts.Arrangements[data.Arrangement].Groups.Add(tg);
                else if (resolveConflicts) data.GroupOrder.After.Remove(guid);
            }

            thoughts.RaiseChanged(ThoughtsChangeType.MeltetixGroupReorder, data.Arrangement, oldOrder);

            // Reinserts each old group missing from the new list right after its old predecessor,
            // or at index 0. Example: old [A,B,C], new [C,A]; A sits at index 1, so B goes to
            // index 2, giving [C,A,B]. When resolving without undo, the guid is inserted at the
            // same index in GroupOrder.After.
            if (undo || resolveConflicts)
            {
                MeltetixGroup prevGroup = null;
                foreach (MeltetixGroup tg in oldGroups)
                {
                    if (thoughts.Arrangements[data.Arrangement].Groups.Find(o => o == tg) == null)
                    {
                        int newLoc = 0;
                        if (prevGroup != null) newLoc = thoughts.Arrangements[data.Arrangement].Groups.IndexOf(prevGroup) + 1;
                        thoughts.Arrangements[data.Arrangement].Groups.Insert(newLoc, tg);
                        if (!undo) data.GroupOrder.After.Insert(newLoc, tg.Guid);
                    }
                    prevGroup = tg;
                }
            }

            // If both orders end up identical, they are emptied so the stored change no longer
            // reads as a reorder.
            if (resolveConflicts && data.GroupOrder.Before.Count == data.GroupOrder.After.Count)
            {
                bool hasConflict = false;
                for (int i = 0; i < data.GroupOrder.Before.Count; i++)
                {
                    if (data.GroupOrder.Before[i] != data.GroupOrder.After[i])
                    {
                        hasConflict = true;
                        break;
                    }
                }
                if (!hasConflict) data.GroupOrder = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());
            }

            // Persists the adjusted data so removals and rewritten orders made while resolving are
            // kept.
            change.Data = Serialize(data.Arrangement, data.ChangeGroup, data.GroupOrder, data.RecycleBin);

            return true;
        }

        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            throw new InvalidOperationException("Change type cannot be updated in the normal process; requires special handling by the transaction log.");
        }


        private class MeltetixGroupChangesChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Keyed by (arrangement guid, meltetix guid). Holds the earliest Before group and the
            /// latest After group, with Guid.Empty meaning no group.
            /// </summary>
            private readonly Dictionary<Pair<Guid, Guid>, BeforeAfter<Guid>> _changeMeltetixGroup = new Dictionary<Pair<Guid, Guid>, BeforeAfter<Guid>>();
            /// <summary>
            /// Group order per arrangement captured by Reset. Generate compares against it and uses
            /// its keys to find removed arrangements.
            /// </summary>
            private readonly Dictionary<Guid, List<Guid>> _prevGroups = new Dictionary<Guid, List<Guid>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return new List<ThoughtsChangeType>()
                    {
                        ThoughtsChangeType.MeltetixChangeGroup
                    };
                }
            }

            /// <summary>
            /// Reads the previous group from BeforeState and the current one from the meltetix,
            /// using Guid.Empty for null. An existing entry keeps its Before, so repeated moves
            /// collapse into one. A net no-op leaves no entry; for example X→Y then Y→X records
            /// nothing.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.MeltetixChangeGroup)
                {
                    Pair<Guid, Meltetix> meltetixPair = ((Pair<Guid, Meltetix>)e.Object);
                    Meltetix meltetix = meltetixPair.Two;
                    Guid arrangement = meltetixPair.One;
                    MeltetixGroup prevGroup = (MeltetixGroup)e.BeforeState;
                    Guid newGroup = Guid.Empty;
                    if (meltetix.ArrangementData[arrangement].CurrentGroup != null) newGroup = meltetix.ArrangementData[arrangement].CurrentGroup.Guid;
                    Guid prevGroupGuid = Guid.Empty;
                    if (prevGroup != null) prevGroupGuid = prevGroup.Guid;
                    Pair<Guid, Guid> selector = new Pair<Guid, Guid>(arrangement, meltetix.Guid);
                    if (_changeMeltetixGroup.ContainsKey(selector))
                    {
                        prevGroupGuid = _changeMeltetixGroup[selector].Before;
                        _changeMeltetixGroup.Remove(selector);
                    }
                    if (newGroup == prevGroupGuid) return;
                    _changeMeltetixGroup.Add(selector, new BeforeAfter<Guid>(prevGroupGuid, newGroup));
                }
            }

            /// <summary>
            /// Covers current arrangements, then those in the Reset snapshot that are now gone,
            /// whose order changes to empty. Without a prior Reset the snapshot is empty, so every
            /// arrangement with groups counts as reordered.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                foreach (Guid arrangementGuid in thoughts.Arrangements.Keys)
                {
                    GenerateArrangement(thoughts, deleted, entrySet, arrangementGuid);
                }

                // get removed arrangements
                foreach (Guid prevId in _prevGroups.Keys)
                {
                    if (!thoughts.Arrangements.ContainsKey(prevId))
                    {
                        GenerateArrangement(thoughts, deleted, entrySet, prevId);
                    }
                }
            }

            /// <summary>
            /// Drops pending membership changes and captures each arrangement's current group order
            /// as the new baseline.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeMeltetixGroup.Clear();
                _prevGroups.Clear();
                foreach (var arrangement in thoughts.Arrangements)
                {
                    var newPrevGroups = new List<Guid>();
                    foreach (var group in arrangement.Value.Groups) newPrevGroups.Add(group.Guid);
                    _prevGroups.Add(arrangement.Key, newPrevGroups);
                }
            }

            /// <summary>
            /// Builds at most one change for one arrangement. A missing snapshot or arrangement
            /// counts as an empty order, and orders differ on count or on any position.
            /// </summary>
            private void GenerateArrangement(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet, Guid arrangement)
            {
                List<Guid> prevGroups;
                if (!_prevGroups.TryGetValue(arrangement, out prevGroups))
                {
                    prevGroups = new List<Guid>();
                }

                Arrangement arrangementObj;

                thoughts.Arrangements.TryGetValue(arrangement, out arrangementObj);

                bool changeInOrder = false;
                if (prevGroups.Count != (arrangementObj?.Groups.Count ?? 0))
                {
                    changeInOrder = true;
                }
                else if (arrangementObj != null)
                {
                    for (int i = 0; i < arrangementObj.Groups.Count; i++)
                    {
                        if (prevGroups[i] != arrangementObj.Groups[i].Guid)
                        {
                            changeInOrder = true;
                            break;
                        }
                    }
                }
                // Pending entries may belong only to other arrangements, so the filtered list is
                // checked again before writing.
                if (_changeMeltetixGroup.Count > 0 || changeInOrder)
                {
                    var groupChange = new List<Pair<Guid, BeforeAfter<Guid>>>();
                    foreach (var change in _changeMeltetixGroup)
                    {
                        if (change.Key.One != arrangement) continue;
                        Pair<Guid, BeforeAfter<Guid>> changedGroup = new Pair<Guid, BeforeAfter<Guid>>()
                        {
                            One = change.Key.Two,
                            Two = change.Value
                        };
                        groupChange.Add(changedGroup);
                    }

                    if (groupChange.Count == 0 && !changeInOrder) return;

                    BeforeAfter<List<Guid>> changeGroupOrder;
                    // The order lists are filled only when the order changed; otherwise both stay
                    // empty, which Run treats as "keep the current order".
                    if (changeInOrder)
                    {
                        changeGroupOrder = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());
                        foreach (Guid guid in prevGroups)
                        {
                            changeGroupOrder.Before.Add(guid);
                        }
                        if (arrangementObj != null)
                        {
                            foreach (MeltetixGroup group in arrangementObj.Groups)
                            {
                                changeGroupOrder.After.Add(group.Guid);
                            }
                        }
                    }
                    else
                    {
                        changeGroupOrder = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());
                    }

                    TransactionLogEntryChange change2 = new TransactionLogEntryChange()
                    {
                        Type = TransactionLogEntryType.MeltetixGroupChanges,
                        Data = MeltetixGroupChangesChangeType.Serialize(arrangement, groupChange, changeGroupOrder, deleted)
                    };
                    entrySet.ChangeSet.Add(change2);
                }
            }
        }
    }
}
