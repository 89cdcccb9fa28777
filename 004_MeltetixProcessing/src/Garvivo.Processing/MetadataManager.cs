/*
 * Keeps one user's sphere and picture metadata, local options, category sets, themes, journeys
 * (trips) and purchase records in static state, and brings the sphere and picture metadata in line
 * with the cloud. Initialize must run first because it creates the CacheManager that every Save
 * method writes through. SwitchMetadataPath then loads a user's files, replays pending work into
 * the cache, starts cloud updates and arms the refresh timer. Cloud responses arrive off the UI
 * thread and are handed to InvokeDelegate before they touch state. Handlers compare the
 * SessionGuid they captured with the current one and drop replies from an earlier login. Local
 * edits sit in overlay dictionaries inside MetadataState, and the SphereMetadata views read those
 * overlays ahead of the cloud Sphere records.
 */
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.GenericDataStructures;
using Garvivo.Network;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Garvivo.Processing.DebugCode;
using Timer = System.Timers.Timer;

namespace Garvivo.Processing
{
	public static class MetadataManager
	{
		/// <summary>
		/// Schema stamp for the serialized MetadataState. ValidateAndPrepare throws on a file with
		/// a higher number and rewrites a lower one to this value, so raising it makes older builds
		/// refuse the new files.
		/// </summary>
		public const int MetadataFileVersion = 1;
		public static PictureCacheFileManager PictureCacheFileManager;
		internal static CacheManager CacheManager;
		internal static Action<Action> InvokeDelegate;
		private static LocalOptions _localOptions;
		private static MetadataState _metadataState;
		public static SerializableCategorySetList CategorySets;
		public static SerializableColorSchemeList Themes;
		/// <summary>
		/// True while a trips/edit/save POST is in flight. HandleTripsSync skips its run while this
		/// is set, and the POST callback clears it in a finally block so a failed callback cannot
		/// leave it set.
		/// </summary>
		private static bool _savingTrips;
		/// <summary>
		/// Re-entry guards for ExtendTripsList and ExtendPublicTripsList. Each allows one page
		/// request of its list at a time and is cleared in that request's callback.
		/// </summary>
		private static bool _extendingTripsList;
		private static bool _extendingTripsListPublic;
		/// <summary>
		/// Purchase records, one string per line of the transaction file. LoadTransactions leaves
		/// this null when the file is missing or empty, so readers must allow for null.
		/// </summary>
		public static List<string> SubscriberTransactions;
		/// <summary>
		/// The paths below are filled only by SwitchMetadataPath. Until then they are null, which
		/// SwitchMetadataPath checks to decide whether a previous user's files need saving first.
		/// </summary>
		private static string _localOptionsPath;
		private static string _metadataPath;
		private static string _catSetsPath;
		private static string _themesPath;
		private static string _tripsPath;
		private static string _editedTripsPath;
		private static string _transactionsPath;
		/// <summary>
		/// The value "default" marks the signed-out user. Update, UpdatePictureList, ExtendPictures
		/// and HandleTripsSync return early for it and do not contact the cloud.
		/// </summary>
		private static string _currentUserId;
		/// <summary>
		/// One-shot timer (AutoReset false) that drives Update. Update disables it while a request
		/// runs, and each response re-arms it with an interval that depends on the status code.
		/// </summary>
		private static Timer _updateTimer;
		public static bool TripsLoading;
		public static bool TripsPublicLoading;
		/// <summary>
		/// Dedupe flags for Update calls made without a callback. _updatingWithoutCache marks a
		/// running request that asked the server to bypass its cache.
		/// </summary>
		private static bool _updating;
		private static bool _updatingWithoutCache;
		private static bool _attachedUpdateErrorHandler;
		/// <summary>
		/// Generation token for the user picture list. UpdatePictureList replaces it when it resets
		/// the list, and ExtendPictures discards page replies that carry an older token.
		/// </summary>
		private static Guid _cloudUserPictureListGuid;
		private static bool _updatingUserPictureList;
		private static bool _extendingUserPictureList;
		/// <summary>
		/// Same scheme as the user list fields above, applied to the shared picture list.
		/// </summary>
		private static Guid _cloudSharedPictureListGuid;
		private static bool _updatingSharedPictureList;
		private static bool _extendingSharedPictureList;
		/// <summary>
		/// Collapses repeated RaiseCacheChangedOnMainThread calls into one queued CacheUpdated
		/// event until the UI thread has run it.
		/// </summary>
		private static bool _raisingCacheUpdated;
		/// <summary>
		/// Outcome strings stored per gate in GuidanceGatesCsv. GetGuidanceOutcome returns
		/// GuidanceNotReached when a gate has no stored entry.
		/// </summary>
		public const string GuidanceNotReached = "";
		public const string GuidancePassed = "passed";
		public const string GuidanceDismissed = "dismissed";
		public const string GuidanceAlreadyKnown = "already-known";
		/// <summary>
		/// Values for OnboardingAiPosture. AiPostureAskFirst is what the getter returns while the
		/// stored posture is empty.
		/// </summary>
		public const string AiPostureAskFirst = "ask-first";
		public const string AiPostureAutonomous = "autonomous";
		public const string AiPostureAdviseOnly = "advise-only";
		/// <summary>
		/// Counts BumpGuidanceActivityTicks calls since the options were last written. When it
		/// reaches 25 the options file is saved and the counter returns to zero.
		/// </summary>
		private static int _activityTicksSinceSave;

		public static SphereListGenerator SphereListGenerator = new SphereListGenerator();
		public static PictureListGenerator PictureListGenerator = new PictureListGenerator();
		/// <summary>
		/// Maps a cloud sphere id to the local id chosen for a creation. When
		/// GetSphereIdFromCloudId meets an unmapped cloud id listed here, it reuses that local id
		/// instead of minting a new one. SwitchMetadataPath clears it.
		/// </summary>
		internal static Dictionary<long, string> CreateAttempts = new Dictionary<long, string>();
		/// <summary>
		/// Trips is the journey list on display, TripsPublic holds public journeys from the cloud,
		/// and EditedTrips queues local edits that HandleTripsSync uploads.
		/// </summary>
		internal static SerializableTripList Trips = new SerializableTripList();
		internal static SerializableTripList TripsPublic = new SerializableTripList();
		internal static SerializableTripList EditedTrips = new SerializableTripList();
		/// <summary>
		/// Scratch stream shared by every Save method. Each one serializes into it, copies the
		/// bytes out with ToArray, then sets position and length back to zero so the next writer
		/// starts empty.
		/// </summary>
		private static readonly MemoryStream WriteBuffer = new MemoryStream();

		/// <summary>
		/// A live view over _metadataState, not a snapshot: every property reads the shared state
		/// when it is called. Pending local overlays take precedence over the cloud Sphere record,
		/// and most properties first check DeleteOverlay so a sphere awaiting deletion reports
		/// empty, false or zero values.
		/// </summary>
		internal class SphereMetadata : ISphereMetadataProvider
		{
			internal SphereMetadata(string id)
			{
				Id = id;
			}

			internal string LinkedSpheresVersion
			{
				get
				{
					if (_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						return "";
					}

					var sphere = CloudSphere;

					if (sphere is not null)
					{
						return sphere.LinkedSpheresVersion;
					}

					return "";
				}
			}

			/// <summary>
			/// Zero when the local id has no cloud mapping, because a failed TryGetValue yields the
			/// default long.
			/// </summary>
			internal long CloudId => GetCloudIdFromSphereId(Id);

			/// <summary>
			/// Null when the id has no mapping, or when the mapping exists but its Sphere record is
			/// not in Spheres, for example after a cloud delete removed it.
			/// </summary>
			internal Sphere CloudSphere
			{
				get
				{
					_metadataState.Spheres.TryGetValue(CloudId, out var result);
					return result;
				}
			}

			/// <summary>
			/// Starts from the cloud's link list translated to local ids, then appends pending
			/// added links that are not already present, then removes pending removed links.
			/// Example: cloud [A,B], pending add [C,B], pending remove [A] gives [B,C]. Only the
			/// cloud part is skipped for deleted spheres; the overlays still apply.
			/// </summary>
			internal List<string> LinkedSpheres
			{
				get
				{
					var result = new List<string>();

					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						var sphere = CloudSphere;

						if (sphere?.LinkedSpheres is not null)
						{
							foreach (long cloudId in sphere.LinkedSpheres)
							{
								// GetSphereIdFromCloudId creates and stores a new local id for an
								// unmapped cloud id, so reading this property can add mappings.
								result.Add(GetSphereIdFromCloudId(cloudId));
							}
						}
					}

					_metadataState.LinkAddOverlay.TryGetValue(Id, out ListString toAdd);

					if (toAdd is not null)
					{
						foreach (string sphereId in toAdd)
						{
							if (!result.Contains(sphereId))
							{
								result.Add(sphereId);
							}
						}
					}

					_metadataState.LinkRemoveOverlay.TryGetValue(Id, out ListString toRemove);

					if (toRemove is not null)
					{
						foreach (string sphereId in toRemove)
						{
							result.Remove(sphereId);
						}
					}

					return result;
				}
			}

			public string Id { get; }

			/// <summary>
			/// A pending rename in NameOverlay takes precedence over the cloud name, so the new
			/// name shows before the server confirms it.
			/// </summary>
			public string Name
			{
				get
				{
					if (_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						return "";
					}

					_metadataState.NameOverlay.TryGetValue(Id, out NameChange change);

					if (change is not null)
					{
						return change.NewName;
					}

					var sphere = CloudSphere;

					if (sphere is not null)
					{
						return sphere.Name;
					}

					return "";
				}
			}

			public string Owner
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.Owner;
						}
					}

					return "";
				}
			}

			/// <summary>
			/// Overlay values are pairs of the pending flag (Key) and a long (Value). A Value of
			/// zero means no overlay, because a failed TryGetValue returns the default pair; the
			/// property then falls back to the cloud record or false. Favorite and Public below
			/// follow the same rule.
			/// </summary>
			public bool Archived
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						_metadataState.ArchiveOverlay.TryGetValue(Id, out KeyValuePair<bool, long> archiveOverlay);

						if (archiveOverlay.Value != 0)
						{
							return archiveOverlay.Key;
						}

						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.Archived;
						}
					}

					return false;
				}
			}

			public bool Favorite
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						_metadataState.FavoriteOverlay.TryGetValue(Id, out KeyValuePair<bool, long> favoriteOverlay);

						if (favoriteOverlay.Value != 0)
						{
							return favoriteOverlay.Key;
						}

						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.Favourited;
						}
					}

					return false;
				}
			}

			public bool Public
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						_metadataState.PublicOverlay.TryGetValue(Id, out KeyValuePair<bool, long> publicOverlay);

						if (publicOverlay.Value != 0)
						{
							return publicOverlay.Key;
						}

						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.Public;
						}
					}

					return false;
				}
			}

			public bool Paywalled
			{
				get
				{
					if (_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						return false;
					}

					var sphere = CloudSphere;
					return sphere is not null && sphere.Paywalled;
				}
			}

			/// <summary>
			/// A sphere with no cloud record (local-only) is treated as copyable. Otherwise the
			/// permission comes from the stored Sphere's canCopy flag, which HandleUpdate fills
			/// from get_permissions for spheres owned by others.
			/// </summary>
			public bool CanCopy => !_metadataState.DeleteOverlay.ContainsKey(Id) &&
								   (CloudSphere is null || _metadataState.Spheres[CloudId].canCopy);

			/// <summary>
			/// Same rule as CanCopy, applied to the canEdit flag.
			/// </summary>
			public bool CanEdit => !_metadataState.DeleteOverlay.ContainsKey(Id) &&
								   (CloudSphere is null || _metadataState.Spheres[CloudId].canEdit);

			public bool CanArchive => true;

			public bool CanFavorite => true;

			/// <summary>
			/// True as soon as a cloud id mapping exists, even when the Sphere record itself has
			/// not been fetched yet.
			/// </summary>
			public bool CloudSynced => CloudId != 0;

			public ulong SharingCount
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id))
					{
						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.SharingCount;
						}
					}

					return 0;
				}
			}

			public int SharedWithUs
			{
				get
				{
					var sphere = CloudSphere;

					if (sphere is not null)
					{
						return sphere.SharedWithUs;
					}

					return 2; // i.e., it's local to us
				}
			}

			public ulong TimeLastSaved
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						// CacheManager reports the edit time as a long. It is cast so it can be
						// compared with the cloud's unsigned TimeLastSaved.
						ulong cached = (ulong)MetadataManager.CacheManager.GetTimeEdited(Id);

						ulong cloud = 0;
						var sphere = CloudSphere;
						if (sphere is not null)
						{
							cloud = sphere.TimeLastSaved;
						}

						// A live tab may have auto-committed since the last cloud sync, leaving
						// the in-cache timestamp ahead of the cloud's. Honour the fresher one so
						// the home page reflects edits without waiting for the next server round-trip.
						return cached > cloud ? cached : cloud;
					}

					return 0;
				}
			}

			public ulong TimeLastVisited
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						// The visit time comes only from the local cache; the cloud record is not
						// consulted.
						return (ulong)MetadataManager.CacheManager.GetTimeVisited(Id);
					}

					return 0;
				}
			}

			// Organization id sphere belongs to (0 = personal to the user). Read from the
			// user's AddToOrgOverlay first since that's the "claim me for org X" queue — a
			// pending move is what the home-page grouping should reflect immediately, before
			// the server confirms. Falls through to the cloud sphere's confirmed value.
			public long Organization
			{
				get
				{
					if (!_metadataState.DeleteOverlay.ContainsKey(Id)) // faster than looking it up
					{
						if (_metadataState.AddToOrgOverlay.TryGetValue(Id, out long overlayOrg))
						{
							return overlayOrg;
						}

						var sphere = CloudSphere;

						if (sphere is not null)
						{
							return sphere.Organization;
						}
					}

					return 0;
				}
			}

			/// <summary>
			/// Spheres that Has rejects (deleted, or with neither a create overlay nor a cloud
			/// record) are not recorded as visited.
			/// </summary>
			public void BumpTimeVisited()
			{
				if (MetadataManager.Has(Id))
				{
					MetadataManager.CacheManager.BumpTimeVisited(Id);
				}
			}

			/// <summary>
			/// True when any content change or any rename, publish, organisation, favourite,
			/// archive or link overlay is pending for this id. The create and delete overlays are
			/// not part of this check.
			/// </summary>
			public bool Unsynced
			{
				get
				{
					return MetadataManager.ChangedSpheres.ContainsKey(Id)
						   || MetadataManager._metadataState.PublicOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.AddToOrgOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.NameOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.FavoriteOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.ArchiveOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.LinkAddOverlay.ContainsKey(Id)
						   || MetadataManager._metadataState.LinkRemoveOverlay.ContainsKey(Id);
				}
			}
		}

		/// <summary>
		/// Provider for an entry with a caller-supplied id and name. Every other property is a
		/// constant: no permissions, not synced, zero times, and SharedWithUs 2, the same value
		/// SphereMetadata returns for a sphere with no cloud record.
		/// </summary>
		internal class VirtualSphereMetadata : ISphereMetadataProvider
		{
			internal VirtualSphereMetadata(string id, string name)
			{
				Id = id;
				Name = name;
			}

			public string Id { get; }

			public string Name { get; }

			public string Owner => "";

			public bool Archived => false;

			public bool Favorite => false;

			public bool Public => false;

			public bool Paywalled => false;

			public bool CanCopy => false;

			public bool CanEdit => false;

			public bool CanArchive => false;

			public bool CanFavorite => false;

			public bool CloudSynced => false;

			public ulong SharingCount => 0;

			public ulong TimeLastSaved => 0;

			public ulong TimeLastVisited => 0;

			public long Organization => 0;

			public void BumpTimeVisited()
			{
			}

			public int SharedWithUs => 2;

			public bool Unsynced => false;
		}

		/// <summary>
		/// One parsed entry of GuidanceDemoCountsCsv, written as "gate=count:lastTick". LastTick is
		/// the GuidanceActivityTicks value at the time the count was last set.
		/// </summary>
		private struct DemoEntry
		{
			public int Count;
			public long LastTick;
		}

		/// <summary>
		/// Number of sphere slots left, computed in Update as maximum minus owned and clamped at
		/// zero. availableDecrement lowers it locally until the next Update overwrites it.
		/// </summary>
		public static ulong availableCount => _metadataState.availableCount;

		public static void availableDecrement()
		{
			_metadataState.availableCount--;
		}

		/// <summary>
		/// Paging cursors for journey lists: Results for unfiltered listing, Search for queries,
		/// each for own and public journeys. A null or empty cursor means no further page, and the
		/// Extend methods then return without a request.
		/// </summary>
		internal static string TripResultsCursor { get; private set; }
		internal static string TripSearchCursor { get; private set; }
		internal static string TripPublicResultsCursor { get; private set; }
		internal static string TripPublicSearchCursor { get; private set; }

		/// <summary>
		/// Replaced on every WasmLogin and SwitchMetadataPath. Asynchronous handlers capture it
		/// before sending a request and ignore the reply if it has changed.
		/// </summary>
		public static Guid SessionGuid { get; private set; }

		/// <summary>
		/// The setter persists the option immediately and then raises SoundDisabledChanged, so
		/// listeners read the stored value.
		/// </summary>
		public static bool OptSoundDisabled
		{
			get
			{
				return _localOptions.SoundDisabled;
			}
			set
			{
				_localOptions.SoundDisabled = value;
				SaveOptions();
				SoundDisabledChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		public static long OptSessionsStarted => _localOptions?.SessionsStarted ?? 0L;

		/// <summary>
		/// Returns the new session count, or zero when options are not loaded yet. Any exception
		/// from the save is swallowed and also yields zero.
		/// </summary>
		public static long RecordSessionStarted()
		{
			try
			{
				if (_localOptions == null)
				{
					return 0L;
				}

				_localOptions.SessionsStarted++;
				SaveOptions();
				return _localOptions.SessionsStarted;
			}
			catch (Exception)
			{
				// Never let an options-touching failure propagate into the boot path;
				// worst case we lose one session count.
				return 0L;
			}
		}

		public static bool OptOnboardingColdStartDone
		{
			get { return _localOptions.OnboardingCompleted; }
			set
			{
				_localOptions.OnboardingCompleted = value;
				SaveOptions();
			}
		}

		/// <summary>
		/// The GARVIVO_ONBOARDING variable overrides everything when it is "1" or "0". Otherwise
		/// cold-start onboarding is pending only when onboarding is active, a real (non-"default")
		/// user is signed in, and that user owns no spheres.
		/// </summary>
		public static bool OnboardingColdStartPending
		{
			get
			{
				string forceColdStart = Environment.GetEnvironmentVariable("GARVIVO_ONBOARDING");
				if (forceColdStart == "1")
				{
					return true;
				}
				if (forceColdStart == "0")
				{
					return false;
				}
				if (!OnboardingActive)
				{
					return false;
				}
				CloudClient.UserInfo info = UserInfo;
				return info != null && info.Id != "default" && UserOwnsNoSpheres;
			}
		}

		/// <summary>
		/// Returns false as soon as it finds evidence of an owned sphere: a created sphere that is
		/// not deleted, or a listed cloud sphere whose SharedWithUs is anything other than 1. It
		/// then requires a confirmed sphere list and checks the server's owned count.
		/// </summary>
		public static bool UserOwnsNoSpheres
		{
			get
			{
				// Locally-created spheres (CreateOverlay ids not yet in the cloud list).
				foreach (string id in CreateOverlay.Keys)
				{
					if (!DeleteOverlay.ContainsKey(id))
					{
						return false;
					}
				}

				foreach (long cloudId in SphereOrderIDs)
				{
					string id = GetSphereIdFromCloudId(cloudId);
					if (DeleteOverlay.ContainsKey(id))
					{
						continue;
					}
					if (!Has(id))
					{
						continue;
					}
					if (Get(id).SharedWithUs != 1)
					{
						return false;
					}
				}

				// SphereOrderIDs is empty before the first sphere list arrives, so an empty list
				// only counts as proof after HandleUpdate has applied a list this session.
				if (!OwnSphereListConfirmedThisSession)
				{
					return false;
				}

				var info = UserInfo;
				if (info != null && info.OwnedSphereCount > 0)
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Set by HandleUpdate, and reset to false by WasmLogin and SwitchMetadataPath.
		/// </summary>
		public static bool OwnSphereListConfirmedThisSession { get; private set; }

		/// <summary>
		/// Precedence: an explicit teaching choice stored in options, then the GARVIVO_ONBOARDING
		/// variable ("1" or "0"), then membership of OnboardingTeachingCohort.
		/// </summary>
		public static bool OnboardingActive
		{
			get
			{
				if (_localOptions.TeachingChoiceMade)
				{
					return _localOptions.TeachingEnabled;
				}
				string env = Environment.GetEnvironmentVariable("GARVIVO_ONBOARDING");
				if (env == "1")
				{
					return true;
				}
				if (env == "0")
				{
					return false;
				}
				return OnboardingTeachingCohort;
			}
		}

		/// <summary>
		/// Unlike OnboardingActive, this does not consult the cohort. Without an explicit choice it
		/// is true unless GARVIVO_ONBOARDING is "0".
		/// </summary>
		public static bool TeachingEffectivelyEnabled
		{
			get
			{
				if (_localOptions.TeachingChoiceMade)
				{
					return _localOptions.TeachingEnabled;
				}
				if (Environment.GetEnvironmentVariable("GARVIVO_ONBOARDING") == "0")
				{
					return false;
				}
				return true;
			}
		}

		public static bool TeachingChoiceMade => _localOptions.TeachingChoiceMade;

		/// <summary>
		/// Incremented by RecordTeachingChoice and ResetGuidanceState so readers can tell that the
		/// teaching gate changed without comparing every option.
		/// </summary>
		public static int TeachingStateVersion { get; private set; }

		// Record the operator's explicit decision and persist it immediately, so
		// every panel/affordance reading the gate updates this session and the
		// choice survives relaunch.
		public static void RecordTeachingChoice(bool enabled)
		{
			_localOptions.TeachingEnabled = enabled;
			_localOptions.TeachingChoiceMade = true;
			TeachingStateVersion++;
			SaveOptions();
		}

		/// <summary>
		/// The getter falls back to ask-first while nothing is stored. The setter stores null as an
		/// empty string, so assigning null brings back the fallback, and it skips the save when the
		/// value is unchanged.
		/// </summary>
		public static string OnboardingAiPosture
		{
			get
			{
				string posture = _localOptions.OnboardingAiPosture;
				if (!string.IsNullOrEmpty(posture))
				{
					return posture;
				}
				return AiPostureAskFirst;
			}
			set
			{
				string posture = string.IsNullOrEmpty(value) ? "" : value;
				if (_localOptions.OnboardingAiPosture == posture)
				{
					return;
				}
				_localOptions.OnboardingAiPosture = posture;
				SaveOptions();
			}
		}

		public static bool OptGuidanceDismissedAll
		{
			get { return _localOptions.GuidanceDismissedAll; }
			set
			{
				if (_localOptions.GuidanceDismissedAll == value)
				{
					return;
				}
				_localOptions.GuidanceDismissedAll = value;
				SaveOptions();
			}
		}

		public static bool OptSocraticEnabled
		{
			get { return _localOptions.SocraticEnabled; }
			set
			{
				if (_localOptions.SocraticEnabled == value)
				{
					return;
				}
				_localOptions.SocraticEnabled = value;
				SaveOptions();
			}
		}

		public static bool NoticeChoiceMade => _localOptions.NoticeChoiceMade;

		/// <summary>
		/// The notice choice is stored in the SocraticEnabled flag. The call returns without saving
		/// only when the value is unchanged and a choice was already recorded.
		/// </summary>
		public static void RecordNoticeChoice(bool enabled)
		{
			if (_localOptions.SocraticEnabled == enabled && _localOptions.NoticeChoiceMade)
			{
				return;
			}
			_localOptions.SocraticEnabled = enabled;
			_localOptions.NoticeChoiceMade = true;
			SaveOptions();
		}

		/// <summary>
		/// Gates are stored in one string as "gate=outcome" pairs joined by ';'. The string is
		/// parsed again on every call.
		/// </summary>
		public static string GetGuidanceOutcome(string gateId)
		{
			if (!ParseGuidanceGates().TryGetValue(gateId, out string outcome))
			{
				return GuidanceNotReached;
			}
			return outcome;
		}

		/// <summary>
		/// Rewrites the whole gate string from the parsed map. Example: "a=passed" plus
		/// SetGuidanceOutcome("b","dismissed") gives "a=passed;b=dismissed". An unchanged outcome
		/// skips the save.
		/// </summary>
		public static void SetGuidanceOutcome(string gateId, string outcome)
		{
			Dictionary<string, string> gates = ParseGuidanceGates();
			if (gates.TryGetValue(gateId, out string existing) && existing == outcome)
			{
				return;
			}
			gates[gateId] = outcome;
			var parts = new List<string>();
			foreach (KeyValuePair<string, string> gate in gates)
			{
				parts.Add(gate.Key + "=" + gate.Value);
			}
			_localOptions.GuidanceGatesCsv = string.Join(";", parts);
			SaveOptions();
		}

		public static int GetGuidanceDemoCount(string gateId)
		{
			if (!ParseGuidanceDemoCounts().TryGetValue(gateId, out DemoEntry entry))
			{
				return 0;
			}
			return entry.Count;
		}

		public static long GetGuidanceDemoLastTick(string gateId)
		{
			if (!ParseGuidanceDemoCounts().TryGetValue(gateId, out DemoEntry entry))
			{
				return 0L;
			}
			return entry.LastTick;
		}

		/// <summary>
		/// A missing gate reads as a count of zero, so setting zero on an unknown gate returns
		/// early. A count of zero or less removes the entry. Any other count is stored with the
		/// current GuidanceActivityTicks as its LastTick.
		/// </summary>
		public static void SetGuidanceDemoCount(string gateId, int count)
		{
			Dictionary<string, DemoEntry> entries = ParseGuidanceDemoCounts();
			entries.TryGetValue(gateId, out DemoEntry existing);
			if (existing.Count == count)
			{
				return;
			}
			if (count <= 0)
			{
				entries.Remove(gateId);
			}
			else
			{
				entries[gateId] = new DemoEntry { Count = count, LastTick = _localOptions.GuidanceActivityTicks };
			}
			var parts = new List<string>();
			foreach (KeyValuePair<string, DemoEntry> entry in entries)
			{
				parts.Add(entry.Key + "=" + entry.Value.Count.ToString() + ":" + entry.Value.LastTick.ToString());
			}
			_localOptions.GuidanceDemoCountsCsv = string.Join(";", parts);
			SaveOptions();
		}

		/// <summary>
		/// Entries with no '=' or with '=' first are skipped. The ":lastTick" part is optional and
		/// defaults to zero. Entries whose count is not an int are skipped. Example:
		/// "a=3:17;b=5;=2" gives a(3,17) and b(5,0).
		/// </summary>
		private static Dictionary<string, DemoEntry> ParseGuidanceDemoCounts()
		{
			var result = new Dictionary<string, DemoEntry>();
			string csv = _localOptions.GuidanceDemoCountsCsv;
			if (string.IsNullOrEmpty(csv))
			{
				return result;
			}
			foreach (string item in csv.Split(';'))
			{
				if (string.IsNullOrEmpty(item))
				{
					continue;
				}
				int equalsIndex = item.IndexOf('=');
				if (equalsIndex <= 0)
				{
					continue;
				}
				string value = item.Substring(equalsIndex + 1);
				int colonIndex = value.IndexOf(':');
				long lastTick = 0L;
				if (colonIndex > 0)
				{
					long.TryParse(value.Substring(colonIndex + 1), out lastTick);
					value = value.Substring(0, colonIndex);
				}
				if (int.TryParse(value, out int count))
				{
					result[item.Substring(0, equalsIndex)] = new DemoEntry { Count = count, LastTick = lastTick };
				}
			}
			return result;
		}

		public static long GuidanceActivityTicks => _localOptions.GuidanceActivityTicks;

		/// <summary>
		/// Updates the in-memory count on every call but writes options only on every 25th call, so
		/// up to 24 ticks can be missing from the file if the process ends between saves.
		/// </summary>
		public static void BumpGuidanceActivityTicks()
		{
			_localOptions.GuidanceActivityTicks++;
			if (++_activityTicksSinceSave >= 25)
			{
				_activityTicksSinceSave = 0;
				SaveOptions();
			}
		}

		/// <summary>
		/// Clears every guidance, teaching, AI-collaborator and feature-coach field back to "no
		/// choice made". It bumps TeachingStateVersion so gate readers notice, then saves once.
		/// </summary>
		public static void ResetGuidanceState()
		{
			_localOptions.GuidanceGatesCsv = "";
			_localOptions.GuidanceDemoCountsCsv = "";
			_localOptions.GuidanceActivityTicks = 0L;
			_localOptions.GuidanceDismissedAll = false;
			_localOptions.OnboardingAiPosture = "";
			_localOptions.TeachingChoiceMade = false;
			_localOptions.TeachingEnabled = false;
			TeachingStateVersion++;
			_localOptions.AiCollaboratorChoiceMade = false;
			_localOptions.AiCollaboratorEnabled = false;
			_localOptions.FeatureUsageCsv = "";
			_localOptions.FeatureOffersCsv = "";
			_localOptions.LastFeatureOfferUnix = 0L;
			SaveOptions();
		}

		/// <summary>
		/// Requires loaded options, guidance not dismissed, and teaching effectively enabled.
		/// </summary>
		public static bool FeatureCoachEligible =>
			_localOptions != null && !_localOptions.GuidanceDismissedAll && TeachingEffectivelyEnabled;

		/// <summary>
		/// Returns zero when options are missing, the feature has no entry, or the stored text is
		/// not an int.
		/// </summary>
		public static int GetFeatureUseCount(string featureId)
		{
			if (!ParseCsvMap(_localOptions?.FeatureUsageCsv).TryGetValue(featureId, out string text) || !int.TryParse(text, out int count))
			{
				return 0;
			}
			return count;
		}

		/// <summary>
		/// Increments the stored use count and returns the count before this use, so the first use
		/// returns zero. Example: stored "x=2" becomes "x=3" and the call returns 2. Counts are
		/// written with the invariant culture.
		/// </summary>
		public static int NoteFeatureUse(string featureId)
		{
			if (_localOptions == null || string.IsNullOrEmpty(featureId))
			{
				return 0;
			}
			Dictionary<string, string> usage = ParseCsvMap(_localOptions.FeatureUsageCsv);
			int previous = usage.TryGetValue(featureId, out string text) && int.TryParse(text, out int parsed) ? parsed : 0;
			usage[featureId] = (previous + 1).ToString(CultureInfo.InvariantCulture);
			_localOptions.FeatureUsageCsv = JoinCsvMap(usage);
			SaveOptions();
			return previous;
		}

		public static List<string> FeaturesUsed()
		{
			return new List<string>(ParseCsvMap(_localOptions?.FeatureUsageCsv).Keys);
		}

		/// <summary>
		/// Offers are stored as "state@unixSeconds". The text before '@' is returned and the
		/// seconds go to the out parameter. An offer without '@' is returned whole with zero
		/// seconds.
		/// </summary>
		public static string GetFeatureOffer(string featureId, out long unixSeconds)
		{
			unixSeconds = 0L;
			if (!ParseCsvMap(_localOptions?.FeatureOffersCsv).TryGetValue(featureId, out string offer))
			{
				return "";
			}
			int atIndex = offer.IndexOf('@');
			if (atIndex < 0)
			{
				return offer;
			}
			long.TryParse(offer.Substring(atIndex + 1), out unixSeconds);
			return offer.Substring(0, atIndex);
		}

		/// <summary>
		/// An offer whose stored state starts with "never" cannot be changed through this method.
		/// Each other call stamps the current Unix time, and the "offered" state also updates
		/// LastFeatureOfferUnix.
		/// </summary>
		public static void SetFeatureOffer(string featureId, string state)
		{
			if (_localOptions == null || string.IsNullOrEmpty(featureId))
			{
				return;
			}
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			Dictionary<string, string> offers = ParseCsvMap(_localOptions.FeatureOffersCsv);
			if (offers.TryGetValue(featureId, out string existing) && existing.StartsWith("never", StringComparison.Ordinal))
			{
				return;
			}
			offers[featureId] = state + "@" + now.ToString(CultureInfo.InvariantCulture);
			_localOptions.FeatureOffersCsv = JoinCsvMap(offers);
			if (state == "offered")
			{
				_localOptions.LastFeatureOfferUnix = now;
			}
			SaveOptions();
		}

		/// <summary>
		/// Lists features whose stored offer state starts with "never", the same prefix
		/// SetFeatureOffer treats as final.
		/// </summary>
		public static List<string> FeaturesDeclined()
		{
			var result = new List<string>();
			foreach (KeyValuePair<string, string> offer in ParseCsvMap(_localOptions?.FeatureOffersCsv))
			{
				if (offer.Value.StartsWith("never", StringComparison.Ordinal))
				{
					result.Add(offer.Key);
				}
			}
			return result;
		}

		public static string WhatsNewSeenVersion
		{
			get { return _localOptions?.WhatsNewSeenVersion ?? ""; }
			set
			{
				if (_localOptions == null)
				{
					return;
				}
				_localOptions.WhatsNewSeenVersion = value ?? "";
				SaveOptions();
			}
		}

		public static long LastFeatureOfferUnix => _localOptions?.LastFeatureOfferUnix ?? 0L;

		/// <summary>
		/// Parses the shared "key=value;key=value" format with ordinal keys. A null or empty string
		/// gives an empty map, items with no key are skipped, and a later duplicate key overwrites
		/// an earlier one.
		/// </summary>
		private static Dictionary<string, string> ParseCsvMap(string csv)
		{
			var result = new Dictionary<string, string>(StringComparer.Ordinal);
			if (string.IsNullOrEmpty(csv))
			{
				return result;
			}
			foreach (string item in csv.Split(';'))
			{
				if (string.IsNullOrEmpty(item))
				{
					continue;
				}
				int equalsIndex = item.IndexOf('=');
				if (equalsIndex > 0)
				{
					result[item.Substring(0, equalsIndex)] = item.Substring(equalsIndex + 1);
				}
			}
			return result;
		}

		/// <summary>
		/// Inverse of ParseCsvMap. Keys come out in the dictionary's enumeration order.
		/// </summary>
		private static string JoinCsvMap(Dictionary<string, string> map)
		{
			var parts = new List<string>(map.Count);
			foreach (KeyValuePair<string, string> entry in map)
			{
				parts.Add(entry.Key + "=" + entry.Value);
			}
			return string.Join(";", parts);
		}

		/// <summary>
		/// Same format as ParseCsvMap, but it reads GuidanceGatesCsv directly, so it needs
		/// _localOptions to be loaded.
		/// </summary>
		private static Dictionary<string, string> ParseGuidanceGates()
		{
			var result = new Dictionary<string, string>();
			string csv = _localOptions.GuidanceGatesCsv;
			if (string.IsNullOrEmpty(csv))
			{
				return result;
			}
			foreach (string item in csv.Split(';'))
			{
				if (string.IsNullOrEmpty(item))
				{
					continue;
				}
				int equalsIndex = item.IndexOf('=');
				if (equalsIndex > 0)
				{
					result[item.Substring(0, equalsIndex)] = item.Substring(equalsIndex + 1);
				}
			}
			return result;
		}

		/// <summary>
		/// Saves and raises AiConnectionEnabledChanged only when the value actually changes.
		/// </summary>
		public static bool OptAiConnectionEnabled
		{
			get { return _localOptions.AiConnectionEnabled; }
			set
			{
				if (_localOptions.AiConnectionEnabled == value)
				{
					return;
				}
				_localOptions.AiConnectionEnabled = value;
				SaveOptions();
				AiConnectionEnabledChanged?.Invoke(null, EventArgs.Empty);
			}
		}

		public static event EventHandler<EventArgs> AiConnectionEnabledChanged;

		/// <summary>
		/// False for the signed-out user and after guidance was dismissed. Any recorded gate
		/// outcome counts as evidence of a new user. Otherwise the answer comes from
		/// UserOwnsNoSpheres.
		/// </summary>
		public static bool IsLikelyNewUser
		{
			get
			{
				if (UserInfo == null || UserInfo.Id == "default")
				{
					return false;
				}
				if (_localOptions.GuidanceDismissedAll)
				{
					return false;
				}
				if (!string.IsNullOrEmpty(_localOptions.GuidanceGatesCsv))
				{
					return true;
				}
				return UserOwnsNoSpheres;
			}
		}

		/// <summary>
		/// True when guidance is not dismissed and either some gate outcome is recorded or a
		/// signed-in user owns no spheres. The last step uses IsLikelyNewUser, which repeats the
		/// first two checks before it tests ownership.
		/// </summary>
		public static bool OnboardingTeachingCohort
		{
			get
			{
				if (_localOptions.GuidanceDismissedAll)
				{
					return false;
				}
				if (!string.IsNullOrEmpty(_localOptions.GuidanceGatesCsv))
				{
					return true;
				}
				return IsLikelyNewUser;
			}
		}

		/// <summary>
		/// Without an explicit choice, the AI collaborator defaults on for likely new users and off
		/// for everyone else.
		/// </summary>
		public static bool AiCollaboratorEffectivelyEnabled
		{
			get
			{
				if (!_localOptions.AiCollaboratorChoiceMade)
				{
					return IsLikelyNewUser;
				}
				return _localOptions.AiCollaboratorEnabled;
			}
		}

		public static bool AiCollaboratorChoiceMade => _localOptions.AiCollaboratorChoiceMade;

		public static void RecordAiCollaboratorChoice(bool enabled)
		{
			_localOptions.AiCollaboratorEnabled = enabled;
			_localOptions.AiCollaboratorChoiceMade = true;
			SaveOptions();
		}

		public static event EventHandler<EventArgs> SoundDisabledChanged;

		public static bool OptOpenInFullScreen
		{
			get { return _localOptions.OpenInFullScreen; }
			set
			{
				_localOptions.OpenInFullScreen = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowLinkSphere
		{
			get { return _localOptions.ShowLinkSpheres; }
			set
			{
				_localOptions.ShowLinkSpheres = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowEmbedSphere
		{
			get { return _localOptions.ShowEmbedSpheres; }
			set
			{
				_localOptions.ShowEmbedSpheres = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowArrangementsTab
		{
			get { return _localOptions.ShowArrangementsTab; }
			set
			{
				_localOptions.ShowArrangementsTab = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowHistoryTab
		{
			get { return _localOptions.ShowHistoryTab; }
			set
			{
				_localOptions.ShowHistoryTab = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowPresentMode
		{
			get { return _localOptions.ShowPresentMode; }
			set
			{
				_localOptions.ShowPresentMode = value;
				SaveOptions();
			}
		}

		public static bool UserOptionShowExploreMode
		{
			get { return _localOptions.ShowExploreMode; }
			set
			{
				_localOptions.ShowExploreMode = value;
				SaveOptions();
			}
		}

		public static bool OptShowCategoriesTab
		{
			get { return _localOptions.ShowCategoriesTab; }
			set
			{
				_localOptions.ShowCategoriesTab = value;
				SaveOptions();
			}
		}

		public static bool OptShowPicturesTab
		{
			get { return _localOptions.ShowPicturesTab; }
			set
			{
				_localOptions.ShowPicturesTab = value;
				SaveOptions();
			}
		}

		public static bool OptShowThemesTab
		{
			get { return _localOptions.ShowThemesTab; }
			set
			{
				_localOptions.ShowThemesTab = value;
				SaveOptions();
			}
		}

		public static bool OptHidePathsTab
		{
			get { return _localOptions.HidePathsTab; }
			set
			{
				_localOptions.HidePathsTab = value;
				SaveOptions();
			}
		}

		public static bool OptMomentumDisabled
		{
			get { return _localOptions != null && _localOptions.MomentumDisabled; }
			set
			{
				_localOptions.MomentumDisabled = value;
				SaveOptions();
			}
		}

		public static bool OptHideTsHelp
		{
			get { return _localOptions.HideTsHelp; }
			set
			{
				_localOptions.HideTsHelp = value;
				SaveOptions();
			}
		}

		/// <summary>
		/// Throws if _metadataState is null. InitializeWasmDefaults or a load through
		/// SwitchMetadataPath must run first.
		/// </summary>
		public static CloudClient.UserInfo UserInfo => _metadataState.Info;

		public static IDictionary<long, Organization> Orgs => _metadataState.Orgs;

		/// <summary>
		/// With no paid organisation membership, the server's AllowedSphereSync flag decides. With
		/// one or more, the listed account types may sync their own spheres, and other account
		/// types may sync only while grace is active.
		/// </summary>
		internal static bool OwnSphereSyncFrom(SphereList sphereList)
		{
			if (sphereList.JoinedPaidOrgCount == 0)
			{
				return sphereList.AllowedSphereSync;
			}
			string accountType = sphereList.AccountType;
			if (accountType == "Subscriber" || accountType == "Trial" || accountType == "Beta" || accountType == "Elvevik")
			{
				return true;
			}
			return sphereList.GraceActive;
		}

		internal static List<string> CloudSharedPictureList => _metadataState.CloudSharedPictureList;

		internal static string CloudSharedPictureCursor => _metadataState.CloudSharedPictureCursor;

		internal static List<string> CloudUserPictureList => _metadataState.CloudUserPictureList;

		internal static string CloudUserPictureCursor => _metadataState.CloudUserPictureCursor;

		internal static string AppId { get; private set; }

		internal static List<long> SphereOrderIDs => _metadataState.SphereOrderIDs;

		internal static string SphereOrderIDsCursor { get; private set; }

		internal static IDictionary<string, NameChange> NameOverlay => _metadataState.NameOverlay;

		internal static IDictionary<string, CreateDeleteChange> CreateOverlay => _metadataState.CreateOverlay;

		internal static IDictionary<string, CreateDeleteChange> DeleteOverlay => _metadataState.DeleteOverlay;

		internal static IDictionary<string, KeyValuePair<bool, long>> ArchiveOverlay => _metadataState.ArchiveOverlay;

		internal static IDictionary<string, KeyValuePair<bool, long>> PublicOverlay => _metadataState.PublicOverlay;

		internal static IDictionary<string, KeyValuePair<bool, long>> FavoriteOverlay => _metadataState.FavoriteOverlay;

		internal static IDictionary<string, long> AddToOrgOverlay => _metadataState.AddToOrgOverlay;

		internal static IDictionary<string, CreateDeleteChange> PictureCreateOverlay => _metadataState.PictureCreateOverlay;

		internal static IDictionary<string, CreateDeleteChange> PictureDeleteOverlay => _metadataState.PictureDeleteOverlay;

		internal static IDictionary<string, NameChange> PictureRenameOverlay => _metadataState.PictureRenameOverlay;

		internal static IDictionary<string, ListString> LinkAddOverlay => _metadataState.LinkAddOverlay;

		internal static IDictionary<string, ListString> LinkRemoveOverlay => _metadataState.LinkRemoveOverlay;

		/// <summary>
		/// Keys are local sphere ids whose content has changes not yet synced. The bool value is
		/// not read in this class.
		/// </summary>
		internal static IDictionary<string, bool> ChangedSpheres => _metadataState.ChangedSpheres;

		internal static IDictionary<string, bool> ConflictedSpheres => _metadataState.ConflictedSpheres;

		public static bool IsSphereChangedPendingCloudSync(string sphereId)
		{
			return _metadataState.ChangedSpheres.ContainsKey(sphereId);
		}

		internal static ulong CloudOwnedSpheresEstimate => _metadataState.Info.OwnedSphereCount;

		internal static ulong CloudMaximumSpheresEstimate => _metadataState.Info.MaximumSphereCount;

		public static event EventHandler<EventArgs> TripsChanged;

		public static int GetChangedSphereCount()
		{
			return ChangedSpheres.Count;
		}

		/// <summary>
		/// Counts overlay entries, not distinct spheres. A sphere that is both renamed and archived
		/// counts twice.
		/// </summary>
		public static int GetOtherChangeCount()
		{
			return NameOverlay.Count + CreateOverlay.Count + DeleteOverlay.Count + ArchiveOverlay.Count + PublicOverlay.Count
				   + FavoriteOverlay.Count + AddToOrgOverlay.Count + PictureCreateOverlay.Count + PictureDeleteOverlay.Count
				   + PictureRenameOverlay.Count + LinkAddOverlay.Count + LinkRemoveOverlay.Count;
		}

		public static event EventHandler<SphereListUpdateEventArgs> Updated;
		public static event EventHandler<SphereUpdateEventArgs> CloudSphereChanged;
		public static event EventHandler<EventArgs> UpdatedPictures;
		public static event EventHandler<EventArgs> CacheUpdated;

		/// <summary>
		/// The sphere cache uses the shared IO task factory. The picture cache gets its own
		/// scheduler limited to four concurrent tasks. The sync-retry hooks start once the
		/// delegates and caches exist.
		/// </summary>
		public static void Initialize(Action<Action> invokeDelegate, Action<Exception> crashHandler, string cacheRootDir)
		{
			CacheManager = new CacheManager(MeltetixIoTaskScheduler.TaskFactory, invokeDelegate, crashHandler, cacheRootDir);
			PictureCacheFileManager = new PictureCacheFileManager(new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(4, null)), cacheRootDir);
			InvokeDelegate = invokeDelegate;
			PictureOperations.StartSyncRetries();
			SphereDataOperations.StartSyncRetries();
			SphereEditingOperations.StartKeepaliveTimer();
			SphereMetadataOperations.StartSyncRetries();
			UserDataOperations.StartSyncRetries();
			StartTripSyncRetries();
		}

		/// <summary>
		/// Fills only missing pieces. The default UserInfo has Id "default", which many checks
		/// treat as signed out. No files are read.
		/// </summary>
		public static void InitializeWasmDefaults()
		{
			if (_localOptions == null)
			{
				_localOptions = new LocalOptions();
			}
			if (_metadataState == null)
			{
				_metadataState = new MetadataState { Info = new CloudClient.UserInfo { Id = "default" } };
			}
		}

		/// <summary>
		/// Starts a fresh session for a browser-hosted user without loading files from disk. It
		/// then requests the sphere list.
		/// </summary>
		public static void WasmLogin(string appId, string userId, Action<Action> invokeDelegate)
		{
			_currentUserId = userId;
			AppId = appId;
			SessionGuid = Guid.NewGuid();
			OwnSphereListConfirmedThisSession = false;
			InvokeDelegate = invokeDelegate;
			Update(null, false);
		}

		/// <summary>
		/// Order matters: the outgoing user's files are written to the old paths before the paths
		/// are replaced, and the session state is reset before any new request goes out. Resetting
		/// the _updating flags lets a new update start even if the previous user's request is still
		/// in flight.
		/// </summary>
		public static void SwitchMetadataPath(string appId, string userId, string metadataDir)
		{
			if (!string.IsNullOrEmpty(_metadataPath))
			{
				Save();
			}
			if (!string.IsNullOrEmpty(_localOptionsPath))
			{
				SaveOptions();
			}
			if (!string.IsNullOrEmpty(_catSetsPath))
			{
				SaveCategorySets();
			}
			if (!string.IsNullOrEmpty(_themesPath))
			{
				SaveThemes();
			}
			if (!string.IsNullOrEmpty(_tripsPath))
			{
				SaveTrips();
			}
			if (!string.IsNullOrEmpty(_editedTripsPath))
			{
				SaveEditedTrips();
			}
			if (!string.IsNullOrEmpty(_transactionsPath))
			{
				SaveTransactions();
			}

			// The old paths are captured so the default-user merge below can read the old data and
			// then delete its files.
			string previousUserId = _currentUserId;
			string oldMetadataPath = _metadataPath;
			string oldTripsPath = _tripsPath;
			char separator = Path.DirectorySeparatorChar;
			_localOptionsPath = metadataDir + separator + "local_options";
			_metadataPath = metadataDir + separator + "metadata";
			_catSetsPath = metadataDir + separator + "category_sets";
			_themesPath = metadataDir + separator + "themes";
			_tripsPath = metadataDir + separator + "trips";
			_editedTripsPath = metadataDir + separator + "edited_trips";
			_transactionsPath = metadataDir + separator + "transaction";
			_currentUserId = userId;
			SessionGuid = Guid.NewGuid();
			OwnSphereListConfirmedThisSession = false;
			SpherePermissionOperations.SpherePermissions.Clear();
			SpherePermissionOperations.SphereSharingCodes.Clear();
			SphereOrderIDsCursor = "";
			CreateAttempts.Clear();
			SphereMetadataOperations.LogoutReset();
			_updating = false;
			_updatingWithoutCache = false;
			_updatingUserPictureList = false;
			_extendingUserPictureList = false;
			AppId = appId;

			// Signing in from the default user merges that user's metadata, trips, themes and
			// category sets into the new account, then clears the default user's cache. Any other
			// switch loads the new user's files as they are.
			if (previousUserId == "default" && _currentUserId != "default")
			{
				CacheManager.SetCurrentUser(userId, true);
				PictureCacheFileManager.SetCurrentUser(userId, true);
				Load(userId, true, oldMetadataPath);
				LoadOptions();
				LoadThemes(true);
				LoadTrips(true, oldTripsPath);
				RefreshPublicTripsList();
				LoadCategorySets(true);
				CacheManager.ClearDefaultUser();
				PictureCacheFileManager.ClearDefaultUser();
				LoadTransactions();
				Save();
			}
			else
			{
				// With an empty metadata path nothing is loaded and the existing state is kept.
				if (!string.IsNullOrEmpty(_metadataPath))
				{
					Load(userId, false, null);
					LoadOptions();
					LoadThemes(false);
					LoadTrips(false, null);
					RefreshPublicTripsList();
					LoadCategorySets(false);
					LoadTransactions();
				}
				CacheManager.SetCurrentUser(userId, false);
				PictureCacheFileManager.SetCurrentUser(userId, false);
				Save();
			}

			// Replays pending creations and content changes into the cache manager so it knows
			// about spheres that exist only locally.
			foreach (string sphereId in _metadataState.CreateOverlay.Keys)
			{
				CacheManager.CreateSphere(sphereId);
			}
			foreach (string sphereId in _metadataState.ChangedSpheres.Keys)
			{
				CacheManager.RecordSphereChanged(sphereId);
			}

			// The connectivity handler stays attached across user switches, so it is added only
			// the first time.
			if (!_attachedUpdateErrorHandler)
			{
				ConnectivityNotifier.ConnectionCheckNeeded += HandleConnectionCheckNeeded;
				_attachedUpdateErrorHandler = true;
			}

			// Raised with null arguments so listeners redraw from the loaded state before any
			// cloud data arrives.
			Updated?.Invoke(null, null);
			Update(null, false);
			UpdatePictureList(null, false);
			UpdatePictureList(null, true);

			// Arms the five-minute refresh. The timer object is created once and reused on later
			// switches.
			if (_updateTimer == null)
			{
				_updateTimer = new Timer(300000) { AutoReset = false };
				_updateTimer.Elapsed += UpdateTimer;
				_updateTimer.Enabled = true;
			}
			else
			{
				_updateTimer.Interval = 300000;
				_updateTimer.Enabled = true;
			}

			// Mapping cleanup waits until earlier cache operations finish, then runs on the UI
			// thread. It is skipped if another switch changed the session in the meantime.
			Guid ourSessionGuid = SessionGuid;
			CacheManager.RunOncePreviousOpsDone(() =>
			{
				InvokeDelegate(() =>
				{
					if (SessionGuid == ourSessionGuid)
					{
						CleanMappings();
					}
				});
			});
		}

		public static void ClearBetaInvites()
		{
			UserInfo.AvailableBetaInvites = 0L;
			Save();
		}

		/// <summary>
		/// Does not save when the count is already zero, so the value never goes below zero from
		/// here.
		/// </summary>
		public static void DecrementBetaInvites()
		{
			if (UserInfo.AvailableBetaInvites > 0L)
			{
				UserInfo.AvailableBetaInvites--;
				Save();
			}
		}

		/// <summary>
		/// Sphere picture lists are pruned first so PictureSphereList holds only cached spheres
		/// before picture mappings are judged. Link lists are pruned before sphere ids for the same
		/// reason. The picture file cache is told which pictures to keep even if no mapping
		/// changed.
		/// </summary>
		private static void CleanMappings()
		{
			bool changed = CleanMappings_SpherePictureIDs();
			changed |= CleanMappings_PictureIDs(out List<string> neededPictureIds);
			changed |= CleanMappings_SphereLinkIDs();
			changed |= CleanMappings_SphereIDs();
			if (changed)
			{
				Save();
			}
			PictureCacheFileManager.DropForgottenPictures(neededPictureIds);
		}

		/// <summary>
		/// Clears picture lists of spheres that are no longer in the local cache. Clearing goes
		/// through SetSpherePictureIds so the reverse PictureSphereList entries are removed as
		/// well.
		/// </summary>
		private static bool CleanMappings_SpherePictureIDs()
		{
			bool changed = false;
			var toClear = new List<string>();
			foreach (string sphereId in _metadataState.SpherePictureList.Keys)
			{
				if (!CacheManager.Has(sphereId))
				{
					toClear.Add(sphereId);
					changed = true;
				}
			}
			foreach (string sphereId in toClear)
			{
				SetSpherePictureIds(sphereId, new List<string>());
			}
			return changed;
		}

		/// <summary>
		/// A picture mapping is kept if a cached sphere uses it, if it is the canonical local id
		/// for a cloud picture still listed, if a picture overlay is pending, or if a category set
		/// references it. Every other mapping is dropped. Kept ids are returned for the file cache.
		/// </summary>
		private static bool CleanMappings_PictureIDs(out List<string> neededPictureIds)
		{
			bool changed = false;
			var toDrop = new List<string>();
			neededPictureIds = new List<string>();
			foreach (KeyValuePair<string, string> mapping in _metadataState.PictureIdToCloudPictureId)
			{
				if (_metadataState.PictureSphereList.ContainsKey(mapping.Key))
				{
					neededPictureIds.Add(mapping.Key);
					continue;
				}
				// Several local ids can map to one cloud picture, and the reverse map holds one of
				// them. A listed cloud picture keeps only that canonical local id through this
				// rule.
				if (_metadataState.CloudPictureIdToPictureId[mapping.Value] == mapping.Key
					&& (_metadataState.CloudUserPictureList.Contains(mapping.Value) || _metadataState.CloudSharedPictureList.Contains(mapping.Value)))
				{
					neededPictureIds.Add(mapping.Key);
					continue;
				}
				if (_metadataState.PictureCreateOverlay.ContainsKey(mapping.Key)
					|| _metadataState.PictureRenameOverlay.ContainsKey(mapping.Key)
					|| _metadataState.PictureDeleteOverlay.ContainsKey(mapping.Key))
				{
					neededPictureIds.Add(mapping.Key);
					continue;
				}
				bool usedByCategory = false;
				foreach (SerializableCategorySet categorySet in CategorySets)
				{
					foreach (SerializableCategory category in categorySet.Categories)
					{
						if (category.PictureId == mapping.Key)
						{
							neededPictureIds.Add(mapping.Key);
							usedByCategory = true;
							break;
						}
					}
					if (usedByCategory)
					{
						break;
					}
				}
				if (!usedByCategory)
				{
					toDrop.Add(mapping.Key);
					changed = true;
				}
			}
			foreach (string pictureId in toDrop)
			{
				DropPictureMapping(pictureId);
			}
			return changed;
		}

		/// <summary>
		/// Same pruning as for picture lists, applied to the link lists of spheres missing from the
		/// cache.
		/// </summary>
		private static bool CleanMappings_SphereLinkIDs()
		{
			bool changed = false;
			var toClear = new List<string>();
			foreach (string sphereId in _metadataState.SphereLinkList.Keys)
			{
				if (!CacheManager.Has(sphereId))
				{
					toClear.Add(sphereId);
					changed = true;
				}
			}
			foreach (string sphereId in toClear)
			{
				SetSphereLinkIds(sphereId, new List<string>());
			}
			return changed;
		}

		/// <summary>
		/// A sphere id mapping is dropped only when nothing refers to it: not cached, not a link
		/// target, not in the cloud order, and free of every sphere overlay checked here.
		/// </summary>
		private static bool CleanMappings_SphereIDs()
		{
			bool changed = false;
			var toDrop = new List<string>();
			foreach (KeyValuePair<string, long> mapping in _metadataState.SphereIdToCloudId)
			{
				if (!CacheManager.Has(mapping.Key)
					&& !_metadataState.LinkSphereList.ContainsKey(mapping.Key)
					&& !_metadataState.SphereOrderIDs.Contains(mapping.Value)
					&& !_metadataState.ArchiveOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.CreateOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.DeleteOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.FavoriteOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.LinkAddOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.LinkRemoveOverlay.ContainsKey(mapping.Key)
					&& !_metadataState.NameOverlay.ContainsKey(mapping.Key))
				{
					toDrop.Add(mapping.Key);
					changed = true;
				}
			}
			foreach (string sphereId in toDrop)
			{
				DropSphereMapping(sphereId);
			}
			return changed;
		}

		/// <summary>
		/// When the dropped local id is the canonical one in the reverse map, another local id that
		/// maps to the same cloud picture is promoted. If there is none, the reverse entry is
		/// removed.
		/// </summary>
		private static void DropPictureMapping(string pictureId)
		{
			string cloudPictureId = _metadataState.PictureIdToCloudPictureId[pictureId];
			if (_metadataState.CloudPictureIdToPictureId[cloudPictureId] == pictureId)
			{
				bool remapped = false;
				foreach (KeyValuePair<string, string> mapping in _metadataState.PictureIdToCloudPictureId)
				{
					if (mapping.Key != pictureId && mapping.Value == cloudPictureId)
					{
						_metadataState.CloudPictureIdToPictureId[cloudPictureId] = mapping.Key;
						remapped = true;
						break;
					}
				}
				if (!remapped)
				{
					_metadataState.CloudPictureIdToPictureId.Remove(cloudPictureId);
				}
			}
			_metadataState.PictureIdToCloudPictureId.Remove(pictureId);
		}

		/// <summary>
		/// Clears the sphere's overlays, blacklist entry, cloud record and both id maps. The cloud
		/// id is read first because the maps are removed last.
		/// </summary>
		private static void DropSphereMapping(string sphereId)
		{
			long cloudId = GetCloudIdFromSphereId(sphereId);
			HandleSphereDeleteComplete(sphereId);
			_metadataState.SphereBlacklist.Remove(cloudId);
			_metadataState.Spheres.Remove(cloudId);
			_metadataState.SphereIdToCloudId.Remove(sphereId);
			_metadataState.CloudIdToSphereId.Remove(cloudId);
		}

		/// <summary>
		/// Callback-less calls are deduplicated: one is skipped while another runs, unless it asks
		/// for ignoreCache and the running one did not. Example: during a normal refresh,
		/// Update(null,true) still proceeds and marks _updatingWithoutCache. Calls with a callback
		/// always send a request.
		/// </summary>
		public static void Update(CompletionCallback callback, bool ignoreCache)
		{
			if (_updating && callback == null && (!ignoreCache || _updatingWithoutCache))
			{
				return;
			}

			// The signed-out user gets status 0 through the callback and no request is sent.
			if (_currentUserId == "default")
			{
				InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
				return;
			}

			// The timer is paused during the request. Each response path below decides whether and
			// when to re-arm it.
			if (_updateTimer != null)
			{
				_updateTimer.Enabled = false;
			}

			Guid requestSessionGuid = SessionGuid;
			// Runs on the network thread. Only deserialization happens here; a parse failure is
			// reported as status 0, the same as a connection failure.
			Auth.RequestCallback onResponse = (code, data, newAttemptCount) =>
			{
				SphereList sphereList = null;
				if (code == HttpStatusCode.OK)
				{
					try
					{
						sphereList = CloudSerializationManager.Deserialize<SphereList>(data);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Exception deserialising SphereList: " + ex);
						code = (HttpStatusCode)0;
					}
				}

				InvokeDelegate(() =>
				{
					// A reply from an earlier session must not touch the new user's state. Its
					// callback gets BadGateway.
					if (SessionGuid != requestSessionGuid)
					{
						callback?.Invoke(HttpStatusCode.BadGateway, null);
						return;
					}

					ConnectivityNotifier.CheckingConnection = false;
					// Only a callback-less request of the same cache mode releases the dedupe
					// flags, so a callback request cannot release a running background refresh.
					if (callback == null && _updatingWithoutCache == ignoreCache)
					{
						_updating = false;
						_updatingWithoutCache = false;
					}

					if (code != HttpStatusCode.OK)
					{
						if (_updateTimer != null)
						{
							// Status 0 or 500 retries after 30 seconds. Any other failure except
							// 401 waits the normal five minutes. After 401 the timer stays off.
							switch (code)
							{
								case (HttpStatusCode)0:
								case HttpStatusCode.InternalServerError:
									_updateTimer.Interval = 30000;
									_updateTimer.Enabled = true;
									break;
								case HttpStatusCode.Unauthorized:
									break;
								default:
									_updateTimer.Interval = 300000;
									_updateTimer.Enabled = true;
									break;
							}
						}
						ConnectivityNotifier.ConnectionUpdateGood = false;
						callback?.Invoke(code, null);
						return;
					}

					if (sphereList == null)
					{
						DebugBreak.TryBreak();
						_updateTimer.Interval = 30000;
						_updateTimer.Enabled = true;
						callback?.Invoke(HttpStatusCode.InternalServerError, null);
						return;
					}

					ConnectivityNotifier.ConnectionUpdateGood = true;
					if (_updateTimer != null)
					{
						_updateTimer.Interval = 300000;
						_updateTimer.Enabled = true;
					}
					bool fullData = false;
					// On the first load, or when the server marks the client's log position as
					// outdated, the cloud records and blacklist are rebuilt from scratch. fullData
					// then tells HandleUpdate to add spheres directly without fetching
					// permissions.
					if (_metadataState.Info == null || sphereList.Outdated)
					{
						_metadataState.Spheres = new ThreadLockedDictionary<long, Sphere>();
						_metadataState.Spheres.LockThread();
						_metadataState.SphereBlacklist = new ThreadLockedDictionary<long, bool>();
						_metadataState.SphereBlacklist.LockThread();
						fullData = true;
					}

					CloudClient.UserInfo previousInfo = _metadataState.Info;
					// UserInfo is rebuilt on every update. The single-organisation option keeps a
					// local change that the server has not yet confirmed. A paid organisation
					// membership turns on picture search, sphere sync and trips sync.
					_metadataState.Info = new CloudClient.UserInfo
					{
						AccountType = sphereList.AccountType,
						Id = sphereList.UserId,
						Email = sphereList.Email,
						LifetimeId = sphereList.LifetimeID,
						MaximumSphereCount = sphereList.MaximumSphereCount,
						OwnedSphereCount = sphereList.OwnedSphereCount,
						OwnedOrgCount = sphereList.OwnedOrgCount,
						JoinedOrgCount = sphereList.JoinedOrgCount,
						PromptedForImprovementProgramme = sphereList.Options.PromptedForImprovementProgramme == 2,
						OptionInImprovementProgramme = sphereList.Options.InImprovementProgramme,
						OptionSingleOrgMode = previousInfo != null && previousInfo.OptionSingleOrgModeChanged
							? previousInfo.OptionSingleOrgMode
							: sphereList.Options.SingleOrgMode == 2,
						OptionSingleOrgModeChanged = previousInfo != null && previousInfo.OptionSingleOrgModeChanged,
						Subscriber = sphereList.Subscriber,
						SubscriptionExpiryUnix = sphereList.SubscriptionExpiry,
						AllowedPictureSearch = sphereList.AllowedPictureSearch || sphereList.JoinedPaidOrgCount != 0,
						AllowedSphereSharing = sphereList.AllowedSphereSharing,
						AllowedSphereSync = sphereList.AllowedSphereSync || sphereList.JoinedPaidOrgCount != 0,
						OwnSphereSync = OwnSphereSyncFrom(sphereList),
						AllowedTripsSync = sphereList.AllowedTripsSync || sphereList.JoinedPaidOrgCount != 0,
						AvailableBetaInvites = sphereList.AvailableBetaInvites,
						FacebookConnected = sphereList.FacebookConnected,
						GraceActive = sphereList.GraceActive,
						GraceExpiryUnix = sphereList.GraceExpiry,
						TrialActive = sphereList.TrialActive,
						TrialEndUnix = sphereList.TrialExpiry,
						SubscriptionAutorenews = sphereList.SubscriptionAutorenews
					};

					// Single-organisation mode applies only to users in exactly one organisation,
					// so it is switched off otherwise.
					if (UserInfo.JoinedOrgCount != 1)
					{
						UserInfo.OptionSingleOrgMode = false;
						UserInfo.OptionSingleOrgModeChanged = false;
					}

					// Clamped because the counts are unsigned. Example: maximum 10 and owned 7
					// give 3; owned 12 gives 0 rather than wrapping around.
					_metadataState.availableCount = sphereList.OwnedSphereCount >= sphereList.MaximumSphereCount
						? 0
						: sphereList.MaximumSphereCount - sphereList.OwnedSphereCount;
					_metadataState.SphereLogPosition = sphereList.LogPosition;
					_metadataState.LastCloudServiceTime = sphereList.CloudTime;
					// The offset is the server's CloudTime minus local Unix seconds at receipt.
					// Example: cloud 1000 and local 990 give 10.
					_metadataState.LastCloudServiceTimeOffset = sphereList.CloudTime - GetChangeTime();

					// Indexes this page's spheres by cloud id. Dictionary.Add throws if the list
					// repeats an id.
					var newSpheres = new Dictionary<long, Sphere>();
					foreach (Sphere sphere in sphereList.Spheres)
					{
						newSpheres.Add(sphere.Id, sphere);
					}

					// Ids reported as updated replace the stored record when they appear in this
					// page's spheres. Ids that do not appear are handled as deleted in the cloud.
					if (sphereList.UpdatedSpheres != null)
					{
						foreach (long updatedId in sphereList.UpdatedSpheres)
						{
							if (newSpheres.TryGetValue(updatedId, out Sphere updated))
							{
								_metadataState.SphereBlacklist.Remove(updated.Id);
								_metadataState.Spheres.Remove(updated.Id);
								_metadataState.Spheres.Add(updated.Id, updated);
								SphereMetadataOperations.CheckForRedundantOverlays(GetSphereIdFromCloudId(updated.Id));
							}
							else
							{
								HandleSphereCloudDelete(updatedId, false);
							}
						}
					}

					// The organisation list is replaced wholesale on every page.
					_metadataState.Orgs.Clear();
					foreach (Organization org in sphereList.Orgs)
					{
						_metadataState.Orgs.Add(org.Id, org);
					}

					// When the server's log is not finished, another request continues from the
					// new log position with the same callback. HandleUpdate and the Updated event
					// run only for the final page.
					if (!sphereList.LogFinished)
					{
						Update(callback, ignoreCache);
						return;
					}

					HandleUpdate(sphereList, fullData, newSpheres);
					Updated?.Invoke(null, new SphereListUpdateEventArgs(sphereList));
					callback?.Invoke(code, null);
				});
			};

			// The first request (no UserInfo yet) sends no query, which gives the server no log
			// position to continue from. Later requests send the lifetime id and log position.
			var uri = new StringBuilder("user/spheres");
			if (_metadataState.Info != null)
			{
				uri.Append("?lifetime_id=" + _metadataState.Info.LifetimeId);
				uri.Append("&log_position=" + _metadataState.SphereLogPosition.ToString());
				uri.Append("&ignore_cache=" + (ignoreCache ? "true" : "false"));
			}

			if (callback == null)
			{
				_updating = true;
				if (ignoreCache)
				{
					_updatingWithoutCache = true;
				}
			}

			Auth.Request(HttpMethod.Get, uri.ToString(), null, 1, onResponse, false, false);
		}

		/// <summary>
		/// Returns a new lightweight view on each call. The view reads the shared state lazily, so
		/// holding it does not freeze its values.
		/// </summary>
		public static ISphereMetadataProvider Get(string id)
		{
			return new SphereMetadata(id);
		}

		/// <summary>
		/// Signals the event after all previously queued cache operations have completed.
		/// </summary>
		public static ManualResetEvent WaitToShutdown()
		{
			var shutdownWaitEvent = new ManualResetEvent(false);
			CacheManager.RunOncePreviousOpsDone(() => shutdownWaitEvent.Set());
			return shutdownWaitEvent;
		}

		internal static SphereMetadata GetInternal(string id)
		{
			return new SphereMetadata(id);
		}

		/// <summary>
		/// True for local-only spheres (no cloud id) and for mapped spheres whose cloud record is
		/// loaded.
		/// </summary>
		public static bool HasCloudDetails(string id)
		{
			SphereMetadata metadata = GetInternal(id);
			return metadata.CloudId == 0 || metadata.CloudSphere != null;
		}

		/// <summary>
		/// Ignored unless the user is in exactly one organisation. The change is flagged so the
		/// next Update keeps it, and it is pushed to the server.
		/// </summary>
		public static void SetSingleOrgMode(bool value)
		{
			if (UserInfo.JoinedOrgCount != 1)
			{
				return;
			}
			UserInfo.OptionSingleOrgMode = value;
			UserInfo.OptionSingleOrgModeChanged = true;
			Save();
			UserDataOperations.UserOptionsSync();
		}

		/// <summary>
		/// A create overlay takes precedence over a delete overlay. Example: an id present in both
		/// reports true. Otherwise a cloud record must exist for the mapped id.
		/// </summary>
		public static bool Has(string id)
		{
			if (_metadataState.CreateOverlay.ContainsKey(id))
			{
				return true;
			}
			if (_metadataState.DeleteOverlay.ContainsKey(id))
			{
				return false;
			}
			return _metadataState.Spheres.ContainsKey(GetCloudIdFromSphereId(id));
		}

		/// <summary>
		/// Answers from local state when possible, so callers always get the answer through
		/// InvokeDelegate. It goes to the cloud only for mapped ids without a record; unmapped
		/// unknown ids get NotFound.
		/// </summary>
		public static void CanLoad(string id, CompletionCallback callback)
		{
			if (_metadataState.CreateOverlay.ContainsKey(id))
			{
				InvokeDelegate(() => callback?.Invoke(HttpStatusCode.OK, null));
				return;
			}
			if (_metadataState.DeleteOverlay.ContainsKey(id))
			{
				InvokeDelegate(() => callback?.Invoke(HttpStatusCode.NotFound, null));
				return;
			}
			if (Has(id))
			{
				InvokeDelegate(() => callback?.Invoke(HttpStatusCode.OK, null));
				return;
			}
			if (GetCloudIdFromSphereId(id) != 0)
			{
				RetrieveMetadata(id, null, (code, data) => callback?.Invoke(code, null), false, false);
				return;
			}
			InvokeDelegate(() => callback?.Invoke(HttpStatusCode.NotFound, null));
		}

		/// <summary>
		/// The shared flag selects the user list or the list shared with the user. Each list has
		/// its own guard, cursor, lifetime id and log position. One call per list runs at a time,
		/// and a second call returns without invoking its callback.
		/// </summary>
		internal static void UpdatePictureList(CompletionCallback callback, bool shared)
		{
			if (!shared && _updatingUserPictureList || shared && _updatingSharedPictureList)
			{
				return;
			}

			if (_currentUserId == "default")
			{
				InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
				return;
			}

			Guid requestSessionGuid = SessionGuid;
			Auth.RequestCallback onResponse = (code, data, newAttemptCount) =>
			{
				PictureListResults pictureList = null;
				if (code == HttpStatusCode.OK)
				{
					try
					{
						pictureList = CloudSerializationManager.Deserialize<PictureListResults>(data);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error deserialising PictureListResults: " + ex);
						code = (HttpStatusCode)0;
					}
				}

				InvokeDelegate(() =>
				{
					// Stale replies get BadGateway and leave this session's in-progress flags
					// alone.
					if (SessionGuid != requestSessionGuid)
					{
						callback?.Invoke(HttpStatusCode.BadGateway, null);
						return;
					}

					if (shared)
					{
						_updatingSharedPictureList = false;
					}
					else
					{
						_updatingUserPictureList = false;
					}

					if (code != HttpStatusCode.OK)
					{
						// Gone makes the request start over: the cursor for that list is cleared
						// and the same callback is passed to the new request.
						if (code == HttpStatusCode.Gone)
						{
							if (shared)
							{
								_metadataState.CloudSharedPictureCursor = "";
							}
							else
							{
								_metadataState.CloudUserPictureCursor = "";
							}
							UpdatePictureList(callback, shared);
							return;
						}
						callback?.Invoke(code, null);
						return;
					}

					if (pictureList == null)
					{
						DebugBreak.TryBreak();
						callback?.Invoke(HttpStatusCode.InternalServerError, null);
						return;
					}

					// A first load (no lifetime id) or an outdated log position clears that list,
					// its names and its cursor, and issues a new list guid so in-flight
					// ExtendPictures replies are discarded.
					bool reset = false;
					if (shared)
					{
						if (string.IsNullOrEmpty(_metadataState.CloudSharedPictureLifetimeId) || pictureList.Outdated)
						{
							_metadataState.CloudSharedPictureCursor = "";
							_metadataState.CloudSharedPictureNames = new ThreadLockedDictionary<string, string>();
							_metadataState.CloudSharedPictureNames.LockThread();
							_metadataState.CloudSharedPictureList.Clear();
							_cloudSharedPictureListGuid = Guid.NewGuid();
							_extendingSharedPictureList = false;
							reset = true;
						}
					}
					else if (string.IsNullOrEmpty(_metadataState.CloudUserPictureLifetimeId) || pictureList.Outdated)
					{
						_metadataState.CloudUserPictureCursor = "";
						_metadataState.CloudUserPictureNames = new ThreadLockedDictionary<string, string>();
						_metadataState.CloudUserPictureNames.LockThread();
						_metadataState.CloudUserPictureList.Clear();
						_cloudUserPictureListGuid = Guid.NewGuid();
						_extendingUserPictureList = false;
						reset = true;
					}

					if (shared)
					{
						_metadataState.CloudSharedPictureLifetimeId = pictureList.LifetimeID;
						_metadataState.CloudSharedPictureLogPosition = pictureList.PictureLogPosition;
					}
					else
					{
						_metadataState.CloudUserPictureLifetimeId = pictureList.LifetimeID;
						_metadataState.CloudUserPictureLogPosition = pictureList.PictureLogPosition;
					}

					// The continue cursor is taken from this reply only after a reset. An
					// incremental reply keeps any paging cursor already stored.
					if (reset)
					{
						if (shared)
						{
							_metadataState.CloudSharedPictureCursor = pictureList.ContinueCursor;
						}
						else
						{
							_metadataState.CloudUserPictureCursor = pictureList.ContinueCursor;
						}
					}

					// Items in this reply go first, in server order, followed by earlier ids not
					// in the reply. Example: existing [a,b,c] and new [d,b] give [d,b,a,c].
					if (pictureList.PictureListItems.Count > 0)
					{
						if (shared)
						{
							var newList = new ListString(_metadataState.CloudSharedPictureList.Count + pictureList.PictureListItems.Count);
							foreach (PictureListResult item in pictureList.PictureListItems)
							{
								newList.Add(item.PictureEntityID);
								_metadataState.CloudSharedPictureNames[item.PictureEntityID] = item.Name;
							}
							foreach (string existing in _metadataState.CloudSharedPictureList)
							{
								if (!newList.Contains(existing))
								{
									newList.Add(existing);
								}
							}
							_metadataState.CloudSharedPictureList = newList;
						}
						else
						{
							var newList = new ListString(_metadataState.CloudUserPictureList.Count + pictureList.PictureListItems.Count);
							foreach (PictureListResult item in pictureList.PictureListItems)
							{
								newList.Add(item.PictureEntityID);
								_metadataState.CloudUserPictureNames[item.PictureEntityID] = item.Name;
							}
							foreach (string existing in _metadataState.CloudUserPictureList)
							{
								if (!newList.Contains(existing))
								{
									newList.Add(existing);
								}
							}
							_metadataState.CloudUserPictureList = newList;
						}
					}

					// Deleted entries are trimmed to their first two '/'-separated segments before
					// the lookup. Example: "u/p/3" removes "u/p".
					foreach (string deleted in pictureList.DeletedPictures)
					{
						string[] parts = deleted.Split('/');
						string cloudPictureId = parts[0] + "/" + parts[1];
						if (shared)
						{
							_metadataState.CloudSharedPictureList.Remove(cloudPictureId);
							_metadataState.CloudSharedPictureNames.Remove(cloudPictureId);
						}
						else
						{
							_metadataState.CloudUserPictureList.Remove(cloudPictureId);
							_metadataState.CloudUserPictureNames.Remove(cloudPictureId);
						}
					}

					// Saving, regenerating lists and notifying happen only when something changed
					// or the list was reset.
					if (pictureList.PictureListItems.Count > 0 || pictureList.DeletedPictures.Count > 0 || reset)
					{
						Save();
						PictureListGenerator.RegenerateRemoteLists();
						UpdatedPictures?.Invoke(null, EventArgs.Empty);
					}

					// While the reply leaves a cursor, the remaining pages are fetched through
					// ExtendPictures.
					if (!string.IsNullOrEmpty(shared ? _metadataState.CloudSharedPictureCursor : _metadataState.CloudUserPictureCursor))
					{
						ExtendPictures(shared);
					}

					callback?.Invoke(code, null);
				});
			};

			var uri = new StringBuilder("picture/list");
			uri.Append("?shared=" + (shared ? "true" : "false"));
			if (shared)
			{
				if (!string.IsNullOrEmpty(_metadataState.CloudSharedPictureLifetimeId))
				{
					uri.Append("&lifetime_id=" + _metadataState.CloudSharedPictureLifetimeId);
					uri.Append("&log_position=" + _metadataState.CloudSharedPictureLogPosition.ToString());
				}
			}
			else if (!string.IsNullOrEmpty(_metadataState.CloudUserPictureLifetimeId))
			{
				uri.Append("&lifetime_id=" + _metadataState.CloudUserPictureLifetimeId);
				uri.Append("&log_position=" + _metadataState.CloudUserPictureLogPosition.ToString());
			}

			if (shared)
			{
				_updatingSharedPictureList = true;
			}
			else
			{
				_updatingUserPictureList = true;
			}

			Auth.Request(HttpMethod.Get, uri.ToString(), null, 1, onResponse, false, false);
		}

		/// <summary>
		/// Fetches the next page for one list using the stored cursor. It chains itself until the
		/// cursor is empty. It does nothing while a page for that list is in flight, when there is
		/// no cursor, or for the signed-out user.
		/// </summary>
		internal static void ExtendPictures(bool shared)
		{
			if (!shared && _extendingUserPictureList || shared && _extendingSharedPictureList)
			{
				return;
			}
			if (!shared && string.IsNullOrEmpty(_metadataState.CloudUserPictureCursor) || shared && string.IsNullOrEmpty(_metadataState.CloudSharedPictureCursor))
			{
				return;
			}
			if (_currentUserId == "default")
			{
				return;
			}

			Guid requestSessionGuid = SessionGuid;
			Guid requestPictureListGuid = shared ? _cloudSharedPictureListGuid : _cloudUserPictureListGuid;
			Auth.RequestCallback onResponse = (code, data, newAttemptCount) =>
			{
				PictureListResults pictureList = null;
				if (code == HttpStatusCode.OK)
				{
					try
					{
						pictureList = CloudSerializationManager.Deserialize<PictureListResults>(data);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error deserialising PictureListResults: " + ex);
						code = (HttpStatusCode)0;
					}
				}

				InvokeDelegate(() =>
				{
					if (SessionGuid != requestSessionGuid)
					{
						return;
					}
					// A reset since this request was sent makes the page obsolete. The in-progress
					// flag was already cleared by the reset.
					if ((shared ? _cloudSharedPictureListGuid : _cloudUserPictureListGuid) != requestPictureListGuid)
					{
						return;
					}

					if (shared)
					{
						_extendingSharedPictureList = false;
					}
					else
					{
						_extendingUserPictureList = false;
					}

					if (code != HttpStatusCode.OK)
					{
						// Gone clears the cursor and starts a fresh list update. Other failures
						// only end this page chain.
						if (code == HttpStatusCode.Gone)
						{
							if (shared)
							{
								_metadataState.CloudSharedPictureCursor = "";
							}
							else
							{
								_metadataState.CloudUserPictureCursor = "";
							}
							UpdatePictureList(null, shared);
						}
						return;
					}

					if (pictureList == null)
					{
						DebugBreak.TryBreak();
						return;
					}

					if (shared)
					{
						_metadataState.CloudSharedPictureCursor = pictureList.ContinueCursor;
					}
					else
					{
						_metadataState.CloudUserPictureCursor = pictureList.ContinueCursor;
					}

					// Appends only ids not yet listed, and does not overwrite names already known,
					// so newer names from UpdatePictureList are kept.
					foreach (PictureListResult item in pictureList.PictureListItems)
					{
						if (shared)
						{
							if (!_metadataState.CloudSharedPictureList.Contains(item.PictureEntityID))
							{
								_metadataState.CloudSharedPictureList.Add(item.PictureEntityID);
							}
							if (!_metadataState.CloudSharedPictureNames.ContainsKey(item.PictureEntityID))
							{
								_metadataState.CloudSharedPictureNames[item.PictureEntityID] = item.Name;
							}
						}
						else
						{
							if (!_metadataState.CloudUserPictureList.Contains(item.PictureEntityID))
							{
								_metadataState.CloudUserPictureList.Add(item.PictureEntityID);
							}
							if (!_metadataState.CloudUserPictureNames.ContainsKey(item.PictureEntityID))
							{
								_metadataState.CloudUserPictureNames[item.PictureEntityID] = item.Name;
							}
						}
					}

					Save();
					PictureListGenerator.RegenerateRemoteLists();
					UpdatedPictures?.Invoke(null, EventArgs.Empty);

					if (!string.IsNullOrEmpty(shared ? _metadataState.CloudSharedPictureCursor : _metadataState.CloudUserPictureCursor))
					{
						ExtendPictures(shared);
					}
				});
			};

			var uri = new StringBuilder("picture/list");
			uri.Append("?shared=" + (shared ? "true" : "false"));
			uri.Append("&cursor=" + (shared ? _metadataState.CloudSharedPictureCursor : _metadataState.CloudUserPictureCursor));

			if (shared)
			{
				_extendingSharedPictureList = true;
			}
			else
			{
				_extendingUserPictureList = true;
			}

			Auth.Request(HttpMethod.Get, uri.ToString(), null, 1, onResponse, false, false);
		}

		/// <summary>
		/// Returns the cached sphere with the greatest visit time. Null when no sphere has a visit
		/// time above zero.
		/// </summary>
		public static string GetLastVisitedSphere()
		{
			long latest = 0L;
			string result = null;
			foreach (string sphereId in CacheManager.GetLocalSphereList())
			{
				long visited = CacheManager.GetTimeVisited(sphereId);
				if (visited > latest)
				{
					latest = visited;
					result = sphereId;
				}
			}
			return result;
		}

		/// <summary>
		/// Precedence: a pending rename, then the user list's name, then the shared list's name,
		/// else "".
		/// </summary>
		public static string GetPictureName(string pictureId)
		{
			string name = "";
			if (_metadataState.PictureRenameOverlay.TryGetValue(pictureId, out NameChange rename))
			{
				return rename.NewName;
			}
			string cloudPictureId = GetCloudPictureIdFromPictureId(pictureId);
			if (!string.IsNullOrEmpty(cloudPictureId)
				&& !_metadataState.CloudUserPictureNames.TryGetValue(cloudPictureId, out name)
				&& !_metadataState.CloudSharedPictureNames.TryGetValue(cloudPictureId, out name))
			{
				name = "";
			}
			return name;
		}

		/// <summary>
		/// Consults only the user list's names. If a cloud id exists but has no name, the failed
		/// TryGetValue sets the result to null rather than "".
		/// </summary>
		internal static string GetCloudPictureName(string pictureId)
		{
			string name = "";
			string cloudPictureId = GetCloudPictureIdFromPictureId(pictureId);
			if (!string.IsNullOrEmpty(cloudPictureId))
			{
				_metadataState.CloudUserPictureNames.TryGetValue(cloudPictureId, out name);
			}
			return name;
		}

		/// <summary>
		/// Moves the picture to the front of the user list, so the most recently renamed picture
		/// sorts first.
		/// </summary>
		internal static void SetCloudPictureName(string pictureId, string name)
		{
			string cloudPictureId = GetCloudPictureIdFromPictureId(pictureId);
			if (!string.IsNullOrEmpty(cloudPictureId))
			{
				_metadataState.CloudUserPictureNames[cloudPictureId] = name;
				_metadataState.CloudUserPictureList.Remove(cloudPictureId);
				_metadataState.CloudUserPictureList.Insert(0, cloudPictureId);
				Save();
				PictureListGenerator.RegenerateRemoteLists();
				UpdatedPictures?.Invoke(null, EventArgs.Empty);
			}
		}

		public static long GetCloudIdFromSphereId(string sphereId)
		{
			_metadataState.SphereIdToCloudId.TryGetValue(sphereId, out long cloudId);
			return cloudId;
		}

		/// <summary>
		/// Never returns null for a known cloud id. An unmapped cloud id gets a local id, either
		/// the one recorded for a pending creation or a new random one, and the mapping is stored
		/// permanently until CleanMappings_SphereIDs removes it.
		/// </summary>
		public static string GetSphereIdFromCloudId(long cloudId)
		{
			if (!_metadataState.CloudIdToSphereId.TryGetValue(cloudId, out string sphereId))
			{
				if (!CreateAttempts.TryGetValue(cloudId, out sphereId))
				{
					sphereId = NewLocalId();
				}
				else
				{
					string createdSphereId = sphereId;
					// The creation event is deferred to the UI thread, so it fires after the
					// mapping below is stored.
					InvokeDelegate(() => SphereMetadataOperations.RaiseCloudCreation(createdSphereId));
				}
				CreateCloudIdMapping(cloudId, sphereId);
			}
			return sphereId;
		}

		internal static string GetCloudPictureIdFromPictureId(string pictureId)
		{
			_metadataState.PictureIdToCloudPictureId.TryGetValue(pictureId, out string cloudPictureId);
			return cloudPictureId;
		}

		/// <summary>
		/// Like GetSphereIdFromCloudId, an unknown cloud picture id gets a new local id and a
		/// stored mapping.
		/// </summary>
		internal static string GetPictureIdFromCloudPictureId(string cloudPictureId)
		{
			if (!_metadataState.CloudPictureIdToPictureId.TryGetValue(cloudPictureId, out string pictureId))
			{
				pictureId = NewLocalId();
				CreateCloudPictureIdMapping(cloudPictureId, pictureId);
			}
			return pictureId;
		}

		/// <summary>
		/// The mapping is created before the record so that the Get(sphereId) call in the
		/// initializer resolves. Because the record is not in Spheres yet, Public comes from the
		/// overlay. The new sphere goes to the front of the order.
		/// </summary>
		internal static void CreateCloudSphere(long cloudId, string sphereId, string name, long org)
		{
			CreateCloudIdMapping(cloudId, sphereId);
			var sphere = new Sphere
			{
				Id = cloudId,
				Name = name,
				Public = Get(sphereId).Public, // as the create request sent it
				Owner = "",
				canCopy = true,
				canEdit = true,
				TimeCreated = (ulong)GetChangeTime(),
				Organization = org
			};
			_metadataState.Spheres.Add(sphere.Id, sphere);
			_metadataState.SphereOrderIDs.Insert(0, cloudId);
		}

		internal static void CreateCloudPicture(string cloudPictureId, string pictureId, string name)
		{
			CreateCloudPictureIdMapping(cloudPictureId, pictureId);
			_metadataState.CloudUserPictureNames[cloudPictureId] = name;
			_metadataState.CloudUserPictureList.Remove(cloudPictureId);
			_metadataState.CloudUserPictureList.Insert(0, cloudPictureId);
			Save();
			PictureListGenerator.RegenerateRemoteLists();
			UpdatedPictures?.Invoke(null, EventArgs.Empty);
		}

		/// <summary>
		/// Both directions are added under one lock, the same one MapTle and
		/// HandleSphereCloudDelete take. Dictionary.Add throws if either id is already mapped.
		/// </summary>
		private static void CreateCloudIdMapping(long cloudId, string sphereId)
		{
			lock (_metadataState.SphereIdToCloudId)
			{
				_metadataState.CloudIdToSphereId.Add(cloudId, sphereId);
				_metadataState.SphereIdToCloudId.Add(sphereId, cloudId);
			}
		}

		/// <summary>
		/// The reverse map keeps the first local id registered for a cloud picture. Later local ids
		/// only get a forward entry.
		/// </summary>
		private static void CreateCloudPictureIdMapping(string cloudPictureId, string pictureId)
		{
			lock (_metadataState.PictureIdToCloudPictureId)
			{
				if (!_metadataState.CloudPictureIdToPictureId.ContainsKey(cloudPictureId))
				{
					_metadataState.CloudPictureIdToPictureId.Add(cloudPictureId, pictureId);
				}
				_metadataState.PictureIdToCloudPictureId.Add(pictureId, cloudPictureId);
			}
		}

		/// <summary>
		/// Fetches metadata for every step sphere and network sphere not yet known. The callback
		/// fires once: on the first failure, or when the outstanding count returns to zero.
		/// Example: two missing spheres, then two OK replies fire OK on the second. The final check
		/// handles journeys with nothing to fetch.
		/// </summary>
		public static void RetrieveMetadataForJourney(Trip trip, CompletionCallback callback)
		{
			int retrievalCount = 0;
			bool callbackRun = false;
			Action<HttpStatusCode> checkCallback = error =>
			{
				if (callbackRun)
				{
					return;
				}
				if (error != HttpStatusCode.OK || retrievalCount == 0)
				{
					callbackRun = true;
					callback?.Invoke(error, null);
				}
			};

			foreach (TripStep step in trip.TripSteps)
			{
				if (!Has(step.SphereId))
				{
					retrievalCount++;
					RetrieveMetadata(step.SphereId, null, (code, data) =>
					{
						retrievalCount--;
						checkCallback(code);
					}, true, false);
				}
				if (!string.IsNullOrEmpty(step.NetworkSphereId) && !Has(step.NetworkSphereId))
				{
					retrievalCount++;
					RetrieveMetadata(step.NetworkSphereId, null, (code, data) =>
					{
						retrievalCount--;
						checkCallback(code);
					}, true, false);
				}
			}

			checkCallback(HttpStatusCode.OK);
		}

		/// <summary>
		/// Without a sharing code, blacklisted spheres fail locally with 403 unless
		/// overrideBlacklist is set, and already-known spheres (or creations not yet synced) answer
		/// OK without a request unless forceUpdate is set. With a sharing code, those shortcuts are
		/// bypassed.
		/// </summary>
		internal static void RetrieveMetadata(string sphereId, string sharingCode, CompletionCallback callback, bool overrideBlacklist, bool forceUpdate)
		{
			long cloudId = GetCloudIdFromSphereId(sphereId);
			if (string.IsNullOrEmpty(sharingCode))
			{
				if (!overrideBlacklist && _metadataState.SphereBlacklist.ContainsKey(cloudId))
				{
					InvokeDelegate(() => callback?.Invoke(HttpStatusCode.Forbidden, null));
					return;
				}
				if (!forceUpdate)
				{
					if (cloudId != 0)
					{
						if (_metadataState.Spheres.TryGetValue(cloudId, out Sphere _))
						{
							InvokeDelegate(() =>
							{
								Trace.WriteLine("Retrieving metadata for ID " + sphereId + " but already have it, returning...");
								callback?.Invoke(HttpStatusCode.OK, new SphereMetadata(sphereId));
							});
							return;
						}
					}
					else if (CreateOverlay.ContainsKey(sphereId))
					{
						InvokeDelegate(() =>
						{
							Trace.WriteLine("Retrieving metadata for ID " + sphereId + " whose creation we haven't synced yet, returning...");
							callback?.Invoke(HttpStatusCode.OK, new SphereMetadata(sphereId));
						});
						return;
					}
				}
			}

			// Only spheres with a cloud id can be fetched. A local-only id that passed the checks
			// above is NotFound.
			if (cloudId == 0)
			{
				InvokeDelegate(() => callback?.Invoke(HttpStatusCode.NotFound, null));
				return;
			}

			string uri = "sphere/get_metadata?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture)
						 + (!string.IsNullOrEmpty(sharingCode) ? "&sharing_code=" + Uri.EscapeDataString(sharingCode) : "");
			Auth.Request(HttpMethod.Get, uri, null, 1, (code, data, newAttemptCount) =>
			{
				if (code != HttpStatusCode.OK)
				{
					InvokeDelegate(() =>
					{
						// A 403 blacklists the cloud id so later calls fail locally. A 404 is
						// handled as a cloud delete.
						if (code == HttpStatusCode.Forbidden && !_metadataState.SphereBlacklist.ContainsKey(cloudId))
						{
							_metadataState.SphereBlacklist.Add(cloudId, true);
						}
						if (code == HttpStatusCode.NotFound)
						{
							HandleSphereCloudDelete(cloudId, false);
						}
						callback?.Invoke(code, null);
					});
					return;
				}

				Sphere sphere;
				try
				{
					sphere = CloudSerializationManager.Deserialize<Sphere>(data);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error deserialising Sphere: " + ex);
					InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
					return;
				}

				// A successful fetch removes the blacklist entry and replaces any stored record.
				// CloudSphereChanged carries the local id.
				InvokeDelegate(() =>
				{
					_metadataState.SphereBlacklist.Remove(sphere.Id);
					_metadataState.Spheres[sphere.Id] = sphere;
					string localId = GetSphereIdFromCloudId(sphere.Id);
					SphereMetadataOperations.CheckForRedundantOverlays(GetSphereIdFromCloudId(sphere.Id));
					Save();
					SphereListGenerator.RegenerateRemoteLists();
					CloudSphereChanged?.Invoke(null, new SphereUpdateEventArgs(localId));
					callback?.Invoke(code, new SphereMetadata(sphereId));
				});
			}, true, false);
		}

		/// <summary>
		/// Unlike most methods here, the callback runs directly on the network callback's thread,
		/// not through InvokeDelegate, and a missing cloud id is reported synchronously with status
		/// 0.
		/// </summary>
		internal static void RetrievePictureName(string pictureId, CompletionCallback callback)
		{
			string cloudPictureId = GetCloudPictureIdFromPictureId(pictureId);
			if (string.IsNullOrEmpty(cloudPictureId))
			{
				callback((HttpStatusCode)0, null);
				return;
			}

			string uri = "picture/get_name?pictureID=" + Uri.EscapeDataString(cloudPictureId);
			Auth.Request(HttpMethod.Get, uri, null, 1, (code, data, newAttemptCount) =>
			{
				if (code != HttpStatusCode.OK)
				{
					if (code == HttpStatusCode.NotFound)
					{
						HandlePictureCloudDelete(cloudPictureId);
					}
					callback(code, null);
					return;
				}

				// The response body is read as plain text and stored only when no name is known
				// yet.
				if (!_metadataState.CloudUserPictureNames.ContainsKey(cloudPictureId))
				{
					_metadataState.CloudUserPictureNames.Add(cloudPictureId, new StreamReader(data).ReadToEnd());
					PictureOperations.CheckForRedundantOverlays(GetPictureIdFromCloudPictureId(cloudPictureId));
				}
				Save();
				PictureListGenerator.RegenerateRemoteLists();
				callback(code, null);
			}, true, true);
		}

		/// <summary>
		/// Uses the caller's cursor if given, otherwise the stored sphere-order cursor. With
		/// neither, it reports status 0.
		/// </summary>
		internal static void Extend(string existingCursor, CompletionCallback callback)
		{
			if (existingCursor == null && SphereOrderIDsCursor == null)
			{
				InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
				return;
			}

			Auth.Request(HttpMethod.Get, "user/spheres_extend?cursor=" + (existingCursor ?? SphereOrderIDsCursor), null, 1, (code, data, newAttemptCount) =>
			{
				if (code != HttpStatusCode.OK)
				{
					InvokeDelegate(() => callback?.Invoke(code, null));
					return;
				}

				SphereListExtension listExtension;
				try
				{
					listExtension = CloudSerializationManager.Deserialize<SphereListExtension>(data);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error deserialising SphereListExtension: " + ex);
					InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
					return;
				}

				InvokeDelegate(() =>
				{
					// Existing records are kept and only their TimeLastSaved moves forward. The
					// extension list handed to the callback has those existing objects put in
					// place of the received copies.
					for (int i = 0; i < listExtension.Spheres.Count; i++)
					{
						Sphere received = listExtension.Spheres[i];
						if (_metadataState.Spheres.ContainsKey(received.Id))
						{
							Sphere existing = _metadataState.Spheres[received.Id];
							if (received.TimeLastSaved > existing.TimeLastSaved)
							{
								existing.TimeLastSaved = received.TimeLastSaved;
							}
							listExtension.Spheres[i] = existing;
						}
						else
						{
							_metadataState.Spheres.Add(received.Id, received);
							SphereMetadataOperations.CheckForRedundantOverlays(GetSphereIdFromCloudId(received.Id));
						}
					}
					Save();
					CloudSphereChanged?.Invoke(null, new SphereUpdateEventArgs(null));
					callback?.Invoke(code, listExtension);
				});
			}, true, false);
		}

		internal static void HandleSphereLocalDelete(string sphereId)
		{
			CacheManager?.RemoveSphere(sphereId);
			SphereListGenerator.RegenerateRemoteLists();
		}

		/// <summary>
		/// Blacklists the cloud id and removes its record and order position. With deleted false
		/// the id mapping survives, so the local id stays the same if the sphere reappears. With
		/// deleted true both map entries are removed under the mapping lock.
		/// </summary>
		internal static void HandleSphereCloudDelete(long cloudId, bool deleted)
		{
			string sphereId = GetSphereIdFromCloudId(cloudId);
			HandleSphereLocalDelete(sphereId);
			_metadataState.SphereOrderIDs.Remove(cloudId);
			if (!_metadataState.SphereBlacklist.ContainsKey(cloudId))
			{
				_metadataState.SphereBlacklist.Add(cloudId, true);
			}
			if (_metadataState.Spheres.ContainsKey(cloudId))
			{
				_metadataState.Spheres.Remove(cloudId);
			}
			if (deleted)
			{
				lock (_metadataState.SphereIdToCloudId)
				{
					_metadataState.CloudIdToSphereId.Remove(cloudId);
					_metadataState.SphereIdToCloudId.Remove(sphereId);
				}
			}
			HandleSphereDeleteComplete(sphereId);
		}

		/// <summary>
		/// Removes the cloud picture from the user list and removes every local id that mapped to
		/// it, then clears the pending overlays of those ids.
		/// </summary>
		internal static void HandlePictureCloudDelete(string cloudPictureId)
		{
			_metadataState.CloudUserPictureList.Remove(cloudPictureId);
			_metadataState.CloudUserPictureNames.Remove(cloudPictureId);
			var removedPictureIds = new List<string>();
			lock (_metadataState.PictureIdToCloudPictureId)
			{
				_metadataState.CloudPictureIdToPictureId.Remove(cloudPictureId);
				foreach (KeyValuePair<string, string> mapping in new List<KeyValuePair<string, string>>(_metadataState.PictureIdToCloudPictureId))
				{
					if (mapping.Value == cloudPictureId)
					{
						_metadataState.PictureIdToCloudPictureId.Remove(mapping.Key);
						removedPictureIds.Add(mapping.Key);
					}
				}
			}
			foreach (string pictureId in removedPictureIds)
			{
				HandlePictureDeleteComplete(pictureId);
			}
			PictureListGenerator.RegenerateRemoteLists();
		}

		/// <summary>
		/// Link overlays are symmetric: if A's pending list names B, then B's names A. The loops
		/// rely on that when they index the partner's list, and they drop lists that become empty.
		/// </summary>
		internal static void HandleSphereDeleteComplete(string sphereId)
		{
			_metadataState.CreateOverlay.Remove(sphereId);
			_metadataState.DeleteOverlay.Remove(sphereId);
			_metadataState.NameOverlay.Remove(sphereId);
			_metadataState.ArchiveOverlay.Remove(sphereId);
			_metadataState.FavoriteOverlay.Remove(sphereId);

			_metadataState.LinkAddOverlay.TryGetValue(sphereId, out ListString linksAdded);
			if (linksAdded != null)
			{
				_metadataState.LinkAddOverlay.Remove(sphereId);
				foreach (string otherId in linksAdded)
				{
					ListString otherLinks = _metadataState.LinkAddOverlay[otherId];
					otherLinks.Remove(sphereId);
					if (otherLinks.Count == 0)
					{
						_metadataState.LinkAddOverlay.Remove(otherId);
					}
				}
			}

			_metadataState.LinkRemoveOverlay.TryGetValue(sphereId, out ListString linksRemoved);
			if (linksRemoved != null)
			{
				_metadataState.LinkRemoveOverlay.Remove(sphereId);
				foreach (string otherId in linksRemoved)
				{
					ListString otherLinks = _metadataState.LinkRemoveOverlay[otherId];
					otherLinks.Remove(sphereId);
					if (otherLinks.Count == 0)
					{
						_metadataState.LinkRemoveOverlay.Remove(otherId);
					}
				}
			}

			_metadataState.ChangedSpheres.Remove(sphereId);
			_metadataState.ConflictedSpheres.Remove(sphereId);
		}

		/// <summary>
		/// Removes the pending link from both sides. Returns true if either side held it.
		/// </summary>
		internal static bool RemoveLinkAddOverlay(string firstSphereId, string secondSphereId)
		{
			bool removed = false;
			_metadataState.LinkAddOverlay.TryGetValue(firstSphereId, out ListString links);
			if (links != null)
			{
				if (links.Remove(secondSphereId))
				{
					removed = true;
				}
				if (links.Count == 0)
				{
					_metadataState.LinkAddOverlay.Remove(firstSphereId);
				}
			}
			_metadataState.LinkAddOverlay.TryGetValue(secondSphereId, out links);
			if (links != null)
			{
				if (links.Remove(firstSphereId))
				{
					removed = true;
				}
				if (links.Count == 0)
				{
					_metadataState.LinkAddOverlay.Remove(secondSphereId);
				}
			}
			return removed;
		}

		/// <summary>
		/// Same symmetric removal as RemoveLinkAddOverlay, for pending link removals.
		/// </summary>
		internal static void RemoveLinkRemoveOverlay(string firstSphereId, string secondSphereId)
		{
			_metadataState.LinkRemoveOverlay.TryGetValue(firstSphereId, out ListString links);
			if (links != null)
			{
				links.Remove(secondSphereId);
				if (links.Count == 0)
				{
					_metadataState.LinkRemoveOverlay.Remove(firstSphereId);
				}
			}
			_metadataState.LinkRemoveOverlay.TryGetValue(secondSphereId, out links);
			if (links != null)
			{
				links.Remove(firstSphereId);
				if (links.Count == 0)
				{
					_metadataState.LinkRemoveOverlay.Remove(secondSphereId);
				}
			}
		}

		internal static void RemoveChangedSphere(string sphereId)
		{
			ChangedSpheres.Remove(sphereId);
			ConflictedSpheres.Remove(sphereId);
		}

		internal static void HandlePictureDeleteComplete(string pictureId)
		{
			_metadataState.PictureCreateOverlay.Remove(pictureId);
			_metadataState.PictureDeleteOverlay.Remove(pictureId);
			_metadataState.PictureRenameOverlay.Remove(pictureId);
		}

		/// <summary>
		/// Serializes the whole MetadataState and hands the bytes to the cache manager, which
		/// writes them to the metadata path. The buffer is reset afterwards for the next writer.
		/// </summary>
		internal static void Save()
		{
			CloudSerializationManager.Serialize(WriteBuffer, _metadataState);
			byte[] data = WriteBuffer.ToArray();
			CacheManager.SaveMetadataFile(_metadataPath, data);
			WriteBuffer.Position = 0L;
			WriteBuffer.SetLength(0L);
		}

		/// <summary>
		/// The flag is cleared before the event is raised, so a change made during a handler queues
		/// another event instead of being lost.
		/// </summary>
		internal static void RaiseCacheChangedOnMainThread()
		{
			if (!_raisingCacheUpdated)
			{
				_raisingCacheUpdated = true;
				InvokeDelegate(() =>
				{
					_raisingCacheUpdated = false;
					Thread.MemoryBarrier();
					CacheUpdated?.Invoke(null, EventArgs.Empty);
				});
			}
		}

		/// <summary>
		/// Whole seconds since the Unix epoch in UTC; fractions are truncated.
		/// </summary>
		internal static long GetChangeTime()
		{
			return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
		}

		internal static long GetLastCloudTime()
		{
			return _metadataState.LastCloudServiceTime;
		}

		internal static long GetCloudTimeOffset()
		{
			return _metadataState.LastCloudServiceTimeOffset;
		}

		/// <summary>
		/// Rewrites a thoughts document in place between local ids and cloud ids. Returns false,
		/// with earlier items already converted, when a picture cannot be mapped to the cloud yet.
		/// To the cloud, a link with any unmapped part is removed; from the cloud, ids that do not
		/// parse as numbers are left unchanged.
		/// </summary>
		internal static bool MapThoughts(ThoughtsReader thoughts, string localSphereId, bool toCloud)
		{
			long cloudId = GetCloudIdFromSphereId(localSphereId);

			// Iterates over a copy because unmapped links are removed from the live list during
			// the loop.
			foreach (SerializableLinkLocation link in new List<SerializableLinkLocation>(thoughts.LinkLocations))
			{
				if (LinkLocation.TrySplitIdParts(link.Id, out List<string> parts))
				{
					if (toCloud)
					{
						var mapped = new List<string>(parts.Count);
						bool unmapped = false;
						foreach (string part in parts)
						{
							long partCloudId = GetCloudIdFromSphereId(part);
							if (partCloudId == 0)
							{
								unmapped = true;
								break;
							}
							mapped.Add(partCloudId.ToString(CultureInfo.InvariantCulture));
						}
						if (unmapped)
						{
							thoughts.LinkLocations.Remove(link);
						}
						else
						{
							link.Id = LinkLocation.ComposeIdParts(mapped);
						}
					}
					else
					{
						try
						{
							var mapped = new List<string>(parts.Count);
							foreach (string part in parts)
							{
								mapped.Add(GetSphereIdFromCloudId(long.Parse(part)));
							}
							link.Id = LinkLocation.ComposeIdParts(mapped);
						}
						catch
						{
						}
					}
				}
				else if (toCloud)
				{
					long linkCloudId = GetCloudIdFromSphereId(link.Id);
					if (linkCloudId == 0)
					{
						thoughts.LinkLocations.Remove(link);
					}
					else
					{
						link.Id = linkCloudId.ToString(CultureInfo.InvariantCulture);
					}
				}
				else
				{
					try
					{
						link.Id = GetSphereIdFromCloudId(long.Parse(link.Id));
					}
					catch
					{
					}
				}
			}

			foreach (SerializableMeltetix meltetix in thoughts.Thorts)
			{
				if (!string.IsNullOrEmpty(meltetix.LinkedDocument))
				{
					string converted = SphereMetadataOperations.ConvertHyperlink(meltetix.LinkedDocument, !toCloud);
					meltetix.LinkedDocument = converted ?? "";
				}

				if (!string.IsNullOrEmpty(meltetix.UncategorizedPictureId))
				{
					// Picture ids containing '/' are treated as already in cloud form, so each
					// direction converts only ids in the other form.
					if (toCloud && !meltetix.UncategorizedPictureId.Contains("/"))
					{
						string cloudPictureId = GetCloudPictureIdFromPictureId(meltetix.UncategorizedPictureId);
						// A picture still awaiting cloud creation aborts the mapping so it can be
						// retried later. An unmapped picture that is not pending creation is
						// cleared instead.
						if (string.IsNullOrEmpty(cloudPictureId))
						{
							if (PictureCreateOverlay.ContainsKey(meltetix.UncategorizedPictureId))
							{
								return false;
							}
							cloudPictureId = "";
						}
						meltetix.UncategorizedPictureId = cloudPictureId;
					}
					else if (!toCloud && meltetix.UncategorizedPictureId.Contains("/"))
					{
						meltetix.UncategorizedPictureId = GetPictureIdFromCloudPictureId(meltetix.UncategorizedPictureId);
					}
				}

				foreach (SerializableAppliedCategorySet applied in meltetix.AppliedCategorySets)
				{
					applied.Guid = MapCatGuid(localSphereId, cloudId, toCloud, applied.Guid);
					if (applied.Value?.Selected != null)
					{
						applied.Value.Selected.Guid = MapCatGuid(localSphereId, cloudId, toCloud, applied.Value.Selected.Guid);
					}
				}
			}

			foreach (KeyValuePair<Guid, SerializableArrangement> arrangement in thoughts.Arrangements)
			{
				foreach (SerializableMeltetixGroup group in arrangement.Value.Groups)
				{
					if (group.AppliedCategorySets == null)
					{
						continue;
					}
					foreach (SerializableAppliedCategorySet applied in group.AppliedCategorySets)
					{
						applied.Guid = MapCatGuid(localSphereId, cloudId, toCloud, applied.Guid);
						if (applied.Value?.Selected != null)
						{
							applied.Value.Selected.Guid = MapCatGuid(localSphereId, cloudId, toCloud, applied.Value.Selected.Guid);
						}
					}
				}
			}

			// A category picture with no cloud id aborts the mapping. Unlike the uncategorized
			// picture above, it is never cleared.
			foreach (SerializableCategorySet categorySet in thoughts.CategorySets)
			{
				categorySet.Guid = MapCatGuid(localSphereId, cloudId, toCloud, categorySet.Guid);
				categorySet.DefaultCategory = MapCatGuid(localSphereId, cloudId, toCloud, categorySet.DefaultCategory);
				foreach (SerializableCategory category in categorySet.Categories)
				{
					category.Guid = MapCatGuid(localSphereId, cloudId, toCloud, category.Guid);
					if (string.IsNullOrEmpty(category.PictureId))
					{
						continue;
					}
					if (toCloud && !category.PictureId.Contains("/"))
					{
						string cloudPictureId = GetCloudPictureIdFromPictureId(category.PictureId);
						if (string.IsNullOrEmpty(cloudPictureId))
						{
							return false;
						}
						category.PictureId = cloudPictureId;
					}
					else if (!toCloud && category.PictureId.Contains("/"))
					{
						category.PictureId = GetPictureIdFromCloudPictureId(category.PictureId);
					}
				}
			}

			thoughts.CurrentCategorySet = MapCatGuid(localSphereId, cloudId, toCloud, thoughts.CurrentCategorySet);
			return true;
		}

		/// <summary>
		/// Takes the sphere mapping lock, then the picture mapping lock, so the mappings cannot
		/// change while an entry is rewritten.
		/// </summary>
		internal static bool MapTle(TransactionLogEntry tle, string sphereId, bool toCloud)
		{
			lock (_metadataState.SphereIdToCloudId)
			{
				lock (_metadataState.PictureIdToCloudPictureId)
				{
					return MapTleInternal(tle, sphereId, toCloud);
				}
			}
		}

		/// <summary>
		/// Category GUIDs are scoped to a sphere: the local sphere id on the device, the cloud id
		/// in decimal in the cloud. Mapping from the cloud with a known cloud id also passes "0" as
		/// an alternate source space.
		/// </summary>
		internal static Guid MapCatGuid(string localSphereId, long cloudId, bool toCloud, Guid guid)
		{
			string fromSpace = toCloud ? localSphereId : cloudId.ToString();
			string toSpace = toCloud ? cloudId.ToString() : localSphereId;
			string alternateSpace = !toCloud && cloudId != 0 ? "0" : null;
			return CategoryIdSpace.Move(guid, toSpace, fromSpace, alternateSpace);
		}

		/// <summary>
		/// Multi-part ids are converted part by part, and parts without a mapping are kept as they
		/// are. A single id fails when mapping to the cloud without a mapping. From the cloud it is
		/// parsed with long.Parse, which throws on non-numeric text.
		/// </summary>
		private static bool TryMapTleLinkId(string id, bool toCloud, out string mapped)
		{
			if (LinkLocation.TrySplitIdParts(id, out List<string> parts))
			{
				var mappedParts = new List<string>(parts.Count);
				foreach (string part in parts)
				{
					mappedParts.Add(MapSphereIdOrKeep(part, toCloud));
				}
				mapped = LinkLocation.ComposeIdParts(mappedParts);
				return true;
			}

			if (toCloud)
			{
				long cloudId = GetCloudIdFromSphereId(id);
				if (cloudId == 0)
				{
					mapped = null;
					return false;
				}
				mapped = cloudId.ToString(CultureInfo.InvariantCulture);
				return true;
			}

			mapped = GetSphereIdFromCloudId(long.Parse(id));
			return true;
		}

		/// <summary>
		/// Local ids without a mapping, and cloud parts that are not numeric, pass through
		/// unchanged.
		/// </summary>
		private static string MapSphereIdOrKeep(string sphereId, bool toCloud)
		{
			if (toCloud)
			{
				long cloudId = GetCloudIdFromSphereId(sphereId);
				if (cloudId != 0)
				{
					return cloudId.ToString(CultureInfo.InvariantCulture);
				}
				return sphereId;
			}
			if (!long.TryParse(sphereId, out long parsedCloudId))
			{
				return sphereId;
			}
			return GetSphereIdFromCloudId(parsedCloudId);
		}

		private static bool MapTleFailed(TransactionLogEntryChange change, string what, string id)
		{
			Trace.WriteLine((change == null ? "(sphere)" : change.Type.ToString()) + ": " + what + " '" + id + "'",
				"MapTle failed - transaction log entry cannot be converted to network format");
			return false;
		}

		/// <summary>
		/// Each recognised change is deserialized, its ids are mapped, and it is serialized back
		/// into change.Data. Changes already rewritten before a failure stay rewritten. Change
		/// types not listed in the switch pass through untouched. The sphere must have a cloud id
		/// in both directions.
		/// </summary>
		private static bool MapTleInternal(TransactionLogEntry tle, string localSphereId, bool toCloud)
		{
			long cloudId = GetCloudIdFromSphereId(localSphereId);
			if (cloudId == 0)
			{
				return MapTleFailed(null, "sphere has no cloud id", localSphereId);
			}

			// Throws when the registry has no handler for the entry type, which ends the whole
			// mapping with an exception rather than a false result.
			ChangeType ChangeTypeOf(TransactionLogEntryChange entryChange)
			{
				if (!ChangeType.EntryChangeType.TryGetValue(entryChange.Type, out ChangeType changeType))
				{
					throw new InvalidOperationException("TLE change type does not have corresponding change type class.");
				}
				return changeType;
			}

			byte[] SerializeChange<T>(T changeData)
			{
				using (var stream = new MemoryStream())
				{
					ProtoMessageManager.Serialize<T>(stream, changeData);
					return stream.ToArray();
				}
			}

			Guid Map(Guid guid) => MapCatGuid(localSphereId, cloudId, toCloud, guid);

			foreach (TransactionLogEntryChange change in tle.ChangeSet)
			{
				switch (change.Type)
				{
					case TransactionLogEntryType.LinkAddRemove:
					{
						var data = (AddRemoveChangeData<Guid, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						for (int i = 0; i < data.AddRemove.Before.Count; i++)
						{
							string linkId = data.AddRemove.Before[i];
							if (!TryMapTleLinkId(linkId, toCloud, out string mapped))
							{
								return MapTleFailed(change, "link id (before) has no cloud id", linkId);
							}
							data.AddRemove.Before[i] = mapped;
						}
						for (int i = 0; i < data.AddRemove.After.Count; i++)
						{
							string linkId = data.AddRemove.After[i];
							if (!TryMapTleLinkId(linkId, toCloud, out string mapped))
							{
								return MapTleFailed(change, "link id (after) has no cloud id", linkId);
							}
							data.AddRemove.After[i] = mapped;
						}
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.LinkMove:
					{
						var data = (PropertyChangeData<Pair<Guid, string>, SerializableVector3>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						if (!TryMapTleLinkId(data.Selector.Two, toCloud, out string mapped))
						{
							return MapTleFailed(change, "link id has no cloud id", data.Selector.Two);
						}
						data.Selector = new Pair<Guid, string>(data.Selector.One, mapped);
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.MeltetixChangeLink:
					{
						var data = (PropertyChangeData<Guid, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						string before = data.Change.Before;
						string after = data.Change.After;
						if (!string.IsNullOrEmpty(before))
						{
							before = SphereMetadataOperations.ConvertHyperlink(before, !toCloud);
							if (string.IsNullOrEmpty(before))
							{
								return MapTleFailed(change, "hyperlink (before) cannot be converted", data.Change.Before);
							}
						}
						if (!string.IsNullOrEmpty(after))
						{
							after = SphereMetadataOperations.ConvertHyperlink(after, !toCloud);
							if (string.IsNullOrEmpty(after))
							{
								return MapTleFailed(change, "hyperlink (after) cannot be converted", data.Change.After);
							}
						}
						data.Change = new BeforeAfter<string>(before, after);
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.MeltetixChangePicture:
					{
						var data = (PropertyChangeData<Guid, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						string before = data.Change.Before;
						string after = data.Change.After;
						if (!string.IsNullOrEmpty(before))
						{
							before = MapPictureId(before, toCloud);
							if (string.IsNullOrEmpty(before))
							{
								return MapTleFailed(change, "picture id (before) cannot be converted", before);
							}
						}
						if (!string.IsNullOrEmpty(after))
						{
							after = MapPictureId(after, toCloud);
							if (string.IsNullOrEmpty(after))
							{
								return MapTleFailed(change, "picture id (after) cannot be converted", after);
							}
						}
						data.Change = new BeforeAfter<string>(before, after);
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategoryChangePicture:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = new Pair<Guid, Guid>(Map(data.Selector.One), Map(data.Selector.Two));
						string before = data.Change.Before;
						string after = data.Change.After;
						if (!string.IsNullOrEmpty(before))
						{
							before = MapPictureId(before, toCloud);
							if (string.IsNullOrEmpty(before))
							{
								return MapTleFailed(change, "picture id (before) cannot be converted", before);
							}
						}
						if (!string.IsNullOrEmpty(after))
						{
							after = MapPictureId(after, toCloud);
							if (string.IsNullOrEmpty(after))
							{
								return MapTleFailed(change, "picture id (after) cannot be converted", after);
							}
						}
						data.Change = new BeforeAfter<string>(before, after);
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategorySetAddRemove:
					case TransactionLogEntryType.CategoryAddRemove:
					{
						var data = (AddRemoveChangeData<Guid, Guid>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = Map(data.Selector);
						for (int i = 0; i < data.AddRemove.Before.Count; i++)
						{
							data.AddRemove.Before[i] = Map(data.AddRemove.Before[i]);
						}
						for (int i = 0; i < data.AddRemove.After.Count; i++)
						{
							data.AddRemove.After[i] = Map(data.AddRemove.After[i]);
						}
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategoryChangeBackColor:
					case TransactionLogEntryType.CategoryChangeTextColor:
					case TransactionLogEntryType.CategoryChangeImportantTextColor:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, SerializableColor>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = new Pair<Guid, Guid>(Map(data.Selector.One), Map(data.Selector.Two));
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategoryRename:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = new Pair<Guid, Guid>(Map(data.Selector.One), Map(data.Selector.Two));
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategorySetChangeDefault:
					{
						var data = (PropertyChangeData<Guid, Guid>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = Map(data.Selector);
						data.Change.Before = Map(data.Change.Before);
						data.Change.After = Map(data.Change.After);
						change.Data = SerializeChange(data);
						break;
					}
					case TransactionLogEntryType.CategorySetRename:
					{
						var data = (PropertyChangeData<Guid, string>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = Map(data.Selector);
						change.Data = SerializeChange(data);
						break;
					}
					// Only the category-set half of the selector is remapped; the first GUID is
					// left as it is.
					case TransactionLogEntryType.MeltetixApplyCategory:
					{
						var data = (PropertyChangeData<Pair<Guid, Guid>, Guid>)ChangeTypeOf(change).Deserialize(change.Type, change.Data);
						data.Selector = new Pair<Guid, Guid>(data.Selector.One, Map(data.Selector.Two));
						data.Change.Before = Map(data.Change.Before);
						data.Change.After = Map(data.Change.After);
						change.Data = SerializeChange(data);
						break;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Returns null when no mapping exists so callers can report the failure. Ids already in
		/// the target form pass through.
		/// </summary>
		private static string MapPictureId(string id, bool toCloud)
		{
			if (toCloud && !id.Contains("/"))
			{
				id = GetCloudPictureIdFromPictureId(id);
			}
			else if (!toCloud && id.Contains("/"))
			{
				id = GetPictureIdFromCloudPictureId(id);
			}
			if (string.IsNullOrEmpty(id))
			{
				return null;
			}
			return id;
		}

		/// <summary>
		/// A random 22-character string used for both sphere and picture local ids.
		/// </summary>
		internal static string NewLocalId()
		{
			return RandomString.Generate(22);
		}

		/// <summary>
		/// Keeps SpherePictureList and its reverse, PictureSphereList, in step by applying only the
		/// difference. Example: existing [p1,p2] and new [p2,p3] remove the sphere from p1's list
		/// and add it to p3's. An empty list removes the sphere's entry.
		/// </summary>
		internal static void SetSpherePictureIds(string sphereId, List<string> pictureIds)
		{
			_metadataState.SpherePictureList.TryGetValue(sphereId, out ListString existing);
			if (existing == null)
			{
				existing = new ListString();
			}

			var removed = new List<string>();
			foreach (string pictureId in existing)
			{
				if (!pictureIds.Contains(pictureId))
				{
					removed.Add(pictureId);
				}
			}

			var added = new List<string>();
			foreach (string pictureId in pictureIds)
			{
				if (!existing.Contains(pictureId))
				{
					added.Add(pictureId);
				}
			}

			foreach (string pictureId in removed)
			{
				// Relies on every picture in the old list having a reverse entry; the indexer
				// throws if one is missing.
				ListString spheres = _metadataState.PictureSphereList[pictureId];
				spheres.Remove(sphereId);
				if (spheres.Count == 0)
				{
					_metadataState.PictureSphereList.Remove(pictureId);
				}
			}

			foreach (string pictureId in added)
			{
				_metadataState.PictureSphereList.TryGetValue(pictureId, out ListString spheres);
				if (spheres == null)
				{
					spheres = new ListString();
				}
				spheres.Add(sphereId);
				_metadataState.PictureSphereList[pictureId] = spheres;
			}

			if (pictureIds.Count > 0)
			{
				_metadataState.SpherePictureList[sphereId] = new ListString(pictureIds);
				return;
			}
			_metadataState.SpherePictureList.Remove(sphereId);
		}

		/// <summary>
		/// Returns a copy so callers cannot change the stored list.
		/// </summary>
		internal static List<string> GetSpherePictureIds(string sphereId)
		{
			_metadataState.SpherePictureList.TryGetValue(sphereId, out ListString pictureIds);
			return pictureIds == null ? new ListString() : new ListString(pictureIds);
		}

		/// <summary>
		/// Same difference-based upkeep as SetSpherePictureIds, for SphereLinkList and
		/// LinkSphereList.
		/// </summary>
		internal static void SetSphereLinkIds(string sphereId, List<string> linkIds)
		{
			_metadataState.SphereLinkList.TryGetValue(sphereId, out ListString existing);
			if (existing == null)
			{
				existing = new ListString();
			}

			var removed = new List<string>();
			foreach (string linkId in existing)
			{
				if (!linkIds.Contains(linkId))
				{
					removed.Add(linkId);
				}
			}

			var added = new ListString();
			foreach (string linkId in linkIds)
			{
				if (!existing.Contains(linkId))
				{
					added.Add(linkId);
				}
			}

			foreach (string linkId in removed)
			{
				ListString spheres = _metadataState.LinkSphereList[linkId];
				spheres.Remove(sphereId);
				if (spheres.Count == 0)
				{
					_metadataState.LinkSphereList.Remove(linkId);
				}
			}

			foreach (string linkId in added)
			{
				_metadataState.LinkSphereList.TryGetValue(linkId, out ListString spheres);
				if (spheres == null)
				{
					spheres = new ListString();
				}
				spheres.Add(sphereId);
				_metadataState.LinkSphereList[linkId] = spheres;
			}

			if (linkIds.Count > 0)
			{
				_metadataState.SphereLinkList[sphereId] = new ListString(linkIds);
				return;
			}
			_metadataState.SphereLinkList.Remove(sphereId);
		}

		internal static List<string> GetSphereLinkIds(string sphereId)
		{
			_metadataState.SphereLinkList.TryGetValue(sphereId, out ListString linkIds);
			return linkIds != null ? new ListString(linkIds) : new ListString();
		}

		public static void AddCategorySet(SerializableCategorySet scs)
		{
			CategorySets.Add(scs);
			SaveCategorySets();
		}

		public static void RemoveCategorySet(SerializableCategorySet scs)
		{
			CategorySets.Remove(scs);
			SaveCategorySets();
		}

		/// <summary>
		/// A missing file gives a fresh state for the user. In merge mode the current
		/// (default-user) entries whose ids are unknown on both sides are added to the loaded
		/// state. Picture mappings are copied when absent. The merged result is saved and the old
		/// file is deleted.
		/// </summary>
		private static void Load(string userId, bool merge, string oldMetadataPath)
		{
			MetadataState loaded;
			bool changed;
			byte[] fileData = CacheManager.LoadMetadataFile(_metadataPath);
			if (fileData == null)
			{
				loaded = new MetadataState(userId, true);
				changed = ValidateAndPrepare(loaded);
			}
			else
			{
				using (var stream = new MemoryStream(fileData))
				{
					loaded = CloudSerializationManager.Deserialize<MetadataState>(stream);
					changed = ValidateAndPrepare(loaded);
				}
			}

			if (merge)
			{
				MetadataState current = _metadataState;

				// Uses Add, so any key the filter lets through must not already be present in the
				// target.
				void MergeInto<TValue>(IDictionary<string, TValue> from, IDictionary<string, TValue> into, Func<string, bool> canMerge)
				{
					foreach (KeyValuePair<string, TValue> entry in from)
					{
						if (canMerge(entry.Key))
						{
							into.Add(entry.Key, entry.Value);
						}
					}
				}

				bool UnknownSphere(string id) =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.CreateOverlay.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id);
				bool UnknownPicture(string id) =>
					!loaded.PictureIdToCloudPictureId.ContainsKey(id) && !loaded.PictureCreateOverlay.ContainsKey(id) && !current.PictureIdToCloudPictureId.ContainsKey(id);

				MergeInto(current.ArchiveOverlay, loaded.ArchiveOverlay, UnknownSphere);
				MergeInto(current.ChangedSpheres, loaded.ChangedSpheres, UnknownSphere);
				MergeInto(current.DeleteOverlay, loaded.DeleteOverlay, UnknownSphere);
				MergeInto(current.FavoriteOverlay, loaded.FavoriteOverlay, UnknownSphere);
				MergeInto(current.NameOverlay, loaded.NameOverlay, UnknownSphere);
				MergeInto(current.SpherePictureList, loaded.SpherePictureList, id =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.SpherePictureList.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id));
				MergeInto(current.PictureSphereList, loaded.PictureSphereList, id =>
					!loaded.PictureIdToCloudPictureId.ContainsKey(id) && !loaded.PictureSphereList.ContainsKey(id) && !current.PictureIdToCloudPictureId.ContainsKey(id));
				MergeInto(current.SphereLinkList, loaded.SphereLinkList, id =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.SphereLinkList.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id));
				MergeInto(current.LinkSphereList, loaded.LinkSphereList, id =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.LinkSphereList.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id));
				MergeInto(current.LinkAddOverlay, loaded.LinkAddOverlay, id =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.LinkAddOverlay.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id));
				MergeInto(current.LinkRemoveOverlay, loaded.LinkRemoveOverlay, id =>
					!loaded.SphereIdToCloudId.ContainsKey(id) && !loaded.LinkRemoveOverlay.ContainsKey(id) && !current.SphereIdToCloudId.ContainsKey(id));
				MergeInto(current.CreateOverlay, loaded.CreateOverlay, UnknownSphere);
				MergeInto(current.PictureDeleteOverlay, loaded.PictureDeleteOverlay, UnknownPicture);
				MergeInto(current.PictureRenameOverlay, loaded.PictureRenameOverlay, UnknownPicture);
				MergeInto(current.PictureCreateOverlay, loaded.PictureCreateOverlay, UnknownPicture);

				foreach (KeyValuePair<string, string> mapping in current.PictureIdToCloudPictureId)
				{
					if (!loaded.PictureIdToCloudPictureId.ContainsKey(mapping.Key))
					{
						loaded.PictureIdToCloudPictureId.Add(mapping.Key, mapping.Value);
					}
					if (!loaded.CloudPictureIdToPictureId.ContainsKey(mapping.Value))
					{
						loaded.CloudPictureIdToPictureId.Add(mapping.Value, mapping.Key);
					}
				}
			}

			// LockThread is called on the state once it is installed; DeserializeLocalOptions and
			// the other loaders do not call it.
			_metadataState = loaded;
			_metadataState.LockThread();

			if (merge)
			{
				Save();
				CacheManager.DeleteMetadataFile(oldMetadataPath);
			}
			else if (changed)
			{
				Save();
			}

			SphereListGenerator.RegenerateRemoteLists();
			PictureListGenerator.RegenerateRemoteLists();
		}

		/// <summary>
		/// If the file cannot be read, options are built from defaults. Listeners are told about
		/// the sound setting in either case.
		/// </summary>
		private static void LoadOptions()
		{
			_localOptions = LoadLocalOptions(_localOptionsPath);
			if (_localOptions == null)
			{
				_localOptions = DeserializeLocalOptions(null);
				if (_localOptions == null)
				{
					Trace.WriteLine("Unable to load default options, terminating.");
				}
			}
			SoundDisabledChanged?.Invoke(null, EventArgs.Empty);
		}

		private static LocalOptions LoadLocalOptions(string filePath)
		{
			try
			{
				using (var stream = new MemoryStream(AtomicFileAccess.Load(filePath)))
				{
					return DeserializeLocalOptions(stream);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "AppOptions.DeSerialize failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				return null;
			}
		}

		/// <summary>
		/// A null stream yields default options. Returns null only if deserialization or
		/// construction throws.
		/// </summary>
		private static LocalOptions DeserializeLocalOptions(Stream stream)
		{
			LocalOptions options = null;
			try
			{
				if (stream != null)
				{
					options = CloudSerializationManager.Deserialize<LocalOptions>(stream);
				}
				if (options == null)
				{
					options = new LocalOptions();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "MetadataManager.DeserializeLocalOptions failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
			}
			return options;
		}

		private static void SaveOptions()
		{
			CloudSerializationManager.Serialize(WriteBuffer, _localOptions);
			byte[] data = WriteBuffer.ToArray();
			WriteBuffer.Position = 0L;
			WriteBuffer.SetLength(0L);
			CacheManager.SaveMetadataFile(_localOptionsPath, data);
		}

		/// <summary>
		/// Outside merge mode the file replaces the current sets. In merge mode the current sets
		/// are kept when the new user has no file. The result is always written back, which also
		/// creates the file at a new path.
		/// </summary>
		private static void LoadCategorySets(bool merge)
		{
			if (!merge)
			{
				CategorySets = null;
			}
			SerializableCategorySetList loaded = LoadCategorySets(_catSetsPath);
			if (loaded == null && CategorySets == null)
			{
				Trace.WriteLine("Category sets file not found, loading default category sets.");
				CategorySets = DeserializeCategorySets(null);
				if (CategorySets == null)
				{
					Trace.WriteLine("Unable to load default category sets, terminating.");
					DebugBreak.TryBreak();
				}
			}
			else if (loaded != null)
			{
				CategorySets = loaded;
			}
			SaveCategorySets();
		}

		/// <summary>
		/// Read or parse failures are logged and give null, which the caller treats as a missing
		/// file.
		/// </summary>
		private static SerializableCategorySetList LoadCategorySets(string filePath)
		{
			try
			{
				using (var stream = new MemoryStream(AtomicFileAccess.Load(filePath)))
				{
					return DeserializeCategorySets(stream);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "AppOptions.DeSerialize failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				return null;
			}
		}

		private static SerializableCategorySetList DeserializeCategorySets(Stream stream)
		{
			SerializableCategorySetList categorySets = null;
			try
			{
				if (stream != null)
				{
					categorySets = CloudSerializationManager.Deserialize<SerializableCategorySetList>(stream);
				}
				if (categorySets == null)
				{
					categorySets = Defaults.CategorySetLibrary();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "MetadataManager.DeserializeCategorySets failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
			}
			return categorySets;
		}

		private static void SaveCategorySets()
		{
			CloudSerializationManager.Serialize(WriteBuffer, CategorySets);
			byte[] data = WriteBuffer.ToArray();
			WriteBuffer.Position = 0L;
			WriteBuffer.SetLength(0L);
			CacheManager.SaveMetadataFile(_catSetsPath, data);
		}

		/// <summary>
		/// The first theme added to an empty list becomes the default.
		/// </summary>
		public static void AddTheme(SerializableColorScheme scs)
		{
			if (Themes.Count == 0)
			{
				scs.IsDefault = true;
			}
			Themes.Add(scs);
			SaveThemes();
		}

		public static void EditTheme(SerializableColorScheme scs, int index)
		{
			Themes[index] = scs;
			SaveThemes();
		}

		/// <summary>
		/// The caller says whether the removed theme was the default. If it was, the first
		/// remaining theme takes over.
		/// </summary>
		public static void DeleteTheme(int index, bool wasDefault)
		{
			Themes.RemoveAt(index);
			if (wasDefault && Themes.Count > 0)
			{
				Themes[0].IsDefault = true;
			}
			SaveThemes();
		}

		/// <summary>
		/// newIndex is applied after the removal, so it counts positions in the shortened list.
		/// </summary>
		public static void ReinsertTheme(int oldIndex, int newIndex)
		{
			SerializableColorScheme theme = Themes[oldIndex];
			Themes.RemoveAt(oldIndex);
			Themes.Insert(newIndex, theme);
			SaveThemes();
		}

		/// <summary>
		/// Same precedence and write-back as LoadCategorySets, applied to themes.
		/// </summary>
		private static void LoadThemes(bool merge)
		{
			if (!merge)
			{
				Themes = null;
			}
			SerializableColorSchemeList loaded = LoadThemes(_themesPath);
			if (loaded == null && Themes == null)
			{
				Trace.WriteLine("LoadOptions: User themes file not found, loading default themes file.");
				Themes = DeserializeThemes(null);
				if (Themes == null)
				{
					Trace.WriteLine("LoadOptions: Unable to load default themes file, terminating.");
				}
			}
			else if (loaded != null)
			{
				Themes = loaded;
			}
			SaveThemes();
		}

		private static SerializableColorSchemeList LoadThemes(string filePath)
		{
			try
			{
				using (var stream = new MemoryStream(AtomicFileAccess.Load(filePath)))
				{
					return DeserializeThemes(stream);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "AppOptions.DeSerialize failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				return null;
			}
		}

		private static SerializableColorSchemeList DeserializeThemes(Stream stream)
		{
			SerializableColorSchemeList themes = null;
			try
			{
				if (stream != null)
				{
					themes = CloudSerializationManager.Deserialize<SerializableColorSchemeList>(stream);
				}
				if (themes == null)
				{
					themes = Defaults.Themes();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "MetadataManager.DeserializeThemes failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
			}
			return themes;
		}

		/// <summary>
		/// Falls back to the first built-in theme when none is marked default.
		/// </summary>
		public static ColorScheme GetDefaultTheme()
		{
			foreach (SerializableColorScheme theme in Themes)
			{
				if (theme.IsDefault)
				{
					return new ColorScheme(theme);
				}
			}
			return new ColorScheme(Defaults.Themes()[0]);
		}

		private static void SaveThemes()
		{
			CloudSerializationManager.Serialize(WriteBuffer, Themes);
			byte[] data = WriteBuffer.ToArray();
			WriteBuffer.Position = 0L;
			WriteBuffer.SetLength(0L);
			CacheManager.SaveMetadataFile(_themesPath, data);
		}

		public static SerializableTripList GetTripsList()
		{
			return Trips;
		}

		public static void NotifyTripsChanged()
		{
			TripsChanged?.Invoke(null, EventArgs.Empty);
		}

		public static SerializableTripList GetTripsPublicList()
		{
			return TripsPublic;
		}

		public static SerializableTrip FindCurrentTrip(Guid guid)
		{
			SerializableTrip trip = Trips?.Find(o => o.Guid == guid);
			if (trip != null)
			{
				return trip;
			}
			return TripsPublic?.Find(o => o.Guid == guid);
		}

		/// <summary>
		/// New journeys go to the front of the list and are queued for upload when trips sync is
		/// allowed.
		/// </summary>
		public static void AddTrip(SerializableTrip st)
		{
			Trips.Insert(0, st);
			AddEditedTrip(st);
			SaveTrips();
			SaveEditedTrips();
		}

		private static void AddTrips(List<SerializableTrip> newTrips)
		{
			Trips.InsertRange(0, newTrips);
			AddEditedTrips(newTrips);
			SaveTrips();
			SaveEditedTrips();
		}

		public static void EditTrip(SerializableTrip editTrip)
		{
			EditTrip(editTrip, false);
		}

		/// <summary>
		/// Refuses an edit that would lose steps unless the caller allows removal, which protects
		/// against a caller holding an older copy. An accepted edit moves the journey to the front
		/// and queues it for upload.
		/// </summary>
		public static void EditTrip(SerializableTrip editTrip, bool allowViewpointRemoval)
		{
			SerializableTrip stored = Trips.Find(o => o.Guid == editTrip.Guid);
			int index = Trips.IndexOf(stored);
			if (index == -1)
			{
				return;
			}

			if (!allowViewpointRemoval && DropsViewpoints(stored, editTrip))
			{
				string message = "EditTrip REFUSED for '" + editTrip.Name + "': the caller holds a stale journey ("
								 + stored.TripSteps.Count.ToString() + " viewpoints stored, "
								 + editTrip.TripSteps.Count.ToString() + " offered). Keeping the stored version.";
				TripSyncDebug(message);
				Trace.WriteLine(message);
				return;
			}

			Trips.RemoveAt(index);
			Trips.Insert(0, editTrip);
			AddEditedTrip(editTrip);
			SaveTrips();
			SaveEditedTrips();
		}

		/// <summary>
		/// True only when the stored journey has steps and the incoming one has fewer. Example:
		/// stored 5 and incoming 3 give true; stored 0 always gives false.
		/// </summary>
		private static bool DropsViewpoints(SerializableTrip stored, SerializableTrip incoming)
		{
			int storedCount = stored?.TripSteps?.Count ?? 0;
			if (storedCount == 0)
			{
				return false;
			}
			return (incoming.TripSteps?.Count ?? 0) < storedCount;
		}

		/// <summary>
		/// Keeps one queued copy per GUID, with the newest at the end. Nothing is queued when trips
		/// sync is not allowed.
		/// </summary>
		private static void AddEditedTrip(SerializableTrip trip)
		{
			if (!UserInfo.AllowedTripsSync)
			{
				return;
			}
			int index = EditedTrips.FindIndex(o => o.Guid == trip.Guid);
			if (index != -1)
			{
				EditedTrips.RemoveAt(index);
			}
			EditedTrips.Add(trip);
		}

		private static void AddEditedTrips(List<SerializableTrip> trips)
		{
			foreach (SerializableTrip trip in trips)
			{
				AddEditedTrip(trip);
			}
		}

		/// <summary>
		/// Puts queued local edits over a freshly fetched cloud list, so unsynced changes are not
		/// hidden by older server copies.
		/// </summary>
		private static void MergePendingEditedTrips()
		{
			if (!UserInfo.AllowedTripsSync || EditedTrips == null || Trips == null)
			{
				return;
			}
			foreach (SerializableTrip edited in EditedTrips)
			{
				int index = Trips.FindIndex(t => t.Guid == edited.Guid);
				if (index == -1)
				{
					Trips.Insert(0, edited);
				}
				else
				{
					Trips[index] = edited;
				}
			}
		}

		/// <summary>
		/// Removes the journey from both the list and the upload queue. A missing entry makes
		/// Remove(null) return false without error.
		/// </summary>
		public static void DeleteTrip(SerializableTrip deleteTrip)
		{
			Trips.Remove(Trips.Find(o => o.Guid == deleteTrip.Guid));
			EditedTrips.Remove(EditedTrips.Find(o => o.Guid == deleteTrip.Guid));
			SaveTrips();
			SaveEditedTrips();
		}

		/// <summary>
		/// The signed-out user reads the local file. Otherwise the cloud list replaces Trips with
		/// queued edits merged on top, and any failure falls back to the local file. The search
		/// cursor is cleared in every case.
		/// </summary>
		public static void RefreshTripsList()
		{
			TripsLoading = true;
			if (UserInfo.Id == "default")
			{
				LoadLocalTrips(_tripsPath);
				TripsLoading = false;
				return;
			}

			RetrieveTrips(null, (code, data) =>
			{
				if (code == HttpStatusCode.OK)
				{
					SerializableTripList trips = DeserializeCloudTrips((Stream)data, false);
					if (trips != null)
					{
						Trips = trips;
						MergePendingEditedTrips();
					}
					else
					{
						LoadLocalTrips(_tripsPath);
						TripResultsCursor = null;
					}
				}
				else
				{
					LoadLocalTrips(_tripsPath);
					TripResultsCursor = null;
				}
				TripSearchCursor = null;
				TripsLoading = false;
				TripsChanged?.Invoke(null, EventArgs.Empty);
			});
		}

		/// <summary>
		/// The signed-out user gets an empty public list. A failed fetch keeps the previous list
		/// but clears its results cursor.
		/// </summary>
		public static void RefreshPublicTripsList()
		{
			TripsPublicLoading = true;
			if (UserInfo.Id == "default")
			{
				TripsPublic = new SerializableTripList();
				TripsPublicLoading = false;
				TripPublicSearchCursor = null;
				TripPublicResultsCursor = null;
				return;
			}

			RetrievePublicTrips(null, (code, data) =>
			{
				if (code == HttpStatusCode.OK)
				{
					SerializableTripList trips = DeserializeCloudTripsPublic((Stream)data, false);
					if (trips != null)
					{
						TripsPublic = trips;
					}
				}
				else
				{
					TripPublicResultsCursor = null;
				}
				TripPublicSearchCursor = null;
				TripsPublicLoading = false;
				TripsChanged?.Invoke(null, EventArgs.Empty);
			});
		}

		/// <summary>
		/// The current list is captured before loading. When merging from the default user, those
		/// journeys are added to the front of the new list and queued, and the old trips file is
		/// deleted.
		/// </summary>
		private static void LoadTrips(bool merge, string oldTripsPath)
		{
			TripsLoading = true;
			SerializableTripList tripsToMerge = Trips;
			LoadTrips(_tripsPath, (code, data) =>
			{
				if (Trips == null)
				{
					Trips = new SerializableTripList();
				}
				if (merge && !string.IsNullOrEmpty(oldTripsPath))
				{
					AtomicFileAccess.Delete(oldTripsPath);
					AddTrips(tripsToMerge);
				}
				SaveTrips();
				TripsLoading = false;
			});
		}

		/// <summary>
		/// With trips sync, queued edits are loaded first so DeserializeCloudTrips can overlay
		/// them. A failed fetch or parse falls back to the local file. The callback always reports
		/// OK.
		/// </summary>
		private static void LoadTrips(string filePath, CompletionCallback callback)
		{
			if (UserInfo.AllowedTripsSync)
			{
				LoadEditedTrips();
				RetrieveTrips(null, (code, data) =>
				{
					if (code == HttpStatusCode.OK)
					{
						SerializableTripList trips = DeserializeCloudTrips((Stream)data, false);
						if (trips != null)
						{
							Trips = trips;
							callback?.Invoke(code, null);
							return;
						}
					}
					LoadLocalTrips(filePath);
					callback?.Invoke(HttpStatusCode.OK, null);
				});
				return;
			}

			LoadLocalTrips(filePath);
			callback?.Invoke(HttpStatusCode.OK, null);
		}

		/// <summary>
		/// A read or parse failure leaves an empty list rather than null.
		/// </summary>
		private static void LoadLocalTrips(string filePath)
		{
			try
			{
				using (var stream = new MemoryStream(AtomicFileAccess.Load(filePath)))
				{
					Trips = DeserializeLocalTrips(stream);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "AppOptions.DeSerialize failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				Trips = new SerializableTripList();
				TripsLoading = false;
			}
		}

		/// <summary>
		/// Cloud steps carry decimal cloud ids, which are replaced with local ids (minting mappings
		/// as needed). The stream is read twice, as a journey list and then for its continue
		/// cursor, so it must be seekable. Queued edits are then inserted at the front, each one
		/// ahead of the previous.
		/// </summary>
		private static SerializableTripList DeserializeCloudTrips(Stream stream, bool searching)
		{
			SerializableTripList trips;
			try
			{
				if (stream != null)
				{
					trips = CloudSerializationManager.Deserialize<SerializableTripList>(stream);
					foreach (SerializableTrip trip in trips)
					{
						foreach (SerializableTripStep step in trip.TripSteps)
						{
							step.SphereId = GetSphereIdFromCloudId(long.Parse(step.SphereId));
							if (!string.IsNullOrEmpty(step.NetworkSphereId))
							{
								step.NetworkSphereId = GetSphereIdFromCloudId(long.Parse(step.NetworkSphereId));
							}
						}
					}
					stream.Position = 0L;
					string cursor = CloudSerializationManager.Deserialize<CloudClient.Trips>(stream).ContinueCursor;
					if (searching)
					{
						TripSearchCursor = cursor;
					}
					else
					{
						TripResultsCursor = cursor;
					}
				}
				else
				{
					trips = new SerializableTripList();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error deserializing Trips: " + e);
				return null;
			}

			foreach (SerializableTrip editedTrip in EditedTrips)
			{
				int index = trips.FindIndex(o => o.Guid == editedTrip.Guid);
				if (index != -1)
				{
					trips.RemoveAt(index);
				}
				trips.Insert(0, editedTrip);
			}

			return trips;
		}

		/// <summary>
		/// Same id conversion and cursor handling as DeserializeCloudTrips, without overlaying
		/// queued edits.
		/// </summary>
		private static SerializableTripList DeserializeCloudTripsPublic(Stream stream, bool searching)
		{
			SerializableTripList trips;
			try
			{
				if (stream != null)
				{
					trips = CloudSerializationManager.Deserialize<SerializableTripList>(stream);
					foreach (SerializableTrip trip in trips)
					{
						foreach (SerializableTripStep step in trip.TripSteps)
						{
							step.SphereId = GetSphereIdFromCloudId(long.Parse(step.SphereId));
							if (!string.IsNullOrEmpty(step.NetworkSphereId))
							{
								step.NetworkSphereId = GetSphereIdFromCloudId(long.Parse(step.NetworkSphereId));
							}
						}
					}
					stream.Position = 0L;
					string cursor = CloudSerializationManager.Deserialize<CloudClient.Trips>(stream).ContinueCursor;
					if (searching)
					{
						TripPublicSearchCursor = cursor;
					}
					else
					{
						TripPublicResultsCursor = cursor;
					}
				}
				else
				{
					trips = new SerializableTripList();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("Error deserializing Public Trips: " + e);
				return null;
			}
			return trips;
		}

		/// <summary>
		/// A null stream or a parse failure yields an empty list, never null.
		/// </summary>
		private static SerializableTripList DeserializeLocalTrips(Stream stream)
		{
			try
			{
				if (stream != null)
				{
					return CloudSerializationManager.Deserialize<SerializableTripList>(stream);
				}
				return new SerializableTripList();
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "MetadataManager.DeserializeThemes failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				return new SerializableTripList();
			}
		}

		private static void SaveTrips()
		{
			CloudSerializationManager.Serialize(WriteBuffer, Trips);
			byte[] data = WriteBuffer.ToArray();
			WriteBuffer.Position = 0L;
			WriteBuffer.SetLength(0L);
			CacheManager.SaveMetadataFile(_tripsPath, data);
		}

		/// <summary>
		/// The edit queue is written only when trips sync is allowed, matching AddEditedTrip.
		/// </summary>
		private static void SaveEditedTrips()
		{
			if (UserInfo.AllowedTripsSync)
			{
				CloudSerializationManager.Serialize(WriteBuffer, EditedTrips);
				byte[] data = WriteBuffer.ToArray();
				WriteBuffer.Position = 0L;
				WriteBuffer.SetLength(0L);
				CacheManager.SaveMetadataFile(_editedTripsPath, data);
			}
		}

		private static void LoadEditedTrips()
		{
			if (!UserInfo.AllowedTripsSync)
			{
				return;
			}
			try
			{
				using (var stream = new MemoryStream(AtomicFileAccess.Load(_editedTripsPath)))
				{
					EditedTrips = DeserializeLocalTrips(stream);
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.Message, "AppOptions.DeSerialize failed: InnerException if there is one...");
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
				EditedTrips = new SerializableTripList();
			}
		}

		/// <summary>
		/// With trips sync, the query and the search cursor go to the server, and an empty query
		/// fetches the first unfiltered page. Without sync, the local file is reloaded and only
		/// journeys whose name tokens include every query token are kept.
		/// </summary>
		public static void PerformTripSearch(string query)
		{
			TripsLoading = true;
			if (UserInfo.AllowedTripsSync)
			{
				string appendUri = "";
				if (!string.IsNullOrEmpty(query))
				{
					if (!string.IsNullOrEmpty(TripSearchCursor))
					{
						appendUri = appendUri + "?cursor=" + TripSearchCursor + "&";
					}
					else
					{
						appendUri += "?";
					}
					appendUri = appendUri + "searchQuery=" + Uri.EscapeDataString(query);
				}

				RetrieveTrips(appendUri, (code, data) =>
				{
					if (code == HttpStatusCode.OK)
					{
						SerializableTripList trips = DeserializeCloudTrips((Stream)data, !string.IsNullOrEmpty(query));
						if (trips != null)
						{
							Trips = trips;
						}
						else
						{
							Trips = new SerializableTripList();
							TripSearchCursor = null;
						}
					}
					else
					{
						Trips = new SerializableTripList();
						TripSearchCursor = null;
					}
					TripsLoading = false;
				});
				return;
			}

			LoadLocalTrips(_tripsPath);
			if (!string.IsNullOrEmpty(query))
			{
				IEnumerable<string> tokens = Tokenizer.Tokenize(query, false, 0);
				IList<string> queryTokens = tokens as IList<string> ?? tokens.ToList();
				var matches = new SerializableTripList();
				foreach (SerializableTrip trip in Trips)
				{
					IEnumerable<string> nameTokens = Tokenizer.Tokenize(trip.Name, true, 0);
					if (queryTokens.All(token => nameTokens.Contains(token)))
					{
						matches.Add(trip);
					}
				}
				Trips.Clear();
				Trips = new SerializableTripList(matches);
			}
			TripsLoading = false;
		}

		/// <summary>
		/// Public search needs trips sync. Without it the flag is cleared and no request is sent.
		/// </summary>
		public static void PerformPublicTripSearch(string query)
		{
			TripsPublicLoading = true;
			if (!UserInfo.AllowedTripsSync)
			{
				TripsPublicLoading = false;
				return;
			}

			string appendUri = "";
			if (!string.IsNullOrEmpty(query))
			{
				if (!string.IsNullOrEmpty(TripPublicSearchCursor))
				{
					appendUri = appendUri + "?cursor=" + TripPublicSearchCursor + "&";
				}
				else
				{
					appendUri += "?";
				}
				appendUri = appendUri + "searchQuery=" + Uri.EscapeDataString(query);
			}

			RetrievePublicTrips(appendUri, (code, data) =>
			{
				if (code == HttpStatusCode.OK)
				{
					SerializableTripList trips = DeserializeCloudTripsPublic((Stream)data, !string.IsNullOrEmpty(query));
					if (trips != null)
					{
						TripsPublic = trips;
					}
					else
					{
						TripsPublic = new SerializableTripList();
						TripPublicSearchCursor = null;
					}
				}
				else
				{
					TripsPublic = new SerializableTripList();
					TripPublicSearchCursor = null;
				}
				TripsPublicLoading = false;
				TripsChanged?.Invoke(null, EventArgs.Empty);
			});
		}

		/// <summary>
		/// Needs the cursor that matches the mode (search or results). Fetched journeys whose GUID
		/// is already listed are skipped.
		/// </summary>
		public static void ExtendTripsList(string query)
		{
			if (!UserInfo.AllowedTripsSync || _extendingTripsList)
			{
				return;
			}
			if (!string.IsNullOrEmpty(query))
			{
				if (string.IsNullOrEmpty(TripSearchCursor))
				{
					return;
				}
			}
			else if (string.IsNullOrEmpty(TripResultsCursor))
			{
				return;
			}

			string appendUri = "";
			_extendingTripsList = true;
			if (!string.IsNullOrEmpty(query))
			{
				if (!string.IsNullOrEmpty(TripSearchCursor))
				{
					appendUri = appendUri + "?cursor=" + TripSearchCursor + "&";
				}
				else
				{
					appendUri += "?";
				}
				appendUri = appendUri + "searchQuery=" + Uri.EscapeDataString(query);
			}
			else if (!string.IsNullOrEmpty(TripResultsCursor))
			{
				appendUri = appendUri + "?cursor=" + TripResultsCursor;
			}

			RetrieveTrips(appendUri, (code, data) =>
			{
				if (code == HttpStatusCode.OK)
				{
					SerializableTripList trips = DeserializeCloudTrips((Stream)data, !string.IsNullOrEmpty(query));
					if (trips != null)
					{
						Trips.AddRange(trips.Where(t => !Trips.Any(o => o.Guid == t.Guid)).ToList());
					}
					else
					{
						Trips = new SerializableTripList();
						TripSearchCursor = null;
					}
				}
				else
				{
					Trips ??= new SerializableTripList();
					TripSearchCursor = null;
				}
				_extendingTripsList = false;
				TripsChanged?.Invoke(null, EventArgs.Empty);
			});
		}

		/// <summary>
		/// Same paging as ExtendTripsList, but fetched public journeys are appended without
		/// checking for duplicates.
		/// </summary>
		public static void ExtendPublicTripsList(string query)
		{
			if (!UserInfo.AllowedTripsSync || _extendingTripsListPublic)
			{
				return;
			}
			if (!string.IsNullOrEmpty(query))
			{
				if (string.IsNullOrEmpty(TripPublicSearchCursor))
				{
					return;
				}
			}
			else if (string.IsNullOrEmpty(TripPublicResultsCursor))
			{
				return;
			}

			string appendUri = "";
			_extendingTripsListPublic = true;
			if (!string.IsNullOrEmpty(query))
			{
				if (!string.IsNullOrEmpty(TripPublicSearchCursor))
				{
					appendUri = appendUri + "?cursor=" + TripPublicSearchCursor + "&";
				}
				else
				{
					appendUri += "?";
				}
				appendUri = appendUri + "searchQuery=" + Uri.EscapeDataString(query);
			}
			else if (!string.IsNullOrEmpty(TripPublicResultsCursor))
			{
				appendUri = appendUri + "?cursor=" + TripPublicResultsCursor;
			}

			RetrievePublicTrips(appendUri, (code, data) =>
			{
				if (code == HttpStatusCode.OK)
				{
					SerializableTripList trips = DeserializeCloudTripsPublic((Stream)data, !string.IsNullOrEmpty(query));
					if (trips != null)
					{
						TripsPublic.AddRange(trips);
					}
					else
					{
						TripsPublic = new SerializableTripList();
						TripPublicSearchCursor = null;
					}
				}
				else
				{
					TripsPublic ??= new SerializableTripList();
					TripPublicSearchCursor = null;
				}
				_extendingTripsListPublic = false;
				TripsChanged?.Invoke(null, EventArgs.Empty);
			});
		}

		private static void RetrieveTrips(string appendUri, CompletionCallback callback)
		{
			string uri = "trips/retrieve";
			if (!string.IsNullOrEmpty(appendUri))
			{
				uri += appendUri;
			}
			// Both journey endpoints pass the raw response stream to the callback as the data
			// object.
			Auth.Request(HttpMethod.Get, uri, null, 1, (code, data, newAttemptCount) => callback?.Invoke(code, data), true, true);
		}

		private static void RetrievePublicTrips(string appendUri, CompletionCallback callback)
		{
			string uri = "public/trips";
			if (!string.IsNullOrEmpty(appendUri))
			{
				uri += appendUri;
			}
			Auth.Request(HttpMethod.Get, uri, null, 1, (code, data, newAttemptCount) => callback?.Invoke(code, data), true, true);
		}

		/// <summary>
		/// Reads one record per line. A missing file or read error leaves SubscriberTransactions
		/// null rather than empty.
		/// </summary>
		private static void LoadTransactions()
		{
			SubscriberTransactions = null;
			var transactions = new List<string>();
			try
			{
				using (var reader = new StreamReader(_transactionsPath))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						transactions.Add(line);
					}
				}
			}
			catch (Exception e)
			{
				if (e.InnerException != null)
				{
					Trace.WriteLine(e.InnerException.Message, "Inner Exception");
				}
			}
			if (transactions.Count > 0)
			{
				SubscriberTransactions = transactions;
			}
		}

		/// <summary>
		/// An empty or null list is not written, so an existing file is left as it was.
		/// </summary>
		private static void SaveTransactions()
		{
			if (SubscriberTransactions != null && SubscriberTransactions.Count > 0)
			{
				File.WriteAllLines(_transactionsPath, SubscriberTransactions.ToArray());
			}
		}

		public static void SaveTransaction(string transaction)
		{
			if (SubscriberTransactions == null)
			{
				SubscriberTransactions = new List<string>();
			}
			SubscriberTransactions.Add(transaction);
			SaveTransactions();
		}

		public static bool IsTransactionSaved(string transaction)
		{
			return SubscriberTransactions != null && SubscriberTransactions.Contains(transaction);
		}

		/// <summary>
		/// Throws on files from a newer schema. Pending picture renames longer than 30 characters
		/// are cut to 30 (a 45-character name keeps its first 30). Returns true when anything was
		/// changed so the caller saves.
		/// </summary>
		private static bool ValidateAndPrepare(MetadataState metadataState)
		{
			bool changed = false;
			if (metadataState.MetadataFileVersion > MetadataFileVersion)
			{
				throw new BadThoughtsException("Metadata from newer version of product, abort.");
			}
			foreach (KeyValuePair<string, NameChange> rename in metadataState.PictureRenameOverlay)
			{
				if (rename.Value.NewName.Length > 30)
				{
					changed = true;
					rename.Value.NewName = rename.Value.NewName.Substring(0, 30);
				}
			}
			if (metadataState.MetadataFileVersion != MetadataFileVersion)
			{
				changed = true;
				metadataState.MetadataFileVersion = MetadataFileVersion;
			}
			return changed;
		}

		/// <summary>
		/// Rebuilds the sphere order from this list. Known spheres only get a newer TimeLastSaved
		/// and the sharing count. New spheres are added directly on a full load or when they have
		/// no owner; otherwise permissions are fetched first. Every order id must be among the
		/// list's spheres, or the indexer throws.
		/// </summary>
		private static void HandleUpdate(SphereList sphereList, bool fullData, Dictionary<long, Sphere> newSpheres)
		{
			OwnSphereListConfirmedThisSession = true;
			_metadataState.SphereOrderIDs = new List<long>();
			if (sphereList.SphereOrders != null)
			{
				_metadataState.SphereOrderIDs.AddRange(sphereList.SphereOrders);
			}
			SphereOrderIDsCursor = !string.IsNullOrEmpty(sphereList.ContinueCursor) ? sphereList.ContinueCursor : null;

			foreach (long cloudId in _metadataState.SphereOrderIDs)
			{
				Sphere newSphere = newSpheres[cloudId];
				if (_metadataState.Spheres.TryGetValue(cloudId, out Sphere existing))
				{
					if (newSphere.TimeLastSaved > existing.TimeLastSaved)
					{
						existing.TimeLastSaved = newSphere.TimeLastSaved;
					}
					existing.SharingCount = newSphere.SharingCount;
					continue;
				}

				_metadataState.SphereBlacklist.Remove(cloudId);
				if (fullData || string.IsNullOrEmpty(newSphere.Owner))
				{
					_metadataState.Spheres.Add(cloudId, newSphere);
					SphereMetadataOperations.CheckForRedundantOverlays(GetSphereIdFromCloudId(cloudId));
					continue;
				}

				Guid requestSessionGuid = SessionGuid;
				string lifetimeId = _metadataState.Info.LifetimeId;
				GetPermissions(newSphere, (permCode, permData) =>
				{
					if (requestSessionGuid != SessionGuid)
					{
						return;
					}
					if (permCode != HttpStatusCode.OK)
					{
						return;
					}
					var permissions = (SpherePermissions)permData;
					// The record is added only if the session, the lifetime id and the missing
					// record are all unchanged, so a permission reply that arrives after a reset
					// or a second fetch adds nothing.
					if (_metadataState.Info != null && !_metadataState.Spheres.ContainsKey(newSphere.Id) && lifetimeId == _metadataState.Info.LifetimeId)
					{
						newSphere.canCopy = permissions.canCopy;
						newSphere.canEdit = permissions.canEdit;
						_metadataState.SphereBlacklist.Remove(newSphere.Id);
						_metadataState.Spheres.Add(newSphere.Id, newSphere);
						SphereMetadataOperations.CheckForRedundantOverlays(GetSphereIdFromCloudId(newSphere.Id));
						Save();
						SphereListGenerator.RegenerateRemoteLists();
					}
				});
			}

			Save();
			SphereListGenerator.RegenerateRemoteLists();
		}

		/// <summary>
		/// Deserializes the permissions off the UI thread and delivers them, or the failure code,
		/// through InvokeDelegate.
		/// </summary>
		private static void GetPermissions(Sphere sphere, CompletionCallback callback)
		{
			Auth.Request(HttpMethod.Get, "sphere/get_permissions?sphere=" + sphere.Id.ToString(), null, 1, (code, data, newAttemptCount) =>
			{
				if (code != HttpStatusCode.OK)
				{
					InvokeDelegate(() => callback?.Invoke(code, null));
					return;
				}

				SpherePermissions permissions;
				try
				{
					permissions = CloudSerializationManager.Deserialize<SpherePermissions>(data);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error deserialising SpherePermissions: " + ex);
					InvokeDelegate(() => callback?.Invoke((HttpStatusCode)0, null));
					return;
				}

				InvokeDelegate(() => callback?.Invoke(code, permissions));
			}, true, false);
		}

		private static void HandleConnectionCheckNeeded(object sender, EventArgs e)
		{
			Update(null, false);
		}

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so this Update starts there.
		/// Its reply handling still goes through InvokeDelegate.
		/// </summary>
		private static void UpdateTimer(object sender, ElapsedEventArgs e)
		{
			Update(null, false);
		}

		private static void StartTripSyncRetries()
		{
			ConnectivityNotifier.ConnectionRetryTime += HandleTripsSync;
		}

		public static void SyncTripsNow()
		{
			HandleTripsSync(null, EventArgs.Empty);
		}

		public static int PendingTripSyncCount => EditedTrips?.Count ?? 0;

		public static bool IsSyncingTrips => _savingTrips;

		/// <summary>
		/// Builds cloud-form copies of queued journeys with step sphere ids replaced by cloud ids.
		/// A journey with any step lacking a cloud id is skipped and stays queued for a later
		/// retry.
		/// </summary>
		private static void HandleTripsSync(object sender, EventArgs e)
		{
			if (_currentUserId == "default" || !UserInfo.AllowedTripsSync || Trips == null || _savingTrips)
			{
				TripSyncDebug("SKIP: user=" + _currentUserId
							  + " allowedSync=" + (UserInfo != null && UserInfo.AllowedTripsSync).ToString()
							  + " tripsNull=" + (Trips == null).ToString()
							  + " saving=" + _savingTrips.ToString());
				return;
			}

			TripSyncDebug("START: EditedTrips=" + EditedTrips.Count.ToString() + " currentUser=" + _currentUserId);
			var tripsToSync = new SerializableTripList();
			foreach (SerializableTrip edited in EditedTrips)
			{
				bool complete = true;
				var cloudTrip = new SerializableTrip
				{
					Guid = edited.Guid,
					Name = edited.Name,
					TimeLastVisited = edited.TimeLastVisited,
					Public = edited.Public
				};

				foreach (SerializableTripStep step in edited.TripSteps)
				{
					string localSphereId = step.SphereId;
					long sphereCloudId = GetCloudIdFromSphereId(localSphereId);
					if (sphereCloudId == 0)
					{
						TripSyncDebug("  DROP '" + edited.Name + "': step '" + step.Name + "' localSphereId=" + localSphereId + " -> cloudId 0 (not in SphereIdToCloudId)");
						complete = false;
						continue;
					}

					long networkCloudId = 0;
					if (!string.IsNullOrEmpty(step.NetworkSphereId))
					{
						networkCloudId = GetCloudIdFromSphereId(step.NetworkSphereId);
						if (networkCloudId == 0)
						{
							complete = false;
							continue;
						}
					}

					cloudTrip.TripSteps.Add(new SerializableTripStep
					{
						Guid = step.Guid,
						Name = step.Name,
						SphereId = sphereCloudId.ToString(),
						Arrangement = step.Arrangement,
						CameraLocation = step.CameraLocation,
						CategorySet = step.CategorySet,
						Description = step.Description,
						RaisedMeltetix = step.RaisedMeltetix,
						SelectedGroup = step.SelectedGroup,
						SelectedMeltetix = step.SelectedMeltetix,
						UpVector = step.UpVector,
						ViewMode = step.ViewMode,
						Zoom = step.Zoom,
						HighTranslucency = step.HighTranslucency,
						NetworkSphereId = networkCloudId != 0 ? networkCloudId.ToString() : ""
					});
				}

				if (complete)
				{
					tripsToSync.Add(cloudTrip);
					TripSyncDebug("  QUEUED '" + cloudTrip.Name + "' (" + cloudTrip.TripSteps.Count.ToString() + " steps)");
				}
			}

			TripSyncDebug("-> SyncTripsToCloud: " + tripsToSync.Count.ToString() + " trip(s)");
			SyncTripsToCloud(tripsToSync);
		}

		/// <summary>
		/// Writes only when GARVIVO_TRIPSYNC_LOG is set to a non-empty value. Write failures are
		/// swallowed so logging cannot break syncing.
		/// </summary>
		private static void TripSyncDebug(string msg)
		{
			if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("GARVIVO_TRIPSYNC_LOG")))
			{
				return;
			}
			try
			{
				File.AppendAllText(Path.Combine(Path.GetTempPath(), "garvivo-tripsync.log"),
					DateTime.UtcNow.ToString("HH:mm:ss.fff") + "  " + msg + Environment.NewLine);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Gzips the batch once. The content factory copies it into a fresh stream on each request
		/// attempt, so retries do not read an exhausted stream. On OK, a queued journey is removed
		/// only if it has no more steps than the uploaded copy, so a version that grew during the
		/// upload stays queued.
		/// </summary>
		private static void SyncTripsToCloud(SerializableTripList tripsToSync)
		{
			if (tripsToSync.Count <= 0)
			{
				return;
			}

			_savingTrips = true;
			var data = new MemoryStream();
			// leaveOpen keeps the MemoryStream usable after the gzip stream is disposed, which
			// flushes the compressed bytes into it.
			using (var gzip = new GZipStream(data, CompressionMode.Compress, true))
			{
				CloudSerializationManager.Serialize(gzip, tripsToSync);
			}

			const string uri = "trips/edit/save";
			TripSyncDebug("POST trips/edit/save: " + tripsToSync.Count.ToString() + " trip(s), " + data.Length.ToString() + " bytes");
			Auth.Request(HttpMethod.Post, uri, () =>
			{
				data.Seek(0L, SeekOrigin.Begin);
				var copy = new MemoryStream((int)data.Length);
				data.CopyTo(copy);
				copy.Seek(0L, SeekOrigin.Begin);
				var content = new MultipartFormDataContent(Guid.NewGuid().ToString());
				var streamContent = new StreamContent(copy);
				streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/octet-stream");
				streamContent.Headers.ContentLength = data.Length;
				content.Add(streamContent, "trips", "trips");
				return content;
			}, 1, (code, versionData, newAttemptCount) =>
			{
				TripSyncDebug("POST callback: status=" + ((int)code).ToString());
				try
				{
					if (code == HttpStatusCode.OK)
					{
						foreach (SerializableTrip synced in tripsToSync)
						{
							SerializableTrip pending = EditedTrips.Find(o => o.Guid == synced.Guid);
							if (pending != null && pending.TripSteps.Count <= synced.TripSteps.Count)
							{
								EditedTrips.Remove(pending);
							}
						}
						SaveEditedTrips();
					}
				}
				catch (Exception ex)
				{
					TripSyncDebug("POST callback EXCEPTION (was wedging _savingTrips): " + ex.Message);
				}
				finally
				{
					try
					{
						data.Dispose();
					}
					catch
					{
					}
					_savingTrips = false;
				}
			}, true, false);
		}
	}
}
