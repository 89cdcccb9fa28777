/*
 * Protobuf-net contract for one item: its id, text, picture id, linked document, category sets,
 * and Guid-keyed 2D and 3D locations kept alongside a single legacy location.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializableMeltetix
{
    [ProtoMember(1)]
    public Guid Guid;

    [ProtoMember(2)]
    public SerializableVector3 LegacyLocation;

    [ProtoMember(3)]
    public string UncategorizedPictureId = "";

    [ProtoMember(4)]
    public string LinkedDocument = "";

    [ProtoMember(21)]
    public List<SerializableAppliedCategorySet> AppliedCategorySets = new();

    [ProtoMember(31)]
    public Dictionary<Guid, SerializableVector3> Locations3D = new();

    /// <summary>
    /// The tag numbers, not the field order, identify each member in the stored bytes, so
    /// renumbering a tag breaks reading data that is already saved.
    /// </summary>
    [ProtoMember(32)]
    public Dictionary<Guid, SerializableVector2> Locations = new();

    [ProtoMember(7)]
    public string Text = "";
}
