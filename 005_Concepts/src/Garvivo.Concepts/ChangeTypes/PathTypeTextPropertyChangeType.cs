/*
 * Records and replays renames of path types as PathTypeRename entries. On replay, LookupTarget
 * finds the path type by its GUID selector, and GetProperty or SetProperty reads or assigns its
 * Name. The tracker listens for PathTypeTextChange events and collapses all the renames of one
 * path type into one pair: the name before the first rename and the name after the last one.
 * Generate writes one entry per renamed path type, and Reset clears the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// <para>
    /// <see cref="TransactionLogEntryType.PathTypeRename"/>
    /// </para>
    /// </summary>
    internal class PathTypeTextPropertyChangeType : TextPropertyChangeType<Guid, PathType>
    {
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes => new()
        {
            TransactionLogEntryType.PathTypeRename
        };

        internal override ChangeTypeTracker NewTracker() => new PathTypeTextPropertyChangeTracker();

        /// <summary>
        /// Returns null when the GUID is unknown; PropertyChangeType.Run then treats the target as
        /// deleted and uses the string default.
        /// </summary>
        protected override PathType LookupTarget(Thoughts thoughts, Guid selector)
        {
            return thoughts.PathTypes.FirstOrDefault(o => o.Guid == selector);
        }

        /// <summary>
        /// PathTypeRename is the only entry type handled; any other type throws.
        /// </summary>
        protected override string GetProperty(Thoughts thoughts, Guid selector, PathType target, TransactionLogEntryType changeType)
        {
            return changeType switch
            {
                TransactionLogEntryType.PathTypeRename => target.Name,
                _ => throw new InvalidOperationException("Unknown TLE type"),
            };
        }

        /// <summary>
        /// Assigns Name directly; any other entry type throws.
        /// </summary>
        protected override void SetProperty(Thoughts thoughts, Guid selector, PathType target, string newText, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.PathTypeRename: target.Name = newText; break;
                default: throw new InvalidOperationException("Unknown TLE type");
            }
        }

        private class PathTypeTextPropertyChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Keyed by path type GUID; Before is the name before the first rename since Reset,
            /// After is the latest name.
            /// </summary>
            private readonly Dictionary<Guid, BeforeAfter<string>> _changePathTypeText = new();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new()
            {
                ThoughtsChangeType.PathTypeTextChange
            };

            /// <summary>
            /// Renames in one transaction merge. For example, "A" to "B" to "C" leaves the pair A
            /// to C, while "A" to "B" to "A" leaves no pair at all.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.PathTypeTextChange)
                {
                    var pathType = (PathType)e.Object;
                    // BeforeState is cast to string, so the event must carry the old name.
                    var before = (string)e.BeforeState;

                    if (_changePathTypeText.ContainsKey(pathType.Guid))
                    {
                        before = _changePathTypeText[pathType.Guid].Before;
                        _changePathTypeText.Remove(pathType.Guid);
                    }

                    // Compares the current name with the original name, so a rename back to the
                    // start is dropped.
                    if (pathType.Name == before) // No-op
                        return;

                    _changePathTypeText.Add(pathType.Guid, new(before, pathType.Name));
                }
            }

            /// <summary>
            /// Each entry's data holds the path type GUID, the old and new names, and the deleted
            /// flag as the recycle-bin value.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changePathTypeText.Count > 0)
                {
                    foreach (var kvp in _changePathTypeText)
                    {
                        var change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.PathTypeRename,
                            Data = Serialize(kvp.Key, kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Clears the pairs so the next transaction starts with none.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changePathTypeText.Clear();
            }
        }
    }
}
