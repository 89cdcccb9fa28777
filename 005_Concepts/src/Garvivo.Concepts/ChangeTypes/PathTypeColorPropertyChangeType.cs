/*
 * Records and replays the back colour and the text colour of path types, using two entry types. On
 * replay, LookupTarget finds the path type by the GUID selector, and GetProperty and SetProperty
 * read or write whichever colour the entry type names. The tracker listens for the two matching
 * change events and keeps, per path type and per colour, the colour it had before the first change
 * and the colour it has now. Generate turns each kept pair into one log entry, and Reset clears
 * both maps so that the next transaction starts empty.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    /// <summary>
    /// <para>
    /// <see cref="TransactionLogEntryType.PathTypeChangeBackColor"/> and
    /// <see cref="TransactionLogEntryType.PathTypeChangeTextColor"/>
    /// </para>
    /// </summary>
    internal class PathTypeColorPropertyChangeType : ColorPropertyChangeType<Guid, PathType>
    {
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes => new()
        {
            TransactionLogEntryType.PathTypeChangeBackColor,
            TransactionLogEntryType.PathTypeChangeTextColor
        };

        internal override ChangeTypeTracker NewTracker() => new PathTypeColorPropertyChangeTracker();

        /// <summary>
        /// Returns null when no path type has the GUID.
        /// </summary>
        protected override PathType LookupTarget(Thoughts thoughts, Guid selector)
        {
            return thoughts.PathTypes.FirstOrDefault(o => o.Guid == selector);
        }

        /// <summary>
        /// Reads the colour that the entry type names and wraps it as a SerializableColor; any
        /// other entry type throws.
        /// </summary>
        protected override SerializableColor GetProperty(Thoughts thoughts, Guid selector, PathType target, TransactionLogEntryType changeType)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.PathTypeChangeBackColor: return new(target.Color);
                case TransactionLogEntryType.PathTypeChangeTextColor: return new(target.ColorText);
                default: throw new InvalidOperationException("Unknown TLE type");
            }
        }

        /// <summary>
        /// Converts the stored colour back with ToColor and applies it to the field that the entry
        /// type selects; any other entry type throws.
        /// </summary>
        protected override void SetProperty(Thoughts thoughts, Guid selector, PathType target, SerializableColor newColor, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.PathTypeChangeBackColor: target.SetColor(newColor.ToColor(), true); break;
                case TransactionLogEntryType.PathTypeChangeTextColor: target.SetColorText(newColor.ToColor(), true); break;
                default: throw new InvalidOperationException("Unknown TLE type");
            }
        }

        private class PathTypeColorPropertyChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Keyed by path type GUID; Before is the colour before the first change since Reset,
            /// After is the colour after the latest change.
            /// </summary>
            private readonly Dictionary<Guid, BeforeAfter<SerializableColor>> _changePathTypeColor = new();
            private readonly Dictionary<Guid, BeforeAfter<SerializableColor>> _changePathTypeColorText = new();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new()
            {
                ThoughtsChangeType.PathTypeChangeBackColor,
                ThoughtsChangeType.PathTypeChangeTextColor
            };

            /// <summary>
            /// Successive events for one path type collapse into a single pair. The original Before
            /// is kept, the old pair is dropped, and the pair is re-added only if the colour now
            /// differs from that original. For example, red to blue to red leaves no pair.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.PathTypeChangeBackColor:
                        {
                            var pathType = (PathType)e.Object;
                            // BeforeState is cast straight to Color, so the event must carry a
                            // Color for this case.
                            var before = new SerializableColor((Color)e.BeforeState);

                            if (_changePathTypeColor.ContainsKey(pathType.Guid))
                            {
                                before = _changePathTypeColor[pathType.Guid].Before;
                                _changePathTypeColor.Remove(pathType.Guid);
                            }

                            // Compares against the path type's current colour rather than a value
                            // in the event, so a chain that returns to its start is dropped.
                            if (pathType.Color == before.ToColor()) // No-op
                                break;

                            // After is read from the path type itself at the time of the event.
                            _changePathTypeColor.Add(pathType.Guid, new(before, new(pathType.Color)));
                        }
                        break;
                    case ThoughtsChangeType.PathTypeChangeTextColor:
                        {
                            var pathType = (PathType)e.Object;
                            // Same merging as for the back colour, applied to the text colour and
                            // its own map.
                            var before = new SerializableColor((Color)e.BeforeState);

                            if (_changePathTypeColorText.ContainsKey(pathType.Guid))
                            {
                                before = _changePathTypeColorText[pathType.Guid].Before;
                                _changePathTypeColorText.Remove(pathType.Guid);
                            }

                            if (pathType.ColorText == before.ToColor()) // No-op
                                break;

                            _changePathTypeColorText.Add(pathType.Guid, new(before, new(pathType.ColorText)));
                        }
                        break;
                }
            }

            /// <summary>
            /// Writes one entry per path type in each map; the deleted flag goes into the
            /// recycle-bin field of the serialized data.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changePathTypeColor.Count > 0)
                {
                    foreach (var kvp in _changePathTypeColor)
                    {
                        var change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.PathTypeChangeBackColor,
                            Data = Serialize(kvp.Key, kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }

                // Text-colour entries are added after all back-colour entries.
                if (_changePathTypeColorText.Count > 0)
                {
                    foreach (var kvp in _changePathTypeColorText)
                    {
                        var change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.PathTypeChangeTextColor,
                            Data = Serialize(kvp.Key, kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Clears both maps so pairs from one transaction never leak into the next.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changePathTypeColor.Clear();
                _changePathTypeColorText.Clear();
            }
        }
    }
}
