/*
 * Protobuf contracts for an applied category set: a Guid, plus a nested Value whose Selected entry
 * holds one Guid. The tag numbers identify fields in stored data.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableAppliedCategorySet
    {
        [ProtoMember(1)]
        public Guid Guid;
        [ProtoMember(81)]
        public SerializableAppliedCategorySetData Value;
    }

    [ProtoContract]
    public class SerializableAppliedCategorySetData
    {
        [ProtoMember(1)]
        public SerializableAppliedCategorySetSelected Selected;
    }

    [ProtoContract]
    public class SerializableAppliedCategorySetSelected
    {
        /// <summary>
        /// IsRequired writes this Guid even when it is Guid.Empty.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public Guid Guid;
    }
}
