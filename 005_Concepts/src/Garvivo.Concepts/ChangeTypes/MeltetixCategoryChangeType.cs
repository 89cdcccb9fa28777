using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes;

/// <summary>
/// The selector is (meltetix or group guid, category set guid), and the value is that set's
/// selected category. Guid.Empty stands for no selection.
/// </summary>
internal class MeltetixCategoryChangeType : PropertyChangeType<Pair<Guid, Guid>, AppliedCategorySet, Guid>
{
    internal override bool TrackOnRecycleBin => true;
    internal override List<TransactionLogEntryType> EntryTypes => new(){TransactionLogEntryType.MeltetixApplyCategory};

    protected override Guid Default => Guid.Empty;
    internal override ChangeTypeTracker NewTracker() => new MeltetixCategoryChangeTracker();
    
    internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change,
        object dataObj)
    {
        var data = (PropertyChangeData<Pair<Guid, Guid>, Guid>)dataObj;
        
        var meltetix = thoughts.Thorts.Find(o => o.Guid == data.Selector.One);
        // A meltetix guid takes precedence, so the groups are searched only when no meltetix has
        // this guid.
        var meltetixGroup = meltetix == null ? FindGroup(thoughts, data.Selector.One) : null;
        var meltetixCategorySet = LookupTarget(thoughts, data.Selector);
        // first, lets see if the item exists, if not, that is fine, we need to create it
        if (meltetixCategorySet == null)
        {
            // A missing applied set is created only when a non-empty category is wanted and
            // thoughts.CategorySets is null. It is attached to the meltetix or to the group and
            // returns without calling base.
            if (((undo ? data.Change.Before : data.Change.After) != Guid.Empty) && thoughts.CategorySets == null)
            {
                if (meltetix != null)
                {
                    meltetixCategorySet = new AppliedCategorySet(data.Selector.Two, undo ? data.Change.Before : data.Change.After);
                    meltetix.AppliedCategorySets.Add(meltetixCategorySet);
                    meltetixCategorySet.SelectedCategoryChanged += meltetix.OurHandleSelectedCategoryChanged;
                    return true; // we don't need to record a resolve conflict since it was not found meaning the guid never existed
                }
                if (meltetixGroup != null)
                {
                    meltetixCategorySet = new AppliedCategorySet(data.Selector.Two, undo ? data.Change.Before : data.Change.After);
                    meltetixGroup.AppliedCategorySets.Add(meltetixCategorySet);
                    meltetixCategorySet.SelectedCategoryChanged += meltetixGroup.OurHandleSelectedCategoryChanged;
                    // Group colours depend on their applied sets, so they are refreshed after the
                    // set is added.
                    meltetixGroup.UpdateColors();
                    return true; // we don't need to record a resolve conflict since it was not found meaning the guid never existed
                }
            }
        }

        var wanted = undo ? data.Change.Before : data.Change.After;
        var isGroup = meltetixGroup != null;

        // This path is taken only on undo or conflict resolution. A group whose wanted value is
        // empty skips it.
        if ((undo || resolveConflicts) && (!isGroup || wanted != Guid.Empty)) // we don't need to worry about groups not existing and not having a selected category
        {
            if (meltetixCategorySet != null)
            {
                // This applies when the wanted category is absent from the loaded category set, or
                // is empty.
                if (((thoughts.CategorySets != null) &&
                     (thoughts.CategorySets.Find(o => o.Guid == data.Selector.Two).Categories.Find(o => o.Guid == wanted) == null))
                    || (wanted == Guid.Empty))
                {
                    if (resolveConflicts)
                    {
                        // During conflict resolution After is forced to empty and the change is
                        // reserialized, so the stored entry matches what is applied.
                        data.Change = new BeforeAfter<Guid>(data.Change.Before, Guid.Empty);
                        change.Data = Serialize(data.Selector, data.Change.Before, data.Change.After, data.RecycleBin);
                    }

                    // Returns true only when Before is non-empty. base.Run is never reached here.
                    return data.Change.Before != Guid.Empty;
                }
            }
        }
        
        return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, dataObj);
    }

    /// <summary>
    /// Returns the first group with this guid, in arrangement enumeration order, or null if none
    /// has it.
    /// </summary>
    private static MeltetixGroup? FindGroup(Thoughts thoughts, Guid guid)
    {
        foreach (var arrangement in thoughts.Arrangements)
        {
            var group = arrangement.Value.Groups.Find(o => o.Guid == guid);
            if (group != null)
                return group;
        }

        return null;
    }
    
    /// <summary>
    /// Looks in the meltetix first, then in a group. Returns null when neither exists or neither
    /// has an applied set for this category set.
    /// </summary>
    protected override AppliedCategorySet? LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
    {
        var meltetix = thoughts.Thorts.FirstOrDefault(o => o.Guid == selector.One);
        if (meltetix != null)
            return meltetix.AppliedCategorySets.FirstOrDefault(o => o.CategorySet == selector.Two);
        
        var group = FindGroup(thoughts, selector.One);
        return group?.AppliedCategorySets.FirstOrDefault(o => o.CategorySet == selector.Two);
    }
    
    protected override Guid GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, AppliedCategorySet target, TransactionLogEntryType changeType) => target.SelectedCategory;
    
    protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, AppliedCategorySet target, Guid newValue,
        TransactionLogEntryType changeType, object? dataObj, bool resolveConflicts)
    {
        // A group guid is set through SetGroupCategoryInAllArrangements, so every arrangement
        // holding that group is updated.
        if (thoughts.Thorts.Exists(o => o.Guid == selector.One)) target.SelectedCategory = newValue;
        else thoughts.SetGroupCategoryInAllArrangements(selector.One, selector.Two, newValue);
    }
    
    // change tracker
    private class MeltetixCategoryChangeTracker : ChangeTypeTracker
    {
        #region Convenient Containers
        /// <summary>
        /// Keyed by (owner guid, category set guid). Each value holds the first Before and the
        /// latest After seen in the transaction.
        /// </summary>
        private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<Guid>> _changeMeltetixCategory = new();
        /// <summary>
        /// Holds a group's non-empty selected categories as they were when a meltetix first joined
        /// it during the transaction.
        /// </summary>
        private readonly Dictionary<KeyValuePair<Guid, Guid>, Guid> _preserveGroupCategory = new();
        #endregion

        #region Overrides
        public override List<ThoughtsChangeType> ThoughtsChangeTypes => new () { ThoughtsChangeType.MeltetixChangeCategory, ThoughtsChangeType.MeltetixGroupChangeCategory, ThoughtsChangeType.MeltetixChangeGroup };

        public override void HandleChanged(ThoughtsChangeEventArgs e)
        {
            switch (e.Type)
            {
                case ThoughtsChangeType.MeltetixGroupChangeCategory:
                {
                    var changed = (KeyValuePair<MeltetixGroup, Guid>)e.Object;
                    RecordChange(new KeyValuePair<Guid, Guid>(changed.Key.Guid, changed.Value), e);
                    break;
                }
                case ThoughtsChangeType.MeltetixChangeGroup: // group wont have changed categories, so we need to record them
                {
                    var changed = (Pair<Guid, Meltetix>)e.Object;

                    // Here One is the arrangement key. Nothing is recorded when the meltetix has
                    // no data for it or no current group.
                    if (!changed.Two.ArrangementData.TryGetValue(changed.One, out var arrangementData)) return;
                    var toGroup = arrangementData.CurrentGroup;
                    if (toGroup == null) return;
                    
                    foreach (var appliedCategorySet in toGroup.AppliedCategorySets)
                    {
                        if (appliedCategorySet.SelectedCategory != Guid.Empty)
                        {
                            var key = new KeyValuePair<Guid, Guid>(toGroup.Guid, appliedCategorySet.CategorySet);
                            // Only the first snapshot per key is kept, so later joins do not
                            // overwrite the earliest state.
                            if (!_preserveGroupCategory.ContainsKey(key))
                                _preserveGroupCategory.Add(key, appliedCategorySet.SelectedCategory);
                        }
                    }
                    
                    break;
                }
                case ThoughtsChangeType.MeltetixChangeCategory:
                {
                    var changed = (KeyValuePair<Meltetix, Guid>)e.Object;
                    RecordChange(new KeyValuePair<Guid, Guid>(changed.Key.Guid, changed.Value), e);
                    break;
                }
            }
        }

        /// <summary>
        /// Merges repeated changes to one key. For example, A→B then B→C records A→C, and A→B then
        /// B→A records nothing.
        /// </summary>
        private void RecordChange(KeyValuePair<Guid, Guid> appliedCatSetKey, ThoughtsChangeEventArgs e)
        {
            // grab the before and after of the change
            var change = (BeforeAfter<Guid>)e.BeforeState;
            
            // if we already have a change, we need to set before to the first start point
            if (_changeMeltetixCategory.ContainsKey(appliedCatSetKey))
            {
                change.Before = _changeMeltetixCategory[appliedCatSetKey].Before;
                // BeforeAfter is a value type, so the merged copy must be written back for later
                // handlers of this event to see the original Before.
                e.BeforeState = change;
                _changeMeltetixCategory.Remove(appliedCatSetKey);
            }

            if (change.After == change.Before) return;

            _changeMeltetixCategory.Add(appliedCatSetKey, change);
        }

        public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
        {
            foreach (var changeMeltetixCategory in _changeMeltetixCategory)
            {
                var transactionLogEntryChange = new TransactionLogEntryChange
                {
                    Type = TransactionLogEntryType.MeltetixApplyCategory,
                    Data = Serialize(new Pair<Guid, Guid>(changeMeltetixCategory.Key.Key, changeMeltetixCategory.Key.Value), changeMeltetixCategory.Value.Before,
                        changeMeltetixCategory.Value.After, deleted)
                };
                entrySet.ChangeSet.Add(transactionLogEntryChange);
            }

            // there could be the situation where a group has with a saved category such that instances that join the group and share that saved category will be given the color of their previous category. 
            // this is a problem because: 
            // 1) category will not be recorded as a change (since it didnt really change)
            // 2) the group is set with the applied category as it was when the instance was removed from the group
            // so we gotta do the following: 
            /* we need to RESET the group apply cats to what they were when the instance joins the group
             * that way, when we undo the group change, we will picked the current category as NOT being in the group and we get that correctly assigned to the group
             * on redo, we do the same thing in case the user changed another category color instead of the group since the group applied cat will be at the decided color. 
             */
            if (!entrySet.ChangeSet.Exists(o => o.Type == TransactionLogEntryType.MeltetixGroupChanges)) return;
            // This depends on the MeltetixGroupChanges entry already being in ChangeSet when this
            // tracker generates. Keys with a real change are skipped. The rest are written with
            // Before equal to After, so the group's category is pinned on undo and redo.
            foreach (KeyValuePair<KeyValuePair<Guid,Guid>,Guid> groupApplyCatPair in _preserveGroupCategory)
            {
                if (_changeMeltetixCategory.ContainsKey(groupApplyCatPair.Key))
                    continue;
                var transactionLogEntryChange = new TransactionLogEntryChange
                {
                    Type = TransactionLogEntryType.MeltetixApplyCategory,
                    Data = Serialize(new Pair<Guid, Guid>(groupApplyCatPair.Key.Key, groupApplyCatPair.Key.Value), groupApplyCatPair.Value, groupApplyCatPair.Value, deleted)
                };
                entrySet.ChangeSet.Add(transactionLogEntryChange);
            }
        }

        public override void Reset(Thoughts thoughts)
        {
            _changeMeltetixCategory.Clear();
            _preserveGroupCategory.Clear();
        }
        #endregion
    }
}
