/*
 * Records and replays arrangement radius changes as SphereResize entries. The tracker subscribes
 * to no events. Reset snapshots every arrangement's radius by GUID, and Generate compares every
 * current arrangement against that snapshot. A radius of 0 means no arrangement, matching Default.
 * A new arrangement therefore logs 0 to r, and a deleted one logs r to 0.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// <para>
    /// <see cref="TransactionLogEntryType.SphereResize"/>
    /// </para>
    /// </summary>
    internal class RadiusChangeType : PropertyChangeType<Guid, Arrangement, float>
    {
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes => new() { TransactionLogEntryType.SphereResize };

        /// <summary>
        /// Zero marks an absent arrangement, so PropertyChangeType.Run reports a missing target as
        /// changed only if Before was nonzero.
        /// </summary>
        protected override float Default => 0;

        internal override ChangeTypeTracker NewTracker() => new RadiusChangeTracker();

        /// <summary>
        /// TryGetValue leaves the out value null for an unknown GUID, which Run treats as a deleted
        /// target.
        /// </summary>
        protected override Arrangement LookupTarget(Thoughts thoughts, Guid target)
        {
            thoughts.Arrangements.TryGetValue(target, out Arrangement arrangement);

            return arrangement;
        }

        protected override float GetProperty(Thoughts thoughts, Guid selector, Arrangement target, TransactionLogEntryType changeType)
        {
            return target.Radius;
        }

        /// <summary>
        /// Zero, negative, NaN and infinite values are skipped. Replaying the 0 side of a creation
        /// or deletion entry, e.g. undoing 0 to 5, therefore leaves the radius as it is.
        /// </summary>
        protected override void SetProperty(Thoughts thoughts, Guid selector, Arrangement target, float newValue, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            if (newValue <= 0 || float.IsNaN(newValue) || float.IsInfinity(newValue))
                return;

            target.SetRadiusInternal(newValue, false, true);
        }

        private class RadiusChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Radius per arrangement GUID as of the last Reset.
            /// </summary>
            private readonly Dictionary<Guid, float> _previousRadius = new();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                // Nothing to do here. Handled in Generate()
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                foreach (var arrangement in thoughts.Arrangements.Values)
                {
                    // A GUID missing from the snapshot yields 0, so an arrangement created with
                    // radius 5 logs 0 to 5.
                    _previousRadius.TryGetValue(arrangement.Guid, out float prevRadius);

                    // Exact float comparison: any change in value, however small, produces an
                    // entry.
                    if (prevRadius != arrangement.Radius)
                    {
                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.SphereResize,
                            Data = Serialize(arrangement.Guid, prevRadius, arrangement.Radius, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }

                // Check for sphere deletion:

                foreach (var kvp in _previousRadius)
                {
                    // Sphere was deleted
                    if (!thoughts.Arrangements.ContainsKey(kvp.Key) && kvp.Value != 0)
                    {
                        // An arrangement that is in the snapshot but gone now is logged as
                        // shrinking to 0; one that already had radius 0 is skipped.
                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.SphereResize,
                            Data = Serialize(kvp.Key, kvp.Value, 0f, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Rebuilds the snapshot from every arrangement that exists now.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _previousRadius.Clear();

                foreach (var arrangement in thoughts.Arrangements.Values)
                    _previousRadius.Add(arrangement.Guid, arrangement.Radius);
            }
        }
    }
}
