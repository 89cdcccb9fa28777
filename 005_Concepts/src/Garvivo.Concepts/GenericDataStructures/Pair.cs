/*
 * A serializable struct of two values with member-wise equality, used as a composite dictionary
 * key by the change trackers.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts.GenericDataStructures
{
    [ProtoContract]
    public struct Pair<TFirst, TSecond>
    {
        [ProtoMember(1)]
        public TFirst One;
        [ProtoMember(2)]
        public TSecond Two;

        public Pair(TFirst one, TSecond two)
        {
            One = one;
            Two = two;
        }

        public static bool operator ==(Pair<TFirst, TSecond> a, Pair<TFirst, TSecond> b)
        {
            return (a.One == null && b.One == null || ((a.One != null) && a.One.Equals(b.One))) &&
                (a.Two == null && b.Two == null || ((a.Two != null) && a.Two.Equals(b.Two)));
        }
        public static bool operator !=(Pair<TFirst, TSecond> a, Pair<TFirst, TSecond> b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Dictionary keys of this struct compare through this override and GetHashCode, because
        /// the struct does not implement IEquatable.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Pair<TFirst, TSecond>))
                return false;

            return this == (Pair<TFirst, TSecond>)obj;
        }
        public override int GetHashCode()
        {
            // When both types match, XOR makes swapped values hash alike; Equals still tells them
            // apart.
            return One.GetHashCode() ^ Two.GetHashCode();
        }
    }
}
