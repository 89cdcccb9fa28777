/*
 * Protobuf-net contract for one trip step. It records names, sphere ids, selected Guids, camera
 * location, up vector, zoom, view mode and translucency, with legacy arrangement and category-set
 * fields kept under tags 12 and 13.
 */
using ProtoBuf;
using System;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializableTripStep
{
    /// <summary>
    /// A fresh id per new step, replaced on deserialization when tag 1 is present.
    /// </summary>
    [ProtoMember(1)]
    public Guid Guid =  Guid.NewGuid();

    [ProtoMember(2)]
    public string Name = "";

    [ProtoMember(3)]
    public string Description = "";

    [ProtoMember(4)]
    public string SphereId = "";

    [ProtoMember(5)]
    public Guid RaisedMeltetix;

    [ProtoMember(6)]
    public Guid SelectedMeltetix;

    [ProtoMember(7)]
    public Guid SelectedGroup;

    [ProtoMember(8)]
    public SerializableVector3 CameraLocation;

    [ProtoMember(9)]
    public SerializableVector3 UpVector;

    [ProtoMember(10)]
    public float Zoom;

    /// <summary>
    /// Stored as a plain int, so any value round-trips without a range check.
    /// </summary>
    [ProtoMember(11)]
    public int ViewMode;

    [ProtoMember(12)]
    public Guid Arrangement;  // Legacy version

    [ProtoMember(13)]
    public Guid CategorySet;  // Legacy Version

    [ProtoMember(21)]
    public bool HighTranslucency;

    /// <summary>
    /// Tags 31 and 32 sit apart from tags 12 and 13, so the stored legacy values still decode into
    /// their own fields.
    /// </summary>
    [ProtoMember(31)]
    public string NetworkSphereId = "";

    [ProtoMember(32)]
    public Guid NetworkArrangement;
}
