/*
 * Protobuf struct that pairs a location with an up vector. Equality requires both vectors to
 * match.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public struct SerializableGroupLocation : IEquatable<SerializableGroupLocation>
    {
        [ProtoMember(1)]
        public SerializableVector3 Location;

        [ProtoMember(2)]
        public SerializableVector3 UpVector;

        public bool Equals(SerializableGroupLocation other)
        {
            return Location.Equals(other.Location) && UpVector.Equals(other.UpVector);
        }

        public override bool Equals(object obj)
        {
            // Null returns false before the type test.
            if (obj == null)
            {
                return false;
            }
            return obj is SerializableGroupLocation && Equals((SerializableGroupLocation)obj);
        }

        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap.
            {
                // Multiplying by 397 before the XOR makes swapped pairs hash differently; (a, b)
                // and (b, a) usually give different values.
                return (Location.GetHashCode() * 397) ^ UpVector.GetHashCode();
            }
        }
    }
}
