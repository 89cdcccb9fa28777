/*
 * Logs and replays renames of category sets. The change type reads and writes a set's Name for the
 * CategorySetRename entry type, finding the set by its Guid. The tracker folds each set's renames
 * within a transaction into one before/after pair, which Generate writes out and Reset discards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
	internal class CategorySetTextPropertyChangeType : TextPropertyChangeType<Guid, CategorySet>
	{
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes
		{
			get { return new List<TransactionLogEntryType>() { TransactionLogEntryType.CategorySetRename }; }
		}

        internal override ChangeTypeTracker NewTracker()
        {
            return new CategorySetTextPropertyChangeTracker();
        }

        protected override CategorySet LookupTarget(Thoughts thoughts, Guid selector)
		{
            return thoughts.CategorySets.FirstOrDefault(o => o.Guid == selector);
		}

        /// <summary>
        /// Only CategorySetRename is handled; any other entry type throws
        /// InvalidOperationException.
        /// </summary>
        protected override string GetProperty(Thoughts thoughts, Guid selector, CategorySet target, TransactionLogEntryType changeType)
		{
			switch (changeType)
			{
				case TransactionLogEntryType.CategorySetRename:
					return target.Name;
				default:
					throw new InvalidOperationException("Unknown TLE type");
			}
		}

		/// <summary>
		/// Goes through Thoughts.CategorySetRename rather than setting Name directly; other entry
		/// types throw.
		/// </summary>
		protected override void SetProperty(Thoughts thoughts, Guid selector, CategorySet target, string newText, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
		{
			switch (changeType)
			{
				case TransactionLogEntryType.CategorySetRename:
                    thoughts.CategorySetRename(target, newText, true);
					break;
				default:
					throw new InvalidOperationException("Unknown TLE type");
			}
		}

        #region ChangeTracker

        private class CategorySetTextPropertyChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// Maps a set Guid to its name at the start of the transaction and its latest name.
            /// </summary>
            private readonly Dictionary<Guid, BeforeAfter<string>> _changeCategorySetRename = new Dictionary<Guid, BeforeAfter<string>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new List<ThoughtsChangeType> { ThoughtsChangeType.CategorySetRename };

            /// <summary>
            /// Example: renaming "A" to "B" stores (A, B). Renaming to "C" then keeps A and stores
            /// (A, C). Renaming back to "A" removes the entry and records nothing.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.CategorySetRename)
                {
                    CategorySet catSet = (CategorySet)e.Object;
                    string before = (string)e.BeforeState;

                    if (_changeCategorySetRename.ContainsKey(catSet.Guid))
                    {
                        before = _changeCategorySetRename[catSet.Guid].Before;
                        _changeCategorySetRename.Remove(catSet.Guid);
                    }

                    if (catSet.Name == before)
                    {
                        return;
                    }

                    _changeCategorySetRename.Add(catSet.Guid, new BeforeAfter<string>(before, catSet.Name));
                }
            }

            /// <summary>
            /// Writes one CategorySetRename change per remaining set, with deleted passed through
            /// to Serialize.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeCategorySetRename.Count > 0)
                {
                    foreach (KeyValuePair<Guid, BeforeAfter<string>> kvp in _changeCategorySetRename)
                    {
                        TransactionLogEntryChange tlec = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategorySetRename,
                            Data = CategorySetTextPropertyChangeType.Serialize(kvp.Key, kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(tlec);
                    }
                }
            }

            /// <summary>
            /// Drops pending renames so the next transaction starts empty.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeCategorySetRename.Clear();
            }
        }

        #endregion

    }
}
