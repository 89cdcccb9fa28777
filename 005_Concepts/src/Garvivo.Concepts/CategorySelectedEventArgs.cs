/*
 * Event payload naming a category set and the selected category GUID before and after a change.
 */
using System;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts;

internal class CategorySelectedEventArgs : EventArgs
{
	internal readonly Guid CategorySet;
	internal readonly BeforeAfter<Guid> SelectedCategory;

	internal CategorySelectedEventArgs(Guid catSet, BeforeAfter<Guid> selectedCat)
	{
		CategorySet = catSet;
		SelectedCategory = selectedCat;
	}
}
