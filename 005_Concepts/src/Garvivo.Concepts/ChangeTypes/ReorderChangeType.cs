/*
 * Generic base for change types that replay a new ordering of GUIDs under a selector. The before
 * and after orders are stored whole in an AddRemoveChangeData message. Run applies the target
 * order, keeping only the GUIDs still present. On undo or conflict resolution it also puts back
 * current elements that the target order lacks, placing each one after its predecessor.
 * UpdateBefore replaces the stored Before with the current order. Subclasses supply GetOrder and
 * SetOrder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garvivo.Concepts.ChangeData;

namespace Garvivo.Concepts.ChangeTypes
{
    internal abstract class ReorderChangeType<TSelector> : ChangeType
    {
        protected abstract List<Guid> GetOrder(Thoughts thoughts, TSelector selector);
        protected abstract void SetOrder(Thoughts thoughts, TSelector selector, List<Guid> newOrder);

        public static byte[] Serialize(TSelector selector, List<Guid> before, List<Guid> after, bool recycleBin)
        {
            using (MemoryStream ms = new())
            {
                AddRemoveChangeData<TSelector, Guid> changeData = new()
                {
                    Selector = selector,
                    AddRemove = new(before, after),
                    RecycleBin = recycleBin
                };

                ProtoMessageManager.Serialize(ms, changeData);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Either list may come back null, so both are replaced with empty lists; Run and
        /// UpdateBefore can then read Count and index them without null checks.
        /// </summary>
        public override object Deserialize(TransactionLogEntryType changeType, byte[] changeData)
        {
            using (MemoryStream ms = new(changeData))
            {
                var changeObj = ProtoMessageManager.Deserialize<AddRemoveChangeData<TSelector, Guid>>(ms);

                if (changeObj.AddRemove.Before == null)
                    changeObj.AddRemove.Before = new();

                if (changeObj.AddRemove.After == null)
                    changeObj.AddRemove.After = new();

                return changeObj;
            }
        }

        /// <summary>
        /// Returns false when Before and After are identical, and true once SetOrder has been
        /// called.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            var data = (AddRemoveChangeData<TSelector, Guid>)dataObj;

            // Equal lists, e.g. [A,B] and [A,B], mean there is nothing to reorder.
            if (data.AddRemove.Before.Count == data.AddRemove.After.Count)
            {
                bool isChanged = false;

                for (int i = 0; i < data.AddRemove.Before.Count; i++)
                {
                    if (data.AddRemove.Before[i] != data.AddRemove.After[i])
                    {
                        isChanged = true;
                        break;
                    }
                }

                if (isChanged == false)
                    return false;
            }

            var current = GetOrder(thoughts, data.Selector);
            List<Guid> newOrderFinalized = new();
            bool dataUpdated = false;

            // Iterates a copy because conflict resolution may remove entries from After, which is
            // the list being walked on a forward run.
            foreach (Guid u in new List<Guid>(undo ? data.AddRemove.Before : data.AddRemove.After))
            {
                // GUIDs that are no longer in the current order are left out of the order that
                // gets applied.
                if (!current.Contains(u))
                {
                    // If resolving conflics, remove target from order. Otherwise assume the change
                    // will be applied later and leave it in the current order's position.
                    if (resolveConflicts)
                    {
                        data.AddRemove.After.Remove(u);
                        dataUpdated = true;
                    }
                }
                else
                {
                    newOrderFinalized.Add(u);
                }
            }

            if (undo || resolveConflicts)
            {
                // If the intended order does not exist in the current order, the change must be
                // undone or a conflict resolved. Elements must be added back into the order in
                // order to do this.

                Guid previous = Guid.Empty;

                // Each current element missing from the target order is inserted right after the
                // element that preceded it in the current order, or at the front if it came first.
                // For example, with current [A,B,C] and target [C,A], B goes after A and the
                // result is [C,A,B].
                foreach (var u in current)
                {
                    if (!newOrderFinalized.Contains(u))
                    {
                        int insertIndex = 0;

                        if (previous != Guid.Empty)
                        {
                            insertIndex = newOrderFinalized.IndexOf(previous) + 1;
                        }

                        if (insertIndex > newOrderFinalized.Count)
                            insertIndex = newOrderFinalized.Count;

                        newOrderFinalized.Insert(insertIndex, u);

                        // On a forward conflict resolution, After has already lost its missing
                        // GUIDs and so mirrors newOrderFinalized. The same index therefore keeps
                        // the stored After equal to the order that is applied.
                        if (!undo)
                        {
                            data.AddRemove.After.Insert(insertIndex, u);
                            dataUpdated = true;
                        }
                    }

                    previous = u;
                }
            }

            if (dataUpdated)
            {
                // Rewrites the entry so it records the order that was actually applied.
                change.Data = Serialize(data.Selector, data.AddRemove.Before, data.AddRemove.After, data.RecycleBin);
            }

            // Every GUID passed here came from GetOrder's result.
            SetOrder(thoughts, data.Selector, newOrderFinalized);

            return true;
        }

        /// <summary>
        /// If the current order differs from the stored Before in count or in any position, Before
        /// is replaced by the current order and the entry is re-serialized; After is left as it
        /// was.
        /// </summary>
        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            var data = (AddRemoveChangeData<TSelector, Guid>)Deserialize(change.Type, change.Data);
            var order = GetOrder(thoughts, data.Selector);
            bool isChanged = false;

            if (order.Count != data.AddRemove.Before.Count)
                isChanged = true;
            else
            {
                for (int i = 0; i < order.Count; i++)
                {
                    if (order[i] != data.AddRemove.Before[i])
                        isChanged = true;
                }
            }

            if (isChanged)
            {
                data.AddRemove.Before.Clear();
                data.AddRemove.Before.AddRange(order);

                change.Data = Serialize(data.Selector, data.AddRemove.Before, data.AddRemove.After, data.RecycleBin);
            }
        }
    }
}
