/*
 * Protobuf contract for one category: Guid, name, picture id and three colours. The colours are
 * structs, so missing ones read as all-zero bytes.
 */
using System;
using ProtoBuf;

namespace Garvivo.Concepts
{
    [ProtoContract]
    public class SerializableCategory
    {
        [ProtoMember(4)]
        public SerializableColor Color;

        [ProtoMember(6)]
        public SerializableColor ColorImportantText;

        [ProtoMember(5)]
        public SerializableColor ColorText;

        [ProtoMember(1)]
        public Guid Guid;

        [ProtoMember(2)]
        public string Name = "";

        [ProtoMember(3)]
        public string PictureId = "";
    }
}
