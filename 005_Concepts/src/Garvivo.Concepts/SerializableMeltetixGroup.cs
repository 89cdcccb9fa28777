/*
 * Protobuf-net contract for a group of Guids with text, position, up vector and category sets. It
 * can build an order-independent key from its members and copy itself.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializableMeltetixGroup
{
    [ProtoMember(1)]
    public Guid Guid;
    [ProtoMember(2)]
    public string Text = "";
    [ProtoMember(3)]
    public List<Guid> Thorts = new();
    [ProtoMember(31)]
    public SerializableVector3 Location;
    [ProtoMember(32)]
    public SerializableVector3 UpVector;
    [ProtoMember(41)]
    public List<SerializableAppliedCategorySet> AppliedCategorySets = new();

    /// <summary>
    /// Sorts a copy of Thorts, so the stored order is left alone, and joins each Guid with a
    /// leading "|". Members {B, A} and {A, B} give the same "|A|B", duplicates stay in the key, and
    /// an empty list gives "".
    /// </summary>
    public string MembershipKey
    {
        get
        {
            var list = new List<Guid>(Thorts);
            list.Sort();

            var key = "";
            foreach (var guid in list)
                key += "|" + guid;

            return key;
        }
    }

    /// <summary>
    /// Guid is not copied and stays at its default. The clone gets its own Thorts and category-set
    /// lists, so adding or removing items on one side does not change the other.
    /// </summary>
    public SerializableMeltetixGroup Clone()
    {
        var clone = new SerializableMeltetixGroup();

        clone.Thorts.AddRange(Thorts);
        clone.Text = Text;
        clone.Location = Location;
        clone.UpVector = UpVector;

        // When the source list is null, the clone keeps its fresh empty list.
        if (AppliedCategorySets != null)
            clone.AppliedCategorySets = new(AppliedCategorySets);

        return clone;
    }
}
