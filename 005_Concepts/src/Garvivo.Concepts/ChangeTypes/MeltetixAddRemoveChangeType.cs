/*
 * Records the adding and removing of Meltetix objects as transaction log entries, and applies such
 * entries back to a Thoughts instance. Between resets, the tracker keeps a Guid-keyed map of add
 * and remove events, and opposite events for the same Guid cancel each other out. Generate turns
 * what is left into one MeltetixAddRemove change, with removed Guids as the before list and added
 * Guids as the after list. Add, Exists and Remove use only the target Guid and ignore the
 * selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes;

internal class MeltetixAddRemoveChangeType : AddRemoveChangeType<Guid, Guid>
{
    internal override bool TrackOnRecycleBin => true;
    internal override List<TransactionLogEntryType> EntryTypes => new(){TransactionLogEntryType.MeltetixAddRemove};
    internal override ChangeTypeTracker NewTracker() => new MeltetixAddRemoveChangeTracker();

    /// <summary>
    /// Only the target Guid is passed on; the selector argument plays no part.
    /// </summary>
    protected override void Add(Thoughts thoughts, Guid selector, Guid target) => Meltetix.Create(thoughts, target);

    protected override bool Exists(Thoughts thoughts, Guid selector, Guid target) => thoughts.Thorts.Exists(o => o.Guid == target);

    protected override void Remove(Thoughts thoughts, Guid selector, Guid target)
    {
        var meltetix = thoughts.Thorts.FirstOrDefault(o => o.Guid == target);
        // A Guid with no matching Meltetix does nothing, so repeated removals are harmless.
        if (meltetix == null) return;
        
        // make sure to default the set on the meltetix, or when this Meltetix is re-added they will still have the group
        foreach (var arrangementData in meltetix.ArrangementData.Values) arrangementData.CurrentGroup = null;
    }

    // change tracker
    private class MeltetixAddRemoveChangeTracker : ChangeTypeTracker
    {
        #region Convenient Containers
        /// <summary>
        /// True means the Guid was added and false means it was removed since the last Reset. A
        /// missing key means there is no net change.
        /// </summary>
        private readonly Dictionary<Guid, bool> _changeMeltetixAddRemove = new();
        #endregion

        #region Overrides
        public override List<ThoughtsChangeType> ThoughtsChangeTypes => new() { ThoughtsChangeType.MeltetixAdd, ThoughtsChangeType.MeltetixRemove };

        public override void HandleChanged(ThoughtsChangeEventArgs e)
        {
            switch (e.Type)
            {
                case ThoughtsChangeType.MeltetixAdd:
                {
                    // An existing entry is removed instead of overwritten, so a remove followed by
                    // an add of the same Guid leaves no entry at all.
                    var meltetix = (Meltetix)e.Object;

                    // adding item back to pool of changes
                    if (_changeMeltetixAddRemove.ContainsKey(meltetix.Guid))
                        _changeMeltetixAddRemove.Remove(meltetix.Guid);
                    // adding item to pool of changes
                    else
                        _changeMeltetixAddRemove.Add(meltetix.Guid, true);
                    break;
                }
                case ThoughtsChangeType.MeltetixRemove:
                {
                    // This mirrors the add case: an add followed by a remove of the same Meltetix
                    // in one transaction cancels out, and the log records nothing for it.
                    var meltetix = (Meltetix)e.Object;

                    // removing item from pool of changes
                    if (_changeMeltetixAddRemove.ContainsKey(meltetix.Guid))
                        _changeMeltetixAddRemove.Remove(meltetix.Guid);
                    // recording removal in pool of changes
                    else
                        _changeMeltetixAddRemove.Add(meltetix.Guid, false);
                    break;
                }
            }
        }

        public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
        {
            // An empty map produces no change entry, so transactions without adds or removes stay
            // free of this type.
            if (_changeMeltetixAddRemove.Count <= 0) return;
            
            var before = new List<Guid>();
            var after = new List<Guid>();

            var beforeAfter = new BeforeAfter<List<Guid>>
            {
                Before = before,
                After = after
            };
            foreach (var keyValuePair in _changeMeltetixAddRemove)
            {
                // Added Guids go to After and removed Guids go to Before. For example, {A: true,
                // B: false} gives Before [B] and After [A].
                if (keyValuePair.Value) after.Add(keyValuePair.Key);
                else before.Add(keyValuePair.Key);
            }

            var transactionLogEntryChange = new TransactionLogEntryChange
            {
                Type = TransactionLogEntryType.MeltetixAddRemove,
                Data = Serialize(Guid.Empty, beforeAfter.Before, beforeAfter.After, deleted)
            };
            entrySet.ChangeSet.Add(transactionLogEntryChange);
        }

        public override void Reset(Thoughts thoughts) => _changeMeltetixAddRemove.Clear();
        #endregion
    }
}
