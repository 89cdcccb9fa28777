/*
 * Protocol-buffer message classes for protobuf-net: a user's sphere list with account and
 * entitlement fields, a page of notifications, and a list of sphere share invites. Each class
 * implements IExtensible, so fields whose tag numbers it does not declare are kept when decoding
 * and written back when encoding. Collections are get-only lists created empty, which decoding
 * fills by adding to them; scalar members are set directly.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Garvivo.CloudClient
{
    [ProtoContract]
    public class SphereList : IExtensible
    {
        /// <summary>
        /// Holds this instance's unknown fields; Extensible.GetExtensionObject creates it only when
        /// createIfMissing is true, so a message with no unknown fields keeps it null.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Tag numbers, not member names, identify each field on the wire, so renumbering a member
        /// stops it matching data written under the old number.
        /// </summary>
        [ProtoMember(1)]
        public string Email { get; set; }

        [ProtoMember(2)]
        public string UserId { get; set; }

        /// <summary>
        /// Get-only and created empty, so it is never null; decoding appends each repeated entry to
        /// this list.
        /// </summary>
        [ProtoMember(3)]
        public List<Sphere> Spheres { get; } = new List<Sphere>();

        /// <summary>
        /// The arrays, unlike the lists, have no initializer and stay null when the message carries
        /// no entries for them.
        /// </summary>
        [ProtoMember(4)]
        public long[] SphereOrders { get; set; }

        [ProtoMember(5)]
        public long[] UpdatedSpheres { get; set; }

        [ProtoMember(6)]
        public List<Organization> Orgs { get; } = new List<Organization>();

        /// <summary>
        /// IsRequired makes the serializer write this field even when it holds a default value; the
        /// initializer means an instance built in code, or decoded without field 7, has non-null
        /// Options.
        /// </summary>
        [ProtoMember(7, IsRequired = true)]
        public UserOptions Options { get; set; } = new UserOptions();

        [ProtoMember(8)]
        public string ContinueCursor { get; set; }

        [ProtoMember(11)]
        public string LifetimeID { get; set; }

        [ProtoMember(12)]
        public long LogPosition { get; set; }

        [ProtoMember(13)]
        public bool LogFinished { get; set; }

        [ProtoMember(14)]
        public bool Outdated { get; set; }

        [ProtoMember(15)]
        public long CloudTime { get; set; }

        [ProtoMember(21)]
        public ulong MaximumSphereCount { get; set; }

        [ProtoMember(22)]
        public ulong OwnedSphereCount { get; set; }

        [ProtoMember(23)]
        public ulong OwnedOrgCount { get; set; }

        [ProtoMember(24)]
        public ulong JoinedOrgCount { get; set; }

        [ProtoMember(25)]
        public ulong JoinedPaidOrgCount { get; set; }

        [ProtoMember(51)]
        public long Subscriber { get; set; }

        [ProtoMember(52)]
        public bool AllowedPictureSearch { get; set; }

        [ProtoMember(53)]
        public bool AllowedTripsSync { get; set; }

        [ProtoMember(54)]
        public bool AllowedSphereSync { get; set; }

        [ProtoMember(55)]
        public bool AllowedSphereSharing { get; set; }

        [ProtoMember(59)]
        public long SubscriptionExpiry { get; set; }

        [ProtoMember(60)]
        public string AccountType { get; set; }

        [ProtoMember(61)]
        public long AvailableBetaInvites { get; set; }

        [ProtoMember(91)]
        public bool FacebookConnected { get; set; }

        [ProtoMember(101)]
        public bool GraceActive { get; set; }

        [ProtoMember(102)]
        public long GraceExpiry { get; set; }

        [ProtoMember(103)]
        public bool TrialActive { get; set; }

        [ProtoMember(104)]
        public long TrialExpiry { get; set; }

        [ProtoMember(105)]
        public bool SubscriptionAutorenews { get; set; }
    }

    [ProtoContract]
    public class Notifications : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public List<Notification> Results { get; } = new List<Notification>();

        /// <summary>
        /// Tag 11 here, while SphereList carries its ContinueCursor as tag 8: numbers are per
        /// message.
        /// </summary>
        [ProtoMember(11)]
        public string ContinueCursor { get; set; }
    }

    [ProtoContract]
    public class SphereShareInvites : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1)]
        public List<SphereShareInvite> Results { get; } = new List<SphereShareInvite>();
    }

    [ProtoContract]
    public class SphereShareInvite : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, IsRequired = true)]
        public string SphereId { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string InviteCode { get; set; }
    }
}
