/*
 * Holds the per-user state as one protobuf-net message: user info, the organization and sphere
 * tables, string and long id maps kept as pairs in opposite directions, list-valued maps between
 * spheres, pictures and links, pending-change overlays, and cloud picture-list cursors and log
 * positions. Every collection starts empty, so a new state, or one decoded from data that omits a
 * field, has empty rather than null collections. Four tables are ThreadLockedDictionary, and
 * LockThread binds them to the calling thread; the rest are plain collections with no binding.
 */
using System.Collections.Generic;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using ProtoBuf;

namespace Garvivo.Processing
{
	/// <summary>
	/// The per-user metadata MetadataManager keeps in memory and saves to the metadata file.
	/// </summary>
	[ProtoContract]
	public class MetadataState
	{
		/// <summary>
		/// Left 0 by both constructors unless isNew is true; a decoded state takes the saved value.
		/// </summary>
		[ProtoMember(1)] public int MetadataFileVersion;
		[ProtoMember(2)] public UserInfo Info;
		[ProtoMember(3)] public ulong availableCount;
		[ProtoMember(4)] public Dictionary<long, Organization> Orgs = new Dictionary<long, Organization>();
		[ProtoMember(5)] public ThreadLockedDictionary<long, Sphere> Spheres = new ThreadLockedDictionary<long, Sphere>();
		[ProtoMember(6)] public ThreadLockedDictionary<long, bool> SphereBlacklist = new ThreadLockedDictionary<long, bool>();
		/// <summary>
		/// SphereIdToCloudId and CloudIdToSphereId, like the picture-id pair below, are separate
		/// dictionaries with swapped key and value types; nothing here links them, so code that
		/// adds or removes an entry in one must do the same in the other, or lookups by one key
		/// stop agreeing with lookups by the other.
		/// </summary>
		[ProtoMember(7)] public Dictionary<string, long> SphereIdToCloudId = new Dictionary<string, long>();
		[ProtoMember(8)] public Dictionary<long, string> CloudIdToSphereId = new Dictionary<long, string>();
		[ProtoMember(9)] public Dictionary<string, string> PictureIdToCloudPictureId = new Dictionary<string, string>();
		[ProtoMember(10)] public Dictionary<string, string> CloudPictureIdToPictureId = new Dictionary<string, string>();
		[ProtoMember(11)] public Dictionary<string, ListString> SpherePictureList = new Dictionary<string, ListString>();
		[ProtoMember(12)] public Dictionary<string, ListString> PictureSphereList = new Dictionary<string, ListString>();
		[ProtoMember(13)] public Dictionary<string, ListString> SphereLinkList = new Dictionary<string, ListString>();
		[ProtoMember(14)] public Dictionary<string, ListString> LinkSphereList = new Dictionary<string, ListString>();
		[ProtoMember(15)] public Dictionary<string, ListString> LinkAddOverlay = new Dictionary<string, ListString>();
		[ProtoMember(16)] public Dictionary<string, ListString> LinkRemoveOverlay = new Dictionary<string, ListString>();
		/// <summary>
		/// The overlay maps are keyed by a string id; NameChange and CreateDeleteChange record a
		/// change time and the cloud time of the last update, and a rename also its new name.
		/// </summary>
		[ProtoMember(17)] public Dictionary<string, NameChange> NameOverlay = new Dictionary<string, NameChange>();
		[ProtoMember(18)] public Dictionary<string, NameChange> PictureRenameOverlay = new Dictionary<string, NameChange>();
		[ProtoMember(19)] public Dictionary<string, CreateDeleteChange> CreateOverlay = new Dictionary<string, CreateDeleteChange>();
		[ProtoMember(20)] public Dictionary<string, CreateDeleteChange> DeleteOverlay = new Dictionary<string, CreateDeleteChange>();
		[ProtoMember(21)] public Dictionary<string, CreateDeleteChange> PictureCreateOverlay = new Dictionary<string, CreateDeleteChange>();
		[ProtoMember(22)] public Dictionary<string, CreateDeleteChange> PictureDeleteOverlay = new Dictionary<string, CreateDeleteChange>();
		[ProtoMember(23)] public Dictionary<string, KeyValuePair<bool, long>> ArchiveOverlay = new Dictionary<string, KeyValuePair<bool, long>>();
		[ProtoMember(24)] public Dictionary<string, KeyValuePair<bool, long>> PublicOverlay = new Dictionary<string, KeyValuePair<bool, long>>();
		[ProtoMember(25)] public Dictionary<string, KeyValuePair<bool, long>> FavoriteOverlay = new Dictionary<string, KeyValuePair<bool, long>>();
		[ProtoMember(26)] public Dictionary<string, long> AddToOrgOverlay = new Dictionary<string, long>();
		[ProtoMember(27)] public Dictionary<string, bool> ChangedSpheres = new Dictionary<string, bool>();
		[ProtoMember(28)] public Dictionary<string, bool> ConflictedSpheres = new Dictionary<string, bool>();
		[ProtoMember(29)] public List<long> SphereOrderIDs = new List<long>();
		/// <summary>
		/// Declared as List&lt;string&gt; but created as ListString, so code that needs ListString
		/// members must cast.
		/// </summary>
		[ProtoMember(30)] public List<string> CloudSharedPictureList = new ListString();
		[ProtoMember(31)] public List<string> CloudUserPictureList = new ListString();
		[ProtoMember(32)] public string CloudSharedPictureCursor;
		[ProtoMember(33)] public string CloudUserPictureCursor;
		[ProtoMember(34)] public string CloudSharedPictureLifetimeId;
		[ProtoMember(35)] public string CloudUserPictureLifetimeId;
		[ProtoMember(36)] public long CloudSharedPictureLogPosition;
		[ProtoMember(37)] public long CloudUserPictureLogPosition;
		[ProtoMember(38)] public ThreadLockedDictionary<string, string> CloudSharedPictureNames = new ThreadLockedDictionary<string, string>();
		[ProtoMember(39)] public ThreadLockedDictionary<string, string> CloudUserPictureNames = new ThreadLockedDictionary<string, string>();
		[ProtoMember(40)] public long SphereLogPosition;
		[ProtoMember(41)] public long LastCloudServiceTime;
		[ProtoMember(42)] public long LastCloudServiceTimeOffset;

		/// <summary>
		/// Parameterless, so protobuf-net can construct the object before filling it from the data;
		/// Info stays null if the saved message has none.
		/// </summary>
		public MetadataState()
		{
		}

		/// <summary>
		/// Info carries only the user id until other data is set.
		/// </summary>
		public MetadataState(string userId, bool isNew)
		{
			Info = new UserInfo { Id = userId };
			// Only a brand-new state is stamped with the current file version; with isNew false it
			// stays 0.
			if (isNew)
			{
				MetadataFileVersion = MetadataManager.MetadataFileVersion;
			}
		}

		/// <summary>Binds the thread-locked dictionaries to the calling (main) thread.</summary>
		public void LockThread()
		{
			// The binding belongs to each dictionary object, so a state replaced by a newly loaded
			// or constructed one needs this call again; Orgs and the other plain dictionaries are
			// not covered.
			Spheres.LockThread();
			SphereBlacklist.LockThread();
			CloudSharedPictureNames.LockThread();
			CloudUserPictureNames.LockThread();
		}
	}
}
