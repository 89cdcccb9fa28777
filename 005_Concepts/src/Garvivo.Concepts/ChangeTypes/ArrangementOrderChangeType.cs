/*
 * Replays and records changes to the order of arrangements, with the selector unused. The base
 * ReorderChangeType works through GetOrder, which hands out a copy of thoughts.ArrangementOrder,
 * and SetOrder, which applies a whole new order. The nested tracker listens to no events. It
 * snapshots the order at Reset and, at Generate, compares the snapshot with the current order and
 * writes one ArrangementOrder change holding both full lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class ArrangementOrderChangeType : ReorderChangeType<Guid>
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
                    TransactionLogEntryType.ArrangementOrder,
                };
            }
        }
        #endregion

        #region Overrides
        internal override ChangeTypeTracker NewTracker()
        {
            return new ArrangementOrderChangeTracker();
        }

        protected override List<Guid> GetOrder(Thoughts thoughts, Guid selector)
        {
            // Returns a copy, so callers can change the list without touching the live order.
            return new List<Guid>(thoughts.ArrangementOrder);
        }
        
        protected override void SetOrder(Thoughts thoughts, Guid selector, List<Guid> newOrder)
        {
            thoughts.ArrangementReorder(newOrder);
        }
        #endregion
        
        #region ArrangementOrderChanger
        private class ArrangementOrderChangeTracker : ChangeTypeTracker
        {
            #region Properties
            private List<Guid> _prevArrangements = new List<Guid>();
            #endregion

            #region Overrides
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType>(); }
            }

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                // Nothing to do here, since we are checking at generate
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_prevArrangements == null)
                    return;

                // A count difference settles it; otherwise positions are compared one by one. This
                // reads ArrangementOrder up to thoughts.Arrangements.Count entries, so it relies
                // on the order list being at least that long. For example, snapshot [A,B,C]
                // against current [A,C,B] differs at index 1.
                bool different = false;
                if (_prevArrangements.Count != thoughts.Arrangements.Count)
                    different = true;

                else
                {
                    for (int i = 0; i < thoughts.Arrangements.Count; i++)
                    {
                        if (thoughts.ArrangementOrder[i] != _prevArrangements[i])
                        {
                            different = true;
                            break;
                        }
                    }
                }

                if (!different)
                    return;

                // Both lists are copied so the payload stays fixed even if the snapshot or the
                // live order changes later. The selector is passed as Guid.Empty because it is
                // unused, and deleted becomes the recycle-bin flag.
                BeforeAfter<List<Guid>> order = new BeforeAfter<List<Guid>>(new List<Guid>(_prevArrangements), new List<Guid>(thoughts.ArrangementOrder));
                TransactionLogEntryChange change = new TransactionLogEntryChange
                {
                    Type = TransactionLogEntryType.ArrangementOrder,
                    Data = Serialize(Guid.Empty, order.Before, order.After, deleted)
                };
                entrySet.ChangeSet.Add(change);
            }

            public override void Reset(Thoughts thoughts)
            {
                // Copies the order so that later reorders show up as differences at Generate.
                _prevArrangements = new List<Guid>(thoughts.ArrangementOrder);
            }
            #endregion
        }
        #endregion
    }
}
