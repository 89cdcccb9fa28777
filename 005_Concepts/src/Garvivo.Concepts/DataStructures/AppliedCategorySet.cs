/*
 * Holds one category set's chosen category and raises an event when that choice changes through
 * the property setter. SetSelectedCategorySilently changes the choice without notifying anyone.
 * Serialize writes a selected entry only when a category is chosen, and Guid.Empty means none is.
 */
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts
{
    public class AppliedCategorySet
    {
        public readonly Guid CategorySet;
        private Guid _selectedCategory;

        /// <summary>
        /// The constructor assigns through the property, but no handler can be subscribed yet, so
        /// no event is raised here.
        /// </summary>
        internal AppliedCategorySet(Guid catSet, Guid selectedCategory)
        {
            this.CategorySet = catSet;
            this.SelectedCategory = selectedCategory;
        }

        public Guid SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                // The setter records the old and new values before it assigns. It raises the event
                // even when the new value equals the old one.
                var oldVal = new BeforeAfter<Guid>(_selectedCategory, value);
                _selectedCategory = value;
                SelectedCategoryChanged?.Invoke(this, new(this.CategorySet, oldVal));
            }
        }

        /// <summary>
        /// Skips SelectedCategoryChanged, so subscribers are not told about this change.
        /// </summary>
        internal void SetSelectedCategorySilently(Guid value)
        {
            _selectedCategory = value;
        }

        /// <summary>An AppliedCategorySet can be event-enabled by a subscription to this event. It invokes on the change of <see cref="SelectedCategory"/>.</summary>
        internal event EventHandler<CategorySelectedEventArgs>? SelectedCategoryChanged;

        internal SerializableAppliedCategorySet Serialize()
        {
            var ser = new SerializableAppliedCategorySet()
            {
                Guid = this.CategorySet,
                Value = new SerializableAppliedCategorySetData()
            };
            // For Guid.Empty, Value.Selected is left as the data object was constructed.
            if (SelectedCategory == Guid.Empty)
            {
                return ser;
            }
            else
            {
				ser.Value.Selected = new SerializableAppliedCategorySetSelected() { Guid = SelectedCategory };
            }
            return ser;
        }
    }
}
