/*
 * Declares the protobuf-net contract for a list of trip records, each holding an ordered list of
 * steps plus a name, a visit time and an optional flag. Member types named Guid and Vector3
 * resolve to the nested Trips types, so each identifier is a message of two fixed-size 64-bit
 * halves and each position is three floats. Results holds the records beside an optional
 * ContinueCursor string. As elsewhere, unset optional fields read as defaults and are omitted when
 * written.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Garvivo.CloudClient
{
    [ProtoContract]
    public class Trips : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoContract]
        public class Trip : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            /// <summary>
            /// The property and its type share the name Guid. The type is the nested Trips.Guid
            /// message, so field 1 is written as a nested message, not as System.Guid.
            /// </summary>
            [ProtoMember(1, IsRequired=true)]
            public Guid Guid { get; set; }

            [ProtoMember(2, IsRequired=true)]
            public string Name { get; set; }

            /// <summary>
            /// Steps keep the order of their field 3 occurrences, and the get-only list means
            /// callers add steps rather than assign a new list.
            /// </summary>
            [ProtoMember(3)]
            public List<TripStep> TripSteps { get; } = new List<TripStep>();

            [ProtoMember(4, IsRequired=true)]
            public ulong TimeLastVisited { get; set; }

            /// <summary>
            /// Unset reads as false and is omitted. ShouldSerializePublic distinguishes an explicit
            /// false from absence.
            /// </summary>
            [ProtoMember(5)]
            public bool Public
            {
                get { return __pbn__Public.GetValueOrDefault(); }
                set { __pbn__Public = value; }
            }
            public bool ShouldSerializePublic() { return __pbn__Public != null; }
            public void ResetPublic() { __pbn__Public = default(bool?); }
            private bool? __pbn__Public;
        }

        [ProtoContract]
        public class TripStep : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            [ProtoMember(1, IsRequired=true)]
            public Guid Guid { get; set; }

            [ProtoMember(2, IsRequired=true)]
            public string Name { get; set; }

            [ProtoMember(3, IsRequired=true)]
            public string Description { get; set; }

            [ProtoMember(4, IsRequired=true)]
            public string SphereId { get; set; }

            /// <summary>
            /// Fields 5 to 7, 12 and 13 are optional message references. protobuf-net writes each
            /// only when it is not null, and a field absent on read leaves its property null.
            /// </summary>
            [ProtoMember(5)]
            public Guid RaisedMeltetix { get; set; }

            [ProtoMember(6)]
            public Guid SelectedMeltetix { get; set; }

            [ProtoMember(7)]
            public Guid SelectedGroup { get; set; }

            /// <summary>
            /// CameraLocation and UpVector are required Vector3 messages, so both are expected to
            /// be set before writing.
            /// </summary>
            [ProtoMember(8, IsRequired=true)]
            public Vector3 CameraLocation { get; set; }

            [ProtoMember(9, IsRequired=true)]
            public Vector3 UpVector { get; set; }

            [ProtoMember(10, IsRequired=true)]
            public float Zoom { get; set; }

            /// <summary>
            /// Written as a varint: small non-negative values take one or two bytes, but any
            /// negative value takes ten.
            /// </summary>
            [ProtoMember(11, IsRequired=true)]
            public long ViewMode { get; set; }
            [ProtoMember(12)]
            public Guid Arrangement { get; set; }

            [ProtoMember(13)]
            public Guid CategorySet { get; set; }
            /// <summary>
            /// A nullable bool that reads false when unset. Field 21 is written only after a value
            /// is assigned.
            /// </summary>
            [ProtoMember(21)]
            public bool HighTranslucency
            {
                get { return __pbn__HighTranslucency.GetValueOrDefault(); }
                set { __pbn__HighTranslucency = value; }
            }
            public bool ShouldSerializeHighTranslucency() { return __pbn__HighTranslucency != null; }
            public void ResetHighTranslucency() { __pbn__HighTranslucency = default(bool?); }
            private bool? __pbn__HighTranslucency;
        }
        
        [ProtoContract]
        public class Guid : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            /// <summary>
            /// FixedSize writes each half as an 8-byte fixed64 instead of a varint, so a set half
            /// always costs 8 bytes plus its tag. For example, Lo = 1 still takes 8 bytes, while a
            /// value near the top of the range does not grow past 8.
            /// </summary>
            [ProtoMember(1, Name = "lo", DataFormat = DataFormat.FixedSize)]
            public ulong Lo
            {
                get { return __pbn__Lo.GetValueOrDefault(); }
                set { __pbn__Lo = value; }
            }
            /// <summary>
            /// Returns true only after Lo is assigned. An unset Lo reads 0 and is not written, so a
            /// Guid whose halves were never assigned serializes as an empty message.
            /// </summary>
            public bool ShouldSerializeLo() { return __pbn__Lo != null; }
            public void ResetLo() { __pbn__Lo = default(ulong?); }
            private ulong? __pbn__Lo;
            
            [ProtoMember(2, Name = "hi", DataFormat = DataFormat.FixedSize)]
            public ulong Hi
            {
                get { return __pbn__Hi.GetValueOrDefault(); }
                set { __pbn__Hi = value; }
            }
            public bool ShouldSerializeHi() { return __pbn__Hi != null; }
            public void ResetHi() { __pbn__Hi = default(ulong?); }
            private ulong? __pbn__Hi;
		}
        
        [ProtoContract]
        public class Vector3 : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            /// <summary>
            /// X, Y and Z are required floats, each written as a 4-byte fixed32 even when zero.
            /// </summary>
            [ProtoMember(1, IsRequired=true)]
            public float X { get; set; }

            [ProtoMember(2, IsRequired=true)]
            public float Y { get; set; }

            [ProtoMember(3, IsRequired=true)]
            public float Z { get; set; }
        }
        
        [ProtoMember(1)]
        public List<Trip> Results { get; } = new List<Trip>();

        /// <summary>
        /// An optional string beside the results. Reading it gives "" when unset, so callers must
        /// check ShouldSerializeContinueCursor to tell absence from an empty value.
        /// </summary>
        [ProtoMember(2), DefaultValue("")]
        public string ContinueCursor
        {
            get { return __pbn__ContinueCursor ?? ""; }
            set { __pbn__ContinueCursor = value; }
        }
        public bool ShouldSerializeContinueCursor() { return __pbn__ContinueCursor != null; }
        public void ResetContinueCursor() { __pbn__ContinueCursor = null; }
        private string __pbn__ContinueCursor;
    }
}
