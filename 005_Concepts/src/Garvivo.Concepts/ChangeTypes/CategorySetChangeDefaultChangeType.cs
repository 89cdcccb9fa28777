/*
 * Logs and replays changes to which category is a category set's default, stored as a category
 * Guid keyed by the set Guid. Run checks the value it is about to apply before handing the work to
 * the base property change type. The tracker folds repeated default changes within one transaction
 * into a single before/after pair, which Generate turns into entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
	internal class CategorySetChangeDefaultChangeType : PropertyChangeType<Guid, CategorySet, Guid>
	{
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes
		{
			get { return new List<TransactionLogEntryType>() { TransactionLogEntryType.CategorySetChangeDefault }; }
		}

		/// <summary>
		/// Run accepts Guid.Empty as a value even though no category in a set carries it.
		/// </summary>
		protected override Guid Default => Guid.Empty;

        internal override ChangeTypeTracker NewTracker()
        {
            return new CategorySetChangeDefaultChangeTracker();
        }

        /// <summary>
        /// The check happens only on undo or conflict resolution, and only when the set exists. The
        /// Guid to apply (Before on undo, After otherwise) must name a category in the set or be
        /// Guid.Empty. If it names none, undo returns false without calling base.Run. Conflict
        /// resolution instead rewrites After to Guid.Empty and reserializes change.Data so the
        /// stored entry matches what is applied.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
		{
			PropertyChangeData<Guid, Guid> data = (PropertyChangeData<Guid, Guid>)dataObj;

			if (undo || resolveConflicts)
			{
				CategorySet catSet = LookupTarget(thoughts, data.Selector);

				if (catSet != null)
				{
					if (catSet.Categories.FirstOrDefault(o => o.Guid == (undo ? data.Change.Before : data.Change.After)) == null)
					{
						if ((undo ? data.Change.Before : data.Change.After) != Guid.Empty)
						{
							if (undo)
							{
								return false;
							}

							data.Change = new BeforeAfter<Guid>(data.Change.Before, Guid.Empty);
							change.Data = PropertyChangeType<Guid, CategorySet, Guid>.Serialize(data.Selector, data.Change.Before, data.Change.After, data.RecycleBin);
						}
					}
				}
			}

			// In the conflict case data is the rewritten object, so base.Run applies Guid.Empty.
			return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, data);
		}

        protected override CategorySet LookupTarget(Thoughts thoughts, Guid selector)
        {
            return thoughts.CategorySets.Find(o => o.Guid == selector);
        }

        protected override Guid GetProperty(Thoughts thoughts, Guid selector, CategorySet target, TransactionLogEntryType changeType)
		{
			return target.DefaultCategory;
		}

		protected override void SetProperty(Thoughts thoughts, Guid selector, CategorySet target, Guid newValue, TransactionLogEntryType changeType, object dataObj, bool resolveConflicts)
		{
			thoughts.CategorySetChangeDefault(target, newValue);
		}

        #region ChangeTracker

        private class CategorySetChangeDefaultChangeTracker : ChangeTypeTracker
        {
            private readonly Dictionary<Guid, BeforeAfter<Guid>> _changeCategorySetDefault = new Dictionary<Guid, BeforeAfter<Guid>>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new List<ThoughtsChangeType> { ThoughtsChangeType.CategorySetChangeDefault };

            /// <summary>
            /// Folds repeated changes for one set. The first event's BeforeState is kept and the
            /// current DefaultCategory becomes After; if the default returns to the starting Guid,
            /// the entry is dropped.
            /// </summary>
            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                if (e.Type == ThoughtsChangeType.CategorySetChangeDefault)
                {
                    CategorySet catSet = (CategorySet)e.Object;
                    Guid before = (Guid)e.BeforeState;

                    if (_changeCategorySetDefault.ContainsKey(catSet.Guid))
                    {
                        before = _changeCategorySetDefault[catSet.Guid].Before;
                        _changeCategorySetDefault.Remove(catSet.Guid);
                    }

                    if (catSet.DefaultCategory == before)
                    {
                        return;
                    }

                    _changeCategorySetDefault.Add(catSet.Guid, new BeforeAfter<Guid>(before, catSet.DefaultCategory));
                }
            }

            /// <summary>
            /// Writes one entry per set whose default differs from its value at the last Reset.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeCategorySetDefault.Count > 0)
                {
                    foreach (KeyValuePair<Guid, BeforeAfter<Guid>> kvp in _changeCategorySetDefault)
                    {
                        TransactionLogEntryChange tlec = new TransactionLogEntryChange
                        {
                            Type = TransactionLogEntryType.CategorySetChangeDefault,
                            Data = CategorySetChangeDefaultChangeType.Serialize(kvp.Key, kvp.Value.Before, kvp.Value.After, deleted)
                        };

                        entrySet.ChangeSet.Add(tlec);
                    }
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                _changeCategorySetDefault.Clear();
            }
        }

        #endregion

    }
}
