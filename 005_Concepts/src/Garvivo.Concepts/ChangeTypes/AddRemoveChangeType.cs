/*
 * Base for change types whose log payload is two lists of identifiers under one selector.
 * Serialize packs the selector, the before and after lists and a recycle-bin flag into a protobuf
 * byte array, and Deserialize unpacks it with null lists replaced by empty ones. Run replays the
 * payload in either direction through the subclass's Exists, Add and Remove. UpdateBefore rewrites
 * a stored change so it keeps only the entries that would still have an effect on the current
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal abstract class AddRemoveChangeType<TSelector, TIdentifier> : ChangeType
    {
        /// <summary>
        /// Subclasses supply these three against the shared Thoughts. Run and UpdateBefore work
        /// only through them, so Exists must agree with what Add and Remove do.
        /// </summary>
        protected abstract void Add(Thoughts thoughts, TSelector selector, TIdentifier target);
        protected abstract bool Exists(Thoughts thoughts, TSelector selector, TIdentifier target);
        protected abstract void Remove(Thoughts thoughts, TSelector selector, TIdentifier target);

        #region Static Methods
        public static byte[] Serialize(TSelector selector, List<TIdentifier> before, List<TIdentifier> after, bool recycleBin)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                AddRemoveChangeData<TSelector,TIdentifier> data = new AddRemoveChangeData<TSelector,TIdentifier>
                {
                    Selector = selector,
                    AddRemove = new BeforeAfter<List<TIdentifier>>(before, after),
                    RecycleBin = recycleBin
                };

                ProtoMessageManager.Serialize(memoryStream, data);
                return memoryStream.ToArray();
            }
        }

        public override object Deserialize(TransactionLogEntryType changeType, byte[] changeData)
        {
            using (MemoryStream memoryStream = new MemoryStream(changeData))
            {
                AddRemoveChangeData<TSelector, TIdentifier> data = ProtoMessageManager
                    .Deserialize<AddRemoveChangeData<TSelector, TIdentifier>>(memoryStream);

                // Both lists are forced non-null here because Run and UpdateBefore read Count and
                // index them without checks.
                if (data.AddRemove.Before == null) data.AddRemove.Before = new List<TIdentifier>();
                if (data.AddRemove.After == null) data.AddRemove.After = new List<TIdentifier>();

                return data;
            }
        }
        #endregion

        #region Methods
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            AddRemoveChangeData<TSelector, TIdentifier> data = (AddRemoveChangeData<TSelector, TIdentifier>) dataObj;

            // On redo, every Before identifier that exists is removed and every After identifier
            // that is missing is added; undo swaps the roles. The trackers here put removed ids in
            // Before and added ids in After, so undoing an add removes it again.
            List<TIdentifier> identifierBefore = undo ? data.AddRemove.Before : data.AddRemove.After;
            List<TIdentifier> identifierAfter = undo ? data.AddRemove.After : data.AddRemove.Before;

            // An empty payload reports false and touches nothing.
            if (identifierBefore.Count == 0 && identifierAfter.Count == 0)
                return false;

            // Removals run before additions, so an identifier in both lists ends up present. The
            // Exists checks make replaying an already applied change a no-op.
            foreach (TIdentifier identifier in identifierAfter)
            {
                if (!Exists(thoughts, data.Selector, identifier))
                    continue;

                Remove(thoughts, data.Selector, identifier);
            }

            foreach (TIdentifier identifier in identifierBefore)
            {
                if (Exists(thoughts, data.Selector, identifier))
                    continue;

                Add(thoughts, data.Selector, identifier);
            }

            return true;
        }
        #endregion

        #region Overrides
        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            AddRemoveChangeData<TSelector, TIdentifier> data =
                (AddRemoveChangeData<TSelector, TIdentifier>) Deserialize(change.Type, change.Data);

            // Against the current state, Before entries that no longer exist and After entries
            // that already exist would do nothing on redo, so both kinds are dropped.
            bool remove = false;
            for (int i = 0; i < data.AddRemove.Before.Count; i++)
            {
                TIdentifier thought = data.AddRemove.Before[i];

                if (Exists(thoughts, data.Selector, thought))
                    continue;

                // This is swap-with-last removal: the last item fills slot i and i is rechecked.
                // For example, Before [A,B,C] with B missing becomes [A,C], and C is then tested
                // at index 1. List order is not kept.
                data.AddRemove.Before[i] = data.AddRemove.Before[data.AddRemove.Before.Count - 1];
                data.AddRemove.Before.RemoveAt(data.AddRemove.Before.Count - 1);
                i--;
                remove = true;
            }

            for (int i = 0; i < data.AddRemove.After.Count; i++)
            {
                TIdentifier thought = data.AddRemove.After[i];

                if (!Exists(thoughts, data.Selector, thought))
                    continue;

                data.AddRemove.After[i] = data.AddRemove.After[data.AddRemove.After.Count - 1];
                data.AddRemove.After.RemoveAt(data.AddRemove.After.Count - 1);
                i--;
                remove = true;
            }

            // The payload is rewritten only when something was dropped, and RecycleBin is carried
            // over unchanged.
            if (remove)
            {
                change.Data = Serialize(data.Selector, data.AddRemove.Before, data.AddRemove.After, data.RecycleBin);
            }
        }
        #endregion
    }
}
