using System;
using System.IO;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// Change type for a single value held directly on Thoughts, with no selector; IEquatable lets
    /// Run and UpdateBefore compare values.
    /// </summary>
    internal abstract class GlobalChangeType<TProperty> : ChangeType where TProperty : IEquatable<TProperty>
    {
        /// <summary>Gets a reference to the property to alter.</summary>
        /// <returns>A reference for the property being targeted for change.</returns>
        protected abstract TProperty GetProperty(Thoughts thoughts);

        /// <summary>Sets the before and after state for a global change type.</summary>
        /// <param name="thoughts">The Thoughts instance containing the global state being tracked.</param>
        /// <param name="newValue">The new value of the property being tracked.</param>
        protected abstract void SetProperty(Thoughts thoughts, TProperty newValue);

        /// <summary>Creates a serialized byte array for the type of property being tracked.</summary>
        /// <param name="before">The initial state before a change takes place.</param>
        /// <param name="after">The after state which was caused by the change.</param>
        /// <returns>Returns the serialized change type byte array to be stored in the transaction log entry.</returns>
        public static Byte[] Serialize(TProperty before, TProperty after)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The stored bytes are a BeforeAfter pair, the shape Deserialize expects.
                ProtoMessageManager.Serialize(stream, new BeforeAfter<TProperty>(before, after));
                return stream.ToArray();
            }
        }

        /// <summary>Deserialize a previously serialized change type.</summary>
        /// <param name="changeType">Used if a single change type handles multiple types of changes.</param>
        /// <param name="changeData">Byte data for a serialized element.</param>
        /// <returns>Returns a deserialized object.</returns>
        public override Object Deserialize(TransactionLogEntryType changeType, Byte[] changeData)
        {
            using (MemoryStream stream = new MemoryStream(changeData))
            {
                return ProtoMessageManager.Deserialize<BeforeAfter<TProperty>>(stream);
            }
        }

        internal override Boolean Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, Boolean undo, Boolean resolveConflicts, TransactionLogEntryChange change, Object dataObj)
        {
            BeforeAfter<TProperty> beforeAfter = (BeforeAfter<TProperty>)dataObj;
            // While resolving conflicts, a change whose Before equals its After is not applied and
            // Run returns false.
            if (resolveConflicts && beforeAfter.Before.Equals(beforeAfter.After))
                return false;
            // Undo restores Before; redo and forking apply After.
            SetProperty(thoughts, undo ? beforeAfter.Before : beforeAfter.After);
            return true;
        }

        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            BeforeAfter<TProperty> beforeAfter = (BeforeAfter<TProperty>)Deserialize(change.Type, change.Data);
            // Rebases Before on the current value so a later undo returns to the real state; Data
            // is rewritten only when they differ, and After is kept.
            if (GetProperty(thoughts).Equals(beforeAfter.Before) == false)
            {
                beforeAfter.Before = GetProperty(thoughts);
                change.Data = Serialize(beforeAfter.Before, beforeAfter.After);
            }
        }
    }
}
