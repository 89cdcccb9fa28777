/*
 * Records and replays the adding and removing of path types as PathTypeAddRemove entries in the
 * transaction log. Reset snapshots the path type GUIDs in list order. Generate compares the
 * current list against that snapshot, and when they differ it splits the difference into GUIDs
 * that disappeared (Before) and GUIDs that are new (After). The Add, Exists and Remove overrides
 * are the replay side, keyed only by the target GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// The selector type is Guid, but every override here ignores it and the tracker always writes
    /// Guid.Empty.
    /// </summary>
    internal class PathTypeAddRemoveChangeType : AddRemoveChangeType<Guid, Guid>
    {
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes => new() { TransactionLogEntryType.PathTypeAddRemove };

        internal override ChangeTypeTracker NewTracker() => new PathTypeAddRemoveChangeTracker();

        /// <summary>
        /// Creates a path type carrying the logged GUID, so later entries that look it up by GUID
        /// find it again.
        /// </summary>
        protected override void Add(Thoughts thoughts, Guid selector, Guid target)
        {
            PathType.Create(thoughts, target);
        }

        protected override bool Exists(Thoughts thoughts, Guid selector, Guid target)
        {
            return thoughts.PathTypes.Exists(o => o.Guid == target);
        }

        /// <summary>
        /// The null-conditional call means removing a GUID that no path type has does nothing.
        /// </summary>
        protected override void Remove(Thoughts thoughts, Guid selector, Guid target)
        {
            thoughts.PathTypes.FirstOrDefault(o => o.Guid == target)?.Remove();
        }

        private class PathTypeAddRemoveChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// GUIDs of the path types at the last Reset, in list order; Generate is only
            /// meaningful after Reset has filled it.
            /// </summary>
            private readonly List<Guid> _prevPathTypes = new();

            /// <summary>
            /// No change events are subscribed; every change is found by diffing the snapshot in
            /// Generate.
            /// </summary>
            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                // Nothing to do
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                bool isChanged = false;

                // A count difference settles the question at once; otherwise the lists are
                // compared position by position.
                if (_prevPathTypes.Count != thoughts.PathTypes.Count)
                    isChanged = true;
                else
                {
                    for (int i = 0; i < thoughts.PathTypes.Count; i++)
                    {
                        if (_prevPathTypes[i] != thoughts.PathTypes[i].Guid)
                        {
                            isChanged = true;
                            break;
                        }
                    }
                }

                if (isChanged)
                {
                    var addRemove = new BeforeAfter<List<Guid>>(new(), new());

                    foreach (var pathTypeGuid in _prevPathTypes)
                        if (!thoughts.PathTypes.Exists(o => o.Guid == pathTypeGuid))
                            addRemove.Before.Add(pathTypeGuid);

                    foreach (var pathType in thoughts.PathTypes)
                        if (!_prevPathTypes.Contains(pathType.Guid))
                            addRemove.After.Add(pathType.Guid);

                    // A pure reorder, e.g. snapshot [A,B] and now [B,A], sets isChanged but leaves
                    // both lists empty, so no entry is written here.
                    if (addRemove.Before.Count > 0 || addRemove.After.Count > 0)
                    {
                        // The selector is Guid.Empty and the deleted flag goes into the
                        // recycle-bin field of the serialized data.
                        var change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.PathTypeAddRemove,
                            Data = Serialize(Guid.Empty, addRemove.Before, addRemove.After, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Takes a fresh snapshot so the next Generate only reports changes made after this
            /// call.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _prevPathTypes.Clear();

                foreach (var pathType in thoughts.PathTypes)
                    _prevPathTypes.Add(pathType.Guid);
            }
        }
    }
}
