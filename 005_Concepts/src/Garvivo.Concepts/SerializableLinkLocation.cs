/*
 * Protobuf form of a LinkLocation. LinkLocation reads and writes Id and the per-Guid Location map.
 * It does not touch LegacyId or LegacyLocation.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableLinkLocation
    {
        [ProtoMember(1)]
        public long LegacyId;

        [ProtoMember(11)]
        public SerializableVector3 LegacyLocation;

        [ProtoMember(2)]
        public string Id = "";

        [ProtoMember(12)]
        public Dictionary<Guid, SerializableVector3> Location = [];
    }
}
