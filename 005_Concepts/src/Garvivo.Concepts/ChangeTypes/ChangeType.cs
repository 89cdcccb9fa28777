using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// Base for every kind of undoable change; each subclass claims the TransactionLogEntryTypes it
    /// serializes, applies and rebases.
    /// </summary>
    public abstract class ChangeType
    {
        /// <summary>Some change types do not require tracking during IsSynced because regardless of their value, they always fork.</summary>
        internal abstract Boolean TrackOnRecycleBin { get; }

        /// <summary>A list of change types monitored by the change type.</summary>
        internal abstract List<TransactionLogEntryType> EntryTypes { get; }

        /// <summary>Generate a new change type tracker.</summary>
        /// <returns>Returns a new change type tracker specific to this change type.</returns>
        internal abstract ChangeTypeTracker NewTracker();

        /// <summary>Deserialize a byte array using the change type and its type.</summary>
        /// <param name="changeType">Used if a single change type handles multiple types of changes.</param>
        /// <param name="changeData">Byte data for a serialized element.</param>
        /// <returns>Returns a deserialized object.</returns>
        public abstract Object Deserialize(TransactionLogEntryType changeType, Byte[] changeData);

        /// <summary>Apply the change for undo, redo, or forking.</summary>
        /// <param name="thoughts">The Thoughts class to have its properties modified.</param>
        /// <param name="currentCatSetTle">Current TLE for CatSet Updates.</param>
        /// <param name="undo">If the change is to undo or redo the currently applied change.</param>
        /// <param name="resolveConflicts">If conflicts are locally resolved or exported as conflict copies.</param>
        /// <param name="change">Cached lookup value of Property Guid, usually eliminates Thoughts.LookupTarget.</param>
        /// <param name="changeData">The change's data value for this operation.</param>
        /// <returns>Returns true if the change should be applied to Thoughts, or false; which indicates CatSet undo/redo.</returns>
        internal abstract Boolean Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, Boolean undo, Boolean resolveConflicts, TransactionLogEntryChange change, Object changeData);

        /// <summary>Used at the end of a transaction log entry set chain to ensure any abnormal state operations are updated.</summary>
        /// <param name="thoughts">The Thoughts class to have its properties reviewed.</param>
        /// <param name="change">The change containing the property(Did) the update is performed on.</param>
        internal abstract void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change);

        /// <summary>Lookup an internal Category target for use with alter methods.</summary>
        /// <param name="thoughts">The Thoughts class containing a list of CategorySets.</param>
        /// <param name="catSetTarget">The CategorySet target to find in the list.</param>
        /// <param name="catTarget">The Category target to find in CategorySet category list.</param>
        /// <returns>Returns the Category reference target requested, if successful.</returns>
        protected static Category LookupCategoryTarget(Thoughts thoughts, Guid catSetTarget, Guid catTarget)
        {
            // List.Find returns null when nothing matches, so a missing CategorySet or Category
            // yields null rather than throwing.
            CategorySet catSet = thoughts.CategorySets.Find(o => o.Guid == catSetTarget);
            if (catSet == null) return null;

            // The category is searched only inside the matching set, so the same Category Guid
            // under another set is not found.
            return catSet.Categories.Find(o => o.Guid == catTarget);
        }

        /// <summary>Create a mapping to speed up lookups for a given transaction log entry type.</summary>
        /// <returns>Returns a dictionary of TransactionLogEntryTypes to known ChangeTypes.</returns>
        private static Dictionary<TransactionLogEntryType, ChangeType> GenerateEntryChangeTypes()
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so each
            // TransactionLogEntryType may appear in the EntryTypes of only one change type; a
            // duplicate makes the static initialization of ChangeType fail.
            Dictionary<TransactionLogEntryType, ChangeType> dict = new Dictionary<TransactionLogEntryType, ChangeType>();

            // Static field initializers run in declaration order, so ChangeTypes must stay
            // declared above EntryChangeType or this loop sees a null list. A change type missing
            // from ChangeTypes gets no entry in EntryChangeType. Order inside ChangeTypes does not
            // affect the lookup, since every key is distinct.
            foreach (ChangeType changeType in ChangeTypes)
                foreach (TransactionLogEntryType entryType in changeType.EntryTypes)
                    dict.Add(entryType, changeType);

            return dict;
        }

        /// <summary>A list of change types that can modify Thoughts and its properties.</summary>
        internal static List<ChangeType> ChangeTypes = new List<ChangeType>
              {   new PathTypeAddRemoveChangeType(),
                  new PathTypeReorderChangeType(),
                  new PathTypeTextPropertyChangeType(),
                  new PathTypeColorPropertyChangeType(),

                  new CategorySetAddRemoveChangeType(),
                  new CategoryAddRemoveChangeType(),
                  new CategorySetReorderChangeType(),
                  new CategorySetChangeDefaultChangeType(),
                  new CategorySetTextPropertyChangeType(),
                  new CategoryColorPropertyChangeType(),
                  new CategoryTextPropertyChangeType(),

                  new ArrangementAddRemoveChangeType(),
                  new ArrangementOrderChangeType(),
                  new RadiusChangeType(),
                  new ArrangementTextPropertyChangeType(),

                  new MeltetixAddRemoveChangeType(),
                  new MeltetixGroupChangesChangeType(),
                  new MeltetixGroupReorderChangeType(),
                  new MeltetixGroupTextPropertyChangeType(),
                  new MeltetixGroupMoveChangeType(),
                  new MeltetixMoveChangeType(),
                  new MeltetixTextPropertyChangeType(),
                  new MeltetixCategoryChangeType(),

                  new PathStepAddRemoveChangeType(),

                  new ThemeChangeType(),

                  new LinkAddRemoveChangeType(),
                  new LinkMoveChangeType() };

        /// <summary>A dictionary of TransactionLogEntryType lookups to known ChangeTypes.</summary>
        public static Dictionary<TransactionLogEntryType, ChangeType> EntryChangeType = GenerateEntryChangeTypes();
    }

    /// <summary>A class used to track change types.</summary>
    internal abstract class ChangeTypeTracker
    {
        /// <summary>A list of the thoughts change types handled by the change type tracker.</summary>
        public abstract List<ThoughtsChangeType> ThoughtsChangeTypes { get; }

        /// <summary>Each time a change type's state is changed, a ThoughtsChangeType is fired, and this is when it is handled to track changes in a deferred manner.</summary>
        /// <param name="e">The event arguments for Thoughts.</param>
        public abstract void HandleChanged(ThoughtsChangeEventArgs e);

        /// <summary>Generate undo and redo transaction log entry changes.</summary>
        /// <param name="thoughts">The Thoughts class used to track for certain change types a before/after state (as opposed to linear combination of changes).</param>
        /// <param name="deleted">If the set of changes is to be marked as a deleted change (needs to write false/true per change if lazy deletion is used).</param>
        /// <param name="entrySet">The entry set to publish the change to.</param>
        public abstract void Generate(Thoughts thoughts, Boolean deleted, TransactionLogEntry entrySet);

        /// <summary>Resets the change type tracker.</summary>
        /// <param name="thoughts">The Thoughts class used for many track change types as a before/after state (as opposed to linear combination of changes).</param>
        public abstract void Reset(Thoughts thoughts);
    }
}
