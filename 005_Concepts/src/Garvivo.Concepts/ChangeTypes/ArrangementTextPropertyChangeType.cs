/*
 * Replays and records renames of arrangements. The base TextPropertyChangeType finds the
 * arrangement by its Guid through LookupTarget. It reads or writes the arrangement's Name through
 * GetProperty and SetProperty, which accept only the ArrangementRename entry type. The nested
 * tracker folds every rename of an arrangement between Reset and Generate into one before/after
 * pair. It emits one ArrangementRename change per arrangement whose name actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class ArrangementTextPropertyChangeType : TextPropertyChangeType<Guid, Arrangement>
    {
        #region Properties
        internal override bool TrackOnRecycleBin
        {
            get { return false; }
        }
        internal override List<TransactionLogEntryType> EntryTypes
        {
            get
            {
                return new List<TransactionLogEntryType>
                {
                    TransactionLogEntryType.ArrangementRename,
                };
            }
        }
        #endregion

        #region Overrides
        internal override ChangeTypeTracker NewTracker()
        {
            return new ArrangementTextPropertyChangeTracker();
        }

        protected override Arrangement LookupTarget(Thoughts thoughts, Guid selector)
        {
            // TryGetValue leaves target null when the id is unknown, so callers get null for a
            // missing arrangement.
            thoughts.Arrangements.TryGetValue(selector, out Arrangement target);
            return target;
        }

        protected override string GetProperty(Thoughts thoughts, Guid selector, Arrangement target,
            TransactionLogEntryType changeType)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.ArrangementRename:
                    return target.Name;

                default:
                    // Any entry type other than ArrangementRename is an error here, consistent
                    // with EntryTypes listing only that type.
                    throw new InvalidOperationException("Unknown TLE type");
            }
        }

        protected override void SetProperty(Thoughts thoughts, Guid selector, Arrangement target, string newText,
            TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.ArrangementRename:
                    target.Name = newText;
                    break;

                default:
                    throw new InvalidOperationException("Unknown TLE type");
            }
        }
        #endregion

        #region ArrangementTextProperty
        private class ArrangementTextPropertyChangeTracker : ChangeTypeTracker
        {
            #region Variables
            /// <summary>
            /// Keyed by arrangement Guid, each pair holds the name at the first rename since Reset
            /// and the name after the latest one.
            /// </summary>
            private readonly Dictionary<Guid, BeforeAfter<string>> _changeArrangementRename = new Dictionary<Guid, BeforeAfter<string>>();
            #endregion

            #region Overrides
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType> { ThoughtsChangeType.ArrangementRename }; }
            }

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.ArrangementRename)
                {
                    Arrangement arr = (Arrangement)e.Object;
                    // e.Object must be the Arrangement and e.BeforeState its previous name.
                    string oldText = (string)e.BeforeState;

                    // For repeat renames, the first Before is kept and the old pair replaced. For
                    // example, A to B records (A,B), and a later B to C gives (A,C). If instead it
                    // goes from B back to A, the equality check below fires and no entry is left.
                    if (_changeArrangementRename.ContainsKey(arr.Guid))
                    {
                        oldText = _changeArrangementRename[arr.Guid].Before;
                        _changeArrangementRename.Remove(arr.Guid);
                    }

                    if (arr.Name == oldText)
                        return;

                    _changeArrangementRename.Add(arr.Guid, new BeforeAfter<string>(oldText, arr.Name));
                }
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeArrangementRename.Count <= 0)
                    return;

                foreach (KeyValuePair<Guid, BeforeAfter<string>> kvPair in _changeArrangementRename)
                {
                    TransactionLogEntryChange change = new TransactionLogEntryChange
                    {
                        Type = TransactionLogEntryType.ArrangementRename,
                        Data = PropertyChangeType<Guid, Arrangement, string>.Serialize(kvPair.Key, kvPair.Value.Before,
                            kvPair.Value.After, deleted)
                    };
                    entrySet.ChangeSet.Add(change);
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                // Drops pending renames, so names seen after this start fresh pairs.
                _changeArrangementRename.Clear();
            }
            #endregion
        }
        #endregion
    }
}
