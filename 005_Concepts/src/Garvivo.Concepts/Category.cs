/*
 * Holds one category's name, picture ID and three colours, built either from a serialized record
 * or from a bare GUID, and turned back into a serialized record by Serialize. The name and picture
 * ID setters check their input and throw BadThoughtsException when it fails. The picture ID and
 * colour setters raise SelectedCategoryChanged with an empty category-set GUID and this category's
 * own GUID as both before and after. The name setter raises nothing.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts;

public class Category
{

	private string _name = "";
	private string _pictureId = "";
	private Color _priColour;
	private Color _priColourImportantText;
	private Color _priColourText;
	/// <summary>
	/// Untyped slot that this class never reads or writes; Serialize leaves it out, so it does not
	/// survive a save.
	/// </summary>
	public object Data;

	/// <summary>
	/// Assigns through the property setters, so a serialized name or picture ID that breaks the
	/// limits throws here. No handler can be attached yet, so no change event fires.
	/// </summary>
	internal Category(SerializableCategory serializedCategory)
	{
		Guid = serializedCategory.Guid;
		Name = serializedCategory.Name;
		PictureId = serializedCategory.PictureId;
		Color = serializedCategory.Color.ToColor();
		ColorText = serializedCategory.ColorText.ToColor();
		ColorImportantText = serializedCategory.ColorImportantText.ToColor();
	}

	/// <summary>
	/// Leaves name and picture ID empty and every colour at its default value.
	/// </summary>
	internal Category(Guid assignedGuid)
	{
		Guid = assignedGuid;
	}

	public Guid Guid { get; private set; }

	public string Name
	{
		get => _name;
		internal set
		{
			// The limit counts UTF-8 bytes, not characters, so a name of multi-byte characters
			// reaches it sooner.
			if (Encoding.UTF8.GetByteCount(value) > Thoughts.SizeLimitNames)
				throw new BadThoughtsException("Setting too long name.");
			_name = value;
		}
	}

	public string PictureId
	{
		get => _pictureId;
		internal set
		{
			// Picture IDs are capped at 100 UTF-8 bytes and must also match
			// Thoughts.ValidFileName; an empty string still runs both checks.
			if (Encoding.UTF8.GetByteCount(value) > 100)
				throw new BadThoughtsException("Setting too long picture ID.");
			if (!Thoughts.ValidFileName.IsMatch(value))
				throw new BadThoughtsException("Setting picture ID containing illegal character.");
			_pictureId = value;
			SelectedCategoryChanged?.Invoke(this, new CategorySelectedEventArgs(System.Guid.Empty, new BeforeAfter<System.Guid>(Guid, Guid)));
		}
	}

	public Color Color
	{
		get => _priColour;
		internal set
		{
			_priColour = value;
			SelectedCategoryChanged?.Invoke(this, new CategorySelectedEventArgs(System.Guid.Empty, new BeforeAfter<System.Guid>(Guid, Guid)));
		}
	}

	public Color ColorText
	{
		get => _priColourText;
		internal set
		{
			_priColourText = value;
			SelectedCategoryChanged?.Invoke(this, new CategorySelectedEventArgs(System.Guid.Empty, new BeforeAfter<System.Guid>(Guid, Guid)));
		}
	}

	public Color ColorImportantText
	{
		get => _priColourImportantText;
		internal set
		{
			_priColourImportantText = value;
			SelectedCategoryChanged?.Invoke(this, new CategorySelectedEventArgs(System.Guid.Empty, new BeforeAfter<System.Guid>(Guid, Guid)));
		}
	}

	internal event EventHandler<CategorySelectedEventArgs> SelectedCategoryChanged;

	internal SerializableCategory Serialize()
	{
		var serial = new SerializableCategory
		{
			Guid = Guid,
			Name = Name,
			PictureId = PictureId,
			Color = new SerializableColor(Color),
			ColorText = new SerializableColor(ColorText),
			ColorImportantText = new SerializableColor(ColorImportantText)
		};

		return serial;
	}
}
