/*
 * Protobuf-net contract for a path type: id, name, picture id, and separate colors for the type
 * and its text.
 */
using ProtoBuf;
using System;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializablePathType
{
    [ProtoMember(1)]
    public Guid Guid;
    [ProtoMember(2)]
    public string Name = "";
    [ProtoMember(11)]
    public SerializableColor Color;
    [ProtoMember(21)]
    public SerializableColor ColorText;
    [ProtoMember(31)]
    public string PictureId = "";
}
