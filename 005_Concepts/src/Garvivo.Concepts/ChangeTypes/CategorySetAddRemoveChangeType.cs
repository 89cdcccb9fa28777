/*
 * Logs and replays the adding and removing of category sets. Add, Exists and Remove act on
 * Thoughts using the set Guid given as target; the selector is not used. The tracker marks each
 * set Guid as added or removed during a transaction. Generate writes one combined entry whose
 * Before list holds removed sets and whose After list holds added sets, and it may also fill the
 * entry's CurrentCategorySet. Reset clears the marks and remembers the current set for that
 * comparison.
 */
using System;
using System.Collections.Generic;

using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
	internal class CategorySetAddRemoveChangeType : AddRemoveChangeType<Guid, Guid>
	{
        internal override bool TrackOnRecycleBin => false;

        internal override List<TransactionLogEntryType> EntryTypes
		{
			get { return new List<TransactionLogEntryType>() { TransactionLogEntryType.CategorySetAddRemove }; }
		}

        internal override ChangeTypeTracker NewTracker()
        {
            return new CategorySetAddRemoveTracker();
        }

        protected override void Add(Thoughts thoughts, Guid selector, Guid target)
		{
			thoughts.CategorySetAdd(target);
		}

		protected override bool Exists(Thoughts thoughts, Guid selector, Guid target)
		{
			// Matches by Guid only, so any set carrying that Guid counts as existing.
			return thoughts.CategorySets.Exists(o => o.Guid == target);
		}

		protected override void Remove(Thoughts thoughts, Guid selector, Guid target)
		{
			thoughts.CategorySetRemoveInternal(thoughts.CategorySets.Find(o => o.Guid == target));
		}

        #region ChangeTracker

        private class CategorySetAddRemoveTracker : ChangeTypeTracker
        {
            /// <summary>
            /// The current category set as it was at the last Reset; Generate uses it to fill the
            /// entry's CurrentCategorySet.
            /// </summary>
            private CategorySet _prevCurrentCategorySet;
            /// <summary>
            /// Keyed by set Guid. A value of true means added in this transaction, and false means
            /// removed.
            /// </summary>
            private readonly Dictionary<Guid, bool> _changeCategorySetAddRemove = new Dictionary<Guid, bool>();

            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new List<ThoughtsChangeType>
            {
                ThoughtsChangeType.CategorySetAdd,
                ThoughtsChangeType.CategorySetRemove,
            };

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                switch (e.Type)
                {
                    case ThoughtsChangeType.CategorySetAdd:
                        CategorySet catAdd = (CategorySet)e.Object;

                        // An add following a remove of the same Guid cancels it out and leaves no
                        // mark; otherwise the set is marked as added.
                        if (_changeCategorySetAddRemove.ContainsKey(catAdd.Guid))
                        {
                            _changeCategorySetAddRemove.Remove(catAdd.Guid);
                        }
                        else
                        {
                            _changeCategorySetAddRemove.Add(catAdd.Guid, true);
                        }

                        break;
                    case ThoughtsChangeType.CategorySetRemove:
                        CategorySet catRemove = (CategorySet)e.Object;

                        // Likewise, a remove following an add leaves no mark, so a set created and
                        // deleted in the same transaction is not logged.
                        if (_changeCategorySetAddRemove.ContainsKey(catRemove.Guid))
                        {
                            _changeCategorySetAddRemove.Remove(catRemove.Guid);
                        }
                        else
                        {
                            _changeCategorySetAddRemove.Add(catRemove.Guid, false);
                        }

                        break;
                }
            }

            /// <summary>
            /// Example: set A added and set B removed give Before [B] and After [A]. These are
            /// serialized with Guid.Empty as the selector into a single CategorySetAddRemove
            /// change.
            /// </summary>
            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_changeCategorySetAddRemove.Count > 0)
                {
                    TransactionLogEntryChange tlec;
                    BeforeAfter<List<Guid>> changeGuids = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());

                    foreach (KeyValuePair<Guid, bool> kvp in _changeCategorySetAddRemove)
                    {
                        // Fills CurrentCategorySet only when nothing else has set it and a current
                        // set existed at Reset; once it is filled, later entries skip this step.
                        if (entrySet.CurrentCategorySet == null && _prevCurrentCategorySet != null)
                        {
                            // Any add, or the removal of the set that was current, records the old
                            // current set's Guid as Before; After is not assigned here.
                            if (kvp.Value || _prevCurrentCategorySet.Guid == kvp.Key)
                            {
                                BeforeAfter<Guid> currentCatSetChange = new BeforeAfter<Guid>();

                                if (_prevCurrentCategorySet != null)
                                {
                                    currentCatSetChange.Before = _prevCurrentCategorySet.Guid;
                                }

                                entrySet.CurrentCategorySet = currentCatSetChange;
                            }
                        }

                        if (kvp.Value)
                        {
                            changeGuids.After.Add(kvp.Key);
                        }
                        else
                        {
                            changeGuids.Before.Add(kvp.Key);
                        }
                    }

                    tlec = new TransactionLogEntryChange
                    {
                        Type = TransactionLogEntryType.CategorySetAddRemove,
                        Data = CategorySetAddRemoveChangeType.Serialize(Guid.Empty, changeGuids.Before, changeGuids.After, deleted)
                    };

                    entrySet.ChangeSet.Add(tlec);
                }
            }

            /// <summary>
            /// Takes the snapshot after clearing, so the next transaction compares against the
            /// state at its own start.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _changeCategorySetAddRemove.Clear();
                _prevCurrentCategorySet = thoughts.CurrentCategorySetInternal;
            }
        }

        #endregion

    }
}
