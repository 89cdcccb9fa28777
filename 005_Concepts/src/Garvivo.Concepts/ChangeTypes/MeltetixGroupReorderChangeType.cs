/*
 * Records and replays the order of meltetix entries inside one group, using the reorder base with
 * a selector of arrangement guid and group guid. The tracker turns order-change events into before
 * and after guid lists, coalescing repeats per group. Generate emits one change per group whose
 * order changed. Run guards against a vanished group, and GetOrder and SetOrder let the base read
 * and apply orders.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class MeltetixGroupReorderChangeType : ReorderChangeType<Pair<Guid, Guid>>
    {
        internal override bool TrackOnRecycleBin => true;

        internal override List<TransactionLogEntryType> EntryTypes
        {
            get
            {
                return new List<TransactionLogEntryType>()
                {
                    TransactionLogEntryType.MeltetixGroupReorder
                };
            }
        }

        internal override ChangeTypeTracker NewTracker()
        {
            return new MeltetixGroupReorderChangeTracker();
        }

        /// <summary>
        /// If the arrangement or group is missing, nothing is applied. When resolving, After is
        /// emptied and the change reserialized, and the result is whether Before held any guids.
        /// Otherwise the base reorders through GetOrder and SetOrder.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            AddRemoveChangeData<Pair<Guid, Guid>, Guid> data = (AddRemoveChangeData<Pair<Guid, Guid>, Guid>)dataObj;
            Arrangement arrangement;
            MeltetixGroup group = null;
            if (thoughts.Arrangements.TryGetValue(data.Selector.One, out arrangement))
            {
                group = arrangement.Groups.Find(o => o.Guid == data.Selector.Two);
            }
            if (group == null)
            {
                if (resolveConflicts)
                {
                    data.AddRemove.After.Clear();
                    change.Data = Serialize(data.Selector, data.AddRemove.Before, data.AddRemove.After, data.RecycleBin);
                }
                return data.AddRemove.Before.Count > 0;
            }
            return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, data);
        }

        /// <summary>
        /// Guids of the group's entries in current order. Empty when the arrangement or group is
        /// missing.
        /// </summary>
        protected override List<Guid> GetOrder(Thoughts thoughts, Pair<Guid, Guid> selector)
        {
            Arrangement arrangement;
            MeltetixGroup group = null;
            if (thoughts.Arrangements.TryGetValue(selector.One, out arrangement))
            {
                group = arrangement.Groups.Find(o => o.Guid == selector.Two);
            }
            if (group == null)
            {
                return new List<Guid>();
            }
            List<Guid> thorts = new List<Guid>(group.Thorts.Count);
            foreach (var meltetix in group.Thorts)
            {
                thorts.Add(meltetix.Guid);
            }
            return thorts;
        }

        /// <summary>
        /// For each index in turn, passes the entry with guid newOrder[i] and the entry now at
        /// index i to group.Move. Arrangements is indexed directly, so the arrangement must exist;
        /// Run returns before calling the base when it does not.
        /// </summary>
        protected override void SetOrder(Thoughts thoughts, Pair<Guid, Guid> selector, List<Guid> newOrder)
        {
            MeltetixGroup group = thoughts.Arrangements[selector.One].Groups.Find(o => o.Guid == selector.Two);
            if (group == null) return;
            string text = group.Text;
            for (int i = 0; i < newOrder.Count; i++)
            {
                MeltetixArrangementData found = group.Thorts.Find(o => o.Guid == newOrder[i]);

                group.Move(found, group.Thorts[i]);
            }

            group.Text = text; // hack: Relies on the ordering structure. The easiest fix is to just refresh the text data for now.
        }

        private class MeltetixGroupReorderChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Keyed by (arrangement guid, group guid). Holds the order seen before the first
            /// change and the latest order.
            /// </summary>
            private readonly Dictionary<Pair<Guid, Guid>, BeforeAfter<List<Guid>>> _changeGroupOrder = new Dictionary<Pair<Guid, Guid>, BeforeAfter<List<Guid>>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return new List<ThoughtsChangeType>()
                    {
                        ThoughtsChangeType.MeltetixGroupChangeOrder
                    };
                }
            }

            /// <summary>
            /// The prior order comes from BeforeState, or from an existing entry, so repeated
            /// reorders keep the original Before. Equal-length lists with the same guid at every
            /// index leave no entry, while different lengths are always recorded. Example: [A,B] to
            /// [B,A] and back to [A,B] records nothing.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.MeltetixGroupChangeOrder)
                {
                    MeltetixGroup group = (MeltetixGroup)e.Object;
                    List<Guid> prevOrder = (List<Guid>)e.BeforeState;
                    List<Guid> changedOrder = new List<Guid>();
                    foreach (var place in group.Thorts)
                    {
                        changedOrder.Add(place.Guid);

                    }
                    Pair<Guid, Guid> selector = new Pair<Guid, Guid>(group.Arrangement.Guid, group.Guid);
                    if (_changeGroupOrder.ContainsKey(selector))
                    {
                        prevOrder = _changeGroupOrder[selector].Before;
                        _changeGroupOrder.Remove(selector);
                    }
                    if (changedOrder.Count == prevOrder.Count)
                    {
                        bool hasChanged = false;
                        for (int i = 0; i < changedOrder.Count; i++)
                        {
                            if (changedOrder[i] != prevOrder[i])
                            {
                                hasChanged = true;
                                break;
                            }
                        }
                        if (!hasChanged) return;
                    }
                    _changeGroupOrder.Add(selector, new BeforeAfter<List<Guid>>(prevOrder, changedOrder));
                }
            }

            /// <summary>
            /// One reorder change per tracked group, with deleted stored as the recycle-bin flag.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeGroupOrder.Count > 0)
                {
                    foreach (var changeGroupOrder in _changeGroupOrder)
                    {
                        TransactionLogEntryChange change = new TransactionLogEntryChange()
                        {
                            Type = TransactionLogEntryType.MeltetixGroupReorder,
                            Data = Serialize(changeGroupOrder.Key, changeGroupOrder.Value.Before, changeGroupOrder.Value.After, deleted)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Only pending orders are cleared; each event carries its own previous order in
            /// BeforeState.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeGroupOrder.Clear();
            }
        }
    }
}
