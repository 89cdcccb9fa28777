/*
 * Logs and replays the order of categories within each category set. Unlike the other trackers,
 * this one ignores change events. Reset copies every set's category list, and Generate compares
 * each set against that copy, logging before/after lists of category Guids wherever order or
 * membership differs. On replay, Run finds the set by the selector, GetOrder reads the current
 * Guid order, and SetOrder rebuilds the list from a requested order before passing it to Thoughts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
	internal class CategorySetReorderChangeType : ReorderChangeType<Guid>
	{
        internal override bool TrackOnRecycleBin => false;
		
        internal override List<TransactionLogEntryType> EntryTypes
		{
			get { return new List<TransactionLogEntryType>() { TransactionLogEntryType.CategorySetChanges }; }
		}

        internal override ChangeTypeTracker NewTracker()
        {
            return new CategorySetReorderChangeTracker();
        }

        /// <summary>
        /// When the set no longer exists, nothing is applied. Conflict resolution empties After and
        /// reserializes change.Data, and the result is true only if Before still lists categories.
        /// </summary>
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
		{
			AddRemoveChangeData<Guid, Guid> data = (AddRemoveChangeData<Guid, Guid>)dataObj;
			CategorySet catSet = thoughts.CategorySets.FirstOrDefault(o => o.Guid == data.Selector);

			if (catSet == null)
			{
				if (resolveConflicts)
				{
					data.AddRemove.After.Clear();
					change.Data = ReorderChangeType<Guid>.Serialize(data.Selector, data.AddRemove.Before, data.AddRemove.After, data.RecycleBin);
				}

				return data.AddRemove.Before.Count > 0;
			}

			bool result = base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, dataObj);

			if (undo)
			{//loses within transaction updating of Current Category
				thoughts.CurrentCategorySetInternal = catSet;
			}

			return result;
		}

        /// <summary>
        /// Returns an empty list for an unknown set; otherwise, the category Guids in their current
        /// order.
        /// </summary>
        protected override List<Guid> GetOrder(Thoughts thoughts, Guid selector)
		{
			CategorySet catSet = thoughts.CategorySets.FirstOrDefault(o => o.Guid == selector);

			if (catSet == null) 
			{ 
				return new List<Guid>(); 
			}

			List<Guid> order = new List<Guid>(catSet.Categories.Count);

			foreach (Category category in catSet.Categories)
			{
				order.Add(category.Guid);
			}

			return order;
		}

		/// <summary>
		/// Requested Guids come first, skipping repeats and Guids not in the set. Any remaining
		/// categories follow in their existing order, so no category is lost. Example: existing [A,
		/// B, C] with newOrder [C, X, C, A] gives [C, A, B].
		/// </summary>
		protected override void SetOrder(Thoughts thoughts, Guid selector, List<Guid> newOrder)
		{
			CategorySet catSet = thoughts.CategorySets.FirstOrDefault(o => o.Guid == selector);

			if (catSet == null) 
			{ 
				return; 
			}

			List<Category> existing = catSet.Categories;
			List<Category> ordered = new List<Category>();
			// Tracks Guids already placed. It guards against duplicates in newOrder and against
			// re-adding those categories in the second pass.
			HashSet<Guid> stateHash = new HashSet<Guid>();
			 
			foreach (Guid gui in newOrder)
			{
				if (!stateHash.Contains(gui))
				{
					Category category = existing.Find(o => o.Guid == gui);

					if (category != null)
					{
						ordered.Add(category);
						stateHash.Add(gui);
					}
				}
			}

			foreach (Category category in existing)
			{
				if (!stateHash.Contains(category.Guid))
				{
					ordered.Add(category);
				}
			}

			thoughts.CategorySetReorder(catSet, ordered);
		}

        #region ChangeTracker

        private class CategorySetReorderChangeTracker : ChangeTypeTracker
        {
            /// <summary>
            /// The category sets present at the last Reset, in their order at that time.
            /// </summary>
            private readonly List<CategorySet> _prevCategorySet = new List<CategorySet>();
            /// <summary>
            /// A copy of each set's category list at Reset, keyed by set Guid. Copying the list
            /// keeps later reorders of the live list from altering the snapshot.
            /// </summary>
            private readonly Dictionary<Guid, List<Category>> _prevStartingCategories = new Dictionary<Guid, List<Category>>();

            /// <summary>
            /// The list is empty, so no events reach this tracker and HandleChanged has nothing to
            /// do.
            /// </summary>
            public override List<ThoughtsChangeType> ThoughtsChangeTypes => new List<ThoughtsChangeType>();

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {

            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_prevCategorySet != null)
                {
                    if (thoughts.CategorySets != null)
                    {
                        // Logs a set when it has no snapshot, a different count, or any position
                        // whose Guid differs. A set with no snapshot gets an empty Before list.
                        Action<CategorySet> catSetReorder = (catSet) =>
                        {
                            _prevStartingCategories.TryGetValue(catSet.Guid, out List<Category> prevOrder);

                            bool modified = false;

                            if (prevOrder == null || prevOrder.Count != catSet.Categories.Count)
                            {
                                modified = true;
                            }
                            else
                            {
                                for (int i = 0; i < catSet.Categories.Count; i++)
                                {
                                    if (catSet.Categories[i].Guid != prevOrder[i].Guid)
                                    {
                                        modified = true;
                                        break;
                                    }
                                }
                            }

                            if (!modified)
                            {
                                return;
                            }

                            BeforeAfter<List<Guid>> changeGuids = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());

                            if (prevOrder != null)
                            {
                                foreach (Category cat in prevOrder)
                                {
                                    changeGuids.Before.Add(cat.Guid);
                                }
                            }

                            foreach (Category cat in catSet.Categories)
                            {
                                changeGuids.After.Add(cat.Guid);
                            }

                            TransactionLogEntryChange tlec = new TransactionLogEntryChange
                            {
                                Type = TransactionLogEntryType.CategorySetChanges,
                                Data = ReorderChangeType<Guid>.Serialize(catSet.Guid, changeGuids.Before, changeGuids.After, deleted)
                            };

                            entrySet.ChangeSet.Add(tlec);
                        };

                        // Keyed by set reference, so sets already checked from the snapshot are
                        // not logged twice when the current sets are walked.
                        Dictionary<CategorySet, bool> orderedCategorySets = new Dictionary<CategorySet, bool>();

                        // Sets from the snapshot are checked first, including ones no longer in
                        // thoughts.CategorySets, then current sets not yet seen.
                        foreach (CategorySet catSet in _prevCategorySet)
                        {
                            orderedCategorySets.Add(catSet, true);
                            catSetReorder.Invoke(catSet);
                        }

                        foreach (CategorySet catSet in thoughts.CategorySets)
                        {
                            orderedCategorySets.TryGetValue(catSet, out bool ordered);

                            if (!ordered)
                            {
                                catSetReorder.Invoke(catSet);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Takes a fresh snapshot of the sets and their category order for the next Generate.
            /// </summary>
            public override void Reset(Thoughts thoughts)
            {
                _prevCategorySet.Clear();

                foreach (CategorySet catSet in thoughts.CategorySets)
                {
                    _prevCategorySet.Add(catSet);
                }

                _prevStartingCategories.Clear();

                foreach (CategorySet catSet in thoughts.CategorySets)
                {
                    _prevStartingCategories.Add(catSet.Guid, new List<Category>(catSet.Categories));
                }
            }
        }

        #endregion

    }
}
