/*
 * Records and replays moves of a meltetix group, stored as location and up vector, through the
 * property-change base, keyed by arrangement guid and group guid. The tracker coalesces move
 * events per group and emits one change per moved group carrying a manual flag. Run, UpdateBefore
 * and SetProperty use that flag to decide whether a recorded move may override the group's current
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class MeltetixGroupMoveChangeType : PropertyChangeType<Pair<Guid, Guid>, MeltetixGroup, SerializableGroupLocation>
    {
        internal override bool TrackOnRecycleBin => true;

        internal override List<TransactionLogEntryType> EntryTypes
        {
            get
            {
                return new List<TransactionLogEntryType>()
                {
                    TransactionLogEntryType.MeltetixGroupMove
                };
            }
        }

        protected override SerializableGroupLocation Default => default;

        internal override ChangeTypeTracker NewTracker()
        {
            return new GroupMoveChangeTracker();
        }

        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation> data = (PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation>)dataObj;

            MeltetixGroup meltetixGroup = LookupTarget(thoughts, data.Selector);

            // While resolving, a non-manual change is refused, returning false without calling
            // base, if the group's current location or up vector differs from the recorded Before.
            // This keeps an automatic move from overwriting a position that has changed since.
            if (resolveConflicts && meltetixGroup != null && !data.ChangedManually && (data.Change.Before.Location.ToVector3() != meltetixGroup.Location || data.Change.Before.UpVector.ToVector3() != meltetixGroup.UpVector)) return false;

            return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, dataObj);
        }

        internal override void UpdateBefore(Thoughts thoughts, TransactionLogEntryChange change)
        {
            var data = (PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation>)Deserialize(change.Type, change.Data);
            // For an existing group whose change was not manual, the stored Before is left
            // untouched; otherwise the base refreshes it.
            if (LookupTarget(thoughts, data.Selector) != null && !data.ChangedManually) return;
            base.UpdateBefore(thoughts, change);
        }

        /// <summary>
        /// Null when either the arrangement or the group inside it is missing.
        /// </summary>
        protected override MeltetixGroup LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
        {
            if (!thoughts.Arrangements.ContainsKey(selector.One)) return null;
            return thoughts.Arrangements[selector.One].Groups.Find(p => p.Guid == selector.Two);
        }

        protected override SerializableGroupLocation GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, MeltetixGroup target, TransactionLogEntryType changeType)
        {
            return new SerializableGroupLocation
            {
                Location = new SerializableVector3(target.Location),
                UpVector = new SerializableVector3(target.UpVector)
            };
        }

        protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, MeltetixGroup target, SerializableGroupLocation newValue, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation> data = (PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation>)dataObj;
            // Sets both vectors in one call, passing the inverse of the change's ChangedManually
            // flag and false.
            target.SetLocationPrecalculated(newValue.Location.ToVector3(), newValue.UpVector.ToVector3(), !data.ChangedManually, false);
        }

        private class GroupMoveChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Keyed by (arrangement guid, group guid). Holds the earliest Before location and the
            /// latest After location.
            /// </summary>
            private readonly Dictionary<Pair<Guid, Guid>, BeforeAfter<SerializableGroupLocation>> _changeGroupMove = new Dictionary<Pair<Guid, Guid>, BeforeAfter<SerializableGroupLocation>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    return new List<ThoughtsChangeType>()
                    {
                        ThoughtsChangeType.MeltetixGroupMove
                    };
                }
            }

            /// <summary>
            /// Ignores events where the group's vectors match BeforeState. An existing entry keeps
            /// its original Before, and if the group is back at that position (per Equals) the
            /// entry is dropped instead of recorded.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.MeltetixGroupMove)
                {
                    MeltetixGroup target = ((Pair<MeltetixGroup, bool>)e.Object).One;
                    Pair<Vector3, Vector3> prevState = (Pair<Vector3, Vector3>)e.BeforeState;
                    SerializableGroupLocation change = new SerializableGroupLocation
                    {
                        Location = new SerializableVector3(prevState.One),
                        UpVector = new SerializableVector3(prevState.Two)
                    };
                    if (target.Location != change.Location.ToVector3() || target.UpVector != change.UpVector.ToVector3())
                    {
                        SerializableGroupLocation afterChange = new SerializableGroupLocation
                        {
                            Location = new SerializableVector3(target.Location),
                            UpVector = new SerializableVector3(target.UpVector)
                        };
                        Pair<Guid, Guid> selector = new Pair<Guid, Guid>(target.Arrangement.Guid, target.Guid);
                        if (_changeGroupMove.ContainsKey(selector))
                        {
                            change = _changeGroupMove[selector].Before;
                            _changeGroupMove.Remove(selector);
                        }
                        if (afterChange.Equals(change)) return;
                        _changeGroupMove.Add(selector, new BeforeAfter<SerializableGroupLocation>(change, afterChange));
                    }
                }
            }

            /// <summary>
            /// Emits one change per tracked group. The manual flag is true when the arrangement or
            /// group no longer exists, or when the group's MovedManually is set.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeGroupMove.Count > 0)
                {

                    foreach (var movedGroup in _changeGroupMove)
                    {
                        MeltetixGroup movedManually = null;
                        if (thoughts.Arrangements.TryGetValue(movedGroup.Key.One, out var arrangement)) movedManually = arrangement.Groups.FirstOrDefault(o => o.Guid == movedGroup.Key.Two);
                        TransactionLogEntryChange change = new TransactionLogEntryChange()
                        {
                            Type = TransactionLogEntryType.MeltetixGroupMove,
                            Data = Serialize(movedGroup.Key, movedGroup.Value.Before, movedGroup.Value.After, deleted, movedManually == null || movedManually.MovedManually)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Clears pending moves and every group's MovedManually, so the flag read in Generate
            /// only reflects moves since this call.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeGroupMove.Clear();
                foreach (var arrangement in thoughts.Arrangements)
                {
                    foreach (var group in arrangement.Value.Groups)
                    {
                        group.MovedManually = false;
                    }
                }
            }
        }
    }
}
