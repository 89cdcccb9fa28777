/*
 * A serializable struct of three values of one type, compared member by member with the same null
 * rules as Pair.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts.GenericDataStructures
{
    [ProtoContract]
    public struct Triple<T>
    {
        [ProtoMember(1)]
        public T One;
        [ProtoMember(2)]
        public T Two;
        [ProtoMember(3)]
        public T Three;

        public Triple(T one, T two, T three)
        {
            One = one;
            Two = two;
            Three = three;
        }

        public static bool operator ==(Triple<T> a, Triple<T> b)
        {
            // Each member matches when both are null or Equals on the first returns true; a null
            // never equals a non-null.
            return (a.One == null && b.One == null || ((a.One != null) && a.One.Equals(b.One))) &&
                (a.Two == null && b.Two == null || ((a.Two != null) && a.Two.Equals(b.Two))) &&
                (a.Three == null && b.Three == null || ((a.Three != null) && a.Three.Equals(b.Three)));
        }
        public static bool operator !=(Triple<T> a, Triple<T> b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Triple<T>))
                return false;

            return this == (Triple<T>)obj;
        }
        public override int GetHashCode()
        {
            // Equal members cancel under XOR: (x, x, y) hashes like y alone, and any reordering of
            // the three gives the same hash.
            return One.GetHashCode() ^ Two.GetHashCode() ^ Three.GetHashCode();
        }
    }
}
