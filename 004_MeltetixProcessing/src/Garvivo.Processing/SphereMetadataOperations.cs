using System;
using System.Net;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Globalization;
using Garvivo.Processing.DebugCode;
using Garvivo.Concepts;
using Garvivo.CloudClient;
using System.Diagnostics;

namespace Garvivo.Processing
{
	/// <summary>Allows authenticated communication with the Cloud to manage the name of a specific sphere. Use the SphereMetadataOperations methods to update metadata - do not use the XXXSync methods.</summary>
	public static class SphereMetadataOperations
	{
		/// <summary>Verbose sync/link tracing into Trace (no-op unless GARVIVO_VERBOSE_SYNC=1 in env). Used
		/// to debug crosslink add/remove chains end-to-end including the CacheManager click path which lives
		/// outside MetadataManager.</summary>
		private static readonly bool VerboseSyncLog = Environment.GetEnvironmentVariable("GARVIVO_VERBOSE_SYNC") == "1";
		/// <summary>
		/// Tracing costs nothing unless the variable was exactly "1" at startup.
		/// </summary>
		private static void SyncLog(string message) { if (VerboseSyncLog) Trace.WriteLine(message); }

		/// <summary>
		/// Holds one entry per sphere with a create in flight. The presence of the key is the
		/// in-progress marker, and its multicast delegate collects the callbacks of duplicate
		/// CreateSync calls.
		/// </summary>
		private static readonly Dictionary<string, CompletionCallback> UploadCallbacks = new Dictionary<string, CompletionCallback>();
		private static readonly Random RetryRandom = new Random();
		/// <summary>Count of outstanding sync retry subprocesses.</summary>
		private static long _syncInProgressCount = 0L;
		/// <summary>True if the last group of processes did anything and the last one to finish is successful. This enables quicker re-syncs if multiple spheres are changed at once while online.</summary>
		private static bool _syncDidAnything = false;

		/// <summary>Wipe the pending upload callbacks on logout so they don't carry over into the next user session.</summary>
		internal static void LogoutReset()
		{
			UploadCallbacks.Clear();
		}

		/// <summary>
		/// Every increment of _syncInProgressCount in SyncRetry must be paired with exactly one
		/// call here. Otherwise the count never returns to zero and SyncRetry never starts another
		/// pass.
		/// </summary>
		private static void SyncSubprocessEnded(bool success)
		{
			// When the last subprocess of a pass ends and something succeeded, ask for another pass straight away.
			_syncInProgressCount--;
			if (success) _syncDidAnything = true;
			if (_syncInProgressCount == 0L && _syncDidAnything) ConnectivityNotifier.RetryNow();
		}

		/// <summary>An event for handling a change in favorite state of a sphere.</summary>
		public static event EventHandler<SphereFavoriteEventArgs> SphereFavoriteChange;
		/// <summary>An event for handling a change in archive state of a sphere.</summary>
		public static event EventHandler<SphereArchiveEventArgs> SphereArchiveChange;
		/// <summary>An event for handling the deletion of a sphere.</summary>
		public static event EventHandler<CreateDeleteEventArgs> SphereDelete;
		/// <summary>An event for notifying that sphere metadata has been synchronised.</summary>
		public static event EventHandler<SyncEventArgs> SphereSync;
		/// <summary>An event for handling the renaming of a sphere.</summary>
		public static event EventHandler<RenameEventArgs> SphereRename;
		/// <summary>An event for handling the changing of the Public value of a sphere.</summary>
		public static event EventHandler<SphereSetPublicEventArgs> SphereSetPublic;
		/// <summary>An event for handling the creation of a sphere in the Cloud (sometimes after it was created locally originally!).</summary>
		public static event EventHandler<CreateDeleteEventArgs> SphereCloudCreation;
		/// <summary>An event for handling the (re)creation of a link in the Cloud (sometimes after it was created locally originally!).</summary>
		internal static event EventHandler<LinkCreateDeleteEventArgs> LinkCloudCreation;

		internal static void RaiseSphereSync(string sphereID)
		{
			SphereSync?.Invoke(null, new SyncEventArgs(sphereID));
		}

		/// <summary>Create a sphere on this device and in the cloud.</summary>
		/// <param name="name">The name of the sphere.</param>
		/// <param name="isPublic">True if the sphere should be public, else false.</param>
		/// <param name="org">The Cloud ID of the organization for the sphere, else 0.</param>
		/// <param name="callback">This is called when an upload to the Cloud completes or fails. The StatusCode is the HTTP status
		/// returned by the Cloud, or the value HttpStatusCode.Forbidden if the user is not logged into the Cloud, and the data
		/// object is the resulting sphere ID if sucessful, or null.</param>
		/// <returns>System.String</returns>
		public static string Create(string name, bool isPublic, long org, CompletionCallback callback)
		{
			// An invalid name writes no overlays. The callback gets RequestEntityTooLarge and the
			// caller gets null.
			if (!ValidateName(name))
			{
				callback?.Invoke(HttpStatusCode.RequestEntityTooLarge, null);
				return null; // Indicates it failed
			}

			// A single change time is shared by the create, name and public overlays of this
			// sphere.
			long changeTime = MetadataManager.GetChangeTime();
			// Create a new local sphere ID.
			string sphereId = MetadataManager.NewLocalId();

			// Record the pending creation in the overlay.
			CreateDeleteChange createOverlay = new CreateDeleteChange();
			createOverlay.ChangeTime = changeTime;
			createOverlay.LastUpdateCloudTime = MetadataManager.GetLastCloudTime();
			// Remove comes before Add because Dictionary.Add throws on an existing key.
			MetadataManager.CreateOverlay.Remove(sphereId);
			MetadataManager.CreateOverlay.Add(sphereId, createOverlay);
			// The name is read before the name overlay is added, so the rename event carries the
			// pre-creation value.
			string oldName = MetadataManager.Get(sphereId).Name;

			// Add to overlay if the client wants the sphere named so.
			NameChange nameOverride = new NameChange();
			nameOverride.NewName = name;
			nameOverride.ChangeTime = changeTime;
			nameOverride.LastUpdateCloudTime = MetadataManager.GetLastCloudTime();
			MetadataManager.NameOverlay.Remove(sphereId);
			MetadataManager.NameOverlay.Add(sphereId, nameOverride);

			// Add public state to overlay if user specifies it.
			if (isPublic)
			{
				MetadataManager.PublicOverlay.Remove(sphereId);
				MetadataManager.PublicOverlay.Add(sphereId, new KeyValuePair<bool, long>(true, changeTime));
			}

			// Add org state
			if (org != 0)
			{
				MetadataManager.AddToOrgOverlay.Remove(sphereId);
				MetadataManager.AddToOrgOverlay.Add(sphereId, org);
			}

			// Check for redundant overlays to see if we can re-save see ourselves already having a sphere cloud id.
			CheckForRedundantOverlays(sphereId);
			// Saving before the upload means the pending creation survives if the process ends
			// mid-request.
			MetadataManager.Save();

			// This call creates the item in the cache.
			MetadataManager.CacheManager.CreateSphere(sphereId);

			SphereRename?.Invoke(null, new RenameEventArgs(sphereId, oldName));

			// This uploads the sphere.
			CreateSync(sphereId, callback);

			return sphereId;
		}

		/// <summary>Rename a sphere on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="newName">The new name to use.</param>
		public static bool Rename(string sphereId, string newName)
		{
			// An invalid name returns false with nothing changed.
			if (!ValidateName(newName)) return false;

			long changeTime = MetadataManager.GetChangeTime();
			string oldName = MetadataManager.Get(sphereId).Name;

			// If we already have this NameOverlay, the user is just overwriting the previous name update, so simply replace it.
			NameChange nameOverride = new NameChange();
			nameOverride.NewName = newName;
			nameOverride.ChangeTime = changeTime;
			nameOverride.LastUpdateCloudTime = MetadataManager.GetLastCloudTime();
			MetadataManager.NameOverlay.Remove(sphereId);
			MetadataManager.NameOverlay.Add(sphereId, nameOverride);

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new name.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			SphereRename?.Invoke(null, new RenameEventArgs(sphereId, oldName));
			NameSync(sphereId);
			return true;
		}

		/// <summary>
		/// Rejects null, empty, and any name containing a slash.
		/// </summary>
		private static bool ValidateName(string sphereName)
		{
			if (string.IsNullOrEmpty(sphereName) || sphereName.Contains("/"))
			{
				return false;
			}

			return true;
		}

		/// <summary>Set whether a sphere is favorited on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="favorite">True if the sphere is to be favorite, else false.</param>
		public static void ChangeSphereFavorite(string sphereId, bool favorite)
		{
			long changeTime = MetadataManager.GetChangeTime();
			bool oldFavorite = MetadataManager.Get(sphereId).Favorite;

			// If we already have this FavoriteOverlay, the user is just overwriting the previous favorite state, so simply replace it.
			MetadataManager.FavoriteOverlay.Remove(sphereId);
			MetadataManager.FavoriteOverlay.Add(sphereId, new KeyValuePair<bool, long>(favorite, changeTime));

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new favorite state.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			SphereFavoriteChange?.Invoke(null, new SphereFavoriteEventArgs(sphereId, oldFavorite));
			FavoriteSync(sphereId);
		}

		/// <summary>Set whether a sphere is archived on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="archive">True if the sphere is to be archived, else false.</param>
		public static void ChangeSphereArchive(string sphereId, bool archive)
		{
			long changeTime = MetadataManager.GetChangeTime();
			bool oldArchive = MetadataManager.Get(sphereId).Archived;

			// If we already have this ArchiveOverlay, the user is just overwriting the previous archive state, so simply replace it.
			MetadataManager.ArchiveOverlay.Remove(sphereId);
			MetadataManager.ArchiveOverlay.Add(sphereId, new KeyValuePair<bool, long>(archive, changeTime));

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new archive state.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			SphereArchiveChange?.Invoke(null, new SphereArchiveEventArgs(sphereId, oldArchive));
			ArchiveSync(sphereId);
		}

		/// <summary>Test whether a sphere may legitimately remain (or become) PRIVATE, i.e. without being
		/// published publicly. Mirrors the server can_add_sphere gate: admins always may; otherwise the
		/// sphere must belong to a PAID organization the caller belongs to. A false result means a private
		/// sphere (creation OR an edit of one outside such an org) is kept on this device only — never
		/// pushed to the Cloud — and we must stay quiet about it. Call this from any UI that charges /
		/// confirms when making a sphere private.</summary>
		/// <param name="organization">The sphere's org cloud id (0 = personal, no org).</param>
		public static bool CanKeepPrivate(long organization)
		{
			// Admins may always keep a sphere private.
			if (MetadataManager.UserInfo?.OwnSphereSync == true) return true;   // admin exception
			// A personal sphere (org 0) never qualifies, and neither does an org that is unknown,
			// null or unpaid.
			return organization != 0L
				&& MetadataManager.Orgs.TryGetValue(organization, out Organization o)
				&& o != null && o.Paid;
		}

		/// <summary>Can this sphere be created or updated in the Cloud with its current settings? Public
		/// spheres are always allowed; PRIVATE spheres only when CanKeepPrivate(its org) — i.e. a paid org
		/// the user belongs to, else admin.</summary>
		internal static bool CanCreateInCloud(string sphereId)
		{
			var md = MetadataManager.Get(sphereId);
			// An unknown sphere is never creatable.
			return md != null && (md.Public || CanKeepPrivate(md.Organization));
		}

		/// <summary>Raised when a sphere has just been determined to be ineligible for cloud creation
		/// (private, no paid org, not admin) and is therefore kept ONLY on this device — UI should
		/// confirm this to the user once. Fires once per sphere per process; the sphere is retained and
		/// no metadata/media upload will be attempted.</summary>
		public static event EventHandler<CreateDeleteEventArgs> KeptOnDevice;

		/// <summary>True if a sphere's cloud creation is being held on this device because it is private and
		/// we are not on a paid org / admin. A held sphere will never reach the Cloud. New code paths must
		/// call this before offering the Cloud (publicize/share/network) affordances for a sphere.</summary>
		public static bool IsKeptOnDeviceOnly(string sphereId)
		{
			UserInfo ui = MetadataManager.UserInfo;
			// "default" counts as not logged in, the same as a null or empty user id.
			if (string.IsNullOrEmpty(sphereId) || ui == null || string.IsNullOrEmpty(ui.Id) || ui.Id == "default") return false; // not logged in

			// Indeterminate = NOT held. We must not tell the user "never cloud-backed" about a sphere we
			// simply know nothing about yet: (1) it isn't known locally, (2) it has no cloud details yet, or
			// (3) we're not logged in/no user id. Only return true once we KNOW it's genuinely never backed
			// up to the cloud.
			if (!MetadataManager.Has(sphereId) || !MetadataManager.HasCloudDetails(sphereId)) return false;

			var md = MetadataManager.GetInternal(sphereId);
			// Test affordance: force this exact (local-only) sphere to classify as kept-on-device so the
			// Kept-on-device banner can be exercised without the account state.
			bool forcedByEnv = TestKeptOnDeviceId == sphereId && !md.Public;
			if (forcedByEnv) return true;
			if (md.Public) return false;
			if (!string.IsNullOrEmpty(md.Owner)) return false;               // shared notebook
			if (CanKeepPrivate(md.Organization)) return false;               // upload-able (paid org / admin) — overrides local-only
			// Held means there is no cloud id yet, or a local change is still recorded in
			// ChangedSpheres.
			return md.CloudId == 0 || MetadataManager.ChangedSpheres.ContainsKey(sphereId); // true creation pending
		}

		/// <summary>True iff any UI is subscribed to the kept-on-device notice. Gates the work in
		/// RaiseKeptOnDevice so the predicate (which iterates every sphere) is skipped entirely in the
		/// common case — e.g. on the non-qualifying conveyor thread, and whenever the notice banner is
		/// disabled in settings.</summary>
		internal static bool HasKeptOnDeviceHandler => KeptOnDevice != null;

		internal static void RaiseKeptOnDevice(string sphereId)
		{
			// Must run on the main UI thread — this can be invoked from background fetch completions,
			// so dispatch through MetadataManager.InvokeDelegate.
			MetadataManager.InvokeDelegate(() =>
			{
				// Never let a throwing handler escape.
				try { KeptOnDevice?.Invoke(null, new CreateDeleteEventArgs(sphereId)); }
				catch (Exception ex) { Trace.WriteLine("KeptOnDevice handler failed: " + ex.Message); }
			});
		}

		/// <summary>Raised once per sphere when a create was HELD rather than sent — the user isn't (fully)
		/// logged in/in a subscribed org and the sphere is private. Lets the UI stop offering save/exit so it
		/// isn't left in a half-saved state waiting on a cloud that won't accept the sphere.</summary>
		public static event EventHandler<CreateDeleteEventArgs> SphereCreationHeld;

		// Per-process dedupe: CreateSync is re-run on every "pull to retry sync" (connectivity) pass, so
		// without this an ineligible sphere would re-declare "Kept on device" on every pass.
		private static readonly HashSet<string> CreationHeldNoted = new HashSet<string>();

		private static void NoteCreationHeld(string sphereId)
		{
			UserInfo ui = MetadataManager.UserInfo;
			// Returning before the set is updated lets the same sphere be noted later, once the
			// user has logged in.
			if (ui == null || string.IsNullOrEmpty(ui.Id) || ui.Id == "default") return; // not logged in
			lock (CreationHeldNoted)
			{
				// HashSet.Add returns false for a duplicate, so the notice and event fire once per
				// sphere per process. Only the set update is under the lock.
				if (!CreationHeldNoted.Add(sphereId)) return; // already declared
			}
			SyncLog("CreateSync: sphere=" + sphereId + " is private and this account cannot sync private spheres; kept on this device, not created in the cloud");
			// The canonical "never going to reach the cloud" notice, shown once per sphere for a held creation.
			SphereDataOperations.TellNotSavedToCloud(sphereId);
			try { SphereCreationHeld?.Invoke(null, new CreateDeleteEventArgs(sphereId)); }
			catch (Exception ex) { Trace.WriteLine("SphereCreationHeld handler failed: " + ex.Message); }
		}

		/// <summary>Set whether a sphere is public on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="pub">True if the sphere is to be public, else false.</param>
		public static void ChangeSpherePublic(string sphereId, bool pub)
		{
			long changeTime = MetadataManager.GetChangeTime();
			bool oldPub = MetadataManager.Get(sphereId).Public;

			// If we already have this PublicOverlay, the user is just overwriting the previous public state, so simply replace it.
			MetadataManager.PublicOverlay.Remove(sphereId);
			MetadataManager.PublicOverlay.Add(sphereId, new KeyValuePair<bool, long>(pub, changeTime));

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new public state.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			SphereSetPublic?.Invoke(null, new SphereSetPublicEventArgs(sphereId, oldPub));
			// A sphere with no cloud record may have been held for being private. Making it public
			// can make it eligible, so creation is retried instead of a public sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				CreateSync(sphereId, null);
				return;
			}
			PublicSync(sphereId, null);
		}

		/// <summary>Set whether a sphere belongs to an organization on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="orgId">The ID of the organization the sphere belongs to.</param>
		public static void AddSphereToOrg(string sphereId, long orgId)
		{
			// If we already have this AddToOrgOverlay, the user is just overwriting the previous org, so simply replace it.
			MetadataManager.AddToOrgOverlay.Remove(sphereId);
			MetadataManager.AddToOrgOverlay.Add(sphereId, orgId);

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new org.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			AddToOrgSync(sphereId);
		}

		/// <summary>Set whether a sphere is public on this device and in the cloud, this one isn't automatically called when sphere is created online in public mode, so called externally later.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="syncEnded">Delegate to be called when done.</param>
		public static void PublicSync(string sphereId, Action<bool> syncEnded)
		{
			// Redundant overlays are cleared first, so an already-matching state sends no request.
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID yet, don't attempt a sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			long cloudId = MetadataManager.GetInternal(sphereId).CloudId;

			// Submit last PublicOverlay status if any.
			if (!MetadataManager.PublicOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> publicOverride))
			{
				syncEnded?.Invoke(false);
				return;
			}
			bool newStatus = publicOverride.Key;

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/set_public?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
			reqSuffix.Append("&public=" + (newStatus ? "true" : "false"));

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount,
				(code, data, newAttemptCount) =>
				{
					attemptCount = newAttemptCount;

					var md = MetadataManager.GetInternal(sphereId);
					bool oldPublicStatus = md.Public;

					// Forbidden and Conflict also end this sync. Only OK updates the cached cloud
					// state.
					switch (code)
					{
						case HttpStatusCode.OK:
						case HttpStatusCode.Forbidden:
						case HttpStatusCode.Conflict:
							if (md.CloudSphere != null)
							{
								// Unless we were denied making the sphere public, indicate public status has changed.
								// If we were denied, we don't want to update the state, along with not removing the overlay, so that users local changes aren't wiped because they were unable to update.
								if (code == HttpStatusCode.OK)
								{
									md.CloudSphere.Public = newStatus;
								}

								// Only remove PublicOverlay if there isn't a more recent local metadata overlay update (in other words, if last recorded local data is still same as outgoing data)
								// b/c then there is nothing more *recent* that needs to be updated on the cloud for this sphere (as long as updates are properly applied in the cloud all the time...)
								// Note that there could be an >= here but there is no point b/c the overlays are timed in actual change client machine time not the cloud time.
								MetadataManager.PublicOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> overlay);
								// The overlay is removed only if both value and change time still
								// match what was sent. A newer toggle, even back to the same
								// value, keeps it for the next pass.
								if ((overlay.Key == newStatus) && (overlay.Value == publicOverride.Value))
								{
									MetadataManager.PublicOverlay.Remove(sphereId);
								}

								// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new public state.
								CheckForRedundantOverlays(sphereId);
								MetadataManager.Save();
							}
							// Actual call event only if the known status changes, since The value might be the same and we were just re-syncing.
							if (oldPublicStatus != md.Public)
							{
								SphereSetPublic?.Invoke(null, new SphereSetPublicEventArgs(sphereId, oldPublicStatus));
							}
							SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
							syncEnded?.Invoke(true);

							return;
					}

					// For any other code the overlay stays in place, so a later retry pass sends
					// it again.
					syncEnded?.Invoke(false);

					return;
				}, true, true);
		}

		/// <summary>Link two spheres together both on this device and in the cloud.</summary>
		/// <param name="firstSphereId">The first sphere ID.</param>
		/// <param name="secondSphereId">The second sphere ID.</param>
		/// <param name="callback">Callback to call once it completes or fails. Body will be empty if it fails. (!)</param>
		public static void AddLink(string firstSphereId, string secondSphereId, CompletionCallback callback = null)
		{
			// See if there are any RemoveLinkOverlays for this existing - in which case we are simply re-adding an existing link.
			bool foundRemoveLinkOverlay = false;
			// A pending remove in either direction means the link still exists in the cloud, so
			// dropping the remove is enough.
			MetadataManager.LinkRemoveOverlay.TryGetValue(firstSphereId, out ListString firstRemoveOverlay);
			if (firstRemoveOverlay != null)
			{
				int index = firstRemoveOverlay.ToList().IndexOf(secondSphereId);
				if (index != -1)
				{
					firstRemoveOverlay.Remove(secondSphereId);
					foundRemoveLinkOverlay = true;
				}
			}
			MetadataManager.LinkRemoveOverlay.TryGetValue(secondSphereId, out ListString secondRemoveOverlay);
			if (secondRemoveOverlay != null)
			{
				int index = secondRemoveOverlay.ToList().IndexOf(firstSphereId);
				if (index != -1)
				{
					secondRemoveOverlay.Remove(firstSphereId);
					foundRemoveLinkOverlay = true;
				}
			}
			// If we found a remove link overlay, simply delete it and return.
			if (foundRemoveLinkOverlay)
			{
				MetadataManager.Save();
				// No request is made here. The callback is raised through InvokeDelegate with OK
				// and null data.
				if (callback != null) MetadataManager.InvokeDelegate(() => { callback(HttpStatusCode.OK, null); });
				return; // Never mind about AddLinkOverlay, if we find the link in the local overlay cache from a previous deletion, we are just remaking the link.
			}

			// Ensure the AddLink overlay is created (or extended if it exists already).
			MetadataManager.LinkAddOverlay.TryGetValue(firstSphereId, out ListString firstAddOverlay);
			if (firstAddOverlay == null)
			{
				firstAddOverlay = new ListString();
			}
			if (firstAddOverlay.ToList().IndexOf(secondSphereId) == -1)
			{
				firstAddOverlay.Add(secondSphereId);
			}
			// Writing back stores a newly created list; an existing list was changed in place.
			MetadataManager.LinkAddOverlay[firstSphereId] = firstAddOverlay;

			MetadataManager.LinkAddOverlay.TryGetValue(secondSphereId, out ListString secondAddOverlay);
			if (secondAddOverlay == null)
			{
				secondAddOverlay = new ListString();
			}
			if (secondAddOverlay.ToList().IndexOf(firstSphereId) == -1)
			{
				secondAddOverlay.Add(firstSphereId);
			}
			MetadataManager.LinkAddOverlay[secondSphereId] = secondAddOverlay;
			MetadataManager.Save();

			AddLinkSync(firstSphereId, secondSphereId, callback);
		}

		private static void AddLinkSync(string firstSphereId, string secondSphereId, CompletionCallback callback)
		{
			// Don't sync links whose endpoints have no cloud id (LocalOnly spheres).
			// Without this, an unsynced sphere would either 404 or be written to a
			// default-bucket cloud record. Leaving the LinkAddOverlay in place lets
			// the link sync once the sphere gets uploaded (CheckForRedundantOverlays
			// clears the overlay after the endpoint's cloudId is set).
			long firstCid = MetadataManager.GetCloudIdFromSphereId(firstSphereId);
			// A skipped sync reports status code 0 and leaves the add overlay queued.
			if (firstCid == 0) { SyncLog("AddLinkSync: SKIP first=" + firstSphereId + " — cloudId==0 (LocalOnly)"); MetadataManager.InvokeDelegate(() => { callback?.Invoke((HttpStatusCode)0, null); }); return; }
			long secondCid = MetadataManager.GetCloudIdFromSphereId(secondSphereId);
			if (secondCid == 0) { SyncLog("AddLinkSync: SKIP second=" + secondSphereId + " — cloudId==0 (LocalOnly)"); MetadataManager.InvokeDelegate(() => { callback?.Invoke((HttpStatusCode)0, null); }); return; }
			SyncLog("AddLinkSync: POSTing sphere/link/add first=" + firstSphereId + "(" + firstCid + ") second=" + secondSphereId + "(" + secondCid + ")");

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/link/add?first=" + firstCid.ToString(CultureInfo.InvariantCulture) + "&second=" + secondCid.ToString(CultureInfo.InvariantCulture));

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount,
				(code, data, newAttemptCount) =>
				{
					// This callback is called back on the correct thread, scheduled as such by the Auth layer.
					// Note that it is NOT necessarily the user's UI main thread. If it may be the UI main thread do not do anything long-running.
					MetadataManager.InvokeDelegate(() =>
					{
						attemptCount = newAttemptCount;  // Note we won't actually keep retrying b/c our linked sphere metadata would be wrong, so we need to re-fetch now anyway.
						SyncLog("AddLinkSync: RESPONSE first=" + firstSphereId + " second=" + secondSphereId + " code=" + code.ToString());
						if (code != HttpStatusCode.OK)
						{
							callback?.Invoke(code, null);
							return;
						}
						bool hadError = false;
						// Both retrievals must succeed before the overlays clear. The first
						// failure is reported once, and any later completions are ignored.
						int retrieveCount = 2; // One completion for each of the two spheres' metadata retrievals.
						CompletionCallback internalCallback = (retrieveCode, retrieveData) =>
						{
							if (hadError) return; // Don't repeat error calls.
							// RetrieveMetadata does all its event calls and triggering etc., but we need to do the following each time exactly once.
							if (retrieveCode != HttpStatusCode.OK)
							{
								SyncLog("AddLinkSync: RetrieveMetadata FAILED code=" + retrieveCode.ToString() + " — overlays NOT cleared");
								hadError = true;
								callback?.Invoke(retrieveCode, null);
							}
							else
							{
								retrieveCount--;
								if (retrieveCount > 0) return;
								// After we re-retrieve the metadata for the two spheres, we can *finally* clear the add link overlays.
								SyncLog("AddLinkSync: clearing LinkAddOverlay for " + firstSphereId + " <-> " + secondSphereId);
								// The overlay is cleared only after both spheres' metadata has
								// been refetched, so the cached links already include the new one.
								MetadataManager.RemoveLinkAddOverlay(firstSphereId, secondSphereId);
								CheckForRedundantOverlays(firstSphereId);
								CheckForRedundantOverlays(secondSphereId);
								MetadataManager.Save();
								LinkCloudCreation?.Invoke(null, new LinkCreateDeleteEventArgs(firstSphereId, secondSphereId));
								callback?.Invoke(code, null);
							}
						};
						MetadataManager.RetrieveMetadata(firstSphereId, null, internalCallback, false, true);
						MetadataManager.RetrieveMetadata(secondSphereId, null, internalCallback, false, true);
						// SphereSync is raised as soon as the retrievals start, before they
						// complete.
						SphereSync?.Invoke(null, new SyncEventArgs(firstSphereId));
						SphereSync?.Invoke(null, new SyncEventArgs(secondSphereId));
					});
				}, true, false);
		}

		/// <summary>Remove a link between two spheres both on this device and in the cloud.</summary>
		/// <param name="firstSphereId">The first sphere ID.</param>
		/// <param name="secondSphereId">The second sphere ID.</param>
		public static void RemoveLink(string firstSphereId, string secondSphereId)
		{
			// Remove any AddLinkOverlays in both directions, if the user is immediately removing.
			bool linkFound = MetadataManager.RemoveLinkAddOverlay(firstSphereId, secondSphereId);

			// The add was never sent to the cloud, so dropping its overlay is enough and no remove
			// is queued.
			if (linkFound)
			{
				MetadataManager.Save();
				// We don't have to do anything else b/c the cloud doesn't know we added anything, so we just remove the overlay without tracking it.
			}
			else
			{
				// Add to the RemoveLinkOverlay in both directions.
				MetadataManager.LinkRemoveOverlay.TryGetValue(firstSphereId, out ListString firstRemoveOverlay);
				if (firstRemoveOverlay == null)
				{
					firstRemoveOverlay = new ListString();
				}
				if (firstRemoveOverlay.ToList().IndexOf(secondSphereId) == -1)
				{
					firstRemoveOverlay.Add(secondSphereId);
				}
				MetadataManager.LinkRemoveOverlay[firstSphereId] = firstRemoveOverlay;

				MetadataManager.LinkRemoveOverlay.TryGetValue(secondSphereId, out ListString secondRemoveOverlay);
				if (secondRemoveOverlay == null)
				{
					secondRemoveOverlay = new ListString();
				}
				if (secondRemoveOverlay.ToList().IndexOf(firstSphereId) == -1)
				{
					secondRemoveOverlay.Add(firstSphereId);
				}
				MetadataManager.LinkRemoveOverlay[secondSphereId] = secondRemoveOverlay;
				MetadataManager.Save();

				// Kick off the backend process to sync the link to the cloud.
				RemoveLinkSync(firstSphereId, secondSphereId, null);
			}
		}

		private static void RemoveLinkSync(string firstSphereId, string secondSphereId, CompletionCallback callback)
		{
			// Defensive: don't issue a sync for local-only spheres (cloudId == 0); the link overlay stays queued.
			long firstCid = MetadataManager.GetCloudIdFromSphereId(firstSphereId);
			// The remove overlay stays queued and the callback gets status code 0.
			if (firstCid == 0) { MetadataManager.InvokeDelegate(() => { callback?.Invoke((HttpStatusCode)0, null); }); return; }
			long secondCid = MetadataManager.GetCloudIdFromSphereId(secondSphereId);
			if (secondCid == 0) { MetadataManager.InvokeDelegate(() => { callback?.Invoke((HttpStatusCode)0, null); }); return; }

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/link/remove?first=" + firstCid.ToString(CultureInfo.InvariantCulture) + "&second=" + secondCid.ToString(CultureInfo.InvariantCulture));

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount,
				(code, data, newAttemptCount) =>
				{
					// This callback is called back on the correct thread, scheduled as such by the Auth layer.
					// Note that it is NOT necessarily the user's UI main thread. If it may be the UI main thread do not do anything long-running.
					MetadataManager.InvokeDelegate(() =>
					{
						attemptCount = newAttemptCount;  // Note we won't actually keep retrying b/c our linked sphere metadata would be wrong, so we need to re-fetch now anyway.
						if (code != HttpStatusCode.OK)
						{
							callback?.Invoke(code, null);
						}
						else
						{
							bool hadError = false;
							int retrieveCount = 2; // One completion for each of the two spheres' metadata retrievals.
							CompletionCallback internalCallback = (retrieveCode, retrieveData) =>
							{
								if (hadError) return; // Don't repeat error calls.
								// RetrieveMetadata does all its event calls and triggering etc., but we need to do the following each time exactly once.
								if (retrieveCode != HttpStatusCode.OK)
								{
									hadError = true;
									callback?.Invoke(retrieveCode, null);
								}
								else
								{
									retrieveCount--;
									if (retrieveCount > 0) return;
									// After we re-retrieve the metadata for the two spheres, we can *finally* clear the remove link overlays.
									MetadataManager.RemoveLinkRemoveOverlay(firstSphereId, secondSphereId);
									CheckForRedundantOverlays(firstSphereId);
									CheckForRedundantOverlays(secondSphereId);
									MetadataManager.Save();
									callback?.Invoke(code, null);
								}
							};
							MetadataManager.RetrieveMetadata(firstSphereId, null, internalCallback, false, true);
							MetadataManager.RetrieveMetadata(secondSphereId, null, internalCallback, false, true);
							SphereSync?.Invoke(null, new SyncEventArgs(firstSphereId));
							SphereSync?.Invoke(null, new SyncEventArgs(secondSphereId));
						}
					});
				}, true, false);
		}

		/// <summary>A method for retrieving sphere IDs that can share in the local user's events.</summary>
		public static void RetrieveSphereInvites(Action<LoadedSphere> setCurrentSphere)
		{
			int attemptCount1 = 1;

			Auth.Request(HttpMethod.Post, "/sphereShare/invite/retrieve", null, attemptCount1,
				(code1, data1, newAttemptCount) =>
				{
					attemptCount1 = (newAttemptCount);

					// Non-OK responses and undeserialisable bodies are dropped without notifying
					// anyone.
					if (code1 != HttpStatusCode.OK) return;
					SphereShareInvites invites;

					try
					{
						invites = CloudSerializationManager.Deserialize<SphereShareInvites>(data1);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error deserialising SphereShareInvites: " + ex.ToString());
						return;
					}

					if (invites == null) return;
					foreach (SphereShareInvite si in invites.Results)
					{
						LoadedSphere.LoadOrGet(MetadataManager.GetSphereIdFromCloudId(long.Parse(si.SphereId)), si.InviteCode, true, (code2, data2) =>
						{
							// The action method must set the current sphere if it would make sense to (this saves having to create dependencies in this class on the current application.)
							if (code2 != HttpStatusCode.OK) return;
							// Wrap the handler so an exception is logged and reported rather than lost.
							try { setCurrentSphere((LoadedSphere)data2); }
							catch (Exception ex3) { Trace.WriteLine("Exception while setting current sphere: " + ex3.Message + "\n" + ex3.StackTrace); ExceptionAlerter.Send(); DebugBreak.TryBreak(); }
						});
					}
				}, true, false);
		}

		/// <summary>Returns a list of sphere IDs (any user) within the current sphere's social network that are within 3 sphere links of the current sphere, including the current sphere, which is always the first item in the returned list.</summary>
		/// <param name="currentSphere">The current sphere to calculate the network of.</param>
		public static IEnumerable<string> GetCurrentNetworkList(LoadedSphere currentSphere)
		{
			// Always add the current sphere first as the return item must be an array with the current sphere first.
			var ret = new List<string> { currentSphere.Metadata.Id };
			foreach (var link1 in currentSphere.Links)
			{
				var sphere1 = link1.Other;
				if (!ret.Contains(sphere1.Metadata.Id) && !sphere1.Metadata.Archived)
				{
					ret.Add(sphere1.Metadata.Id);
					foreach (var link2 in sphere1.Links)
					{
						var sphere2 = link2.Other;
						if (!ret.Contains(sphere2.Metadata.Id) && !sphere2.Metadata.Archived)
						{
							ret.Add(sphere2.Metadata.Id);
						}
						foreach (var link3 in sphere2.Links)
						{
							var sphere3 = link3.Other;
							if (!ret.Contains(sphere3.Metadata.Id) && !sphere3.Metadata.Archived)
							{
								ret.Add(sphere3.Metadata.Id);
							}
						}
					}
				}
			}
			return ret; // Call .ToArray() if array results are needed.
		}

		/// <summary>Returns a list of sphere IDs (any user) within the current sphere's social network that are within 3 sphere links of the current sphere, including the current sphere, and whose names match the specified search criteria.</summary>
		/// <param name="currentSphere">The current sphere to calculate the search of.</param>
		/// <param name="searchText">The search text to filter the results on.</param>
		public static IEnumerable<string> GetCurrentNetworkSearchList(LoadedSphere currentSphere, string searchText)
		{
			var network = GetCurrentNetworkList(currentSphere);
			var ret = new List<string>();
			// Every search token must appear among the name tokens. An empty search keeps the
			// whole network.
			var searchTokens = Tokenizer.Tokenize(searchText, false, 0);
			foreach (string sphereId in network)
			{
				var nameTokens = Tokenizer.Tokenize(MetadataManager.Get(sphereId).Name, true, 0);
				if (searchTokens.All(token => nameTokens.Contains(token)))
				{
					ret.Add(sphereId);
				}
			}
			return ret;
		}

		/// <summary>A method for retrieving public notifications from the server.</summary>
		/// <param name="continueCursor">If to continue from an earlier request. Set to null to start to query the cloud from the beginning.</param>
		/// <param name="setSeen">True to mark public notifications as seen.</param>
		/// <param name="callback">Callback indicating the status, and supplying the list of sphere IDs if passed.</param>
		internal static void GetPublicNotifications(string continueCursor, bool setSeen, CompletionCallback callback)
		{
			string reqSuffix = "/notifications/public";
			// A cursor takes precedence, so continuation pages never mark notifications as seen.
			if (!string.IsNullOrEmpty(continueCursor))
			{
				reqSuffix += "?cursor=" + continueCursor;
			}
			else if (setSeen)
			{
				reqSuffix += "?set_seen=true";
			}

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix, null, attemptCount, (code, data1, newAttemptCount) =>
			{
				attemptCount = newAttemptCount;

				if (code != HttpStatusCode.OK) { callback?.Invoke(code, null); return; }
				Notifications notifications;
				try
				{
					notifications = CloudSerializationManager.Deserialize<Notifications>(data1);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error deserialising public Notifications: " + ex.ToString());
					callback?.Invoke(code, null);
					return;
				}
				foreach (var n in notifications.Results)
				{
					// Cloud ids in the response are replaced in place with local sphere ids.
					n.SphereId = MetadataManager.GetSphereIdFromCloudId(long.Parse(n.SphereId));
				}
				callback?.Invoke(code, notifications);
			}, true, true);
		}

		/// <summary>Get notifications for the specified spheres and users from the cloud.</summary>
		/// <param name="sphereIds">If null, do not filter by sphereIds. Else, these are the sphere IDs to retrieve notifications for. This parameter and users cannot both have more than one value.</param>
		/// <param name="users">If null, do not filter by user ID. Else, these are the user IDs to retrieve notifications for. This parameter and sphereIds cannot both have more than one value.</param>
		/// <param name="otherUser">If not null, passed to the cloud as the other_user filter.</param>
		/// <param name="continueCursor">If to continue from an earlier request. Set to null to start to query the cloud from the beginning.</param>
		/// <param name="setSeen">True to mark return user's notifications as seen.</param>
		/// <param name="callback">Callback to indicate request status, and the data variable will pass all notification data if code is OK.</param>
		internal static void GetNotifications(List<string> sphereIds, List<string> users, bool? otherUser, string continueCursor, bool setSeen, CompletionCallback callback)
		{
			// Throws only when both filters have more than one value.
			if (sphereIds != null && sphereIds.Count > 1 && users != null && users.Count > 1) throw new ArgumentException("Can only have more than one sphere OR more than one user, not both.");

			var reqSuffix = new StringBuilder();
			reqSuffix.Append("/notifications/retrieve");
			var cloudIds = new List<long>();

			// Sphere IDs are converted into cloud sphere IDs for query purposes.
			if (sphereIds != null)
			{
				foreach (string id in sphereIds)
				{
					if (id == null) continue;
					long cloudId = MetadataManager.GetCloudIdFromSphereId(id);
					if (cloudId != 0)
					{
						cloudIds.Add(cloudId);
					}
				}
				// If no spheres had a non-zero cloud ID, then we don't have to query the server.
				if (cloudIds.Count == 0)
				{
					callback?.Invoke(HttpStatusCode.OK, new Notifications());
					return;
				}
			}

			bool first = true;

			if (cloudIds.Count > 0)
			{
				reqSuffix.Append((first ? "?" : "&") + "spheres=");
				first = false;
				foreach (long cloudId in cloudIds)
				{
					reqSuffix.Append(cloudId + ",");
				}
				// Removes the trailing comma after the last id.
				reqSuffix.Length -= 1;
			}

			if (users != null && users.Count > 0)
			{
				reqSuffix.Append((first ? "?" : "&") + "users=");
				first = false;
				foreach (string user in users)
				{
					if (user != null)
					{
						reqSuffix.Append(Uri.EscapeDataString(user) + ",");
					}
				}
				reqSuffix.Length -= 1;
			}

			if (otherUser != null)
			{
				reqSuffix.Append((first ? "?" : "&") + "other_user=" + (otherUser.Value ? "true" : "false"));
				first = false;
			}

			if (!string.IsNullOrEmpty(continueCursor))
			{
				// Continuation pages always send set_seen=false, whatever setSeen says.
				reqSuffix.Append((first ? "?" : "&") + "set_seen=false&cursor=" + continueCursor);
				first = false;
			}
			else
			{
				reqSuffix.Append((first ? "?" : "&") + "set_seen=" + (setSeen ? "true" : "false"));
				first = false;
			}

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount, (code, data1, newAttemptCount) =>
			{
				attemptCount = newAttemptCount;

				if (code == HttpStatusCode.OK)
				{
					Notifications notifications;

					try
					{
						notifications = CloudSerializationManager.Deserialize<Notifications>(data1);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("Error deserialising Notifications: " + ex.ToString());
						callback?.Invoke(code, null);
						return;
					}
					// Convert cloud ids back into local sphere IDs.
					foreach (var n in notifications.Results)
					{
						n.SphereId = MetadataManager.GetSphereIdFromCloudId(long.Parse(n.SphereId));
					}
					callback?.Invoke(code, notifications);
				}
				else
				{
					callback?.Invoke(code, null);
				}
			}, true, true
		);
		}

		/// <summary>Convert a local sphere ID into a hyperlink containing the cloud ID.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="forUser"></param>
		/// <returns></returns>
		public static string GetCloudHyperlink(string sphereId, bool forUser)
		{
			long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);
			// A sphere without a cloud id has no hyperlink. forUser selects the share form instead
			// of the link form.
			if (cloudId == 0) return null;
			return (forUser ? "https://sphere-share.example/" : "https://sphere-cloud.example/link/sphere/") + cloudId.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Convert a local sphere ID into a hyperlink containing the local ID.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <returns></returns>
		public static string GetLocalHyperlink(string sphereId)
		{
			return "https://sphere-cloud.example/link/sphere/" + sphereId;
		}

		/// <summary>Convert a local/Cloud Garvivo hyperlink into a version pointing to the opposite data.</summary>
		/// <param name="link">The link.</param>
		/// <param name="toLocal">True if converting to local from the Cloud.</param>
		/// <returns></returns>
		public static string ConvertHyperlink(string link, bool toLocal)
		{
			if (!string.IsNullOrEmpty(link))
			{
				string suffix = Meltetix.ExtractSuffixFromSphereLink(link);
				if (suffix != null)
				{
					// Splits at the first slash only, and anything after it is carried over
					// unchanged. For example, suffix "123/abc" gives ["123", "abc"].
					var split = suffix.Split(new string[] { "/" }, 2, StringSplitOptions.None);

					try
					{
						string numbers;
						if (toLocal)
						{
							long value = long.Parse(split[0]);
							numbers = MetadataManager.GetSphereIdFromCloudId(value);
						}
						else
						{
							// Use the same conversion as the other share paths (GetCloudIdFromSphereId).
							long cid = MetadataManager.GetCloudIdFromSphereId(split[0]);
							// Converting to a cloud link returns null when the sphere has no cloud
							// id.
							if (cid == 0) return null;
							numbers = cid.ToString(CultureInfo.InvariantCulture);
						}
						if (toLocal)
						{
							link = "garvivo://sphere/" + numbers + (split.Length > 1 ? "/" + split[1] : "");
						}
						else
						{
							link = "https://sphere-share.example/" + numbers + (split.Length > 1 ? "/" + split[1] : "");
						}
					}
					catch { } // Not sufficient conversion data, not bad.
				}
			}
			return link;
		}

		/// <summary>Delete a sphere on this device and in the cloud.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		public static void Delete(string sphereId)
		{
			long changeTime = MetadataManager.GetChangeTime();

			// Add this to the local deletion overlay in MetadataManager and delete the sphere locally.
			CreateDeleteChange deleteOverride = new CreateDeleteChange();
			deleteOverride.ChangeTime = changeTime;
			deleteOverride.LastUpdateCloudTime = MetadataManager.GetLastCloudTime();
			MetadataManager.DeleteOverlay.Remove(sphereId);
			MetadataManager.DeleteOverlay.Add(sphereId, deleteOverride);
			// The local delete happens at once. The overlay records the delete for the cloud.
			MetadataManager.HandleSphereLocalDelete(sphereId);

			// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's deletion.
			CheckForRedundantOverlays(sphereId);
			MetadataManager.Save();

			// This one throws the event to\remove the sphere from the UI.
			// Do not clear the current sphere, this is a duty of the app event listener.
			// Local deletion is done through MetadataManager.HandleSphereLocalDelete, not via the event.
			SphereDelete?.Invoke(null, new CreateDeleteEventArgs(sphereId));

			// Attempt a sync to delete the sphere in the cloud if it was ever created there.
			DeleteSync(sphereId, null);
		}

		/// <summary>Starts retry attempts if there is initially a connectivity problem.</summary>
		internal static void StartSyncRetries()
		{
			// Event-driven: SyncRetry runs on every connectivity retry pass, but every sync is gated on
			// there being local changes to sync (the *Overlay dictionaries — which are EXACTLY the set of
			// unsynced changes), so an idle client is a cheap no-op. CreateSync's UploadCallbacks dedup
			// covers the redundant-create case.
			ConnectivityNotifier.ConnectionRetryTime += HandleConnectionRetryTime;
		}

		internal static void RaiseCloudCreation(string sphereId)
		{
			SphereCloudCreation?.Invoke(null, new CreateDeleteEventArgs(sphereId));
		}

		/// <summary>Remove any unnecessary metadata changes (i.e. if metadata already matches an overlay, the overlay can be deleted). Returns true if a change took place.</summary>
		/// <param name="sphereId">The ID of the sphere to check for overlays of.</param>
		internal static bool CheckForRedundantOverlays(string sphereId)
		{
			// Returns true when anything was removed, so callers know whether to Save.
			bool ret = false;
			// This one indicates success unless creation failed, and it is being removed erroneously - but it should be impossible.
			if (MetadataManager.GetInternal(sphereId).CloudId != 0 && MetadataManager.CreateOverlay.Remove(sphereId))
			{
				MetadataManager.CacheManager.CreateSphereCompleted(sphereId);
				ret = true;
			}
			// This one is solely the domain of having a match and cancelling if it does.
			if (MetadataManager.GetInternal(sphereId).CloudSphere != null)
			{
				MetadataManager.NameOverlay.TryGetValue(sphereId, out NameChange nameOverride);
				if (nameOverride != null && nameOverride.NewName == MetadataManager.GetInternal(sphereId).CloudSphere.Name)
				{
					MetadataManager.NameOverlay.Remove(sphereId);
					ret = true;
				}
				if (MetadataManager.ArchiveOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> archiveOverride) && archiveOverride.Key == MetadataManager.GetInternal(sphereId).CloudSphere.Archived)
				{
					MetadataManager.ArchiveOverlay.Remove(sphereId);
					ret = true;
				}
				if (MetadataManager.PublicOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> publicOverride) && publicOverride.Key == MetadataManager.GetInternal(sphereId).CloudSphere.Public)
				{
					MetadataManager.PublicOverlay.Remove(sphereId);
					ret = true;
				}
				if (MetadataManager.FavoriteOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> favoriteOverride) && favoriteOverride.Key == MetadataManager.GetInternal(sphereId).CloudSphere.Favourited)
				{
					MetadataManager.FavoriteOverlay.Remove(sphereId);
					ret = true;
				}
				if (MetadataManager.AddToOrgOverlay.TryGetValue(sphereId, out long orgOverride) && MetadataManager.GetInternal(sphereId).CloudSphere.Organization == orgOverride)
				{
					MetadataManager.AddToOrgOverlay.Remove(sphereId);
					ret = true;
				}
				MetadataManager.LinkAddOverlay.TryGetValue(sphereId, out ListString linkAddOverride);
				if (linkAddOverride != null)
				{
					// A copy is iterated because RemoveLinkAddOverlay changes the stored list.
					foreach (string linkedSphereId in new List<string>(linkAddOverride))
					{
						if (MetadataManager.GetInternal(sphereId).CloudSphere.LinkedSpheres != null && MetadataManager.GetInternal(sphereId).CloudSphere.LinkedSpheres.Contains(MetadataManager.GetCloudIdFromSphereId(linkedSphereId)))
						{
							MetadataManager.RemoveLinkAddOverlay(sphereId, linkedSphereId);
							ret = true;
						}
					}
				}
				MetadataManager.LinkRemoveOverlay.TryGetValue(sphereId, out ListString linkRemoveOverride);
				if (linkRemoveOverride != null)
				{
					foreach (string linkedSphereId in new List<string>(linkRemoveOverride))
					{
						if (MetadataManager.GetInternal(sphereId).CloudSphere.LinkedSpheres != null && !MetadataManager.GetInternal(sphereId).CloudSphere.LinkedSpheres.Contains(MetadataManager.GetCloudIdFromSphereId(linkedSphereId)))
						{
							MetadataManager.RemoveLinkRemoveOverlay(sphereId, linkedSphereId);
							ret = true;
						}
					}
				}
			}
			else if (MetadataManager.GetInternal(sphereId).CloudId == 0)
			{
				// If we don't have any cloud details, only process deletes much like in a crashed saved state.
				MetadataManager.DeleteOverlay.TryGetValue(sphereId, out CreateDeleteChange deleteOverride);
				if (deleteOverride != null)
				{
					MetadataManager.HandleSphereDeleteComplete(sphereId);
					// Returns at once, because the sphere's overlays are gone after the delete
					// completes.
					return true;
				}
			}
			return ret;
		}

		/// <summary>Create a sphere cloud entry for an already-created local sphere, after already signing in.</summary>
		/// <param name="sphereId">The sphere</param>
		/// <param name="callback">This is called when an upload to the Cloud completes or fails. The StatusCode is the HTTP status
		/// returned by the Cloud, or the value HttpStatusCode.Forbidden if the user is not logged into the Cloud, and the data
		/// object is the resulting sphere ID if sucessful, or null.</param>
		public static void CreateSync(string sphereId, CompletionCallback callback)
		{
			// If we are calling back a relogin or reconnect when the local client already issued a second copy of this, just stack up the callbacks.
			if (UploadCallbacks.ContainsKey(sphereId))
			{
				// Adding to a null delegate with += works, so a first call without a callback can
				// still collect later ones.
				if (callback != null) UploadCallbacks[sphereId] += callback;
				return;
			}

			// Add to the dictionary with the first action being this method.
			UploadCallbacks[sphereId] = callback;

			// Process overlays to see if there are things we can get rid of
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// Bail out if we already have a cloudId (not sure if there's any valid path left that could cause this but just in case.)
			if (MetadataManager.GetInternal(sphereId).CloudId != 0)
			{
				CompletionCallback allCallbacks = UploadCallbacks[sphereId];
				if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
				{
					// Already created: callbacks get status code 0 and null data.
					allCallbacks(0, null);
				});
				UploadCallbacks.Remove(sphereId);
				return;
			}

			// Matches the server's policy: PUBLIC spheres are always eligible; PRIVATE spheres only in a PAID
			// org (or for an admin). If this user can't create it, keep it on this device and tell the user.
			if (!CanCreateInCloud(sphereId))
			{
				NoteCreationHeld(sphereId);
				CompletionCallback allCallbacks = UploadCallbacks[sphereId];
				if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
				{
					// The callbacks get PaymentRequired and the sphere stays local.
					allCallbacks.Invoke(HttpStatusCode.PaymentRequired, null);
				});
				UploadCallbacks.Remove(sphereId);
				return;
			}

			// Process will be kicked off into a whole chain of actions and callbacks from here!
			int attemptCount = 1;
			Auth.RequestCallback createCallback = null;

			// The session guid is captured so that a new login abandons the whole chain.
			var sessionGUID = MetadataManager.SessionGuid;
			long createKey = 0L;
			string name = null;
			long org = 0L;
			// First item, wait for keys if user has been idle - it may have expired.  If it's slow this hangs the methods after.  No data deserialised from this.
			Auth.RequestCallback getKeyCallback = (code, data, newAttemptCount) =>
			{
				if (sessionGUID != MetadataManager.SessionGuid) { if (callback != null) MetadataManager.InvokeDelegate(() => { callback(0, null); }); return; }  // Don't continue if a new login has occurred.
				attemptCount = newAttemptCount;
				if (code != HttpStatusCode.OK)
				{
					CompletionCallback allCallbacks = UploadCallbacks[sphereId];
					if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
					{
						allCallbacks(code, null);
					});
					UploadCallbacks.Remove(sphereId);
					return;
				}
				CreateKeyResponse keyResponse;
				try
				{
					keyResponse = CloudSerializationManager.Deserialize<CreateKeyResponse>(data);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Error deserialising CreateKeyResponse: " + ex.ToString());
					CompletionCallback allCallbacks = UploadCallbacks[sphereId];
					if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
					{
						allCallbacks(0, null);
					});
					UploadCallbacks.Remove(sphereId);
					return;
				}
				try
				{
					// The part of the key before the first '~' becomes the create key. A duplicate
					// key makes CreateAttempts.Add throw, and the catch ends the create with code
					// 0.
					string[] split = keyResponse.Key.Split('~');
					createKey = long.Parse(split[0]);
					MetadataManager.CreateAttempts.Add(createKey, sphereId);
				}
				catch
				{
					CompletionCallback allCallbacks = UploadCallbacks[sphereId];
					if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
					{
						allCallbacks(0, null);
					});
					UploadCallbacks.Remove(sphereId);
					return;
				}
				// If we got keys, next item, create the sphere (refer to REST documentation)
				name = MetadataManager.Get(sphereId).Name; // Use the sphere's existing name now, not the passed value, b/c a rename may have happened before we get here.
				// Name, org and public state are read only after the key arrives, so changes made
				// while waiting are uploaded.
				org = MetadataManager.Get(sphereId).Organization;
				bool pub = MetadataManager.Get(sphereId).Public;
				Auth.Request(HttpMethod.Post, "sphere/create", () =>
				{
					var form = new MultipartFormDataContent(Guid.NewGuid().ToString());
					form.Add(new StringContent(name), "name");
					form.Add(new StringContent(keyResponse.Key), "key");
					if (org != 0)
					{
						form.Add(new StringContent(org.ToString(CultureInfo.InvariantCulture)), "org");
					}
					if (pub)
					{
						form.Add(new StringContent("true"), "public");
					}
					return form;
				}, attemptCount, createCallback, true, true);
			};
			createCallback = (code, data, newAttemptCount) =>
			{
				if (sessionGUID != MetadataManager.SessionGuid) { if (callback != null) MetadataManager.InvokeDelegate(() => { callback(0, null); }); return; }  // Don't continue if a new login has occurred.
				attemptCount = newAttemptCount;
				var md = MetadataManager.GetInternal(sphereId);
				bool callEvent = false;
				if (code != HttpStatusCode.OK)
				{
					// We need a new key if previous one is being continually rejected, as previous ones can expire.
					MetadataManager.CreateAttempts.Remove(createKey);
					// Gone means the key expired. A fresh key is requested while attemptCount is
					// below 3; after that the callbacks get the code.
					if (code == HttpStatusCode.Gone && attemptCount < 3)
					{
						Auth.Request(HttpMethod.Post, "sphere/create_key", null, ++attemptCount, getKeyCallback, true, true);
					}
					else
					{
						CompletionCallback allCallbacks = UploadCallbacks[sphereId];
						if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
						{
							allCallbacks(code, null);
						});
						UploadCallbacks.Remove(sphereId);
					}
					return;
				}
				else
				{
					// Really, this metadata WILL be the same each time as we would have received it first - but we don't even know it was removed because the response may not have arrived, so we do this step anyway.
					if (md.CloudId == 0)
					{
						CreateResponse idResponse;
						try
						{
							idResponse = CloudSerializationManager.Deserialize<CreateResponse>(data);
						}
						catch (Exception ex)
						{
							Trace.WriteLine("Error deserialising CreateResponse: " + ex.ToString());
							CompletionCallback allCallbacks = UploadCallbacks[sphereId];
							if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
							{
								allCallbacks(0, null);
							});
							UploadCallbacks.Remove(sphereId);
							return;
						}
						MetadataManager.CreateCloudSphere(idResponse.Id, sphereId, name, org);
						callEvent = true;
					}
					CheckForRedundantOverlays(sphereId);
					MetadataManager.Save();
					MetadataManager.CreateAttempts.Remove(createKey);
					// The block below is not governed by this if and always runs, so the callbacks
					// are invoked on every success.
					if (callEvent) RaiseCloudCreation(sphereId); // Only call this the first time or we wouldn't need to use the redundant overlay state process!
					{
						CompletionCallback allCallbacks = UploadCallbacks[sphereId];
						if (allCallbacks != null) MetadataManager.InvokeDelegate(() =>
						{
							allCallbacks(code, sphereId);
						});
					}
					UploadCallbacks.Remove(sphereId);
					SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
				}
			};
			// Kick off the callback chain, with the first action be to refetch keys in case they are expired.
			Auth.Request(HttpMethod.Post, "sphere/create_key", null, attemptCount, getKeyCallback, true, true);
		}

		/// <summary>Set a sphere's name on this device and in the cloud. Don't use this, change the name of the sphere in the local metadata and call SphereMetadataOperations.Rename instead. This method is called internally by SphereMetadataOperations.Rename(), which is establishing the overlay.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="syncEnded">Delegate to be called when done.</param>
		private static void NameSync(string sphereId, Action<bool> syncEnded = null)
		{
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID yet, don't attempt a sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			long cloudId = MetadataManager.GetInternal(sphereId).CloudId;

			// Submit last NameOverlay name if any.
			MetadataManager.NameOverlay.TryGetValue(sphereId, out NameChange nameOverride);
			if (nameOverride == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			string newName = nameOverride.NewName;
			// For example, a change time of 1000 with offset +50 gives 1050. If
			// LastUpdateCloudTime is 1100, 1100 is sent, because the time never goes below the
			// last known cloud time.
			long renameTime = nameOverride.ChangeTime + MetadataManager.GetCloudTimeOffset(); // Converts the client machine time into a Cloud-sync-ed time. This is a simple +/- correction. Add it to it.
			if (renameTime < nameOverride.LastUpdateCloudTime) renameTime = nameOverride.LastUpdateCloudTime;

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/rename");

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), () =>
			{
				return new MultipartFormDataContent(Guid.NewGuid().ToString())
				{
					{ new StringContent(cloudId.ToString(CultureInfo.InvariantCulture)), "sphere" },
					{ new StringContent(newName), "name" },
					{ new StringContent(renameTime.ToString(CultureInfo.InvariantCulture)), "time" }
				};
			}, attemptCount, (code, data, newAttemptCount) =>
				{
					attemptCount = newAttemptCount;
					var md = MetadataManager.GetInternal(sphereId);
					string oldName = md.Name;
					switch (code)
					{
						case HttpStatusCode.OK:
						case HttpStatusCode.Forbidden:
						case HttpStatusCode.Conflict:
						// For a rename, RequestEntityTooLarge also ends the sync.
						case HttpStatusCode.RequestEntityTooLarge:
							if (md.CloudSphere != null)
							{
								// Unless we were denied the rename, record the new name.
								// If we were denied, we don't want to update the state, along with not removing the overlay, so that users local changes aren't wiped because they were unable to update.
								if (code == HttpStatusCode.OK)
								{
									md.CloudSphere.Name = newName;
								}

								// Only remove NameOverlay if there isn't a more recent local metadata overlay update (in other words, if last recorded local data is still same as outgoing data)
								// b/c then there is nothing more *recent* that needs to be updated on the cloud for this sphere (as long as updates are properly applied in the cloud all the time...)
								// Note that there could be an >= here but there is no point b/c the overlays are timed in actual change client machine time not the cloud time.
								MetadataManager.NameOverlay.TryGetValue(sphereId, out NameChange overlay);
								// Matching both name and change time keeps any newer rename
								// queued.
								if ((overlay != null) && (overlay.NewName == newName) && (overlay.ChangeTime == nameOverride.ChangeTime))
								{
									MetadataManager.NameOverlay.Remove(sphereId);
								}

								// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new name.
								CheckForRedundantOverlays(sphereId);
								MetadataManager.Save();
							}
							// Actual call event only if the known name changes, since The value might be the same and we were just re-syncing.
							if (oldName != md.Name)
							{
								SphereRename?.Invoke(null, new RenameEventArgs(sphereId, oldName));
							}
							SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
							syncEnded?.Invoke(true);
							return;
					}
					syncEnded?.Invoke(false);
					return;
				}, true, true);
		}

		/// <summary>Set a sphere's archive state on this device and in the cloud. Don't use this, change the archive state of the sphere in the local metadata and call SphereMetadataOperations.ChangeSphereArchive instead. This method is called internally by SphereMetadataOperations.ChangeSphereArchive, which is establishing the overlay.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="syncEnded">Delegate to be called when done.</param>
		private static void ArchiveSync(string sphereId, Action<bool> syncEnded = null)
		{
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID yet, don't attempt a sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			long cloudId = MetadataManager.GetInternal(sphereId).CloudId;

			// Submit last ArchiveOverlay status if any.
			if (!MetadataManager.ArchiveOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> archiveOverride))
			{
				syncEnded?.Invoke(false);
				return;
			}
			bool newStatus = archiveOverride.Key;

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/archive?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
			reqSuffix.Append("&archive=");
			reqSuffix.Append(newStatus ? "true" : "false");

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount, (code, data, newAttemptCount) =>
				{
					attemptCount = newAttemptCount;

					var md = MetadataManager.GetInternal(sphereId);
					bool oldArchiveStatus = md.Archived;

					switch (code)
					{
						case HttpStatusCode.OK:
						case HttpStatusCode.Forbidden:
						case HttpStatusCode.Conflict:
							if (md.CloudSphere != null)
							{
								// Unless we were denied the change, record the new archive status.
								// If we were denied, we don't want to update the state, along with not removing the overlay, so that users local changes aren't wiped because they were unable to update.
								if (code == HttpStatusCode.OK)
								{
									md.CloudSphere.Archived = newStatus;
								}

								// Only remove ArchiveOverlay if there isn't a more recent local metadata overlay update (in other words, if last recorded local data is still same as outgoing data)
								// b/c then there is nothing more *recent* that needs to be updated on the cloud for this sphere (as long as updates are properly applied in the cloud all the time...)
								// Note that there could be an >= here but there is no point b/c the overlays are timed in actual change client machine time not the cloud time.
								MetadataManager.ArchiveOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> overlay);
								if ((overlay.Key == newStatus) && (overlay.Value == archiveOverride.Value))
								{
									MetadataManager.ArchiveOverlay.Remove(sphereId);
								}

								// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new archive state.
								CheckForRedundantOverlays(sphereId);
								MetadataManager.Save();
							}
							// Actual call event only if the known status changes, since The value might be the same and we were just re-syncing.
							if (oldArchiveStatus != md.Archived)
							{
								SphereArchiveChange?.Invoke(null, new SphereArchiveEventArgs(sphereId, oldArchiveStatus));
							}
							SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
							syncEnded?.Invoke(true);
							return;

					}
					syncEnded?.Invoke(false);
					return;
				}, true, true);
		}

		/// <summary>
		/// The org overlay holds only an org id with no change time, so it is removed on any
		/// finishing code instead of being compared.
		/// </summary>
		private static void AddToOrgSync(string sphereId, Action<bool> syncEnded = null)
		{
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID yet, don't attempt a sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			long cloudId = MetadataManager.GetInternal(sphereId).CloudId;

			// Submit last AddToOrgOverlay status if any.
			if (!MetadataManager.AddToOrgOverlay.TryGetValue(sphereId, out long orgOverride))
			{
				syncEnded?.Invoke(false);
				return;
			}

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/org_add?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
			reqSuffix.Append("&org=");
			reqSuffix.Append(orgOverride.ToString());

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount, (code, data, newAttemptCount) =>
			{
				attemptCount = newAttemptCount;

				var md = MetadataManager.GetInternal(sphereId);

				switch (code)
				{
					case HttpStatusCode.OK:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.Conflict:
						if (md.CloudSphere != null)
						{
							// Unless we were denied the change, record the new organization.
							// If we were denied, we don't want to update the state, so that users local changes aren't wiped because they were unable to update.
							if (code == HttpStatusCode.OK)
							{
								// Only OK updates the cached organization.
								md.CloudSphere.Organization = orgOverride;
							}

							// The org change has been processed, so remove the AddToOrgOverlay.
							MetadataManager.AddToOrgOverlay.Remove(sphereId);

							// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new org.
							CheckForRedundantOverlays(sphereId);
							MetadataManager.Save();
						}
						SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
						syncEnded?.Invoke(true);
						return;

				}
				syncEnded?.Invoke(false);
				return;
			}, true, true);
		}

		/// <summary>Set whether a sphere is favorited on this device and in the cloud, this one isn't automatically called when creation is processed (since this code path may beat the creation in syncronization. Don't use this, change the favorited state of the sphere in the local metadata and call SphereMetadataOperations.ChangeSphereFavorite instead. This method is called internally by SphereMetadataOperations.ChangeSphereFavorite, which is establishing the overlay.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="syncEnded">Delegate to be called when done.</param>
		private static void FavoriteSync(string sphereId, Action<bool> syncEnded = null)
		{
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID yet, don't attempt a sync.
			if (MetadataManager.GetInternal(sphereId).CloudSphere == null)
			{
				syncEnded?.Invoke(false);
				return;
			}
			long cloudId = MetadataManager.GetInternal(sphereId).CloudId;

			// Submit last FavoriteOverlay status if any.
			if (!MetadataManager.FavoriteOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> favoriteOverride))
			{
				syncEnded?.Invoke(false);
				return;
			}
			bool newStatus = favoriteOverride.Key;

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/favourite?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
			reqSuffix.Append("&favourite=");
			reqSuffix.Append(newStatus ? "true" : "false");

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount, (code, data, newAttemptCount) =>
			{
				attemptCount = newAttemptCount;

				var md = MetadataManager.GetInternal(sphereId);
				bool oldFavoriteStatus = md.Favorite;

				switch (code)
				{
					case HttpStatusCode.OK:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.Conflict:
						if (md.CloudSphere != null)
						{
							// Unless we were denied the change, record the new favorite status.
							// If we were denied, we don't want to update the state, along with not removing the overlay, so that users local changes aren't wiped because they were unable to update.
							if (code == HttpStatusCode.OK)
							{
								md.CloudSphere.Favourited = newStatus;
							}

							// Only remove FavoriteOverlay if there isn't a more recent local metadata overlay update (in other words, if last recorded local data is still same as outgoing data)
							// b/c then there is nothing more *recent* that needs to be updated on the cloud for this sphere (as long as updates are properly applied in the cloud all the time...)
							// Note that there could be an >= here but there is no point b/c the overlays are timed in actual change client machine time not the cloud time.
							MetadataManager.FavoriteOverlay.TryGetValue(sphereId, out KeyValuePair<bool, long> overlay);
							if ((overlay.Key == newStatus) && (overlay.Value == favoriteOverride.Value))
							{
								MetadataManager.FavoriteOverlay.Remove(sphereId);
							}

							// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's new favorite state.
							CheckForRedundantOverlays(sphereId);
							MetadataManager.Save();
						}
						// Actual call event only if the known status changes, since The value might be the same and we were just re-syncing.
						if (oldFavoriteStatus != md.Favorite)
						{
							SphereFavoriteChange?.Invoke(null, new SphereFavoriteEventArgs(sphereId, oldFavoriteStatus));
						}
						SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
						syncEnded?.Invoke(true);
						return;

				}
				syncEnded?.Invoke(false);
				return;
			}, true, true);
		}

		/// <summary>Delete a sphere's on this device in the cloud. Don't use this, call SphereMetadataOperations.Delete instead. This method is called internally by SphereMetadataOperations.Delete, which is establishing the overlay.</summary>
		/// <param name="sphereId">The sphere ID.</param>
		/// <param name="syncEnded">Delegate to be called when done.</param>
		private static void DeleteSync(string sphereId, Action<bool> syncEnded = null)
		{
			if (CheckForRedundantOverlays(sphereId))
			{
				MetadataManager.Save();
			}

			// If we don't have a Cloud ID we don't need to bother syncing the sphere.
			long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);
			// Uses GetCloudIdFromSphereId rather than CloudSphere, so a delete can be sent before
			// cloud metadata has been fetched.
			if (cloudId == 0)
			{
				syncEnded?.Invoke(false);
				return;
			}

			// Submit last DeleteOverlay status if any.
			MetadataManager.DeleteOverlay.TryGetValue(sphereId, out CreateDeleteChange deleteOverride);
			if (deleteOverride == null)
			{
				syncEnded?.Invoke(false);
				return;
			}

			// For all we know the server time could be ahead of this device's time, so games with time may have to be played.
			// Converts the client machine time into a Cloud-sync-ed time. This is a simple +/- correction. Add it to it.
			long deleteTime = deleteOverride.ChangeTime + MetadataManager.GetCloudTimeOffset();
			// The same clamp as for renames: the delete time is never earlier than the last known
			// cloud time.
			if (deleteTime < deleteOverride.LastUpdateCloudTime) deleteTime = deleteOverride.LastUpdateCloudTime;

			StringBuilder reqSuffix = new StringBuilder();
			reqSuffix.Append("sphere/delete?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture));
			reqSuffix.Append("&time=" + deleteTime.ToString(CultureInfo.InvariantCulture));

			int attemptCount = 1;

			Auth.Request(HttpMethod.Post, reqSuffix.ToString(), null, attemptCount, (code, data, newAttemptCount) =>
			{
				attemptCount = newAttemptCount;

				var md = MetadataManager.GetInternal(sphereId);
				// Has is read before and after, so SphereDelete fires only when the sphere's
				// visibility actually changed.
				bool oldHasValue = MetadataManager.Has(sphereId);

				switch (code)
				{
					case HttpStatusCode.OK:
					case HttpStatusCode.Forbidden:
					case HttpStatusCode.Conflict:
						if (md.CloudSphere != null)
						{
							// Unless we were denied the deletion, complete it locally.
							// If we were denied, we don't want to update the state, along with not removing the overlay, so that users local changes aren't wiped because they were unable to update.
							if (code == HttpStatusCode.OK)
							{
								MetadataManager.HandleSphereCloudDelete(md.CloudId, false);
							}

							// Only remove DeleteOverlay if there isn't a more recent local update (in other words, if last known deletion is still same as outgoing deletion)
							// b/c then there is nothing more *recent* that needs to be updated on the cloud for this sphere (as long as updates are properly applied in the cloud all the time...)
							// Note that there could be an >= here but there is no point b/c the overlays are timed in actual change client machine time not the cloud time.
							MetadataManager.DeleteOverlay.TryGetValue(sphereId, out CreateDeleteChange overlay);
							// A newer delete with a different change time keeps its overlay.
							if ((overlay != null) && (overlay.ChangeTime == deleteOverride.ChangeTime))
							{
								MetadataManager.DeleteOverlay.Remove(sphereId);
							}

							// Check for redundant overlays to see if we can re-save see ourselves already having the sphere's deletion.
							CheckForRedundantOverlays(sphereId);
							MetadataManager.Save();
						}
						// Actual call event only if the known status changes, since The value might be the same and we were just re-syncing.
						if (oldHasValue != MetadataManager.Has(sphereId))
						{
							SphereDelete?.Invoke(null, new CreateDeleteEventArgs(sphereId));
						}
						SphereSync?.Invoke(null, new SyncEventArgs(sphereId));
						syncEnded?.Invoke(true);
						return;

				}
				syncEnded?.Invoke(false);
				return;
			}, true, true);
		}

		/// <summary>
		/// Each pass starts at most one upload per overlay kind, picked at random so that one
		/// failing item does not block the others on every pass, plus up to 5 metadata fetches.
		/// </summary>
		private static void SyncRetry()
		{
			// Prevent a new pass while subprocesses from the previous pass are still running.
			if (_syncInProgressCount != 0) return;

			// This is reset per pass, so only this pass's successes can trigger an immediate
			// retry.
			_syncDidAnything = false;
			List<string> needMetadata = new List<string>();
			List<KeyValuePair<string, CreateDeleteChange>> createOverrides = new List<KeyValuePair<string, CreateDeleteChange>>();
			// Find which spheres need uploading.
			foreach (var overlay in MetadataManager.CreateOverlay)
			{
				// Gate every held sync on the shared can-create-in-cloud rule (public always; private only
				// in a paid org or as admin). Spheres that can't be created are kept on this device and the
				// user is told once.
				if (!CanCreateInCloud(overlay.Key))
				{
					NoteCreationHeld(overlay.Key);
					continue;
				}
				// Only attempt creation while under the estimated sphere limit, unless:
				// (a) The sphere belongs to an org.
				// (b) The sphere is PUBLIC, the cloud server can always create public spheres.
				if ((MetadataManager.CloudOwnedSpheresEstimate < MetadataManager.CloudMaximumSpheresEstimate) || (MetadataManager.GetInternal(overlay.Key).Organization != 0) || MetadataManager.GetInternal(overlay.Key).Public)
				{
					createOverrides.Add (overlay);
					continue;
				}
			}

			if (createOverrides.Count > 0)
			{
				// Try to upload a random sphere creation. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(createOverrides.Count);
				var toUpload = createOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + createOverrides.Count + " sphere creations to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				CreateSync(toUploadId, (code, ignored) => { SyncSubprocessEnded(code == HttpStatusCode.OK); });
			}

			var nameOverrides = new List<KeyValuePair<string, NameChange>>();
			foreach (var overlay in MetadataManager.NameOverlay)
			{
				// If we have a CloudSphere we can upload a name change.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere != null)
				{
					nameOverrides.Add(overlay);
					continue;
				}
				// A sphere that has a cloud id but no cached cloud record gets its metadata
				// fetched, so its overlay can be sent on a later pass.
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
					continue;
				}
			}

			if (nameOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(nameOverrides.Count);
				var toUpload = nameOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + nameOverrides.Count + " sphere renames to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				NameSync(toUploadId, SyncSubprocessEnded);
			}

			var archiveOverrides = new List<KeyValuePair<string, KeyValuePair<bool, long>>>();
			foreach (var overlay in MetadataManager.ArchiveOverlay)
			{
				// If we have a CloudSphere we can upload the change.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere != null)
				{
					archiveOverrides.Add(overlay);
					continue;
				}
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
					continue;
				}
			}

			if (archiveOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(archiveOverrides.Count);
				var toUpload = archiveOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + archiveOverrides.Count + " sphere archive state changes to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				ArchiveSync(toUploadId, SyncSubprocessEnded);
			}

			var publicOverrides = new List<KeyValuePair<string, KeyValuePair<bool, long>>>();
			foreach (var overlay in MetadataManager.PublicOverlay)
			{
				// If we have a CloudSphere we can upload the change.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere != null)
				{
					publicOverrides.Add(overlay);
					continue;
				}
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
					continue;
				}
			}

			if (publicOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(publicOverrides.Count);
				var toUpload = publicOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + publicOverrides.Count + " sphere public state changes to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				PublicSync(toUploadId, SyncSubprocessEnded);
			}

			var favoriteOverrides = new List<KeyValuePair<string, KeyValuePair<bool, long>>>();
			foreach (var overlay in MetadataManager.FavoriteOverlay)
			{
				// If we have a CloudSphere we can upload the change.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere != null)
				{
					favoriteOverrides.Add(overlay);
					continue;
				}
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
					continue;
				}
			}

			if (favoriteOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(favoriteOverrides.Count);
				var toUpload = favoriteOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + favoriteOverrides.Count + " sphere favourite state changes to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				FavoriteSync(toUploadId, SyncSubprocessEnded);
			}

			var orgOverrides = new List<KeyValuePair<string, long>>();
			foreach (var overlay in MetadataManager.AddToOrgOverlay)
			{
				// If we have a CloudSphere we can upload the change.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere != null)
				{
					orgOverrides.Add(overlay);
					continue;
				}
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
					continue;
				}
			}

			if (orgOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(orgOverrides.Count);
				var toUpload = orgOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + orgOverrides.Count + " sphere org changes to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				AddToOrgSync(toUploadId, SyncSubprocessEnded);
			}

			var deleteOverrides = new List<KeyValuePair<string, CreateDeleteChange>>();
			foreach (var overlay in MetadataManager.DeleteOverlay)
			{
				// If we have a cloud ID we can upload the deletion.
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0)
				{
					deleteOverrides.Add(overlay);
					continue;
				}
			}

			if (deleteOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(deleteOverrides.Count);
				var toUpload = deleteOverrides[index];
				string toUploadId = toUpload.Key;
				Trace.WriteLine("Have " + deleteOverrides.Count + " sphere deletions to sync, trying to sync " + toUploadId);
				_syncInProgressCount++;
				DeleteSync(toUploadId, SyncSubprocessEnded);
			}

			var addLinkOverrides = new List<KeyValuePair<string, ListString>>();
			foreach (var overlay in MetadataManager.LinkAddOverlay)
			{
				// If we have a cloud ID we can upload the link.
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0)
				{
					addLinkOverrides.Add(overlay);
					continue;
				}
			}

			if (addLinkOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(addLinkOverrides.Count);
				string toUploadId = addLinkOverrides[index].Key;
				// A random target is picked within the chosen sphere's list, so a pass sends one
				// link.
				int index2 = RetryRandom.Next(addLinkOverrides[index].Value.Count);
				string toUploadSecondId = addLinkOverrides[index].Value[index2];
				Trace.WriteLine("Have " + addLinkOverrides.Count + " link adds to sync, trying to sync " + toUploadId + "->" + toUploadSecondId);
				_syncInProgressCount++;
				AddLinkSync(toUploadId, toUploadSecondId, (code, ignored) => { SyncSubprocessEnded(code == HttpStatusCode.OK); });
			}

			var removeLinkOverrides = new List<KeyValuePair<string, ListString>>();
			foreach (var overlay in MetadataManager.LinkRemoveOverlay)
			{
				// If we have a cloud ID we can upload the link removal.
				if (MetadataManager.GetInternal(overlay.Key).CloudId != 0 && overlay.Value != null && overlay.Value.Count > 0)
				{
					removeLinkOverrides.Add(overlay);
					continue;
				}
			}

			if (removeLinkOverrides.Count > 0)
			{
				// Try to upload a random sphere sync change. It'll attempt all the others shortly until one fails.
				int index = RetryRandom.Next(removeLinkOverrides.Count);
				string toUploadId = removeLinkOverrides[index].Key;
				int index2 = RetryRandom.Next(removeLinkOverrides[index].Value.Count);
				string toUploadSecondId = removeLinkOverrides[index].Value[index2];
				Trace.WriteLine("Have " + removeLinkOverrides.Count + " link removes to sync, trying to sync " + toUploadId + "->" + toUploadSecondId);
				_syncInProgressCount++;
				RemoveLinkSync(toUploadId, toUploadSecondId, (code, ignored) => { SyncSubprocessEnded(code == HttpStatusCode.OK); });
			}

			// Now that we have the chance, do all the retrievals for spheres we haven't previously fetched metadata for.
			// The cloud may have made us metadata updates before the client disconnected and couldn't retrieve the metadata.
			foreach (var overlay in MetadataManager.ChangedSpheres)
			{
				// Spheres with unsynced changes whose cloud record was never fetched are added to
				// the fetch list as well.
				if (MetadataManager.GetInternal(overlay.Key).CloudSphere == null && MetadataManager.GetInternal(overlay.Key).CloudId != 0 && !needMetadata.Contains(overlay.Key))
				{
					needMetadata.Add(overlay.Key);
				}
			}

			// If we need any, then do at most 5 requests.
			if (needMetadata.Count > 0)
			{
				Trace.WriteLine("Have " + needMetadata.Count + " IDs with metadata needed for syncing spheres, trying to retrieve random 5.");
				// At most 5 fetches per pass. RemoveAt picks without repeats, so fewer than 5 ids
				// means fewer requests.
				for (int i = 0; i < 5; i++)
				{
					if (needMetadata.Count > 0)
					{
						int attemptSphere = RetryRandom.Next(needMetadata.Count);
						string needMetadataID = needMetadata[attemptSphere];
						Trace.WriteLine("Trying to retrieve metadata for ID " + needMetadataID + "...");
						_syncInProgressCount++;
						MetadataManager.RetrieveMetadata(needMetadataID, null, (code, data) => { Trace.WriteLine("Metadata retrieval attempt for " + needMetadataID + " ends with code: " + code.ToString()); SyncSubprocessEnded(code == HttpStatusCode.OK); }, false, false);
						needMetadata.RemoveAt(attemptSphere);
					}
				}
			}
		}

		private static void HandleConnectionRetryTime(object sender, EventArgs e)
		{
			// Every connectivity retry pass reconciles any unsynced changes.
			SyncRetry();
		}

		/// <summary>Test affordance: a specific LOCAL-ONLY sphere id to treat as kept-on-device so the
		/// Kept-on-device banner can be tested without account tampering. Set the GARVIVO_TEST_KEPT_ON_DEVICE
		/// env var before launch.</summary>
		public static readonly string TestKeptOnDeviceId = Environment.GetEnvironmentVariable("GARVIVO_TEST_KEPT_ON_DEVICE");
	}
}
