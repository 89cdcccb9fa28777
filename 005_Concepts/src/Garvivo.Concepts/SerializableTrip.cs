/*
 * Protobuf-net contract for a named trip: an ordered list of steps, a last-visited time stored as
 * a long, and a public flag.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Garvivo.Concepts;

[ProtoContract]
public class SerializableTrip
{
    /// <summary>
    /// Each new trip gets a fresh id, and deserialization overwrites it when tag 1 is present.
    /// </summary>
    [ProtoMember(1)]
    public Guid Guid = Guid.NewGuid();
    [ProtoMember(2)]
    public string Name = "";
    [ProtoMember(3)]
    public List<SerializableTripStep> TripSteps = new();
    [ProtoMember(4)]
    public long TimeLastVisited;
    [ProtoMember(5)]
    public bool Public;
}
