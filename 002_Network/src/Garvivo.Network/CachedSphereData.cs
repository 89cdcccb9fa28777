/*
 * Protobuf-serializable record that holds a current thought set, a base copy with its cloud
 * version, discard counter and sync time, and a snapshot of one save attempt with flags for
 * changes, collaboration and conflicts since then.
 */
using System;
using ProtoBuf;
using Garvivo.Concepts;

namespace Garvivo.Network;

[ProtoContract]
public class CachedSphereData
{
    [ProtoMember(52)] public ThoughtsReader BaseThoughts;
    [ProtoMember(61)] public string BaseCloudVersion = "";
    [ProtoMember(62)] public long BaseDiscardCounter;


    [ProtoMember(71)] public ThoughtsReader SaveAttemptThoughts;

    [ProtoMember(72)] public Guid SaveAttemptGuid = Guid.Empty;

    [ProtoMember(73)] public long SaveAttemptBaseDiscardCounter;

    [ProtoMember(74)] public string SaveAttemptBaseCloudVersion;

    [ProtoMember(75)] public bool ChangedSinceSaveAttempt;
    [ProtoMember(76)] public bool CollaboratedSinceSaveAttempt;
    [ProtoMember(77)] public bool ConflictSinceSaveAttempt;
    [ProtoMember(78)] public bool SaveAttemptCollaborated;
    [ProtoMember(79)] public bool SaveAttemptConflict;
    /// <summary>
    /// It has no ProtoMember attribute, so protobuf-net neither writes nor reads it, and after
    /// deserialization it stays false.
    /// </summary>
    public bool Default;


    [ProtoMember(51)] public ThoughtsReader Thoughts;
    
    [ProtoMember(81)] public long BaseThoughtsSyncTime;
    [ProtoMember(82)] public long SaveAttemptSyncTime;
}
