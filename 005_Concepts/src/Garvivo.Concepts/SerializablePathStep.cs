/*
 * Protobuf-net contract that holds three Guids for one path step, under tags 1 to 3.
 */
using ProtoBuf;
using System;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializablePathStep
{
    [ProtoMember(1)]
    public Guid BeginGuid;
    [ProtoMember(2)]
    public Guid GotoGuid;
    [ProtoMember(3)]
    public Guid PathTypeGuid;
}
