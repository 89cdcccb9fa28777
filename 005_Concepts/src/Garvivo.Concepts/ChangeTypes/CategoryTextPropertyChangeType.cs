/*
 * Records and replays two text properties of a category, its name and its picture id, as
 * transaction log changes. A selector pair holds the category set Guid and then the category Guid,
 * and the target is found through LookupCategoryTarget. While a transaction runs, the nested
 * tracker receives CategoryTextChange and CategoryPictureChange events. It folds repeated edits of
 * one category into a single before/after pair per property. Generate then writes one change per
 * edited category and property into the entry set, and Reset empties both maps for the next
 * transaction.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class CategoryTextPropertyChangeType : TextPropertyChangeType<Pair<Guid, Guid>, Category>
    {
        internal override Boolean TrackOnRecycleBin
        {
            get { return false; }
        }
        /// <summary>
        /// Both entry types resolve to this one instance through ChangeType.EntryChangeType. That
        /// map is built with Dictionary.Add, so neither type may be listed by another change type,
        /// or building the map throws.
        /// </summary>
        internal override List<TransactionLogEntryType> EntryTypes
        {
            get { return new List<TransactionLogEntryType> { TransactionLogEntryType.CategoryChangePicture, TransactionLogEntryType.CategoryRename }; }
        }
        internal override ChangeTypeTracker NewTracker()
        {
            return new CategoryTextPropertyChangeTracker();
        }
        /// <summary>
        /// Returns null when either the category set or the category inside it is not found.
        /// </summary>
        protected override Category LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
        {
            return LookupCategoryTarget(thoughts, selector.One, selector.Two);
        }
        /// <summary>
        /// Reads the value matching the entry type: the name for a rename and the picture id for a
        /// picture change. Any other entry type throws, because this change type registers only
        /// these two.
        /// </summary>
        protected override String GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Category target, TransactionLogEntryType changeType)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.CategoryRename: return target.Name;
                case TransactionLogEntryType.CategoryChangePicture: return target.PictureId;
                default: throw new InvalidOperationException("Unknown TLE type");
            }
        }
        /// <summary>
        /// Routes the new text to the Thoughts method for that property; dataObj and
        /// resolveConflicts are not used here.
        /// </summary>
        protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Category target, String newText, TransactionLogEntryType changeType, Object dataObj, Boolean resolveConflicts)
        {
            switch (changeType)
            {
                case TransactionLogEntryType.CategoryRename: thoughts.CategoryRenameInternal(target, newText); break;
                case TransactionLogEntryType.CategoryChangePicture: thoughts.CategoryChangePicture(target, newText); break;
                default: throw new InvalidOperationException("Unknown TLE type");
            }
        }
        private class CategoryTextPropertyChangeTracker : ChangeTypeTracker
        {
            // Key = CategorySet Guid + Category Guid, Value = Before/After Pair
            private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<String>> _changeCategoryPicture = new Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<string>>();

            // Key = CategorySet Guid + Category Guid, Value = Before/After Pair
            private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<String>> _changeCategoryRename = new Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<String>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType> { ThoughtsChangeType.CategoryPictureChange, ThoughtsChangeType.CategoryTextChange }; }
            }

            /// <summary>
            /// Keeps one entry per category set and category, holding the value before the first
            /// edit and after the latest. For a later event on the same key, the stored Before
            /// replaces the event's BeforeState and the old entry is dropped. A new entry is then
            /// added only if the current value differs. Example: renaming A to B stores (A, B);
            /// renaming B to C turns the event's B into A and stores (A, C); renaming back to A
            /// finds the name equal to A and leaves no entry.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.CategoryPictureChange:
                        {
                            // The event object is a CategorySet/Category pair, and the property
                            // read from the category here serves as the After value.
                            Pair<CategorySet, Category> data = (Pair<CategorySet, Category>)e.Object;
                            Category category = data.Two;
                            String beforeChange = (String)e.BeforeState;

                            KeyValuePair<Guid, Guid> key = new KeyValuePair<Guid, Guid>(data.One.Guid, category.Guid);
                            if (_changeCategoryPicture.ContainsKey(key))
                            {
                                beforeChange = _changeCategoryPicture[key].Before;
                                _changeCategoryPicture.Remove(key);
                            }

                            if (category.PictureId != beforeChange)
                                _changeCategoryPicture.Add(key, new BeforeAfter<String>(beforeChange, category.PictureId));

                        }
                        break;

                    case ThoughtsChangeType.CategoryTextChange:
                        {
                            Pair<CategorySet, Category> data = (Pair<CategorySet, Category>)e.Object;
                            Category category = data.Two;
                            String beforeChange = (String)e.BeforeState;

                            KeyValuePair<Guid, Guid> key = new KeyValuePair<Guid, Guid>(data.One.Guid, category.Guid);
                            if (_changeCategoryRename.ContainsKey(key))
                            {
                                beforeChange = _changeCategoryRename[key].Before;
                                _changeCategoryRename.Remove(key);
                            }

                            if (category.Name != beforeChange)
                                _changeCategoryRename.Add(key, new BeforeAfter<String>(beforeChange, category.Name));
                        }
                        break;
                }
            }

            /// <summary>
            /// Writes one CategoryRename change per renamed category, then one
            /// CategoryChangePicture change per picture change. Each is keyed by the same set and
            /// category Guids that the selector uses, and an empty map adds nothing.
            /// </summary>
            public override void Generate(Thoughts thoughts, Boolean deleted, TransactionLogEntry entrySet)
            {
                // Categories: Linear combine
                if (_changeCategoryRename.Count > 0)
                {
                    foreach (KeyValuePair<KeyValuePair<Guid, Guid>, BeforeAfter<String>> keyValue in _changeCategoryRename)
                    {
                        TransactionLogEntryChange change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategoryRename,
                            Data = Serialize(new Pair<Guid, Guid>(keyValue.Key.Key, keyValue.Key.Value), keyValue.Value.Before, keyValue.Value.After, deleted),
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }

                // Category Pictures: Linear combine
                if (_changeCategoryPicture.Count > 0)
                {
                    foreach (KeyValuePair<KeyValuePair<Guid, Guid>, BeforeAfter<String>> keyValue in _changeCategoryPicture)
                    {
                        TransactionLogEntryChange change = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategoryChangePicture,
                            Data = Serialize(new Pair<Guid, Guid>(keyValue.Key.Key, keyValue.Key.Value), keyValue.Value.Before, keyValue.Value.After, deleted),
                        };
                        entrySet.ChangeSet.Add(change);
                    }
                }
            }

            /// <summary>
            /// Both maps must be cleared between transactions, or edits already written would be
            /// merged into the next entry set.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeCategoryRename.Clear();
                _changeCategoryPicture.Clear();
            }
        }
    }
}
