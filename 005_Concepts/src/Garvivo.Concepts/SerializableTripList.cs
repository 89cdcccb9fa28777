/*
 * Protobuf-net contract that stores trips directly as a list.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializableTripList : List<SerializableTrip>
{
    public SerializableTripList() { }

    /// <summary>
    /// Makes a new list that holds the same trip objects.
    /// </summary>
    public SerializableTripList(SerializableTripList existing) : base(existing) { }
}
