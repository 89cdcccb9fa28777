/*
 * Tracks which link locations, identified by their string Id, are added or removed during a
 * transaction by comparing snapshots rather than handling events. Reset records the Ids present at
 * the start. Generate compares them against the current list and emits at most one LinkAddRemove
 * change, whose Before holds the removed Ids and whose After holds the added Ids. Add, Exists and
 * Remove ignore the Guid selector and work by Id alone.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class LinkAddRemoveChangeType : AddRemoveChangeType<Guid, String>
    {
        internal override Boolean TrackOnRecycleBin
        {
            get { return false; }
        }

        internal override List<TransactionLogEntryType> EntryTypes
        {
            get { return new List<TransactionLogEntryType> { TransactionLogEntryType.LinkAddRemove }; }
        }

        internal override ChangeTypeTracker NewTracker()
        {
            return new LinkAddRemoveChangeTracker();
        }

        protected override void Add(Thoughts thoughts, Guid selector, String target)
        {
            thoughts.LinkLocationAdd(target);
        }

        protected override Boolean Exists(Thoughts thoughts, Guid selector, String target)
        {
            return thoughts.LinkLocations.Exists(o => o.Id == target);
        }

        protected override void Remove(Thoughts thoughts, Guid selector, String target)
        {
            thoughts.LinkLocationRemove(thoughts.LinkLocations.Find(o => o.Id == target));
        }

        private class LinkAddRemoveChangeTracker : ChangeTypeTracker
        {
            private readonly List<String> _prevLinks = new List<String>();

            /// <summary>
            /// No event types are listed and HandleChanged does nothing; all tracking comes from
            /// the snapshot taken in Reset.
            /// </summary>
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType>(); }
            }

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
            }

            /// <summary>
            /// Reset must run before the edits, because an empty snapshot makes every existing link
            /// count as added. Example: snapshot {a, b} and current {b, c} give Before [a] and
            /// After [c]; identical lists write no change.
            /// </summary>
            public override void Generate(Thoughts thoughts, Boolean deleted, TransactionLogEntry entrySet)
            {
                BeforeAfter<List<String>> beforeAfter = new BeforeAfter<List<String>> { Before = new List<String>(), After = new List<String>() };

                foreach (String id in _prevLinks)
                    if (thoughts.LinkLocations.Exists(o => o.Id == id) == false)
                        // Was removed
                        beforeAfter.Before.Add(id);
                
                foreach (LinkLocation link in thoughts.LinkLocations)
                    if (_prevLinks.Contains(link.Id) == false)
                        // Was added
                        beforeAfter.After.Add(link.Id);

                // The selector is Guid.Empty because the change covers the whole link list rather
                // than one link.
                if (beforeAfter.Before.Count > 0 || beforeAfter.After.Count > 0)
                {
                    TransactionLogEntryChange change = new TransactionLogEntryChange
                    {
                        Type = TransactionLogEntryType.LinkAddRemove,
                        Data = Serialize(Guid.Empty, beforeAfter.Before, beforeAfter.After, deleted),
                    };

                    entrySet.ChangeSet.Add(change);
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                _prevLinks.Clear();
                foreach (LinkLocation location in thoughts.LinkLocations)
                    _prevLinks.Add(location.Id);
            }
        }
    }
}
