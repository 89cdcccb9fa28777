/*
 * Records and replays the order of path types as PathTypeReorder entries. GetOrder and SetOrder
 * expose that order to the ReorderChangeType base as a list of GUIDs. The tracker snapshots the
 * order on Reset, and Generate writes the full before and after lists whenever the count or any
 * position differs. Adding or removing a path type also changes the count, so that case produces a
 * reorder entry here as well.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class PathTypeReorderChangeType : ReorderChangeType<Guid>
    {
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes => new() { TransactionLogEntryType.PathTypeReorder };

        internal override ChangeTypeTracker NewTracker() => new PathTypeReorderChangeTracker();

        /// <summary>
        /// The selector is ignored; the result is the path type GUIDs in their current list order.
        /// </summary>
        protected override List<Guid> GetOrder(Thoughts thoughts, Guid selector)
        {
            List<Guid> ret = new(thoughts.PathTypes.Count);

            foreach (PathType pathType in thoughts.PathTypes)
            {
                ret.Add(pathType.Guid);
            }

            return ret;
        }

        /// <summary>
        /// ReorderChangeType.Run only passes GUIDs that were present in GetOrder's result, so on
        /// that path each Find matches a path type.
        /// </summary>
        protected override void SetOrder(Thoughts thoughts, Guid selector, List<Guid> newOrder)
        {
            List<PathType> pathTypes = new(newOrder.Count);

            foreach (Guid guid in newOrder)
            {
                pathTypes.Add(thoughts.PathTypes.Find(o => o.Guid == guid));
            }

            thoughts.PathTypeReorder(pathTypes);
        }

        private class PathTypeReorderChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Path type GUIDs in order as of the last Reset.
            /// </summary>
            private readonly List<Guid> _prevPathTypes = new();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                bool isChanged = false;

                // Unequal counts count as changed without comparing positions.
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
                    // Unlike the add/remove tracker, this one stores the whole before and after
                    // orders, not their difference.
                    var beforeAfter = new BeforeAfter<List<Guid>>(new(), new());

                    if (_prevPathTypes != null)
                        foreach (Guid guid in _prevPathTypes)
                            beforeAfter.Before.Add(guid);

                    if (thoughts.PathTypes != null)
                        foreach (PathType pathType in thoughts.PathTypes)
                            beforeAfter.After.Add(pathType.Guid);

                    // Written with Guid.Empty as the selector, because only one path type list
                    // exists to reorder.
                    TransactionLogEntryChange change = new()
                    {
                        Type = TransactionLogEntryType.PathTypeReorder,
                        Data = Serialize(Guid.Empty, beforeAfter.Before, beforeAfter.After, deleted)
                    };

                    entrySet.ChangeSet.Add(change);
                }
            }

            /// <summary>
            /// Refreshes the snapshot so the next Generate compares against the order as it stands
            /// now.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _prevPathTypes.Clear();

                foreach (PathType pathType in thoughts.PathTypes)
                {
                    _prevPathTypes.Add(pathType.Guid);
                }
            }
        }
    }
}
