/*
 * Generic base for change types that set one value on a target found through a selector. Serialize
 * packs the selector, the before/after pair and the flags into a PropertyChangeData message
 * through ProtoMessageManager, and Deserialize reads it back. Run applies Before on undo and After
 * otherwise. UpdateBefore overwrites the stored Before with the target's current value. Subclasses
 * supply LookupTarget, GetProperty, SetProperty and Default, where Default stands in for the value
 * of a target that no longer exists.
 */
using System;
using System.IO;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// TProperty must be IEquatable so that Run can compare Before, After and Default with Equals.
    /// </summary>
    internal abstract class PropertyChangeType<TSelector, TTarget, TProperty> : ChangeType where TProperty : IEquatable<TProperty>
    {
        /// <summary>
        /// The value that Run and UpdateBefore use when LookupTarget finds no target.
        /// </summary>
        protected abstract TProperty Default { get; }

        protected abstract TTarget LookupTarget(Thoughts thoughts, TSelector target);
        protected abstract TProperty GetProperty(Thoughts thoughts, TSelector selector, TTarget target, TransactionLogEntryType changeType);
        protected abstract void SetProperty(Thoughts thoughts, TSelector selector, TTarget target, TProperty newValue, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts);

        public static byte[] Serialize(TSelector selector, TProperty before, TProperty after, bool recycleBin)
        {
            PropertyChangeData<TSelector, TProperty> changeData = new()
            {
                Selector = selector,
                Change = new(before, after),
                RecycleBin = recycleBin
            };

            using (MemoryStream ms = new())
            {
                ProtoMessageManager.Serialize(ms, changeData);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Also stores ChangedManually; UpdateBefore uses this overload so that re-serializing
        /// keeps the flag.
        /// </summary>
        public static byte[] Serialize(TSelector selector, TProperty before, TProperty after, bool recycleBin, bool changedManually)
        {
            PropertyChangeData<TSelector, TProperty> changeData = new()
            {
                Selector = selector,
                Change = new(before, after),
                RecycleBin = recycleBin,
                ChangedManually = changedManually
            };

            using (MemoryStream ms = new())
            {
                ProtoMessageManager.Serialize(ms, changeData);

                return ms.ToArray();
            }
        }

        /// <summary>
        /// The entry type is ignored; every entry of these types is read as the same message type.
        /// </summary>
        public override object Deserialize(TransactionLogEntryType changeType, byte[] changeData)
        {
            using (MemoryStream ms = new(changeData))
            {
                return ProtoMessageManager.Deserialize<PropertyChangeData<TSelector, TProperty>>(ms);
            }
        }

        /// <summary>
        /// Returns false when the change has nothing to apply, and true when it was applied or, for
        /// a missing target, when its Before differs from Default.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            var data = (PropertyChangeData<TSelector, TProperty>)dataObj;

            if (data == null)
                throw new InvalidOperationException($"Expected dataObj to be {typeof(PropertyChangeData<TSelector, TProperty>).FullName}, was: {dataObj.GetType().FullName}");

            // During conflict resolution, an entry whose Before equals its After is a no-op and
            // reports false.
            if (resolveConflicts)
                if (data.Change.Before.Equals(data.Change.After))
                    return false;

            var target = LookupTarget(thoughts, data.Selector);

            // With no target, nothing is set. Under conflict resolution, After on the deserialized
            // object becomes Default. For example, a radius entry with Before 0 returns false,
            // while one with Before 3 returns true.
            if (target == null) // Item has been deleted
            {
                if (resolveConflicts)
                    data.Change = new(data.Change.Before, Default);

                return !data.Change.Before.Equals(Default);
            }

            // Undo restores Before, and a forward run applies After. The entry type and the data
            // object are passed through so subclasses can switch on them.
            SetProperty(thoughts, data.Selector, target, undo ? data.Change.Before : data.Change.After, change.Type, data, resolveConflicts);

            return true;
        }

        /// <summary>
        /// Re-reads the target's current value, or Default if the target is gone, and stores it as
        /// Before while keeping After.
        /// </summary>
        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            var data = (PropertyChangeData<TSelector, TProperty>)Deserialize(change.Type, change.Data);
            var target = LookupTarget(thoughts, data.Selector);
            var prev = data.Change;

            if (target != null)
            {
                data.Change = new(GetProperty(thoughts, data.Selector, target, change.Type), data.Change.After);
            }
            else
            {
                data.Change = new(Default, data.Change.After);
            }

            if (data.Change != prev)
            {
                // Re-serializes with the five-argument overload so that the RecycleBin and
                // ChangedManually values carry over.
                change.Data = Serialize(data.Selector, data.Change.Before, data.Change.After, data.RecycleBin, data.ChangedManually);
            }
        }
    }
}
