/*
 * Defines protobuf-net message contracts for response payloads, where each class maps its public
 * properties onto protocol buffer fields by field number. Every contract implements IExtensible
 * and keeps an extension object, so fields it does not declare survive a read-then-write round
 * trip. Optional strings and scalars keep a nullable private backing field with ShouldSerialize
 * and Reset methods, so an unset value reads as a default but is left out when written. Members
 * marked IsRequired are written even when they hold their default value. Repeated fields are
 * get-only lists that deserialization fills by appending, and several contracts nest their entry
 * types.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Garvivo.CloudClient
{
    [ProtoContract]
    public class CreateKeyResponse : IExtensible
    {
        /// <summary>
        /// Holds any fields read from the wire that no property here declares.
        /// Extensible.GetExtensionObject creates it only when createIfMissing is true, so it stays
        /// null for messages without unknown fields. The same field and method pair recurs in every
        /// contract below with the same role.
        /// </summary>
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// Field 1 is required, so the key is written even when it holds a default value. The wire
        /// identifies the member by the number alone, so changing the number breaks reading of data
        /// written with this contract.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public string Key { get; set; }
    }

    [ProtoContract]
    public class CreateResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, IsRequired = true)]
        public long Id { get; set; }
    }
    
    [ProtoContract]
    public class UpdateCheckResponseList : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// The list is created with the instance and has no setter, so it is never null.
        /// Deserialization appends one element for each occurrence of repeated field 1 rather than
        /// replacing the list, and an empty list writes nothing.
        /// </summary>
        [ProtoMember(1)]
        public List<UpdateCheckResponse> Responses { get; } = new List<UpdateCheckResponse>();
    }
    
    [ProtoContract]
    public class UpdateCheckResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, IsRequired = true)]
        public string Version { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string LinksVersion { get; set; }

        /// <summary>
        /// Numbered 11 rather than 3. Field numbers need not be contiguous, and this one must stay
        /// 11 to read data written with this contract.
        /// </summary>
        [ProtoMember(11, IsRequired = true)]
        public long Id { get; set; }
    }
    
    [ProtoContract]
    public class PermissionCheckResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(1, IsRequired=true)]
        public bool Valid { get; set; }

        /// <summary>
        /// The getter turns an unset backing field into an empty string, so reading it cannot tell
        /// unset from empty. ShouldSerializeuserEmail returns false until a value is assigned and
        /// again after ResetuserEmail, and protobuf-net then leaves field 11 out.
        /// </summary>
        [global::ProtoBuf.ProtoMember(11), global::System.ComponentModel.DefaultValue("")]
        public string userEmail
        {
            get => __pbn__userEmail ?? "";
            set => __pbn__userEmail = value;
        }
        public bool ShouldSerializeuserEmail() => __pbn__userEmail != null;
        public void ResetuserEmail() => __pbn__userEmail = null;
        private string __pbn__userEmail;
    }
    
	/// <summary>
	/// Combines a repeated list of per-user entries in field 1 with an optional string in field 11
	/// and three required booleans in fields 21 to 23.
	/// </summary>
	[ProtoContract()]
	public class PermissionListResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(11), global::System.ComponentModel.DefaultValue("")]
        public string SharingCode
        {
            get => __pbn__SharingCode ?? "";
            set => __pbn__SharingCode = value;
        }

        public bool ShouldSerializeSharingCode() => __pbn__SharingCode != null;
        public void ResetSharingCode() => __pbn__SharingCode = null;
        private string __pbn__SharingCode;

        [ProtoMember(21, IsRequired=true)]
        public bool SharingCodeCanRead { get; set; }

        [ProtoMember(22, IsRequired=true)]
        public bool SharingCodeCanEdit { get; set; }

        [ProtoMember(23, IsRequired=true)]
        public bool SharingCodeCanCopy { get; set; }
        
		/// <summary>
		/// The type is nested, so outside code names it PermissionListResponse.PermissionListEntry.
		/// It mixes required fields 11, 12 and 21 to 24 with optional strings 13 to 15 that use the
		/// nullable-backing pattern.
		/// </summary>
		[ProtoContract]
		public class PermissionListEntry : IExtensible
		{
			private IExtension __pbn__extensionData;
			IExtension IExtensible.GetExtensionObject(bool createIfMissing)
				=> Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

			[ProtoMember(11, IsRequired=true)]
			public string userEmail { get; set; }

			/// <summary>
			/// Name="id" changes only the name given to field 12 in generated schema. The binary
			/// format carries only the number, so the C# property can be renamed without breaking
			/// stored data.
			/// </summary>
			[ProtoMember(12, IsRequired=true, Name="id")]
			public string Id { get; set; }
		[ProtoMember(13), DefaultValue("")]
		public string UserName
		{
			get { return __pbn__UserName ?? ""; }
			set { __pbn__UserName = value; }
		}
		/// <summary>
		/// Returns true only while a value is assigned. An entry built without a user name
		/// therefore omits field 13 from the output, though the getter reads "".
		/// </summary>
		public bool ShouldSerializeUserName()
		{
			return __pbn__UserName != null;
		}
		/// <summary>
		/// Returns the field to unset: the getter keeps returning "" but field 13 is no longer
		/// written.
		/// </summary>
		public void ResetUserName()
		{
			__pbn__UserName = null;
		}
		private string __pbn__UserName;

		[ProtoMember(14), DefaultValue("")]
		public string FacebookId
		{
			get { return __pbn__FacebookId ?? ""; }
			set { __pbn__FacebookId = value; }
		}
		public bool ShouldSerializeFacebookId()
		{
			return __pbn__FacebookId != null;
		}
		public void ResetFacebookId()
		{
			__pbn__FacebookId = null;
		}
		private string __pbn__FacebookId;
		/// <summary>
		/// Follows the same optional pattern as fields 13 and 14: when unset it reads as "" and
		/// field 15 is omitted.
		/// </summary>
		[ProtoMember(15), DefaultValue("")]
		public string ProfilePictureId
		{
			get { return __pbn__ProfilePictureId ?? ""; }
			set { __pbn__ProfilePictureId = value; }
		}
		public bool ShouldSerializeProfilePictureId()
		{
			return __pbn__ProfilePictureId != null;
		}
		public void ResetProfilePictureId()
		{
			__pbn__ProfilePictureId = null;
		}
		private string __pbn__ProfilePictureId;
			/// <summary>
			/// Required flags 21 to 24 are written even when false, so a reader receives an
			/// explicit value for each.
			/// </summary>
			[ProtoMember(21, IsRequired=true)]
			public bool canRead { get; set; }

			[ProtoMember(22, IsRequired=true)]
			public bool canEdit { get; set; }

			[ProtoMember(23, IsRequired=true)]
			public bool canCopy { get; set; }

			[ProtoMember(24, IsRequired=true)]
			public bool canPendingOwner { get; set; }
		}
		
        /// <summary>
        /// Field 1 is declared after the nested type but carries the lowest number. protobuf-net
        /// orders members by field number, not by declaration order, and the schema name "sharing"
        /// does not affect the wire.
        /// </summary>
        [ProtoMember(1, Name="sharing")]
        public List<PermissionListEntry> Sharings { get; } = new List<PermissionListEntry>();
    }
    
    /// <summary>
    /// Required Org in field 11 sits beside the entries in field 1. The nested MemberListEntry
    /// reuses numbers 11 to 14 with the same meanings as PermissionListEntry but has no picture
    /// field and no flag fields.
    /// </summary>
    [ProtoContract]
    public class MemberListResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoMember(11, IsRequired=true)]
        public Organization Org { get; set; }

        [ProtoContract]
        public class MemberListEntry : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            [ProtoMember(11, IsRequired=true)]
            public string userEmail { get; set; }

            [ProtoMember(12, IsRequired=true, Name="id")]
            public string Id { get; set; }
		[ProtoMember(13), DefaultValue("")]
		public string UserName
		{
			get { return __pbn__UserName ?? ""; }
			set { __pbn__UserName = value; }
		}
		public bool ShouldSerializeUserName()
		{
			return __pbn__UserName != null;
		}
		public void ResetUserName()
		{
			__pbn__UserName = null;
		}
		private string __pbn__UserName;

		[ProtoMember(14), DefaultValue("")]
		public string FacebookId
		{
			get { return __pbn__FacebookId ?? ""; }
			set { __pbn__FacebookId = value; }
		}
		public bool ShouldSerializeFacebookId()
		{
			return __pbn__FacebookId != null;
		}
		public void ResetFacebookId()
		{
			__pbn__FacebookId = null;
		}
		private string __pbn__FacebookId;
        }

        /// <summary>
        /// Each element is one occurrence of repeated field 1 with schema name "members". It is
        /// get-only, so callers add entries rather than assign a new list.
        /// </summary>
        [ProtoMember(1, Name="members")]
        public List<MemberListEntry> Members { get; } = new List<MemberListEntry>();
    }

    
    [ProtoContract()]
    public class SharingCodeResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// This is the only declared field. When it is unset, the message writes nothing beyond any
        /// stored extension data, while Code still reads "".
        /// </summary>
        [ProtoMember(1), DefaultValue("")]
        public string Code
        {
            get { return __pbn__Code ?? ""; }
            set { __pbn__Code = value; }
        }
        public bool ShouldSerializeCode() { return __pbn__Code != null; }
        public void ResetCode() { __pbn__Code = null; }
        private string __pbn__Code;
	}
    
    [ProtoContract()]
    public class SphereHistoryData : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

		/// <summary>
		/// Each byte array is one occurrence of repeated field 1 and is kept whole as its own list
		/// element, in the order the occurrences appear.
		/// </summary>
		[ProtoMember(1, Name="Data")]
        public List<byte[]> Datas { get; } = new List<byte[]>();
    }
    
    [ProtoContract()]
    public class RevisionListResponse : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoContract()]
        public class Revision : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            /// <summary>
            /// Index and Time are required unsigned 64-bit fields. With no DataFormat given they
            /// are written as varints, so small values take few bytes.
            /// </summary>
            [ProtoMember(1, IsRequired = true)]
            public ulong Index { get; set; }

            [ProtoMember(2, IsRequired = true)]
            public ulong Time { get; set; }

            /// <summary>
            /// Repeated strings in field 11, one list element per occurrence. The list may be
            /// empty, in which case the field is absent from the output.
            /// </summary>
            [ProtoMember(11)]
            public List<string> Authors { get; } = new List<string>();

            [ProtoMember(12, IsRequired = true)]
            public bool Collaborators { get; set; }
		}
        
        [ProtoMember(1)]
        public List<Revision> Revisions { get; } = new List<Revision>();
    }
    
    [ProtoContract]
    public class FacebookFriends : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        /// <summary>
        /// All three string fields of an entry are required, so an entry is always written with
        /// fields 1, 2 and 11.
        /// </summary>
        [ProtoContract]
        public class Friend : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            [ProtoMember(1, IsRequired = true)]
            public string FacebookId { get; set; }

            [ProtoMember(2, IsRequired = true)]
            public string Name { get; set; }

            [ProtoMember(11, IsRequired=true)]
            public string GarvivoId { get; set; }
        }

        [ProtoMember(1)]
        public List<Friend> Friends { get; } = new List<Friend>();
    }
    
    [ProtoContract]
    public class PeopleList : IExtensible
    {
        private IExtension __pbn__extensionData;
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
            => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

        [ProtoContract]
        public class Person : IExtensible
        {
            private IExtension __pbn__extensionData;
            IExtension IExtensible.GetExtensionObject(bool createIfMissing)
                => Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);

            [ProtoMember(1, IsRequired=true)]
            public string Id { get; set; }

            [ProtoMember(2, IsRequired=true)]
            public string Email { get; set; }

            [ProtoMember(3), DefaultValue("")]
            public string Name
            {
                get { return __pbn__Name ?? ""; }
                set { __pbn__Name = value; }
            }
            public bool ShouldSerializeName() { return __pbn__Name != null; }
            public void ResetName() { __pbn__Name = null; }
            private string __pbn__Name;

            [ProtoMember(4), DefaultValue("")]
            public string ProfilePictureId
            {
                get { return __pbn__ProfilePictureId ?? ""; }
                set { __pbn__ProfilePictureId = value; }
            }
            public bool ShouldSerializeProfilePictureId() { return __pbn__ProfilePictureId != null; }
            public void ResetProfilePictureId() { __pbn__ProfilePictureId = null; }
            private string __pbn__ProfilePictureId;

            /// <summary>
            /// The getter returns 0 when the backing field is unset, so it cannot tell unset from
            /// zero. ShouldSerializeSpheresSharedByMe reports whether a value was assigned, and
            /// protobuf-net skips field 11 when it is false. Fields 12, 13, 21 and 31 below follow
            /// the same pattern.
            /// </summary>
            [ProtoMember(11)]
            public int SpheresSharedByMe
            {
                get { return __pbn__SpheresSharedByMe.GetValueOrDefault(); }
                set { __pbn__SpheresSharedByMe = value; }
            }
            public bool ShouldSerializeSpheresSharedByMe() { return __pbn__SpheresSharedByMe != null; }
            public void ResetSpheresSharedByMe() { __pbn__SpheresSharedByMe = default(int?); }
            private int? __pbn__SpheresSharedByMe;

            [ProtoMember(12)]
            public int SpheresSharedWithMe
            {
                get { return __pbn__SpheresSharedWithMe.GetValueOrDefault(); }
                set { __pbn__SpheresSharedWithMe = value; }
            }
            public bool ShouldSerializeSpheresSharedWithMe() { return __pbn__SpheresSharedWithMe != null; }
            public void ResetSpheresSharedWithMe() { __pbn__SpheresSharedWithMe = default(int?); }
            private int? __pbn__SpheresSharedWithMe;
            [ProtoMember(13)]
            public bool OrgMember
            {
                get { return __pbn__OrgMember.GetValueOrDefault(); }
                set { __pbn__OrgMember = value; }
            }
            public bool ShouldSerializeOrgMember() { return __pbn__OrgMember != null; }
            public void ResetOrgMember() { __pbn__OrgMember = default(bool?); }
            private bool? __pbn__OrgMember;
            /// <summary>
            /// An unset value reads as 0 through GetValueOrDefault and is not written.
            /// ResetLastSharedTime restores that state after a value was assigned.
            /// </summary>
            [ProtoMember(21)]
            public ulong LastSharedTime
            {
                get { return __pbn__LastSharedTime.GetValueOrDefault(); }
                set { __pbn__LastSharedTime = value; }
            }
            public bool ShouldSerializeLastSharedTime() { return __pbn__LastSharedTime != null; }
            public void ResetLastSharedTime() { __pbn__LastSharedTime = default(ulong?); }
            private ulong? __pbn__LastSharedTime;
            [ProtoMember(31)]
            public bool Hidden
            {
                get { return __pbn__Hidden.GetValueOrDefault(); }
                set { __pbn__Hidden = value; }
            }
            public bool ShouldSerializeHidden() { return __pbn__Hidden != null; }
            public void ResetHidden() { __pbn__Hidden = default(bool?); }
            private bool? __pbn__Hidden;
        }
        
        /// <summary>
        /// Field 2 is declared before Persons in field 1. It is optional, and its getter returns 0
        /// when the field was absent on read.
        /// </summary>
        [ProtoMember(2)]
        public int HiddenCount
        {
            get { return __pbn__HiddenCount.GetValueOrDefault(); }
            set { __pbn__HiddenCount = value; }
        }
        public bool ShouldSerializeHiddenCount() { return __pbn__HiddenCount != null; }
        public void ResetHiddenCount() { __pbn__HiddenCount = default(int?); }
        private int? __pbn__HiddenCount;

        /// <summary>
        /// Holds one Person per occurrence of repeated field 1, appended in wire order during
        /// deserialization.
        /// </summary>
        [ProtoMember(1)]
        public List<Person> Persons { get; } = new List<Person>();
    }
}
