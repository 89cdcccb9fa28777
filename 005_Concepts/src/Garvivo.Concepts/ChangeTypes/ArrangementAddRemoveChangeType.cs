/*
 * Replays and records the adding and removing of arrangements, which are identified by Guid alone,
 * so the selector is ignored and written as Guid.Empty. The base Run applies changes through
 * ArrangementAdd, ArrangementRemove and a lookup in thoughts.Arrangements. The nested tracker nets
 * out add and remove events between Reset and Generate. It then writes one ArrangementAddRemove
 * change holding removed ids in Before and added ids in After, and may also note which arrangement
 * was current before the change.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class ArrangementAddRemoveChangeType : AddRemoveChangeType<Guid, Guid>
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
                    TransactionLogEntryType.ArrangementAddRemove,
                };
            }
        }
        #endregion

        #region Overrides
        internal override ChangeTypeTracker NewTracker()
        {
            return new ArrangementAddRemoveChangeTracker();
        }

        protected override void Add(Thoughts thoughts, Guid selector, Guid target)
        {
            thoughts.ArrangementAdd(target);
        }

        protected override bool Exists(Thoughts thoughts, Guid selector, Guid target)
        {
            return thoughts.Arrangements.ContainsKey(target);
        }

        protected override void Remove(Thoughts thoughts, Guid selector, Guid target)
        {
            thoughts.ArrangementRemove(target);
        }
        #endregion

        #region ArrangementAddRemoveChanger
        private class ArrangementAddRemoveChangeTracker : ChangeTypeTracker
        {
            #region Variables
            /// <summary>
            /// Maps an arrangement id to true when it was added and false when it was removed since
            /// the last Reset. An opposite event for the same id deletes the entry, so an add
            /// followed by a remove leaves no record.
            /// </summary>
            private readonly Dictionary<Guid, bool> _changeArrangementAddRemove = new Dictionary<Guid, bool>();
            /// <summary>
            /// Holds the arrangement that was current at the last Reset; Generate uses it to fill
            /// CurrentArrangement.
            /// </summary>
            private Arrangement _prevArrangement;
            #endregion

            #region Overrides
            /// <summary>
            /// These are the only ThoughtsChangeType values HandleChanged acts on; any other type
            /// falls through the switch.
            /// </summary>
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return new List<ThoughtsChangeType>
                    {
                        ThoughtsChangeType.ArrangementAdd,
                        ThoughtsChangeType.ArrangementRemove,
                    };
                }
            }

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                ThoughtsChangeType thoughtsChangeType = e.Type;
                switch (thoughtsChangeType)
                {
                    case ThoughtsChangeType.ArrangementAdd:
                        // e.Object must hold a boxed Guid for this unboxing cast to succeed.
                        Guid added = (Guid) e.Object;
                        if (_changeArrangementAddRemove.ContainsKey(added))
                        {
                            _changeArrangementAddRemove.Remove(added);
                            break;
                        }

                        _changeArrangementAddRemove.Add(added, true);
                        break;

                    case ThoughtsChangeType.ArrangementRemove:
                        Guid removed = (Guid) e.Object;
                        if (_changeArrangementAddRemove.ContainsKey(removed))
                        {
                            _changeArrangementAddRemove.Remove(removed);
                            break;
                        }

                        _changeArrangementAddRemove.Add(removed, false);
                        break;
                }
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeArrangementAddRemove.Count <= 0)
                    return;

                BeforeAfter<List<Guid>> addRemove = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());
                foreach (KeyValuePair<Guid, bool> kvPair in _changeArrangementAddRemove)
                {
                    // CurrentArrangement is set at most once per entry. It is set only when an
                    // arrangement was current at Reset and this entry either adds one or removes
                    // that same one. Only Before is filled, with the earlier current arrangement,
                    // and After stays at its default.
                    if (entrySet.CurrentArrangement == null && _prevArrangement != null &&
                        (kvPair.Value || _prevArrangement.Guid == kvPair.Key))
                    {
                        BeforeAfter<Guid?> lookup = new BeforeAfter<Guid?>();
                        if (_prevArrangement != null)
                            lookup.Before = _prevArrangement.Guid;

                        entrySet.CurrentArrangement = lookup;
                    }

                    // Added ids go to After and removed ones to Before, matching how the base Run
                    // replays them.
                    if (kvPair.Value)
                        addRemove.After.Add(kvPair.Key);
                    else
                        addRemove.Before.Add(kvPair.Key);
                }

                TransactionLogEntryChange change = new TransactionLogEntryChange
                {
                    Type = TransactionLogEntryType.ArrangementAddRemove,
                    Data = Serialize(Guid.Empty, addRemove.Before, addRemove.After, deleted)
                };
                entrySet.ChangeSet.Add(change);
            }

            public override void Reset(Thoughts thoughts)
            {
                _changeArrangementAddRemove.Clear();
                // Takes the new baseline: no pending changes, and the current arrangement as it is
                // now.
                _prevArrangement = thoughts.CurrentArrangementInternal;
            }
            #endregion
        }
        #endregion
    }
}
