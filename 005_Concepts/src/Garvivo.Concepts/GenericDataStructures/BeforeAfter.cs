/*
 * Holds an old and a new value of one type, serialized by protobuf-net as fields 1 and 2, with
 * value equality over both fields.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts.GenericDataStructures
{
    [ProtoContract]
    public struct BeforeAfter<T>
    {
        [ProtoMember(1)]
        public T Before;
        [ProtoMember(2)]
        public T After;

        public BeforeAfter(T before, T after)
        {
            this.Before = before;
            this.After = after;
        }

        public static bool operator ==(BeforeAfter<T> a, BeforeAfter<T> b)
        {
            // Two nulls count as equal and a null never equals a non-null; otherwise Before.Equals
            // decides, and for value types the null tests are always false.
            return (a.Before == null && b.Before == null || ((a.Before != null) && a.Before.Equals(b.Before))) &&
                (a.After == null && b.After == null || ((a.After != null) && a.After.Equals(b.After)));
        }
        public static bool operator !=(BeforeAfter<T> a, BeforeAfter<T> b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is BeforeAfter<T>))
                return false;

            return this == (BeforeAfter<T>)obj;
        }
        public override int GetHashCode()
        {
            return Before.GetHashCode() ^ After.GetHashCode();
        }
    }
}
