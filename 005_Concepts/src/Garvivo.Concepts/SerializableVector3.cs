/*
 * Carries an XNA Vector3 through protobuf-net as three float fields, with exact component-wise
 * equality and ToVector3 to convert back.
 */
using Microsoft.Xna.Framework;
using ProtoBuf;
using System;

namespace Garvivo.Concepts;

[ProtoContract]
public struct SerializableVector3 : IEquatable<SerializableVector3>
{
    [ProtoMember(1)]
    public float X;
    [ProtoMember(2)]
    public float Y;
    [ProtoMember(3)]
    public float Z;

    public SerializableVector3(Vector3 vector)
    {
        X = vector.X;
        Y = vector.Y;
        Z = vector.Z;
    }

    public bool Equals(SerializableVector3 other)
    {
        return this == other;
    }

    public static bool operator ==(SerializableVector3 a, SerializableVector3 b)
    {
        return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    }

    public static bool operator !=(SerializableVector3 a, SerializableVector3 b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        if (obj is not SerializableVector3)
            return false;

        return this == (SerializableVector3)obj;
    }

    public override int GetHashCode()
    {
        // XOR of component hashes: equal vectors hash alike, but reorderings collide, e.g. (1,2,3)
        // and (3,2,1), and two equal components cancel, so (5,5,0) hashes like (0,0,0).
        return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }

    public Vector3 ToVector3()
    {
        return new(X, Y, Z);
    }
}
