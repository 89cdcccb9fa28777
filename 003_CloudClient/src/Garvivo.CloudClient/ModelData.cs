/*
 * Protocol-buffer message contracts, read and written through protobuf-net. Each ProtoMember
 * number is the field's identity on the wire, so that number, not the property name or declaration
 * order, must stay fixed for stored and sent data to keep decoding. Required members are plain
 * auto-properties. Each optional scalar keeps a nullable backing field: its getter substitutes a
 * default, and its ShouldSerializeX/ResetX pair tells the serializer whether the field is present.
 * Repeated fields are either get-only lists created empty, which deserialization fills in place,
 * or settable long arrays that start null.
 */
using System.Collections.Generic;
using System.ComponentModel;
using ProtoBuf;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// Eight members are marked required (fields 1-6, 11 and 21), so they are written even when
    /// they hold a type default such as a Date of 0. The other nine are optional and are written
    /// only when their backing field has been set.
    /// </summary>
    [ProtoContract()]
    public class Notification : IExtensible
    {
        /// <summary>
        /// Holds fields read from the wire whose numbers this class does not declare. It stays null
        /// until an unknown field arrives or a caller asks with createIfMissing true, and
        /// protobuf-net writes its contents back out on serialization.
        /// </summary>
        private IExtension __pbn__extensionData;

        /// <summary>
        /// Null means field 8 is absent. The public getter hides that by returning an empty string,
        /// so presence must be tested with ShouldSerializeMeltetix.
        /// </summary>
        private string __pbn__Meltetix;

        private string __pbn__EditingUserFacebookId;

        private string __pbn__EditingUserName;

        private string __pbn__EditingUserProfilePictureId;

        /// <summary>
        /// Nullable so that a field that was not sent differs from an explicit 0, even though the
        /// getter reports 0 in both cases.
        /// </summary>
        private long? __pbn__SphereIconTime;

        private int? __pbn__SphereAmbientColor;

        private string __pbn__Group;

        private string __pbn__PathStart;

        private string __pbn__PathEnd;

        /// <summary>
        /// Explicit interface implementation, so the extension store is reached only through an
        /// IExtensible reference, which is how protobuf-net reaches it. With createIfMissing false
        /// and no unknown fields read, the result is null.
        /// </summary>
        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        /// <summary>
        /// Required members have no backing field or ShouldSerialize method, so they cannot be
        /// marked absent; whatever value they hold is what gets written.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public string EditingUser { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string SphereId { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string SphereName { get; set; }

        [ProtoMember(4, IsRequired = true)]
        public string Subject { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public string Text { get; set; }

        /// <summary>
        /// Required long, so a value of 0 is written rather than omitted and readers always see
        /// field 6.
        /// </summary>
        [ProtoMember(6, IsRequired = true)]
        public long Date { get; set; }

        /// <summary>
        /// DefaultValue("") records the empty string as the schema default for field 8, which
        /// matches what the getter returns when the backing field is null.
        /// </summary>
        [ProtoMember(8)]
        [DefaultValue("")]
        public string Meltetix
        {
            get
            {
                // A read never yields null: an unset field and one explicitly set to "" both read
                // as "".
                return __pbn__Meltetix ?? "";
            }
            set
            {
                // Assigning null has the same effect as ResetMeltetix. Assigning "" marks the
                // field present, so it is serialized even though it equals the default.
                __pbn__Meltetix = value;
            }
        }

        /// <summary>
        /// protobuf-net finds ShouldSerializeX by naming convention and asks it whether to emit the
        /// member. For example, after Meltetix = "" this returns true, and after ResetMeltetix() it
        /// returns false.
        /// </summary>
        public bool ShouldSerializeMeltetix()
        {
            return __pbn__Meltetix != null;
        }

        /// <summary>
        /// Returns the member to the absent state, so it is left out of the next serialization and
        /// the getter reads "" again.
        /// </summary>
        public void ResetMeltetix()
        {
            __pbn__Meltetix = null;
        }

        /// <summary>
        /// Declared among optional members; the number 11, not its place in the class, is what the
        /// wire uses.
        /// </summary>
        [ProtoMember(11, IsRequired = true)]
        public string EditingUserEmail { get; set; }

        [ProtoMember(12)]
        [DefaultValue("")]
        public string EditingUserFacebookId
        {
            get
            {
                return __pbn__EditingUserFacebookId ?? "";
            }
            set
            {
                __pbn__EditingUserFacebookId = value;
            }
        }

        public bool ShouldSerializeEditingUserFacebookId()
        {
            return __pbn__EditingUserFacebookId != null;
        }

        public void ResetEditingUserFacebookId()
        {
            __pbn__EditingUserFacebookId = null;
        }

        [ProtoMember(13)]
        [DefaultValue("")]
        public string EditingUserName
        {
            get
            {
                return __pbn__EditingUserName ?? "";
            }
            set
            {
                __pbn__EditingUserName = value;
            }
        }

        public bool ShouldSerializeEditingUserName()
        {
            return __pbn__EditingUserName != null;
        }

        public void ResetEditingUserName()
        {
            __pbn__EditingUserName = null;
        }

        [ProtoMember(14)]
        [DefaultValue("")]
        public string EditingUserProfilePictureId
        {
            get
            {
                return __pbn__EditingUserProfilePictureId ?? "";
            }
            set
            {
                __pbn__EditingUserProfilePictureId = value;
            }
        }

        public bool ShouldSerializeEditingUserProfilePictureId()
        {
            return __pbn__EditingUserProfilePictureId != null;
        }

        public void ResetEditingUserProfilePictureId()
        {
            __pbn__EditingUserProfilePictureId = null;
        }

        /// <summary>
        /// Optional long field 15 reads 0L when unset. Test ShouldSerializeSphereIconTime to tell
        /// an absent value from a real 0.
        /// </summary>
        [ProtoMember(15)]
        public long SphereIconTime
        {
            get
            {
                return __pbn__SphereIconTime ?? 0L;
            }
            set
            {
                __pbn__SphereIconTime = value;
            }
        }

        public bool ShouldSerializeSphereIconTime()
        {
            return __pbn__SphereIconTime.HasValue;
        }

        public void ResetSphereIconTime()
        {
            __pbn__SphereIconTime = null;
        }

        /// <summary>
        /// Optional int field 16, encoded by default as a plain varint, so negative values take the
        /// full ten-byte encoding. It reads 0 when absent.
        /// </summary>
        [ProtoMember(16)]
        public int SphereAmbientColor
        {
            get
            {
                return __pbn__SphereAmbientColor ?? 0;
            }
            set
            {
                __pbn__SphereAmbientColor = value;
            }
        }

        public bool ShouldSerializeSphereAmbientColor()
        {
            return __pbn__SphereAmbientColor.HasValue;
        }

        public void ResetSphereAmbientColor()
        {
            __pbn__SphereAmbientColor = null;
        }

        [ProtoMember(17)]
        [DefaultValue("")]
        public string Group
        {
            get
            {
                return __pbn__Group ?? "";
            }
            set
            {
                __pbn__Group = value;
            }
        }

        public bool ShouldSerializeGroup()
        {
            return __pbn__Group != null;
        }

        public void ResetGroup()
        {
            __pbn__Group = null;
        }

        /// <summary>
        /// PathStart and PathEnd (fields 18 and 19) are independent optional strings; nothing here
        /// requires them to be set together or checks their content.
        /// </summary>
        [ProtoMember(18)]
        [DefaultValue("")]
        public string PathStart
        {
            get
            {
                return __pbn__PathStart ?? "";
            }
            set
            {
                __pbn__PathStart = value;
            }
        }

        public bool ShouldSerializePathStart()
        {
            return __pbn__PathStart != null;
        }

        public void ResetPathStart()
        {
            __pbn__PathStart = null;
        }

        [ProtoMember(19)]
        [DefaultValue("")]
        public string PathEnd
        {
            get
            {
                return __pbn__PathEnd ?? "";
            }
            set
            {
                __pbn__PathEnd = value;
            }
        }

        public bool ShouldSerializePathEnd()
        {
            return __pbn__PathEnd != null;
        }

        public void ResetPathEnd()
        {
            __pbn__PathEnd = null;
        }

        /// <summary>
        /// Declared last but numbered 21. Protobuf readers accept fields in any order, so
        /// declaration order has no effect on decoding.
        /// </summary>
        [ProtoMember(21, IsRequired = true)]
        public string NotificationId { get; set; }
    }

    /// <summary>
    /// Results carries longs at field 1, Spheres carries full Sphere messages at field 11, and
    /// ContinueCursor sits at field 21. Field 11 is a message list here but the cursor string in
    /// SearchResults, so bytes of one type must not be decoded as the other.
    /// </summary>
    [ProtoContract()]
    public class SphereListExtension : IExtensible
    {
        private IExtension __pbn__extensionData;

        private string __pbn__ContinueCursor;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        /// <summary>
        /// No initializer, so Results is null until assigned or filled from data; readers should
        /// check for null before iterating.
        /// </summary>
        [ProtoMember(1)]
        public long[] Results { get; set; }

        /// <summary>
        /// Get-only and created empty, so it is never null. protobuf-net adds each decoded Sphere
        /// to this instance, and decoding into an object that already has entries appends rather
        /// than replaces.
        /// </summary>
        [ProtoMember(11)]
        public List<Sphere> Spheres { get; } = new();

        [ProtoMember(21)]
        [DefaultValue("")]
        public string ContinueCursor
        {
            get
            {
                // An unset cursor and an empty one both read as ""; ShouldSerializeContinueCursor
                // tells them apart.
                return __pbn__ContinueCursor ?? "";
            }
            set
            {
                __pbn__ContinueCursor = value;
            }
        }

        public bool ShouldSerializeContinueCursor()
        {
            return __pbn__ContinueCursor != null;
        }

        public void ResetContinueCursor()
        {
            __pbn__ContinueCursor = null;
        }
    }

    /// <summary>
    /// Same shape as SphereListExtension minus the Sphere list, but here the cursor sits at field
    /// 11 instead of 21.
    /// </summary>
    [ProtoContract()]
    public class SearchResults : IExtensible
    {
        private IExtension __pbn__extensionData;

        private string __pbn__ContinueCursor;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        /// <summary>
        /// Field 1 holds longs; like the other long arrays in these contracts, it starts null.
        /// </summary>
        [ProtoMember(1)]
        public long[] Results { get; set; }

        [ProtoMember(11)]
        [DefaultValue("")]
        public string ContinueCursor
        {
            get
            {
                return __pbn__ContinueCursor ?? "";
            }
            set
            {
                __pbn__ContinueCursor = value;
            }
        }

        public bool ShouldSerializeContinueCursor()
        {
            return __pbn__ContinueCursor != null;
        }

        public void ResetContinueCursor()
        {
            __pbn__ContinueCursor = null;
        }
    }

    /// <summary>
    /// Wraps a single repeated PictureResult at field 1; an empty Results list means no entries
    /// were in the data.
    /// </summary>
    [ProtoContract()]
    public class PicturesSearchResults : IExtensible
    {
        private IExtension __pbn__extensionData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1)]
        public List<PictureResult> Results { get; } = new();
    }

    /// <summary>
    /// Three required strings plus optional inline thumbnail bytes at field 4.
    /// </summary>
    [ProtoContract()]
    public class PictureResult : IExtensible
    {
        private IExtension __pbn__extensionData;

        /// <summary>
        /// Unlike the optional strings, this backing field has no fallback. The getter returns null
        /// when field 4 is absent, so callers must handle a null array as well as an empty one.
        /// </summary>
        private byte[] __pbn__ThumbnailData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, IsRequired = true)]
        public string Title { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string Url { get; set; }

        [ProtoMember(3, IsRequired = true)]
        public string ThumbnailUrl { get; set; }

        [ProtoMember(4)]
        public byte[] ThumbnailData
        {
            get
            {
                return __pbn__ThumbnailData;
            }
            set
            {
                __pbn__ThumbnailData = value;
            }
        }

        /// <summary>
        /// An empty array is non-null, so it counts as present and is written as a zero-length
        /// field.
        /// </summary>
        public bool ShouldSerializeThumbnailData()
        {
            return __pbn__ThumbnailData != null;
        }

        public void ResetThumbnailData()
        {
            __pbn__ThumbnailData = null;
        }
    }

    /// <summary>
    /// A repeated entry list at field 1 plus optional fields numbered 44 and 51-54. DeletedPictures
    /// and PictureListItems are both get-only lists that are never null.
    /// </summary>
    [ProtoContract()]
    public class PictureListResults : IExtensible
    {
        private IExtension __pbn__extensionData;

        private string __pbn__ContinueCursor;

        private bool? __pbn__Outdated;

        private string __pbn__LifetimeID;

        private long? __pbn__PictureLogPosition;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        /// <summary>
        /// Name sets the schema name to PictureListItem while the C# property is plural. Only
        /// number 1 matters on the wire, so the property can be renamed without changing the
        /// encoding.
        /// </summary>
        [ProtoMember(1, Name = @"PictureListItem")]
        public List<PictureListResult> PictureListItems { get; } = new();

        [ProtoMember(44)]
        [DefaultValue("")]
        public string ContinueCursor
        {
            get
            {
                return __pbn__ContinueCursor ?? "";
            }
            set
            {
                __pbn__ContinueCursor = value;
            }
        }

        public bool ShouldSerializeContinueCursor()
        {
            return __pbn__ContinueCursor != null;
        }

        public void ResetContinueCursor()
        {
            __pbn__ContinueCursor = null;
        }

        /// <summary>
        /// Optional bool field 51: unset and false both read as false, and ShouldSerializeOutdated
        /// tells them apart.
        /// </summary>
        [ProtoMember(51)]
        public bool Outdated
        {
            get
            {
                return __pbn__Outdated ?? false;
            }
            set
            {
                __pbn__Outdated = value;
            }
        }

        public bool ShouldSerializeOutdated()
        {
            return __pbn__Outdated.HasValue;
        }

        public void ResetOutdated()
        {
            __pbn__Outdated = null;
        }

        [ProtoMember(52)]
        public List<string> DeletedPictures { get; } = new();

        [ProtoMember(53)]
        [DefaultValue("")]
        public string LifetimeID
        {
            get
            {
                return __pbn__LifetimeID ?? "";
            }
            set
            {
                __pbn__LifetimeID = value;
            }
        }

        public bool ShouldSerializeLifetimeID()
        {
            return __pbn__LifetimeID != null;
        }

        public void ResetLifetimeID()
        {
            __pbn__LifetimeID = null;
        }

        /// <summary>
        /// Optional long field 54 reads 0L when absent. Setting it to 0 still marks it present, so
        /// a stored 0 round-trips as present rather than absent.
        /// </summary>
        [ProtoMember(54)]
        public long PictureLogPosition
        {
            get
            {
                return __pbn__PictureLogPosition ?? 0L;
            }
            set
            {
                __pbn__PictureLogPosition = value;
            }
        }

        public bool ShouldSerializePictureLogPosition()
        {
            return __pbn__PictureLogPosition.HasValue;
        }

        public void ResetPictureLogPosition()
        {
            __pbn__PictureLogPosition = null;
        }
    }

    /// <summary>
    /// One item of PictureListResults.PictureListItems: two required strings, Name and
    /// PictureEntityID, at fields 1 and 2.
    /// </summary>
    [ProtoContract()]
    public class PictureListResult : IExtensible
    {
        private IExtension __pbn__extensionData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, IsRequired = true)]
        public string Name { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string PictureEntityID { get; set; }
    }

    /// <summary>
    /// All three fields are optional and numbered from 11. An instance with nothing set serializes
    /// to no declared fields, carrying only whatever extension data it holds.
    /// </summary>
    [ProtoContract()]
    public class UserOptions : IExtensible
    {
        private IExtension __pbn__extensionData;

        private int? __pbn__PromptedForImprovementProgramme;

        private int? __pbn__SingleOrgMode;

        private long? __pbn__InImprovementProgramme;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(11)]
        public int PromptedForImprovementProgramme
        {
            get
            {
                return __pbn__PromptedForImprovementProgramme ?? 0;
            }
            set
            {
                __pbn__PromptedForImprovementProgramme = value;
            }
        }

        public bool ShouldSerializePromptedForImprovementProgramme()
        {
            return __pbn__PromptedForImprovementProgramme.HasValue;
        }

        public void ResetPromptedForImprovementProgramme()
        {
            __pbn__PromptedForImprovementProgramme = null;
        }

        [ProtoMember(12)]
        public int SingleOrgMode
        {
            get
            {
                return __pbn__SingleOrgMode ?? 0;
            }
            set
            {
                __pbn__SingleOrgMode = value;
            }
        }

        public bool ShouldSerializeSingleOrgMode()
        {
            return __pbn__SingleOrgMode.HasValue;
        }

        public void ResetSingleOrgMode()
        {
            __pbn__SingleOrgMode = null;
        }

        /// <summary>
        /// Field 13 is a long, unlike the int fields 11 and 12; the getter yields 0L when it is
        /// absent.
        /// </summary>
        [ProtoMember(13)]
        public long InImprovementProgramme
        {
            get
            {
                return __pbn__InImprovementProgramme ?? 0L;
            }
            set
            {
                __pbn__InImprovementProgramme = value;
            }
        }

        public bool ShouldSerializeInImprovementProgramme()
        {
            return __pbn__InImprovementProgramme.HasValue;
        }

        public void ResetInImprovementProgramme()
        {
            __pbn__InImprovementProgramme = null;
        }
    }

    /// <summary>
    /// Fields 71-73 use the same numbers and bool types as SpherePermissions, so those bytes decode
    /// the same in either class. Decoding a full Sphere as SpherePermissions would put every other
    /// field into its extension data.
    /// </summary>
    [ProtoContract()]
    public class Sphere : IExtensible
    {
        private IExtension __pbn__extensionData;

        private string __pbn__Owner;

        private bool? __pbn__canEdit;

        private bool? __pbn__canCopy;

        private bool? __pbn__canPendingOwner;

        private int? __pbn__SharedWithUs;

        private bool? __pbn__Favourited;

        private bool? __pbn__Archived;

        private long? __pbn__Organization;

        private bool? __pbn__Paywalled;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        /// <summary>
        /// Declared first but numbered 11; the list is get-only, never null, and filled by
        /// appending.
        /// </summary>
        [ProtoMember(11)]
        public List<string> Tags { get; } = new();

        /// <summary>
        /// Name = "ID" changes only the schema name; the wire identity is field 1.
        /// </summary>
        [ProtoMember(1, Name = @"ID", IsRequired = true)]
        public long Id { get; set; }

        /// <summary>
        /// TimeCreated, SharingCount, TimeLastSaved and the two view limits are ulong and cannot
        /// hold negative values, whereas Id and Parent are long.
        /// </summary>
        [ProtoMember(2, IsRequired = true)]
        public ulong TimeCreated { get; set; }

        [ProtoMember(3)]
        [DefaultValue("")]
        public string Owner
        {
            get
            {
                return __pbn__Owner ?? "";
            }
            set
            {
                __pbn__Owner = value;
            }
        }

        public bool ShouldSerializeOwner()
        {
            return __pbn__Owner != null;
        }

        public void ResetOwner()
        {
            __pbn__Owner = null;
        }

        [ProtoMember(4, IsRequired = true)]
        public string Name { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public ulong SharingCount { get; set; }

        [ProtoMember(16, IsRequired = true)]
        public bool Public { get; set; }

        /// <summary>
        /// A settable array with no initializer, so it is null when no field 21 values were read.
        /// </summary>
        [ProtoMember(21)]
        public long[] LinkedSpheres { get; set; }

        [ProtoMember(22, IsRequired = true)]
        public string LinkedSpheresVersion { get; set; }

        /// <summary>
        /// Required, so a Parent of 0 is still written.
        /// </summary>
        [ProtoMember(31, IsRequired = true)]
        public long Parent { get; set; }

        /// <summary>
        /// The property is named Childrens but the schema name is Children; both code and wire key
        /// on field 32.
        /// </summary>
        [ProtoMember(32, Name = @"Children")]
        public long[] Childrens { get; set; }

        [ProtoMember(41, IsRequired = true)]
        public ulong TimeLastSaved { get; set; }

        [ProtoMember(44, IsRequired = true)]
        public string DataVersion { get; set; }

        [ProtoMember(61, IsRequired = true)]
        public ulong LimitMaxViews { get; set; }

        [ProtoMember(62, IsRequired = true)]
        public ulong LimitMaxViewsPublic { get; set; }

        /// <summary>
        /// canEdit, canCopy and canPendingOwner start with a lower-case letter, so their convention
        /// methods are ShouldSerializecanEdit and ResetcanEdit. Renaming a property without
        /// renaming these methods would stop protobuf-net from pairing them.
        /// </summary>
        [ProtoMember(71)]
        public bool canEdit
        {
            get
            {
                return __pbn__canEdit ?? false;
            }
            set
            {
                __pbn__canEdit = value;
            }
        }

        public bool ShouldSerializecanEdit()
        {
            return __pbn__canEdit.HasValue;
        }

        public void ResetcanEdit()
        {
            __pbn__canEdit = null;
        }

        [ProtoMember(72)]
        public bool canCopy
        {
            get
            {
                return __pbn__canCopy ?? false;
            }
            set
            {
                __pbn__canCopy = value;
            }
        }

        public bool ShouldSerializecanCopy()
        {
            return __pbn__canCopy.HasValue;
        }

        public void ResetcanCopy()
        {
            __pbn__canCopy = null;
        }

        [ProtoMember(73)]
        public bool canPendingOwner
        {
            get
            {
                return __pbn__canPendingOwner ?? false;
            }
            set
            {
                __pbn__canPendingOwner = value;
            }
        }

        public bool ShouldSerializecanPendingOwner()
        {
            return __pbn__canPendingOwner.HasValue;
        }

        public void ResetcanPendingOwner()
        {
            __pbn__canPendingOwner = null;
        }

        /// <summary>
        /// Optional int field 74 reads 0 when absent.
        /// </summary>
        [ProtoMember(74)]
        public int SharedWithUs
        {
            get
            {
                return __pbn__SharedWithUs ?? 0;
            }
            set
            {
                __pbn__SharedWithUs = value;
            }
        }

        public bool ShouldSerializeSharedWithUs()
        {
            return __pbn__SharedWithUs.HasValue;
        }

        public void ResetSharedWithUs()
        {
            __pbn__SharedWithUs = null;
        }

        /// <summary>
        /// Schema name NameIndex, property NameIndexs: a repeated string field 81 that is never
        /// null.
        /// </summary>
        [ProtoMember(81, Name = @"NameIndex")]
        public List<string> NameIndexs { get; } = new();

        /// <summary>
        /// The schema name is lower-case favourited, but the ShouldSerializeFavourited and
        /// ResetFavourited methods follow the C# property name, not the schema name.
        /// </summary>
        [ProtoMember(91, Name = @"favourited")]
        public bool Favourited
        {
            get
            {
                return __pbn__Favourited ?? false;
            }
            set
            {
                __pbn__Favourited = value;
            }
        }

        public bool ShouldSerializeFavourited()
        {
            return __pbn__Favourited.HasValue;
        }

        public void ResetFavourited()
        {
            __pbn__Favourited = null;
        }

        [ProtoMember(92)]
        public bool Archived
        {
            get
            {
                return __pbn__Archived ?? false;
            }
            set
            {
                __pbn__Archived = value;
            }
        }

        public bool ShouldSerializeArchived()
        {
            return __pbn__Archived.HasValue;
        }

        public void ResetArchived()
        {
            __pbn__Archived = null;
        }

        /// <summary>
        /// Optional long at field 101, held on Sphere as a number rather than as the Organization
        /// message type defined below.
        /// </summary>
        [ProtoMember(101)]
        public long Organization
        {
            get
            {
                return __pbn__Organization ?? 0L;
            }
            set
            {
                __pbn__Organization = value;
            }
        }

        public bool ShouldSerializeOrganization()
        {
            return __pbn__Organization.HasValue;
        }

        public void ResetOrganization()
        {
            __pbn__Organization = null;
        }

        /// <summary>
        /// Optional bool field 102 reads false when absent.
        /// </summary>
        [ProtoMember(102)]
        public bool Paywalled
        {
            get
            {
                return __pbn__Paywalled ?? false;
            }
            set
            {
                __pbn__Paywalled = value;
            }
        }

        public bool ShouldSerializePaywalled()
        {
            return __pbn__Paywalled.HasValue;
        }

        public void ResetPaywalled()
        {
            __pbn__Paywalled = null;
        }
    }

    /// <summary>
    /// Required id, name, member counts and paid flag, plus three repeated string lists (Owners,
    /// PendingIds, PendingEmails) that are never null. Nothing here checks CurrentMembers against
    /// MaxMembers.
    /// </summary>
    [ProtoContract()]
    public class Organization : IExtensible
    {
        private IExtension __pbn__extensionData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, Name = @"ID", IsRequired = true)]
        public long Id { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public List<string> Owners { get; } = new();

        [ProtoMember(4, IsRequired = true)]
        public long MaxMembers { get; set; }

        [ProtoMember(5, IsRequired = true)]
        public long CurrentMembers { get; set; }

        [ProtoMember(6, IsRequired = true)]
        public bool Paid { get; set; }

        /// <summary>
        /// PendingIds and PendingEmails are separate lists, and this class does not pair their
        /// entries by index.
        /// </summary>
        [ProtoMember(11)]
        public List<string> PendingIds { get; } = new();

        [ProtoMember(12)]
        public List<string> PendingEmails { get; } = new();
    }

    /// <summary>
    /// Holds only the three permission flags, at the same numbers 71-73 as Sphere. Each flag is
    /// optional, so a message with none set reads as all false.
    /// </summary>
    [ProtoContract()]
    public class SpherePermissions : IExtensible
    {
        private IExtension __pbn__extensionData;

        private bool? __pbn__canEdit;

        private bool? __pbn__canCopy;

        private bool? __pbn__canPendingOwner;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(71)]
        public bool canEdit
        {
            get
            {
                return __pbn__canEdit ?? false;
            }
            set
            {
                __pbn__canEdit = value;
            }
        }

        public bool ShouldSerializecanEdit()
        {
            return __pbn__canEdit.HasValue;
        }

        public void ResetcanEdit()
        {
            __pbn__canEdit = null;
        }

        [ProtoMember(72)]
        public bool canCopy
        {
            get
            {
                return __pbn__canCopy ?? false;
            }
            set
            {
                __pbn__canCopy = value;
            }
        }

        public bool ShouldSerializecanCopy()
        {
            return __pbn__canCopy.HasValue;
        }

        public void ResetcanCopy()
        {
            __pbn__canCopy = null;
        }

        [ProtoMember(73)]
        public bool canPendingOwner
        {
            get
            {
                return __pbn__canPendingOwner ?? false;
            }
            set
            {
                __pbn__canPendingOwner = value;
            }
        }

        public bool ShouldSerializecanPendingOwner()
        {
            return __pbn__canPendingOwner.HasValue;
        }

        public void ResetcanPendingOwner()
        {
            __pbn__canPendingOwner = null;
        }
    }

    /// <summary>
    /// Location and Ip are required strings at fields 1 and 2; the Ip text is not parsed or
    /// validated here.
    /// </summary>
    [ProtoContract()]
    public class ListServer : IExtensible
    {
        private IExtension __pbn__extensionData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, IsRequired = true)]
        public string Location { get; set; }

        [ProtoMember(2, IsRequired = true)]
        public string Ip { get; set; }
    }

    /// <summary>
    /// Two repeated ListServer fields, split into an IPv4 list (field 1) and an IPv6 list (field
    /// 2). Each list is never null and may be empty.
    /// </summary>
    [ProtoContract()]
    public class ListServerList : IExtensible
    {
        private IExtension __pbn__extensionData;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, Name = @"ListServersV4")]
        public List<ListServer> ListServersV4s { get; } = new();

        [ProtoMember(2, Name = @"ListServersV6")]
        public List<ListServer> ListServersV6s { get; } = new();
    }

    /// <summary>
    /// Written on the wire as its integer value. Start is 0, the protobuf default, yet EditResponse
    /// still writes it because that member is required.
    /// </summary>
    [ProtoContract()]
    public enum ResponseType
    {
        Start = 0,
        Outdated = 1,
        Xlarge = 2,
    }

    /// <summary>
    /// A required ResponseType, optional delay, editor and editing id, repeated connection codes
    /// and list servers split by IP family, and optional certificate bytes at field 31.
    /// </summary>
    [ProtoContract()]
    public class EditResponse : IExtensible
    {
        private IExtension __pbn__extensionData;

        /// <summary>
        /// Optional int with no unit stated in this code; DelayUntilStable reads 0 when it is
        /// absent.
        /// </summary>
        private int? __pbn__DelayUntilStable;

        private string __pbn__Editor;

        private string __pbn__EditingID;

        private byte[] __pbn__TlsCertificate;

        IExtension IExtensible.GetExtensionObject(bool createIfMissing)
        {
            return Extensible.GetExtensionObject(ref __pbn__extensionData, createIfMissing);
        }

        [ProtoMember(1, IsRequired = true)]
        public ResponseType ResponseType { get; set; }

        [ProtoMember(2)]
        public int DelayUntilStable
        {
            get
            {
                return __pbn__DelayUntilStable ?? 0;
            }
            set
            {
                __pbn__DelayUntilStable = value;
            }
        }

        public bool ShouldSerializeDelayUntilStable()
        {
            return __pbn__DelayUntilStable.HasValue;
        }

        public void ResetDelayUntilStable()
        {
            __pbn__DelayUntilStable = null;
        }

        [ProtoMember(11)]
        [DefaultValue("")]
        public string Editor
        {
            get
            {
                return __pbn__Editor ?? "";
            }
            set
            {
                __pbn__Editor = value;
            }
        }

        public bool ShouldSerializeEditor()
        {
            return __pbn__Editor != null;
        }

        public void ResetEditor()
        {
            __pbn__Editor = null;
        }

        [ProtoMember(12)]
        [DefaultValue("")]
        public string EditingID
        {
            get
            {
                return __pbn__EditingID ?? "";
            }
            set
            {
                __pbn__EditingID = value;
            }
        }

        public bool ShouldSerializeEditingID()
        {
            return __pbn__EditingID != null;
        }

        public void ResetEditingID()
        {
            __pbn__EditingID = null;
        }

        /// <summary>
        /// The connection-code and list-server collections (fields 13, 14, 21, 22) are get-only
        /// lists that are never null. A count of zero means nothing was sent for that family.
        /// </summary>
        [ProtoMember(13, Name = @"ConnectionCodesIPv4")]
        public List<string> ConnectionCodesIPv4s { get; } = new();

        [ProtoMember(14, Name = @"ConnectionCodesIPv6")]
        public List<string> ConnectionCodesIPv6s { get; } = new();

        /// <summary>
        /// Reuses the ListServer type from ListServerList, but at fields 21 and 22 here instead of
        /// 1 and 2.
        /// </summary>
        [ProtoMember(21, Name = @"ListServersIPv4")]
        public List<ListServer> ListServersIPv4s { get; } = new();

        [ProtoMember(22, Name = @"ListServersIPv6")]
        public List<ListServer> ListServersIPv6s { get; } = new();

        /// <summary>
        /// Optional raw bytes at field 31. The getter returns null when they are absent, and the
        /// bytes are stored as given without any parsing here.
        /// </summary>
        [ProtoMember(31)]
        public byte[] TlsCertificate
        {
            get
            {
                return __pbn__TlsCertificate;
            }
            set
            {
                __pbn__TlsCertificate = value;
            }
        }

        public bool ShouldSerializeTlsCertificate()
        {
            return __pbn__TlsCertificate != null;
        }

        public void ResetTlsCertificate()
        {
            __pbn__TlsCertificate = null;
        }
    }
}
