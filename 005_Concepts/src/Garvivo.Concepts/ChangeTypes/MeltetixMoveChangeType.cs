/*
 * Records and replays moves of a meltetix within one arrangement. The nested tracker keeps, per
 * (arrangement Guid, meltetix Guid), the location before the first move and the latest location.
 * Generate emits one MeltetixMove entry per pair, tagged with whether the move was manual, and
 * Reset empties the pairs and clears every meltetix's MovedManually flag. On replay, Run and
 * UpdateBefore treat changes not marked manual differently from manual ones while the meltetix
 * still exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    class MeltetixMoveChangeType : PropertyChangeType<Pair<Guid, Guid>, Meltetix, SerializableVector2>
    {
        internal override bool TrackOnRecycleBin => true;
        internal override List<TransactionLogEntryType> EntryTypes => [TransactionLogEntryType.MeltetixMove];

        class MeltetixMoveChangeTracker : ChangeTypeTracker
        {
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return [ThoughtsChangeType.MeltetixMove];
                }
            }

            readonly Dictionary<Pair<Guid, Guid>, BeforeAfter<SerializableVector2>> _changeMeltetixMove = new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.MeltetixMove)
                {
                    // The event object carries the meltetix and a pair whose first value is the
                    // arrangement Guid; events where the location still equals the reported before
                    // value are ignored.
                    Pair<Meltetix, Pair<Guid, bool>> pair = (Pair<Meltetix, Pair<Guid, bool>>)e.Object;
                    Meltetix meltetix = pair.One;
                    SerializableVector2 before = new((Microsoft.Xna.Framework.Vector2)e.BeforeState);
                    if (meltetix.ArrangementData[pair.Two.One].Location != before.ToVector2())
                    {
                        Microsoft.Xna.Framework.Vector2 after = meltetix.ArrangementData[pair.Two.One].Location;
                        Pair<Guid, Guid> pairMove = new(pair.Two.One, meltetix.Guid);
                        // Repeated moves keep the earliest Before, and a move back to that point
                        // drops the entry. Example: (0,0) to (5,0) stores ((0,0),(5,0)); then
                        // (5,0) to (0,0) removes it and returns without re-adding.
                        if (_changeMeltetixMove.ContainsKey(pairMove))
                        {
                            before = _changeMeltetixMove[pairMove].Before;
                            _changeMeltetixMove.Remove(pairMove);
                        }

                        if (after == before.ToVector2())
                            return;

                        _changeMeltetixMove.Add(pairMove, new BeforeAfter<SerializableVector2>(before, new SerializableVector2(after)));
                    }
                }
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeMeltetixMove.Count > 0)
                {
                    foreach (var movedMeltetix in _changeMeltetixMove)
                    {
                        // The last Serialize argument is true when the meltetix is no longer in
                        // Thorts or its MovedManually flag was set since the last Reset.
                        Meltetix meltetix = thoughts.Thorts.FirstOrDefault(o => o.Guid == movedMeltetix.Key.Two);

                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.MeltetixMove,
                            Data = PropertyChangeType<Pair<Guid, Guid>, Meltetix, SerializableVector2>.Serialize(movedMeltetix.Key, movedMeltetix.Value.Before, movedMeltetix.Value.After, deleted, meltetix == null || meltetix.MovedManually)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                _changeMeltetixMove.Clear();
                // Clearing MovedManually here limits the flag read by Generate to moves made after
                // this reset.
                foreach (Meltetix meltetix in thoughts.Thorts)
                    meltetix.MovedManually = false;
            }
        }

        /// <summary>
        /// Each access builds a new SerializableVector2 with its parameterless constructor.
        /// </summary>
        protected override SerializableVector2 Default => new();
        internal override ChangeTypeTracker NewTracker()
        {
            return new MeltetixMoveChangeTracker();
        }

        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object? dataObj)
        {
            PropertyChangeData<Pair<Guid, Guid>, SerializableVector2> propData = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)dataObj;

            Meltetix meltetix = LookupTarget(thoughts, propData.Selector);
            // When resolving conflicts, a non-manual move of an existing meltetix is refused, and
            // base.Run is not reached, if its Before no longer equals the meltetix's current
            // location in that arrangement.
            if (resolveConflicts && meltetix != null && !propData.ChangedManually && propData.Change.Before.ToVector2() != meltetix.ArrangementData[propData.Selector.One].Location)
                return false;

            return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, dataObj);
        }

        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            PropertyChangeData<Pair<Guid, Guid>, SerializableVector2> propData = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)Deserialize(change.Type, change.Data);
            // For an existing target, only manual changes let the base refresh Before; non-manual
            // ones keep the recorded value.
            if (LookupTarget(thoughts, propData.Selector) != null && !propData.ChangedManually)
                return;
            else
                base.UpdateBefore(thoughts, change);
        }

        protected override Meltetix LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
        {
            // The arrangement must exist in Thoughts.Arrangements, but the meltetix is searched
            // for in Thorts by its Guid alone.
            if (!thoughts.Arrangements.ContainsKey(selector.One))
                return null;

            return thoughts.Thorts.Find(o => { return o.Guid == selector.Two; });
        }

        protected override SerializableVector2 GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Meltetix target, TransactionLogEntryType changeType)
        {
            return new SerializableVector2(target.ArrangementData[selector.One].Location);
        }

        protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Meltetix target, SerializableVector2 newValue, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            PropertyChangeData<Pair<Guid, Guid>, SerializableVector2> propData = (PropertyChangeData<Pair<Guid, Guid>, SerializableVector2>)dataObj;
            // The third SetLocation argument is the negation of ChangedManually from the change
            // data, so dataObj must be that PropertyChangeData type.
            target.SetLocation(selector.One, newValue.ToVector2(), !propData.ChangedManually);
        }
    }
}
