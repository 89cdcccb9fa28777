/*
 * Records and replays changes to a category's three colors (back, text and important text) as
 * transaction log entries. On the change type side, each log entry type maps to one color
 * property: GetProperty reads it into a SerializableColor, and SetProperty writes it back through
 * the matching Thoughts method. The target is found by a (category set Guid, category Guid) pair.
 * The nested tracker receives the three matching Thoughts change events during a transaction and
 * folds repeated edits of the same color into one before/after pair. Generate turns whatever
 * remains into log entries, and Reset clears it.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;

using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
	/// <summary>
	/// The selector pair holds the category set Guid as One and the category Guid as Two, the order
	/// in which LookupTarget passes them on.
	/// </summary>
	internal class CategoryColorPropertyChangeType : ColorPropertyChangeType<Pair<Guid, Guid>, Category>
	{
        internal override bool TrackOnRecycleBin { get { return false; } }

        /// <summary>
        /// A new list is built on each read. These three entries are the only types GetProperty and
        /// SetProperty accept; any other type throws InvalidOperationException.
        /// </summary>
        internal override List<TransactionLogEntryType> EntryTypes
		{
			get
			{
				return new List<TransactionLogEntryType>
				{
					TransactionLogEntryType.CategoryChangeBackColor,
					TransactionLogEntryType.CategoryChangeTextColor,
					TransactionLogEntryType.CategoryChangeImportantTextColor,
				};
			}
		}

        internal override ChangeTypeTracker NewTracker()
        {
            return new CategoryColorPropertyChangeTracker();
        }

        protected override Category LookupTarget(Thoughts thoughts, Pair<Guid, Guid> selector)
		{
			return ChangeType.LookupCategoryTarget(thoughts, selector.One, selector.Two);
		}

		/// <summary>
		/// Wraps the live Color of the chosen property so it can be stored or compared as
		/// serialized data. The thoughts and selector arguments play no part in the result.
		/// </summary>
		protected override SerializableColor GetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Category target, TransactionLogEntryType changeType)
		{
			switch (changeType)
			{
				case TransactionLogEntryType.CategoryChangeBackColor:
					return new SerializableColor(target.Color);
				case TransactionLogEntryType.CategoryChangeTextColor:
					return new SerializableColor(target.ColorText);
				case TransactionLogEntryType.CategoryChangeImportantTextColor:
					return new SerializableColor(target.ColorImportantText);
				default:
					throw new InvalidOperationException("Unknown TLE type");
			}
		}

		/// <summary>
		/// Converts the serialized color back with ToColor and routes it through the Thoughts
		/// method for the chosen property, rather than assigning the category's field directly.
		/// </summary>
		protected override void SetProperty(Thoughts thoughts, Pair<Guid, Guid> selector, Category target, SerializableColor newColor, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
		{
			switch (changeType)
			{
				case TransactionLogEntryType.CategoryChangeBackColor:
					thoughts.CategoryChangeBackColor(target, newColor.ToColor(), true);
					break;
				case TransactionLogEntryType.CategoryChangeTextColor:
					thoughts.CategoryChangeTextColor(target, newColor.ToColor(), true);
					break;
				case TransactionLogEntryType.CategoryChangeImportantTextColor:
					thoughts.CategoryChangeImportantTextColor(target, newColor.ToColor(), true);
					break;
				default:
					throw new InvalidOperationException("Unknown TLE type");
			}
		}

        #region ChangeTracker

        /// <summary>
        /// Holds one dictionary per color. Each is keyed by (set Guid, category Guid) and stores
        /// the earliest before value and the latest after value seen since the last Reset.
        /// </summary>
        private class CategoryColorPropertyChangeTracker : ChangeTypeTracker
        {
            private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> _changeCategoryBackColor = new Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>>();
            private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> _changeCategoryImportantTextColor = new Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>>();
            private readonly Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> _changeCategoryTextColor = new Dictionary<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>>();

            /// <summary>
            /// Lists the three Thoughts change types whose events HandleChanged acts on; any other
            /// event type falls through the switch untouched.
            /// </summary>
            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new List<ThoughtsChangeType>
            {
                ThoughtsChangeType.CategoryChangeBackColor,
                ThoughtsChangeType.CategoryChangeTextColor,
                ThoughtsChangeType.CategoryChangeImportantTextColor,
            };

            /// <summary>
            /// Each case expects e.Object to be a (CategorySet, Category) pair and e.BeforeState to
            /// be a Color, and it reads the category's current property as the after value.
            /// Example: back color red to blue stores (red, blue). A later blue to red finds that
            /// entry, keeps red as before and removes the entry. Since the current red equals it,
            /// nothing is recorded.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.CategoryChangeBackColor:
                        Pair<CategorySet, Category> catBackSetPair = (Pair<CategorySet, Category>)e.Object;
                        Category catBack = catBackSetPair.Two;
                        Color catBackBefore = (Color)e.BeforeState;

                        // KeyValuePair compares by value, so a second event for the same set and
                        // category finds the entry made by the first.
                        KeyValuePair<Guid, Guid> catBackPair = new KeyValuePair<Guid, Guid>(catBackSetPair.One.Guid, catBack.Guid);

                        SerializableColor catBackSerializedBefore = new SerializableColor(catBackBefore);

                        // Keeping the stored Before instead of this event's BeforeState preserves
                        // the value from the start of the transaction across several edits.
                        if (_changeCategoryBackColor.ContainsKey(catBackPair))
                        {
                            catBackSerializedBefore = _changeCategoryBackColor[catBackPair].Before;
                            // Removed here so the Add further down cannot fail on a duplicate key.
                            _changeCategoryBackColor.Remove(catBackPair);
                        }

                        // A color back at its starting value leaves no entry, so a round trip
                        // within one transaction produces no log change.
                        if (catBack.Color == catBackSerializedBefore.ToColor())
                        {
                            return;
                        }

                        _changeCategoryBackColor.Add(catBackPair, new BeforeAfter<SerializableColor>(catBackSerializedBefore, new SerializableColor(catBack.Color)));
                        break;
                    // Same folding as the back color case, applied to ColorText and its own
                    // dictionary.
                    case ThoughtsChangeType.CategoryChangeTextColor:
                        Pair<CategorySet, Category> catTextSetPair = (Pair<CategorySet, Category>)e.Object;
                        Category catText = catTextSetPair.Two;
                        Color catTextBefore = (Color)e.BeforeState;

                        KeyValuePair<Guid, Guid> catTextPair = new KeyValuePair<Guid, Guid>(catTextSetPair.One.Guid, catText.Guid);

                        SerializableColor catTextSerializedBefore = new SerializableColor(catTextBefore);

                        if (_changeCategoryTextColor.ContainsKey(catTextPair))
                        {
                            catTextSerializedBefore = _changeCategoryTextColor[catTextPair].Before;
                            _changeCategoryTextColor.Remove(catTextPair);
                        }

                        if (catText.ColorText == catTextSerializedBefore.ToColor())
                        {
                            return;
                        }

                        _changeCategoryTextColor.Add(catTextPair, new BeforeAfter<SerializableColor>(catTextSerializedBefore, new SerializableColor(catText.ColorText)));
                        break;
                    // Same folding again, applied to ColorImportantText and its own dictionary.
                    case ThoughtsChangeType.CategoryChangeImportantTextColor:
                        Pair<CategorySet, Category> impSetPair = (Pair<CategorySet, Category>)e.Object;
                        Category imp = impSetPair.Two;
                        Color impBefore = (Color)e.BeforeState;

                        KeyValuePair<Guid, Guid> impPair = new KeyValuePair<Guid, Guid>(impSetPair.One.Guid, imp.Guid);

                        SerializableColor impSerializedBefore = new SerializableColor(impBefore);

                        if (_changeCategoryImportantTextColor.ContainsKey(impPair))
                        {
                            impSerializedBefore = _changeCategoryImportantTextColor[impPair].Before;
                            _changeCategoryImportantTextColor.Remove(impPair);
                        }

                        if (imp.ColorImportantText == impSerializedBefore.ToColor())
                        {
                            return;
                        }

                        _changeCategoryImportantTextColor.Add(impPair, new BeforeAfter<SerializableColor>(impSerializedBefore, new SerializableColor(imp.ColorImportantText)));
                        break;
                }
            }

            /// <summary>
            /// Emits one change per remaining dictionary entry: back colors first, then text, then
            /// important text. Each key is turned back into a Pair with the set Guid as One. The
            /// deleted flag is passed unchanged to Serialize for every entry.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                TransactionLogEntryChange tlec;

                if (_changeCategoryBackColor.Count > 0)
                {
                    foreach (KeyValuePair<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> kvp in _changeCategoryBackColor)
                    {
                        tlec = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategoryChangeBackColor,
                            Data = CategoryColorPropertyChangeType.Serialize(new Pair<Guid, Guid>(kvp.Key.Key, kvp.Key.Value), kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(tlec);
                    }
                }

                if (_changeCategoryTextColor.Count > 0)
                {
                    foreach (KeyValuePair<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> kvp in _changeCategoryTextColor)
                    {
                        tlec = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategoryChangeTextColor,
                            Data = CategoryColorPropertyChangeType.Serialize(new Pair<Guid, Guid>(kvp.Key.Key, kvp.Key.Value), kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(tlec);
                    }
                }

                if (_changeCategoryImportantTextColor.Count > 0)
                {
                    foreach (KeyValuePair<KeyValuePair<Guid, Guid>, BeforeAfter<SerializableColor>> kvp in _changeCategoryImportantTextColor)
                    {
                        tlec = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategoryChangeImportantTextColor,
                            Data = CategoryColorPropertyChangeType.Serialize(new Pair<Guid, Guid>(kvp.Key.Key, kvp.Key.Value), kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(tlec);
                    }
                }
            }

            /// <summary>
            /// Clears all three dictionaries so the next transaction starts with no pending color
            /// edits.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeCategoryBackColor.Clear();
                _changeCategoryTextColor.Clear();
                _changeCategoryImportantTextColor.Clear();
            }
        }

        #endregion

    }
}
