/*
 * Protobuf contract for an arrangement: radius, name, groups and path steps. The field
 * initializers leave the lists and name non-null when the stream omits them.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableArrangement
    {
        [ProtoMember(12)]
        public float Radius;

        [ProtoMember(1)]
        public List<SerializableMeltetixGroup> Groups = [];

        [ProtoMember(11)]
        public string Name = "";

        [ProtoMember(2)]
        public List<SerializablePathStep> PathSteps = [];
    }
}
