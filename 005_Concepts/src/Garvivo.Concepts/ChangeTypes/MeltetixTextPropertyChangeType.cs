/*
 * Records and replays changes to a meltetix's text, picture id and link. The nested tracker keeps
 * a separate dictionary per property, keyed by meltetix Guid, so one meltetix can have pending
 * changes in all three at once. Each handler keeps the first Before and the latest After and drops
 * the entry when the value returns to where it started. Generate emits one entry per pending
 * change (texts, then pictures, then links), and Reset empties all three. On replay, GetProperty
 * and SetProperty pick the member from the entry type.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    class MeltetixTextPropertyChangeType : TextPropertyChangeType<Guid, Meltetix>
    {
        class MeltetixTextPropertyChangeTracker : ChangeTypeTracker
        {
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get
                {
                    // Each type listed here needs a matching case in HandleChanged, whose switch
                    // has no default and ignores any other type.
                    return [ThoughtsChangeType.MeltetixChangePicture, ThoughtsChangeType.MeltetixChangeText, ThoughtsChangeType.MeltetixChangeLink];
                }
            }

            /// <summary>
            /// Pending text changes keyed by meltetix Guid; Before is the value before the first
            /// change since the last Reset.
            /// </summary>
            readonly Dictionary<Guid, BeforeAfter<string>> _changeMeltetixText = new();
            readonly Dictionary<Guid, BeforeAfter<string>> _changeMeltetixPicture = new();
            readonly Dictionary<Guid, BeforeAfter<string>> _changeMeltetixLink = new();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.MeltetixChangeText:
                        {
                            Meltetix meltetix = (Meltetix)e.Object;
                            string before = (string)e.BeforeState;

                            // Example: text "a" to "b" stores (a,b); a second edit "b" to "c"
                            // reads Before "a" from the entry and re-adds (a,c); a third edit back
                            // to "a" removes the entry and returns, so nothing is emitted.
                            if (_changeMeltetixText.ContainsKey(meltetix.Guid))
                            {
                                before = _changeMeltetixText[meltetix.Guid].Before;
                                _changeMeltetixText.Remove(meltetix.Guid);
                            }

                            if (meltetix.Text == before)
                                return;

                            _changeMeltetixText.Add(meltetix.Guid, new BeforeAfter<string>(before, meltetix.Text));
                            break;
                        }
                    case ThoughtsChangeType.MeltetixChangePicture:
                        {
                            Meltetix meltetix = (Meltetix)e.Object;
                            // BeforeState is cast to string, so events of this type must carry the
                            // old picture id as a string or null.
                            string before = (string)e.BeforeState;

                            if (_changeMeltetixPicture.ContainsKey(meltetix.Guid))
                            {
                                before = _changeMeltetixPicture[meltetix.Guid].Before;
                                _changeMeltetixPicture.Remove(meltetix.Guid);
                            }

                            string after = meltetix.MeltetixPictureId;
                            if (after == before)
                                return;

                            _changeMeltetixPicture.Add(meltetix.Guid, new BeforeAfter<string>(before, after));
                            break;
                        }
                    case ThoughtsChangeType.MeltetixChangeLink:
                        {
                            Meltetix meltetix = (Meltetix)e.Object;
                            string before = (string)e.BeforeState;
                            string after = meltetix.Link;

                            // Same merge as for text and picture: the earliest Before is kept, and
                            // the entry is dropped when the link returns to it.
                            if (_changeMeltetixLink.ContainsKey(meltetix.Guid))
                            {
                                before = _changeMeltetixLink[meltetix.Guid].Before;
                                _changeMeltetixLink.Remove(meltetix.Guid);
                            }

                            if (after == before)
                                return;

                            _changeMeltetixLink.Add(meltetix.Guid, new BeforeAfter<string>(before, after));
                            break;
                        }
                }
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                // No entry here can hold equal Before and After, since every handler returns
                // before adding one, so each stored pair becomes a change.
                if (_changeMeltetixText.Count > 0)
                {
                    foreach (KeyValuePair<Guid, BeforeAfter<string>> meltetixText in _changeMeltetixText)
                    {
                        // The Guid key is serialized as the selector, which replay hands to
                        // LookupTarget to find the meltetix.
                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.MeltetixChangeText,
                            Data = PropertyChangeType<Guid, Meltetix, string>.Serialize(meltetixText.Key, meltetixText.Value.Before, meltetixText.Value.After, deleted)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }

                if (_changeMeltetixPicture.Count > 0)
                {
                    foreach (KeyValuePair<Guid, BeforeAfter<string>> meltetixPicture in _changeMeltetixPicture)
                    {
                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.MeltetixChangePicture,
                            Data = PropertyChangeType<Guid, Meltetix, string>.Serialize(meltetixPicture.Key, meltetixPicture.Value.Before, meltetixPicture.Value.After, deleted)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }

                // Links come last, so within one entry set their changes follow the text and
                // picture changes for the same meltetix.
                if (_changeMeltetixLink.Count > 0)
                {
                    foreach (KeyValuePair<Guid, BeforeAfter<string>> meltetixLink in _changeMeltetixLink)
                    {
                        TransactionLogEntryChange change = new()
                        {
                            Type = TransactionLogEntryType.MeltetixChangeLink,
                            Data = PropertyChangeType<Guid, Meltetix, string>.Serialize(meltetixLink.Key, meltetixLink.Value.Before, meltetixLink.Value.After, deleted)
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                // Until this runs, a later Generate would emit the same pending changes again,
                // since Generate does not remove them.
                _changeMeltetixText.Clear();
                _changeMeltetixPicture.Clear();
                _changeMeltetixLink.Clear();
            }
        }

        internal override bool TrackOnRecycleBin => true;

        /// <summary>
        /// Every type listed here must also have a case in GetProperty and SetProperty, which throw
        /// InvalidOperationException for any other type.
        /// </summary>
        internal override List<TransactionLogEntryType> EntryTypes => [TransactionLogEntryType.MeltetixChangeLink, TransactionLogEntryType.MeltetixChangePicture, TransactionLogEntryType.MeltetixChangeText];
        internal override ChangeTypeTracker NewTracker()
        {
            return new MeltetixTextPropertyChangeTracker();
        }

        protected override Meltetix LookupTarget(Thoughts thoughts, Guid selector)
        {
            // Returns null when no meltetix in Thorts has this Guid; no arrangement is checked,
            // unlike the group and move change types.
            return thoughts.Thorts.Find(o => { return o.Guid == selector; });
        }

        protected override string GetProperty(Thoughts thoughts, Guid selector, Meltetix target, TransactionLogEntryType changeType)
        {
            // Maps the entry type to the member it reads; SetProperty must keep the same mapping
            // so that undo and redo touch the member that was recorded.
            switch (changeType)
            {
                case TransactionLogEntryType.MeltetixChangeLink:
                    return target.Link;
                case TransactionLogEntryType.MeltetixChangePicture:
                    return target.MeltetixPictureId;
                case TransactionLogEntryType.MeltetixChangeText:
                    return target.Text;
                default:
                    throw new InvalidOperationException("Unknown TLE type");
            }
        }

        protected override void SetProperty(Thoughts thoughts, Guid selector, Meltetix target, string newText, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.MeltetixChangeLink:
                    target.Link = newText;
                    break;
                case TransactionLogEntryType.MeltetixChangePicture:
                    target.MeltetixPictureId = newText;
                    break;
                case TransactionLogEntryType.MeltetixChangeText:
                    target.Text = newText;
                    break;
                default:
                    throw new InvalidOperationException("Unknown TLE type");
            }
        }
    }
}
