/*
 * Records and replays the adding and removing of path steps, each a connection of a path type from
 * a begin Guid to a goto Guid inside one arrangement. The target pairs the arrangement Guid with a
 * SerializablePathStep, and Add, Exists and Remove ignore the Guid selector. The nested tracker
 * keeps the net set of step additions and removals from PathStepAdd and PathStepRemove events.
 * Generate packs them into one PathStepAddRemove change, with removed steps in Before and added
 * steps in After.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class PathStepAddRemoveChangeType : AddRemoveChangeType<Guid, Pair<Guid, SerializablePathStep>>
    {
        internal override Boolean TrackOnRecycleBin
        {
            get { return false; }
        }
        internal override List<TransactionLogEntryType> EntryTypes
        {
            get { return new List<TransactionLogEntryType> { TransactionLogEntryType.PathStepAddRemove }; }
        }
        internal override ChangeTypeTracker NewTracker()
        {
            return new PathStepAddRemoveChangeTracker();
        }

        /// <summary>
        /// Each check returns silently instead of throwing. The path type must exist, the
        /// arrangement must be found, both ends must be a Thort or a group of that arrangement, and
        /// no step may already join the two ends in either direction. The last check ignores the
        /// path type, so a step from A to B blocks adding B to A, or A to B of another type.
        /// </summary>
        protected override void Add(Thoughts thoughts, Guid selector, Pair<Guid, SerializablePathStep> target)
        {
            if (!thoughts.PathTypes.Exists(o => o.Guid == target.Two.PathTypeGuid))
                return;

            Arrangement arrangement;
            if (!thoughts.Arrangements.TryGetValue(target.One, out arrangement))
                return;

            if (!thoughts.Thorts.Exists(o => o.Guid == target.Two.BeginGuid) && !arrangement.Groups.Exists(o => o.Guid == target.Two.BeginGuid))
                return;

            if (!thoughts.Thorts.Exists(o => o.Guid == target.Two.GotoGuid) && !arrangement.Groups.Exists(o => o.Guid == target.Two.GotoGuid))
                return;

            if (arrangement.PathSteps.Exists(o => o.BeginGuid == target.Two.BeginGuid && o.GotoGuid == target.Two.GotoGuid || 
                                                  o.BeginGuid == target.Two.GotoGuid && o.GotoGuid == target.Two.BeginGuid)) 
                return;

            arrangement.PathStepAdd(target.Two.PathTypeGuid, target.Two.BeginGuid, target.Two.GotoGuid);
        }

        /// <summary>
        /// Unlike Add's duplicate check, Exists needs an exact match on path type, begin and goto.
        /// </summary>
        protected override Boolean Exists(Thoughts thoughts, Guid selector, Pair<Guid, SerializablePathStep> target)
        {
            Arrangement arrangement;
            return thoughts.Arrangements.TryGetValue(target.One, out arrangement) && 
                    arrangement.PathSteps.Exists(o => o.PathTypeGuid == target.Two.PathTypeGuid &&
                                                      o.BeginGuid == target.Two.BeginGuid &&
                                                      o.GotoGuid == target.Two.GotoGuid);
        }

        /// <summary>
        /// A missing arrangement makes removal a no-op.
        /// </summary>
        protected override void Remove(Thoughts thoughts, Guid selector, Pair<Guid, SerializablePathStep> target)
        {
            Arrangement arrangement;
            if (thoughts.Arrangements.TryGetValue(target.One, out arrangement))
            {
                PathStep pathStep = arrangement.PathSteps.Find(o => o.PathTypeGuid == target.Two.PathTypeGuid && o.BeginGuid == target.Two.BeginGuid && o.GotoGuid == target.Two.GotoGuid);
                arrangement.PathStepRemove(pathStep);
            }
        }

        private class PathStepAddRemoveChangeTracker : ChangeTypeTracker
        {
            // Dictionary Key: <Arrangement Guid, <Begin, Goto, Type>> 
            // Value: true = Add, false = Remove
            private readonly Dictionary<Pair<Guid, Triple<Guid>>, Boolean> _changePathStepsAddRemove = new Dictionary<Pair<Guid, Triple<Guid>>, Boolean>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType> {     ThoughtsChangeType.PathStepAdd,
                                                                ThoughtsChangeType.PathStepRemove }; }
            }

            /// <summary>
            /// Any second event for the same arrangement and step removes the stored entry instead
            /// of adding one. So an add followed by a remove, or a remove followed by an add,
            /// leaves nothing to write. The Triple holds begin, goto and path type in that order,
            /// which Generate reads back as One, Two and Three.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.PathStepAdd:
                    case ThoughtsChangeType.PathStepRemove:
                        {
                            Pair<Guid, PathStep> data = (Pair<Guid, PathStep>)e.Object;
                            Boolean added = e.Type == ThoughtsChangeType.PathStepAdd;

                            Pair<Guid, Triple<Guid>> key = new Pair<Guid, Triple<Guid>>(data.One, new Triple<Guid>(data.Two.BeginGuid, data.Two.GotoGuid, data.Two.PathTypeGuid));

                            if (_changePathStepsAddRemove.ContainsKey(key))
                            {
                                _changePathStepsAddRemove.Remove(key);
                                break;
                            }

                            _changePathStepsAddRemove.Add(key, added);
                        }
                        break;
                }
            }

            /// <summary>
            /// All net changes go into a single change with a Guid.Empty selector. Example: adding
            /// step S1 and removing S2 in arrangement X gives Before [(X, S2)] and After [(X, S1)].
            /// </summary>
            public override void Generate(Thoughts thoughts, Boolean deleted, TransactionLogEntry entrySet)
            {
                // Linear Change Path Steps Add Remove
                if (_changePathStepsAddRemove.Count > 0)
                {
                    // Create a before/after pair
                    BeforeAfter<List<Pair<Guid, SerializablePathStep>>> beforeAfter = new BeforeAfter<List<Pair<Guid, SerializablePathStep>>>
                    {
                        Before = new List<Pair<Guid,SerializablePathStep>>(),
                        After = new List<Pair<Guid,SerializablePathStep>>(),
                    };

                    foreach (KeyValuePair<Pair<Guid, Triple<Guid>>, Boolean> keyValue in _changePathStepsAddRemove)
                    {
                        SerializablePathStep step = new SerializablePathStep
                        { PathTypeGuid = keyValue.Key.Two.Three, BeginGuid = keyValue.Key.Two.One, GotoGuid = keyValue.Key.Two.Two};

                        if (keyValue.Value)
                            beforeAfter.After.Add(new Pair<Guid, SerializablePathStep>(keyValue.Key.One, step));
                        else
                            beforeAfter.Before.Add(new Pair<Guid, SerializablePathStep>(keyValue.Key.One, step));
                    }
                    
                    TransactionLogEntryChange change = new TransactionLogEntryChange
                    {
                        Type = TransactionLogEntryType.PathStepAddRemove,
                        Data = Serialize(Guid.Empty, beforeAfter.Before, beforeAfter.After, deleted),
                    };

                    entrySet.ChangeSet.Add(change);
                }

            }

            /// <summary>
            /// Clearing between transactions keeps an add that was already written from cancelling
            /// against a later remove of the same step.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changePathStepsAddRemove.Clear();
            }
        }
    }
}
