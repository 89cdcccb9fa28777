/*
 * Protobuf-serializable description of one participant: id, email, colour, edit permission,
 * category set, operation, following value and starter flag.
 */
using System;
using ProtoBuf;

namespace Garvivo.Network;

[ProtoContract]
public class ClientInfo
{
    [ProtoMember(5)] public Guid CurrentCategorySet = Guid.Empty;
    [ProtoMember(6)] public string CurrentOperation = "";
    [ProtoMember(8)] public bool CanEdit;
    [ProtoMember(4)] public int ColorId;

    [ProtoMember(7)] public int CurrentlyFollowing;
    [ProtoMember(1)] public long Id;
    [ProtoMember(3)] public string UserEmail = "";
    [ProtoMember(2)] public bool Starter;

    internal ClientInfo Clone()
    {
        return (ClientInfo)MemberwiseClone();
    }

    /// <summary>
    /// Unlike Clone, this copies only category set, following value and edit permission; every
    /// other field takes its default.
    /// </summary>
    internal ClientInfo New()
    {
        return new ClientInfo
                   { CurrentCategorySet = CurrentCategorySet, CurrentlyFollowing = CurrentlyFollowing, CanEdit = CanEdit };
    }
}
