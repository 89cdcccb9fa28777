/*
 * Holds display colours and a surface texture name, where the default flag is the only part that
 * can change after construction. The scheme is built from hard-coded defaults, from a serializable
 * record or from a colour array, and Serialize and ToArray produce the last two forms. Equals
 * compares the texture and the eight colours but ignores Name and IsDefault.
 */
using System;
using Microsoft.Xna.Framework;

namespace Garvivo.Concepts;

public class ColorScheme : IEquatable<ColorScheme>
{
	/// <summary>
	/// Array layout shared by ToArray and the array constructor: indices 0-2 and 9-13 hold colours,
	/// and 3-8 are unused slots.
	/// </summary>
	private const int ArrayLength = 14;
	public readonly Color Backdrop;
	public readonly Color DefaultMeltetixText;
	public readonly Color FarText;
	public readonly Color GroupBoundaryCircle;
	public readonly Color ImportantText;
	public readonly Color NearText;
	public readonly string Name = "";
	public readonly Color Sphere1;
	public readonly Color Sphere2;
	public readonly string SurfaceTexture;

	internal ColorScheme()
	{
		Backdrop = new Color(0, 119, 255);
		Sphere1 = new Color(20, 0, 175);
		Sphere2 = new Color(0, 119, 255);
		GroupBoundaryCircle = new Color(0, 215, 202);
		NearText = new Color(255, 255, 255);
		FarText = new Color(191, 191, 191);
		DefaultMeltetixText = new Color(0, 0, 0);
		SurfaceTexture = "";
		Name = "Default";
		ImportantText = new Color(255, 0, 0);
		// This is the only constructor that sets IsDefault by itself. The array constructor leaves
		// it false and leaves Name empty.
		IsDefault = true;
	}

	public ColorScheme(SerializableColorScheme serializedColorScheme)
	{
		Name = serializedColorScheme.Name;
		SurfaceTexture = serializedColorScheme.SurfaceTexture;
		Backdrop = serializedColorScheme.Backdrop.ToColor();
		Sphere1 = serializedColorScheme.Sphere1.ToColor();
		Sphere2 = serializedColorScheme.Sphere2.ToColor();
		GroupBoundaryCircle = serializedColorScheme.GroupBoundaryCircle.ToColor();
		NearText = serializedColorScheme.NearText.ToColor();
		FarText = serializedColorScheme.FarText.ToColor();
		DefaultMeltetixText = serializedColorScheme.DefaultMeltetixText.ToColor();
		IsDefault = serializedColorScheme.IsDefault;
		// An ImportantText of all-zero RGBA falls back to NearText. For example, a stored
		// (0,0,0,0) with NearText white yields white.
		ImportantText = serializedColorScheme.ImportantText.ToColor() == new Color(0, 0, 0, 0) ? serializedColorScheme.NearText.ToColor() : serializedColorScheme.ImportantText.ToColor();
	}

	internal ColorScheme(SerializableColor[] colors, string surfaceTexture)
	{
		// Needs at least 14 entries; extra entries are ignored and slots 3-8 are never read.
		if (colors.Length < ArrayLength)
			throw new ArgumentException("Expected longer array.");
		Backdrop = colors[0].ToColor();
		Sphere1 = colors[1].ToColor();
		Sphere2 = colors[2].ToColor();
		GroupBoundaryCircle = colors[9].ToColor();
		NearText = colors[10].ToColor();
		FarText = colors[11].ToColor();
		DefaultMeltetixText = colors[12].ToColor();
		ImportantText = colors[13].ToColor();
		SurfaceTexture = surfaceTexture;
	}

	public bool IsDefault { get; private set; }

	public bool Equals(ColorScheme cs)
	{
		// Name and IsDefault are not compared, so two schemes that differ only in name or default
		// flag are equal.
		if (cs == null) return false;
		// This scheme's SurfaceTexture must be non-null, because its Equals method is called
		// directly.
		if (SurfaceTexture.Equals(cs.SurfaceTexture) &&
		    Backdrop.Equals(cs.Backdrop) &&
		    DefaultMeltetixText.Equals(cs.DefaultMeltetixText) &&
		    FarText.Equals(cs.FarText) &&
		    NearText.Equals(cs.NearText) &&
		    Sphere1.Equals(cs.Sphere1) &&
		    Sphere2.Equals(cs.Sphere2) &&
		    GroupBoundaryCircle.Equals(cs.GroupBoundaryCircle) &&
		    ImportantText.Equals(cs.ImportantText))
			return true;
		return false;
	}

	public SerializableColorScheme Serialize() => new()
	{
		Name = Name,
		SurfaceTexture = SurfaceTexture,
		Backdrop = new SerializableColor(Backdrop),
		DefaultMeltetixText = new SerializableColor(DefaultMeltetixText),
		FarText = new SerializableColor(FarText),
		NearText = new SerializableColor(NearText),
		Sphere1 = new SerializableColor(Sphere1),
		Sphere2 = new SerializableColor(Sphere2),
		GroupBoundaryCircle = new SerializableColor(GroupBoundaryCircle),
		ImportantText = new SerializableColor(ImportantText),
		IsDefault = IsDefault
	};

	/// <summary>
	/// The only way to change the flag after construction.
	/// </summary>
	public void SetDefault(bool isDefault)
	{
		IsDefault = isDefault;
	}
	/// <summary>
	/// Slots 3-8 are written as default colours so that the indices line up with the array
	/// constructor.
	/// </summary>
	internal SerializableColor[] ToArray() => new[]
	{
		new SerializableColor(Backdrop),
		new SerializableColor(Sphere1),
		new SerializableColor(Sphere2),
		default,
		default,
		default,
		default,
		default,
		default,
		new SerializableColor(GroupBoundaryCircle),
		new SerializableColor(NearText),
		new SerializableColor(FarText),
		new SerializableColor(DefaultMeltetixText),
		new SerializableColor(ImportantText)
	};
}
