/*
 * Records and replays positions that a link location stores per Guid, as LinkMove transaction log
 * changes. The selector pairs that Guid with the link's string Id. LookupTarget yields null unless
 * the link exists and holds an entry for the Guid; GetProperty reads that entry, and SetProperty
 * passes the new position to Thoughts.LinkMove. The nested tracker folds repeated LinkMove events
 * for one key into a single before/after pair, and Generate writes one change per pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class LinkMoveChangeType : PropertyChangeType<Pair<Guid, String>, LinkLocation, SerializableVector3>
    {
        internal override Boolean TrackOnRecycleBin
        {
            get { return false; }
        }
        internal override List<TransactionLogEntryType> EntryTypes
        {
            get { return new List<TransactionLogEntryType> { TransactionLogEntryType.LinkMove }; }
        }

        internal override ChangeTypeTracker NewTracker()
        {
            return new LinkMoveChangeTracker();
        }

        /// <summary>
        /// Vector3.Backward also stands for a missing entry: the tracker uses it as the After
        /// position when the link no longer holds the Guid.
        /// </summary>
        protected override SerializableVector3 Default
        {
            get { return new SerializableVector3(Vector3.Backward); }
        }

        protected override LinkLocation LookupTarget(Thoughts thoughts, Pair<Guid, String> selector)
        {
            LinkLocation location = thoughts.LinkLocations.FirstOrDefault(o => o.Id == selector.Two);
            if (location == null || location.ContainsKey(selector.One) == false)
                return null;

            return location;
        }

        protected override SerializableVector3 GetProperty(Thoughts thoughts, Pair<Guid, String> selector, LinkLocation target, TransactionLogEntryType changeType)
        {
            return new SerializableVector3(target[selector.One]);
        }

        protected override void SetProperty(Thoughts thoughts, Pair<Guid, String> selector, LinkLocation target, SerializableVector3 newValue, TransactionLogEntryType changeType, Object dataObj, Boolean resolveConflicts)
        {
            thoughts.LinkMove(selector.One, target, newValue.ToVector3());
        }

        private class LinkMoveChangeTracker : ChangeTypeTracker
        {
            // Key = Guid + Link Id, Value = Before/After Pair
            private readonly Dictionary<Pair<Guid, String>, BeforeAfter<SerializableVector3>> _changeLinkLocation = new Dictionary<Pair<Guid, String>, BeforeAfter<SerializableVector3>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType> { ThoughtsChangeType.LinkMove }; }
            }

            /// <summary>
            /// For a repeated key, the stored Before replaces the event's BeforeState, so the pair
            /// spans from the first move to the latest. The entry is skipped only when the Guid is
            /// still present and back at its first position. Example: moving (1,0,0) to (2,0,0)
            /// stores ((1,0,0),(2,0,0)), and a move back to (1,0,0) removes it. When the Guid is
            /// gone, the pair is always kept, with Backward as After.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.LinkMove)
                {
                    Pair<Guid, LinkLocation> data = (Pair<Guid, LinkLocation>)e.Object;

                    SerializableVector3 beforeChange = new SerializableVector3((Vector3)e.BeforeState);

                    Pair<Guid, String> key = new Pair<Guid, String>(data.One, data.Two.Id);
                    if (_changeLinkLocation.ContainsKey(key))
                    {
                        beforeChange = _changeLinkLocation[key].Before;
                        _changeLinkLocation.Remove(key);
                    }

                    Vector3 current = data.Two.ContainsKey(data.One) ? data.Two[data.One] : Vector3.Backward;
                    if (data.Two.ContainsKey(data.One) && current == beforeChange.ToVector3())
                        return;

                    _changeLinkLocation.Add(key, new BeforeAfter<SerializableVector3>(beforeChange, new SerializableVector3(current)));
                }
            }

            /// <summary>
            /// Each key becomes its own change, carrying the whole Guid and Id pair as its
            /// selector.
            /// </summary>
            public override void Generate(Thoughts thoughts, Boolean deleted, TransactionLogEntry entrySet)
            {
                // Link Move
                if (_changeLinkLocation.Count > 0)
                {
                    foreach (KeyValuePair<Pair<Guid, String>, BeforeAfter<SerializableVector3>> keyValue in _changeLinkLocation)
                    {
                        TransactionLogEntryChange change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.LinkMove,
                            Data = Serialize(keyValue.Key, keyValue.Value.Before, keyValue.Value.After, deleted),
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Clearing keeps moves already written out of the next transaction's entry set.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeLinkLocation.Clear();
            }
        }
    }
}
