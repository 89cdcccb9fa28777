/*
 * Holds a named list of categories with one optional default category, loaded from or saved to a
 * serializable record. Setting the default to a non-empty GUID that is not in the list throws,
 * while Guid.Empty is always accepted.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Garvivo.Concepts;

public class CategorySet
{
	public const int SizeLimitCategories = 1000;
	public readonly List<Category> Categories = new();
	public readonly Guid Guid;
	private Guid _defaultCategory = Guid.Empty;
	private string _name = "";

	internal CategorySet(SerializableCategorySet serializedCategorySet)
	{
		Guid = serializedCategorySet.Guid;
		Name = serializedCategorySet.Name;
		Categories.Capacity = serializedCategorySet.Categories.Count;
		foreach (var cat in serializedCategorySet.Categories) Categories.Add(new Category(cat));
		// Set only after the categories are loaded, because the setter looks the GUID up in the
		// list and would otherwise reject it.
		DefaultCategory = serializedCategorySet.DefaultCategory;
	}

	internal CategorySet(Guid assignedGuid)
	{
		Guid = assignedGuid;
	}

	public string Name
	{
		get => _name;
		internal set
		{
			if (Encoding.UTF8.GetByteCount(value) > Thoughts.SizeLimitNames)
				throw new BadThoughtsException("Setting too long name.");
			_name = value;
		}
	}

	public Guid DefaultCategory
	{
		get => _defaultCategory;
		internal set
		{
			// Stores the value when it is empty or found in the list. For example, Empty on an
			// empty list is stored, but an unknown non-empty GUID throws and keeps the old
			// default.
			if (!Categories.Exists(o => o.Guid == value)
				&& value != Guid.Empty)
			{
				if (value != Guid.Empty)
					throw new BadThoughtsException("Setting default category to category not in set.");
			}
			else
			{
				_defaultCategory = value;
			}
		}
	}

	public SerializableCategorySet Serialize()
	{
		SerializableCategorySet serial = new()
		{
			Guid = Guid,
			Name = Name,
			DefaultCategory = _defaultCategory,
			Categories =
			{
				Capacity = Categories.Count
			}
		};
		foreach (Category cat in Categories)
			serial.Categories.Add(cat.Serialize());
		return serial;
	}
}
