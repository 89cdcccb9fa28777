/*
 * Defines the protobuf-net contracts for recorded changes: a group reordering record, a generic
 * added/removed-list record and a generic before/after property record, each carrying a RecycleBin
 * flag, plus a holder class with one field per closed generic combination. The add/remove and
 * property records are generic over a selector, which identifies the changed object, and over the
 * identifier or value type. The holder lists the concrete pairings under fixed tag numbers.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.ComponentModel;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Concepts.ChangeData
{
    [ProtoContract]
    public class GroupChangeData : IChangeDataRecycleTracked
    {
        [ProtoMember(1)]
        public Guid Arrangement;
        [ProtoMember(2)]
        public List<Pair<Guid, BeforeAfter<Guid>>> ChangeGroup;
        [ProtoMember(3)]
        public BeforeAfter<List<Guid>> GroupOrder;

        /// <summary>
        /// RecycleBin uses tag 11 here but tag 3 in the generic records; protobuf readers match
        /// fields by tag, so changing either number stops existing data from reading back into this
        /// field.
        /// </summary>
        [ProtoMember(11)]
        public bool RecycleBin { get; set; }
    }

    [ProtoContract]
    public class AddRemoveChangeData<TSelector, TIdentifier> : IChangeDataRecycleTracked
    {
        [ProtoMember(1)]
        public TSelector Selector;
        [ProtoMember(2)]
        public BeforeAfter<List<TIdentifier>> AddRemove;

        [ProtoMember(3)]
        public bool RecycleBin { get; set; }
    }

    [ProtoContract]
    public class PropertyChangeData<TSelector, TProperty> : IChangeDataRecycleTracked
    {
        [ProtoMember(1)]
        public TSelector Selector;
        [ProtoMember(2)]
        public BeforeAfter<TProperty> Change;

        [ProtoMember(3)]
        public bool RecycleBin { get; set; }

        /// <summary>
        /// The initializer must stay equal to DefaultValue(true): protobuf-net omits the field when
        /// it holds the default, so data written with true carries no field 4 and relies on the
        /// initializer to read back as true.
        /// </summary>
        [ProtoMember(4), DefaultValue(true)]
        public bool ChangedManually = true;
    }

    [ProtoContract]
    public class ProtoBufTypes
    {
        [ProtoMember(1)]
        public AddRemoveChangeData<Guid, Guid> A1;
        [ProtoMember(2)]
        public AddRemoveChangeData<Pair<Guid, Guid>, Guid> A2;
        [ProtoMember(3)]
        public AddRemoveChangeData<Guid, Pair<Guid, SerializablePathStep>> A3;
        [ProtoMember(4)]
        public AddRemoveChangeData<Guid, string> A4;

        [ProtoMember(11)]
        public PropertyChangeData<Pair<Guid, Guid>, Guid> B1;
        [ProtoMember(12)]
        public PropertyChangeData<Guid, string> B2;
        [ProtoMember(13)]
        public PropertyChangeData<Pair<Guid, Guid>, string> B3;
        [ProtoMember(14)]
        public PropertyChangeData<Pair<Guid, Guid>, SerializableVector3> B4;
        [ProtoMember(15)]
        public PropertyChangeData<Pair<Guid, string>, SerializableVector3> B5;
        [ProtoMember(16)]
        public PropertyChangeData<Guid, Guid> B6;
        [ProtoMember(17)]
        public PropertyChangeData<Pair<Guid, Guid>, SerializableColor> B7;
        [ProtoMember(18)]
        public PropertyChangeData<Guid, SerializableColor> B8;
        [ProtoMember(19)]
        public PropertyChangeData<Guid, float> B9;

        [ProtoMember(21)]
        public BeforeAfter<SerializableColorScheme> C2;

        [ProtoMember(30)]
        public PropertyChangeData<Pair<Guid, Guid>, SerializableVector3> D1;

        [ProtoMember(40)]
        public PropertyChangeData<Pair<Guid, Guid>, SerializableGroupLocation> D2;

        [ProtoMember(41)]
        public PropertyChangeData<Pair<Guid, Guid>, SerializableVector2> D3;
    }
}
