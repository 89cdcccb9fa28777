using System;
using System.Text;

namespace Garvivo.Concepts;

/// <summary>
/// Space-tagging for category-set and category GUIDs.
/// <para>
/// Each call stamps an identity hash of the given space into the bytes of the
/// GUID, so a reader can recognise which space a GUID belongs to and move
/// GUIDs of one space onto another.
/// </para>
/// <para>
/// Only 8 bytes of the GUID's 16 are stamped; the remaining 8 are never
/// examined. Blank GUIDs are never moved - a blank reference stays blank.
/// </para>
/// <para>
/// The space names are a frozen format: change one and every stamp becomes
/// unrecognisable, as though the space had never been tagged.
/// </para>
/// </summary>
public static class CategoryIdSpace
{
    private const ulong FnvOffsetBasis = 14695981039346656037UL;
    private const ulong FnvPrime = 1099511628211UL;

    /// <summary>
    /// FNV-1a 64-bit hash of a string's UTF-8 bytes. Fixed, self-contained
    /// algorithm with fixed constants - deterministic and stable across
    /// platforms for the life of the format.
    /// </summary>
    public static ulong Hash(string idSpace)
    {
        if (idSpace == null) throw new ArgumentNullException(nameof(idSpace));
        ulong hash = FnvOffsetBasis;
        foreach (byte b in Encoding.UTF8.GetBytes(idSpace))
        {
            // FNV-1a XORs the byte before multiplying. Swapping the two steps gives a different
            // hash and makes every existing stamp unrecognisable.
            hash ^= b;
            hash *= FnvPrime;
        }
        return hash;
    }

    /// <summary>
    /// Stamps <paramref name="idSpace"/> into the GUID and returns the result.
    /// Overwrites the first 8 bytes; the rest are untouched.
    /// </summary>
    public static Guid Stamp(Guid guid, string idSpace)
    {
        byte[] b = guid.ToByteArray();
        WriteStamp(b, idSpace);
        return new Guid(b);
    }

    /// <summary>
    /// True when the GUID carries the given space's stamp. The 8 non-stamped
    /// bytes are ignored, so any GUID identifying that space qualifies.
    /// </summary>
    public static bool IsIn(Guid guid, string idSpace)
    {
        // Works because Stamp changes only the first 8 bytes. The result equals the input exactly
        // when those bytes already hold this space's hash.
        return Stamp(guid, idSpace) == guid;
    }

    /// <summary>
    /// The canonical stamped Default for a space: identity hash in the first
    /// 8 bytes, caller-supplied identity in the next byte, 1s in the rest.
    /// </summary>
    public static Guid StampedDefault(string idSpace, byte identity)
    {
        byte[] b = new byte[16];
        WriteStamp(b, idSpace);
        // Byte 8 is the only byte that lets one space hold more than one stamped Default.
        b[8] = identity;
        for (int i = 9; i < 16; i++) b[i] = 1;
        return new Guid(b);
    }

    /// <summary>
    /// Returns <paramref name="guid"/> restamped into <paramref name="toSpace"/>
    /// if it identifies <paramref name="fromSpace"/> (or
    /// <paramref name="alternateFromSpace"/>, when given); otherwise returns it
    /// unchanged. <see cref="Guid.Empty"/> is never restamped: blank means
    /// "no selection" and stays blank.
    /// </summary>
    public static Guid Move(Guid guid, string toSpace, string fromSpace, string alternateFromSpace = null)
    {
        if (guid == Guid.Empty) return guid;
        // A GUID of neither source space passes through unchanged. If a source space equals
        // toSpace, the stamp is rewritten with the same bytes.
        if (!IsIn(guid, fromSpace) && (alternateFromSpace == null || !IsIn(guid, alternateFromSpace)))
            return guid;
        return Stamp(guid, toSpace);
    }

    private static void WriteStamp(byte[] bytes, string idSpace)
    {
        ulong hash = Hash(idSpace);
        for (int i = 0; i < 8; i++)
            bytes[i] = (byte)(hash >> (i * 8));
    }
}
