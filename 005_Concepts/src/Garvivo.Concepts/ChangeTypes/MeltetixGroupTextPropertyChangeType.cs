/*
 * Records renames of a meltetix group and replays them. A nested tracker collects text changes per
 * (arrangement Guid, group Guid) as change events arrive, merging repeated edits so each key keeps
 * the first Before and the latest After. Generate turns the collected pairs into
 * MeltetixGroupRename entries, and Reset empties the collection. On replay, Run resolves the group
 * by arrangement and group Guid and writes either the Before or the After text, depending on undo.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    class MeltetixGroupTextPropertyChangeType : TextPropertyChangeType<Pair<Guid, Guid>, MeltetixGroup>
    {
        class MeltetixGroupTextPropertyChangeTracker : ChangeTypeTracker
        {
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return [ThoughtsChangeType.MeltetixChangeGroup, ThoughtsChangeType.MeltetixGroupChangeText];
                }
            }

            /// <summary>
            /// Pending rename per (arrangement, group); an entry with Before equal to After is a
            /// placeholder that Generate emits only alongside a MeltetixGroupChanges entry.
            /// </summary>
            readonly Dictionary<Pair<Guid, Guid>, BeforeAfter<string>> _changeGroupText = new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.MeltetixGroupChangeText:
                        {
                            MeltetixGroup meltetixGroup = (MeltetixGroup)e.Object;
                            string before = (string)e.BeforeState;
                            string after = meltetixGroup.Text;

                            bool changedAnd = false;

                            Pair<Guid, Guid> pair = new(meltetixGroup.Arrangement.Guid, meltetixGroup.Guid);
                            // A second edit of the same group keeps the earliest Before. Example:
                            // "A" to "B" stores (A,B); then "B" to "A" reads Before "A" from the
                            // entry, and since changedAnd is set the entry is re-added as (A,A)
                            // instead of being dropped.
                            if (_changeGroupText.ContainsKey(pair))
                            {
                                before = _changeGroupText[pair].Before;
                                _changeGroupText.Remove(pair);
                                changedAnd = true;
                            }

                            if (after == before && !changedAnd)
                                return;

                            _changeGroupText.Add(pair, new BeforeAfter<string>(before, after));
                            break;
                        }
                    case ThoughtsChangeType.MeltetixChangeGroup:
                        {
                            // When a meltetix changes group, the text of its current group in that
                            // arrangement is recorded as an unchanged placeholder, unless that
                            // text is empty or a pending entry for the group already exists.
                            Pair<Guid, Meltetix> pair = (Pair<Guid, Meltetix>)e.Object;
                            Meltetix meltetix = pair.Two;

                            if (meltetix.ArrangementData[pair.One].CurrentGroup != null && !string.IsNullOrEmpty(meltetix.ArrangementData[pair.One].CurrentGroup.Text))
                            {
                                Pair<Guid, Guid> pairText = new Pair<Guid, Guid>(pair.One, meltetix.ArrangementData[pair.One].CurrentGroup.Guid);
                                if (!_changeGroupText.ContainsKey(pairText))
                                    _changeGroupText.Add(pairText, new BeforeAfter<string>(meltetix.ArrangementData[pair.One].CurrentGroup.Text, meltetix.ArrangementData[pair.One].CurrentGroup.Text));
                            }
                        }
                        break;
                }
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeGroupText.Count > 0)
                {
                    foreach (KeyValuePair<Pair<Guid, Guid>, BeforeAfter<string>> meltetixGroupText in _changeGroupText)
                    {
                        // Placeholders are skipped unless the entry set already holds a
                        // MeltetixGroupChanges change when this runs, so that change has to be in
                        // the change set before this Generate is called.
                        if (meltetixGroupText.Value.Before == meltetixGroupText.Value.After && !entrySet.ChangeSet.Exists(o => { return o.Type == TransactionLogEntryType.MeltetixGroupChanges; }))
                            continue;

                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.MeltetixGroupRename,
                            Data = PropertyChangeType<Pair<Guid, Guid>, MeltetixGroup, string>.Serialize(meltetixGroupText.Key, meltetixGroupText.Value.Before, meltetixGroupText.Value.After, deleted)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                _changeGroupText.Clear();
            }
        }

        internal override bool TrackOnRecycleBin => true;

        internal override List<TransactionLogEntryType> EntryTypes => [TransactionLogEntryType.MeltetixGroupRename];
        internal override ChangeTypeTracker NewTracker()
        {
            return new MeltetixGroupTextPropertyChangeTracker();
        }

        /// <summary>
        /// Null when the arrangement is absent or holds no group with the second Guid.
        /// </summary>
        protected override MeltetixGroup LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
        {
            MeltetixGroup meltetixGroup = null;
            if (thoughts.Arrangements.TryGetValue(selector.One, out Arrangement arrangement))
                meltetixGroup = arrangement.Groups.Find(o => { return o.Guid == selector.Two; });

            return meltetixGroup;
        }

        protected override string GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, MeltetixGroup target, TransactionLogEntryType changeType)
        {
            if (changeType == TransactionLogEntryType.MeltetixGroupRename)
                return target.Text;
            else
                throw new InvalidOperationException("Unknown TLE type");
        }

        protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, MeltetixGroup target, string newText, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            if (changeType == TransactionLogEntryType.MeltetixGroupRename)
                target.Text = newText;
            else
                throw new InvalidOperationException("Unknown TLE type");
        }

        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object? dataObj)
        {
            // dataObj must be the PropertyChangeData for this selector and string type, else the
            // cast throws.
            PropertyChangeData<Pair<Guid, Guid>, string> propData = (PropertyChangeData<Pair<Guid, Guid>, string>)dataObj;

            MeltetixGroup target = LookupTarget(thoughts, propData.Selector);
            // With no group to apply to, conflict resolution rewrites After to Default while
            // keeping Before, and the result tells whether Before differed from Default.
            if (target == null)
            {
                if (resolveConflicts)
                    propData.Change = new BeforeAfter<string>(propData.Change.Before, Default);
                return !propData.Change.Before.Equals(Default);
            }

            // Undo writes Before and redo writes After; SetProperty throws for any entry type
            // other than MeltetixGroupRename.
            SetProperty(thoughts, propData.Selector, target, (undo) ? propData.Change.Before : propData.Change.After, change.Type, propData, resolveConflicts);
            return true;
        }
    }
}
