/*
 * Protobuf-net contract for a 2D float vector that converts to and from the XNA Vector2. It
 * supplies value equality and hashing so the struct works as a dictionary key or in comparisons.
 */
using Microsoft.Xna.Framework;
using ProtoBuf;
using System;

namespace Garvivo.Concepts;

[ProtoContract]
public struct SerializableVector2 : IEquatable<SerializableVector2>
{
    [ProtoMember(1)]
    public float X;
    [ProtoMember(2)]
    public float Y;

    public SerializableVector2(Vector2 vector)
    {
        X = vector.X;
        Y = vector.Y;
    }

    public bool Equals(SerializableVector2 other)
    {
        return this == other;
    }

    public static bool operator ==(SerializableVector2 a, SerializableVector2 b)
    {
        // Exact float comparison, so values that differ only by rounding are unequal, and a NaN
        // component makes a vector unequal to itself.
        return a.X == b.X && a.Y == b.Y;
    }

    public static bool operator !=(SerializableVector2 a, SerializableVector2 b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        if (obj is not SerializableVector2)
            return false;

        return this == (SerializableVector2)obj;
    }

    /// <summary>
    /// XOR of the two component hashes: equal vectors hash alike, and swapped components such as
    /// (1, 2) and (2, 1) give the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        return X.GetHashCode() ^ Y.GetHashCode();
    }

    public Vector2 ToVector2()
    {
        return new(X, Y);
    }
}
