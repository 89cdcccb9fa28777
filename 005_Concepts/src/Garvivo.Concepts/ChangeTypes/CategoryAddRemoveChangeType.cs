/*
 * Replays and records adding and removing categories inside category sets, with the set's Guid as
 * selector and category Guids as identifiers. Run first checks whether the payload and the set
 * allow a replay, then hands over to the base Run, whose Exists, Add and Remove look up the set
 * and category in thoughts.CategorySets. The nested tracker listens to no events. Reset snapshots
 * the sets and each set's category list. Generate compares each snapshot set, then each set that
 * is new since Reset, against the current categories, and writes one CategoryAddRemove change per
 * set whose membership changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeTypes
{
    internal class CategoryAddRemoveChangeType : AddRemoveChangeType<Guid, Guid>
    {
        #region Properties
        internal override bool TrackOnRecycleBin
        {
            get { return false; }
        }
        internal override List<TransactionLogEntryType> EntryTypes
        {
            get
            {
                return new List<TransactionLogEntryType>
                {
                    TransactionLogEntryType.CategoryAddRemove,
                };
            }
        }
        #endregion

        #region Overrides
        internal override ChangeTypeTracker NewTracker()
        {
            return new CategoryAddRemoveChangeTracker();
        }

        #region Run Override
        internal override bool Run(Thoughts thoughts, TransactionLogEntry currentCatSetTle, bool undo, bool resolveConflicts, TransactionLogEntryChange change, object dataObj)
        {
            AddRemoveChangeData<Guid, Guid> data = (AddRemoveChangeData<Guid, Guid>) dataObj;

            // If the set is missing and Before is empty, the result is false; if both lists are
            // empty, it is false. If the set is missing but Before is non-empty, the result is
            // true with no change made. Otherwise the base Run replays the change. These checks
            // read the stored lists directly, without swapping them for undo.
            CategorySet matchingCatSet = thoughts.CategorySets.FirstOrDefault(o => o.Guid == data.Selector);
            if (matchingCatSet == null && data.AddRemove.Before.Count == 0)
                return false;

            if (data.AddRemove.Before.Count == 0 && data.AddRemove.After.Count == 0)
                return false;

            if (matchingCatSet == null)
                return true;

            return base.Run(thoughts, currentCatSetTle, undo, resolveConflicts, change, dataObj);
        }
        #endregion

        protected override void Add(Thoughts thoughts, Guid selector, Guid target)
        {
            CategorySet matchingCatSet = thoughts.CategorySets.FirstOrDefault(o => o.Guid == selector);
            thoughts.CategoryAdd(matchingCatSet, target);
        }

        protected override bool Exists(Thoughts thoughts, Guid selector, Guid target)
        {
            // A missing set reads as not existing, but when called through Run the set is already
            // known to be present.
            return thoughts.CategorySets.Find(o => o.Guid == selector)?.Categories.Find(o => o.Guid == target) != null;
        }

        protected override void Remove(Thoughts thoughts, Guid selector, Guid target)
        {
            CategorySet set = thoughts.CategorySets.FirstOrDefault(o => o.Guid == selector);
            Category matchingCat = set?.Categories.FirstOrDefault(o => o.Guid == target);
            // Nothing happens when either the set or the category is gone.
            if (matchingCat == null)
                return;

            thoughts.CategoryRemoveInternal(set, matchingCat);
        }
        #endregion

        #region CategoryAddRemoveChanger
        private class CategoryAddRemoveChangeTracker : ChangeTypeTracker
        {
            #region Variables
            /// <summary>
            /// Lists the sets present at the last Reset, kept so that a set removed since then is
            /// still checked.
            /// </summary>
            private readonly List<CategorySet> _prevCategorySet = new List<CategorySet>();
            /// <summary>
            /// Holds copies of each set's category list at Reset, keyed by set Guid; because they
            /// are copies, later edits to the live list don't change the snapshot.
            /// </summary>
            private readonly Dictionary<Guid, List<Category>> _prevStartingCategories = new Dictionary<Guid, List<Category>>();
            #endregion

            #region Overrides
            public override List<ThoughtsChangeType> ThoughtsChangeTypes
            {
                get { return new List<ThoughtsChangeType>(); }
            }

            public override void HandleChanged(ThoughtsChangeEventArgs e)
            {
                // Nothing to do here, since we are checking at generate
            }

            public override void Generate(Thoughts thoughts, bool deleted, TransactionLogEntry entrySet)
            {
                if (_prevCategorySet == null || thoughts.CategorySets == null)
                    return;

                Action<CategorySet> checkSet = delegate(CategorySet catSet)
                {
                    _prevStartingCategories.TryGetValue(catSet.Guid, out List<Category> prevCat);

                    bool different = false;
                    // A set counts as changed if it has no snapshot, a different count, or any
                    // category Guid at a different position. A pure reorder passes this test but
                    // yields empty lists below, so it is dropped.
                    if (prevCat == null || prevCat.Count != catSet.Categories.Count)
                    {
                        different = true;
                    }
                    else
                    {
                        for (int i = 0; i < catSet.Categories.Count; i++)
                        {
                            if (catSet.Categories[i].Guid != prevCat[i].Guid)
                            {
                                different = true;
                                break;
                            }
                        }
                    }

                    if (!different)
                        return;

                    BeforeAfter<List<Guid>> addRemove = new BeforeAfter<List<Guid>>(new List<Guid>(), new List<Guid>());

                    // Before gets categories in the snapshot but not in the set now. After gets
                    // those in the set now but not in the snapshot, or all of them for a set new
                    // since Reset. For example, snapshot [X,Y] and current [Y,Z] give Before [X]
                    // and After [Z].
                    if (prevCat != null)
                    {
                        foreach (Category category in prevCat)
                        {
                            if (!catSet.Categories.Exists(o => o.Guid == category.Guid))
                                addRemove.Before.Add(category.Guid);
                        }
                    }

                    foreach (Category category in catSet.Categories)
                    {
                        if (prevCat == null || !prevCat.Exists(o => o.Guid == category.Guid))
                            addRemove.After.Add(category.Guid);
                    }

                    if (addRemove.Before.Count == 0 && addRemove.After.Count == 0)
                        return;

                    TransactionLogEntryChange change = new TransactionLogEntryChange
                    {
                        Type = TransactionLogEntryType.CategoryAddRemove,
                        Data = Serialize(catSet.Guid, addRemove.Before, addRemove.After, deleted)
                    };
                    entrySet.ChangeSet.Add(change);
                };

                // Marks every snapshot set, so the second loop checks only sets added since Reset
                // and no set is checked twice.
                Dictionary<CategorySet, bool> catSetFound = new Dictionary<CategorySet, bool>();

                foreach (CategorySet catSet in _prevCategorySet)
                {
                    catSetFound.Add(catSet, true);
                    checkSet(catSet);
                }

                foreach (CategorySet catSet in thoughts.CategorySets)
                {
                    catSetFound.TryGetValue(catSet, out bool found);

                    if (!found)
                        checkSet(catSet);
                }
            }

            public override void Reset(Thoughts thoughts)
            {
                _prevCategorySet.Clear();
                foreach (CategorySet catSet in thoughts.CategorySets)
                    _prevCategorySet.Add(catSet);

                _prevStartingCategories.Clear();
                foreach (CategorySet catSet in thoughts.CategorySets)
                    _prevStartingCategories.Add(catSet.Guid, new List<Category>(catSet.Categories));
            }
            #endregion
        }
        #endregion
    }
}
