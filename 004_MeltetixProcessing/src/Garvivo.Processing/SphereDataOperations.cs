using Garvivo.CloudClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Timers;
using Garvivo.Concepts;
using Garvivo.Network;
using System.Linq;

namespace Garvivo.Processing
{
    /// <summary>
    /// Public API for downloading sphere data from and uploading it to the cloud server, following a process as required
    /// to ensure the data consistency of the cloud server.
    /// </summary>
    internal static class SphereDataOperations
    {
        // Verbose per-op logging of the save/sync pipeline, for field diagnosis.
        // Off by default (the breadcrumbs below are frequent enough to be log spam),
        // on with GARVIVO_VERBOSE_SYNC=1. No secrets logged: sphere/guid ids only.
        private static readonly bool VerboseSyncLog =
            Environment.GetEnvironmentVariable("GARVIVO_VERBOSE_SYNC") == "1";
        /// <summary>
        /// The environment variable is read once, and only the exact value "1" turns logging on.
        /// </summary>
        private static void SyncLog(string message)
        {
            if (VerboseSyncLog)
                System.Diagnostics.Trace.WriteLine(message);
        }

        /// <summary>
        /// A key here means a save or download is running for that sphere. The value collects
        /// RunWhenCanSave actions. Every Add must be matched by exactly one EndOngoingSave, or the
        /// sphere stays blocked.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, System.Action> OngoingSavingSpheres = new System.Collections.Generic.Dictionary<string, System.Action>();
        /// <summary>
        /// Holds the change time of the last cloud push per sphere and drives the 180-unit throttle
        /// in Save.
        /// </summary>
        private static readonly Dictionary<string, long> LastCloudSync = new Dictionary<string, long>();
        private static readonly Random RetryRandom = new Random();

        internal static event EventHandler<SphereCloudSaveAttemptEventArgs> SphereCloudSaveAttemptComplete;

        /// <summary>
        /// Counts running SaveRetry subprocesses. A new retry starts only when this is zero.
        /// </summary>
        private static long _syncInProgressCount = 0;

        private static bool _syncDidAnything = false;

        private static List<UpdateCheckRequest> _pendingUpdateChecks = new List<UpdateCheckRequest>();

        /// <summary>
        /// Waits 1000 ms so update checks can gather into a single request.
        /// </summary>
        private static Timer _pendingUpdateCheckTimer = new Timer(1000);

        // Spheres the cloud has refused as frozen (BadRequest: private and not kept). Retrying
        // them only re-earns the same refusal, so the sync loop skips them until the changing
        // action (the public flag, or the account) makes the saves acceptable again.
        private static readonly System.Collections.Generic.HashSet<string> CloudRefusedSpheres =
            new System.Collections.Generic.HashSet<string>();

        private struct UpdateCheckRequest
        {
            public long CloudId;
            public CompletionCallback Callback;
            public Guid SessionGuid;
        }

        /// <summary>
        /// Call this to initialise syncing with the cloud server where the sphere edits to date were saved from a previous period that was logged off.
        /// This syncing singleton will then automatically retry syncing until all edits are in sync.
        /// </summary>
        internal static void StartSyncRetries()
        {
            // Connection Notifier sends this when connectivity is re-established - there's no point trying to sync before then
            ConnectivityNotifier.ConnectionRetryTime += HandleConnectionRetryTime;
            // The timer fires once per burst of checks, and UpdateCheck re-arms it. Each call here
            // adds another subscription to both events.
            _pendingUpdateCheckTimer.AutoReset = false;
            _pendingUpdateCheckTimer.Elapsed += DoPendingUpdateChecks;
        }

        private static void DoPendingUpdateChecks(object sender, ElapsedEventArgs e)
        {
            List<UpdateCheckRequest> updateChecks;

            // The queue is swapped out under the lock, so UpdateCheck can keep queuing while this
            // batch is in flight.
            lock (_pendingUpdateChecks)
            {
                updateChecks = new List<UpdateCheckRequest>(_pendingUpdateChecks);
                _pendingUpdateChecks.Clear();
            }

            if (updateChecks.Count == 0)
            {
                return;
            }

            List<string> cloudIds = new List<string>();

            foreach (UpdateCheckRequest req in updateChecks)
            {
                cloudIds.Add(req.CloudId.ToString(CultureInfo.InvariantCulture));
            }

            int attemptCount = 1;

            // All queued cloud ids go out as one comma-joined, escaped query value. For example,
            // ids 12 and 34 become "12%2C34".
            Auth.Request(HttpMethod.Get, "sphere/update_check?sphere=" + Uri.EscapeDataString(string.Join(",", cloudIds)), null, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                // Every queued caller gets the failing code, on the thread
                // MetadataManager.InvokeDelegate runs on.
                if (code != HttpStatusCode.OK)
                {
                    foreach (UpdateCheckRequest req in updateChecks)
                    {
                        MetadataManager.InvokeDelegate(() => {
                            req.Callback?.Invoke(code, null);
                        });
                    }

                    return;
                }

                UpdateCheckResponse updateResponse = null;
                UpdateCheckResponseList updateResponseList = null;

                try
                {
                    // The response shape depends on the number of ids sent: more than one returns
                    // a list, exactly one returns a single response.
                    if (cloudIds.Count > 1)
                    {
                        updateResponseList = CloudSerializationManager.Deserialize<UpdateCheckResponseList>(data);
                    }
                    else
                    {
                        updateResponse = CloudSerializationManager.Deserialize<UpdateCheckResponse>(data);
                    }
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising UpdateCheckResponse(List): " + exception.ToString());
                    // A deserialisation failure reaches every caller as code 0. Both responses
                    // stay null, so no version is written.
                    code = (HttpStatusCode)0;
                }

                MetadataManager.InvokeDelegate(() => {
                    foreach (UpdateCheckRequest req in updateChecks)
                    {
                        // Requests queued under an earlier session get 0 and never touch the
                        // current session's metadata.
                        if (req.SessionGuid != MetadataManager.SessionGuid)
                        {
                            req.Callback?.Invoke((HttpStatusCode)0, null);
                            continue;
                        }

                        if (updateResponseList != null)
                        {
                            updateResponse = updateResponseList.Responses.FirstOrDefault(o => o.Id == req.CloudId);

                            if (updateResponse == null)
                            {
                                // A sphere left out of the list response is reported as Forbidden.
                                req.Callback?.Invoke(HttpStatusCode.Forbidden, null);
                                continue;
                            }
                        }

                        if (updateResponse != null)
                        {
                            // Update version number which will be used if, for instance, we later save without loading the sphere in the re-saving code path
                            string sphereId = MetadataManager.GetSphereIdFromCloudId(req.CloudId);

                            // Metadata is written only when the version actually changed.
                            if (MetadataManager.GetInternal(sphereId).CloudSphere.DataVersion != updateResponse.Version)
                            {
                                MetadataManager.GetInternal(sphereId).CloudSphere.DataVersion = updateResponse.Version;
                                MetadataManager.Save();
                            }
                        }

                        req.Callback?.Invoke(code, updateResponse);
                    }
                });
            }, true, false);
        }

        /// <summary>
        /// Loads the identified sphere and all its data from the local cache. Will throw if the sphere ID provided is unrecognised
        /// Callback may be invoked on a different thread to the one this function was called on
        /// </summary>
        internal static void Load(string sphereId, CompletionCallback callback)
        {
            // On success the payload is { cached data, Guid.Empty, links version }. These are the
            // same first three slots as Download, with Guid.Empty in the last-save-attempt slot.
            // Any cache failure is reported as code 0.
            MetadataManager.CacheManager.LoadSphere(sphereId, (code, data) => {
                if (code == HttpStatusCode.OK)
                {
                        // Got a sphere from the local cache, just return that.
                        CachedSphereData cachedSphereData = (CachedSphereData)data;

                    // Gives an empty links version when the sphere has no cloud record.
                    string linkedSpheresVersion = MetadataManager.GetInternal(sphereId).CloudSphere != null
                        ? MetadataManager.GetInternal(sphereId).CloudSphere.LinkedSpheresVersion
                        : "";
                    callback?.Invoke(HttpStatusCode.OK,
                        new List<object> { cachedSphereData, Guid.Empty, linkedSpheresVersion });
                    return;
                }
                else
                {
                    callback?.Invoke(0, null);
                    return;
                }
            });
        }

        /// <summary>
        /// Saves the current state of the sphere to the cache, then attempts to save it to the cloud, and leaves it open.
        /// The callback receives the HTTP code that may be used to determine whether the operation was a success.
        /// Thoughts can be passed in which are added to the sphere prior to saving. If null, the save attempt held in the cache is retried.
        /// If already mid-save-attempt, nothing is saved and the callback is invoked with a zero code.
        /// </summary>
        /// <param name="sphereId">Sphere ID to save</param>
        /// <param name="thoughts">Thoughts to have edited in the sphere</param>
        /// <param name="collaboratedSinceLastSave">Set to ensure we sanity check for collaboration bugs</param>
        /// <param name="conflictSinceLastSave">Set to record that there was a (muse-driven) change since the last save that resulted in a conflict</param>
        /// <param name="baseThoughts">This will be the new Base for this sphere - should be the local version of the base in the cache (whether or not it is the base currenty residing remotely)</param>
        /// <param name="baseCloudVersion">This will be the new Base Version for this sphere</param>
        /// <param name="baseThoughtsSyncTime">Sync time of the base thoughts</param>
        /// <param name="baseDiscardCounter">Discard counter of the base thoughts</param>
        /// <param name="stopEditingId">If populated, attempt to stop editing with this ID once the save has been attempted.</param>
        /// <param name="requireCloudSave">If true, the callback is only invoked once the cloud save has been attempted</param>
        /// <param name="updateEditTime">Whether the cache records a new edit time</param>
        /// <param name="callback">Code to invoke on complete - probably returns on a different thread</param>
        internal static void Save(string sphereId, ThoughtsReader thoughts, bool collaboratedSinceLastSave, bool conflictSinceLastSave, ThoughtsReader baseThoughts, string baseCloudVersion, long baseThoughtsSyncTime, long baseDiscardCounter, string stopEditingId, bool requireCloudSave, bool updateEditTime, CompletionCallback callback)
        {
            SyncLog("SphereDataOperations.Save: ENTER sphere=" + sphereId + " thoughts=" + (thoughts != null ? "<set>" : "<null>") + " baseCloudVersion=" + (string.IsNullOrEmpty(baseCloudVersion) ? "<empty>" : baseCloudVersion) + " requireCloudSave=" + requireCloudSave + " stopEditingId=" + (stopEditingId ?? "<null>") + " inflight=" + OngoingSavingSpheres.ContainsKey(sphereId) + " conflicted=" + MetadataManager.ConflictedSpheres.ContainsKey(sphereId));
            System.Diagnostics.Trace.WriteLine("Trying to save sphere ID: " + sphereId);

            // An aborted save changes no state and reports code 0.
            if (OngoingSavingSpheres.ContainsKey(sphereId))
            {
                SyncLog("SphereDataOperations.Save: ABORT sphere=" + sphereId + " — already mid-save-attempt (OngoingSavingSpheres guard)");
                System.Diagnostics.Trace.WriteLine("Aborting save of sphere ID " + sphereId + " because it's already mid-save-attempt.'");
                callback?.Invoke((HttpStatusCode)0, null);
                return;
            }

            // From here on, every exit path must pass through EndOngoingSave.
            OngoingSavingSpheres.Add(sphereId, null);
            System.Diagnostics.Trace.WriteLine("OngoingSavingSpheres: Save Added " + sphereId);

            if (thoughts != null)
            {
                // The first change marks the sphere as changed. A later save on an already-changed
                // sphere clears its conflict mark so the save is attempted again.
                if (!MetadataManager.ChangedSpheres.ContainsKey(sphereId))
                {
                    MetadataManager.ChangedSpheres.Add(sphereId, true);
                    MetadataManager.CacheManager.RecordSphereChanged(sphereId);
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("Conflict: Removing record of conflict on sphere " + sphereId + " so we try it again");
                    MetadataManager.ConflictedSpheres.Remove(sphereId);
                }

                List<string> saveThoughtPictureIds = thoughts.GetPictureIds();
                List<string> savedPictureIds = MetadataManager.GetSpherePictureIds(sphereId);
                // The union keeps ids from both the new thoughts and the recorded set. Once the
                // cache save succeeds, they are replaced by the exact ids of the cached thoughts.
                MetadataManager.SetSpherePictureIds(sphereId, new List<string>(saveThoughtPictureIds.Union(savedPictureIds)));

                List<string> saveThoughtLinkIds = thoughts.GetLinkIds();
                List<string> savedLinkIds = MetadataManager.GetSphereLinkIds(sphereId);
                MetadataManager.SetSphereLinkIds(sphereId, new List<string>(saveThoughtLinkIds.Union(savedLinkIds)));

                MetadataManager.Save();
            }

            MetadataManager.CacheManager.SaveSphere(sphereId, thoughts, collaboratedSinceLastSave, conflictSinceLastSave, baseThoughts, baseCloudVersion, baseThoughtsSyncTime, baseDiscardCounter, updateEditTime, (saveCode, saveData) => {
                SyncLog("CacheManager.SaveSphere callback: sphere=" + sphereId + " saveCode=" + saveCode);
                if (saveCode != HttpStatusCode.OK)
                {
                    System.Diagnostics.Trace.WriteLine("SphereDataOperations.Save: ABORT after local cache save sphere=" + sphereId + " saveCode=" + (int)saveCode);

                    // NotFound from the cache drops the sphere from the changed set and reports it
                    // as synced.
                    if (saveCode == HttpStatusCode.NotFound)
                    {
                        MetadataManager.RemoveChangedSphere(sphereId);
                        MetadataManager.CacheManager.RecordSphereNotChanged(sphereId);
                        SphereMetadataOperations.RaiseSphereSync(sphereId);
                    }

                    if (!string.IsNullOrEmpty(stopEditingId))
                    {
                        // StopEditing takes over responsibility for invoking the callback.
                        SphereEditingOperations.StopEditing(sphereId, stopEditingId, callback);
                    }
                    else
                    {
                        callback?.Invoke(saveCode, null);
                    }

                    EndOngoingSave(sphereId);
                    return;
                }

                // On the quick path the caller is answered as soon as the local save succeeds. The
                // cloud push then continues with no callback (null is passed to SaveSyncRetry).
                if (string.IsNullOrEmpty(stopEditingId) && !requireCloudSave)
                {
                    callback?.Invoke(saveCode, null);
                }

                CachedSphereData cachedSphereData = (CachedSphereData)saveData;

                List<string> ids = cachedSphereData.Thoughts.GetPictureIds();
                MetadataManager.SetSpherePictureIds(sphereId, ids);

                List<string> linkIds = cachedSphereData.Thoughts.GetLinkIds();
                MetadataManager.SetSphereLinkIds(sphereId, linkIds);

                MetadataManager.Save();

                // Ordinary saves within 180 change-time units of the last push stay cache-only.
                // For example, last sync 1000 and now 1100 skips the push; now 1200 pushes.
                if (string.IsNullOrEmpty(stopEditingId) && !requireCloudSave && LastCloudSync.TryGetValue(sphereId, out long timeOfLastCloudSync) && MetadataManager.GetChangeTime() - timeOfLastCloudSync < 180)
                {
                    // Don't push to the cloud again so soon after the last cloud sync - the change is kept in the cache
                    EndOngoingSave(sphereId);
                    return;
                }

                // Recorded before the push, so a failed push also counts toward the throttle.
                LastCloudSync[sphereId] = MetadataManager.GetChangeTime();

                // The callback is passed on only when it was not already invoked above.
                SaveSyncRetry(sphereId, cachedSphereData, stopEditingId, requireCloudSave, (!string.IsNullOrEmpty(stopEditingId) || requireCloudSave) ? callback : null);

            });
        }

        /// <summary>
        /// Uploads the save attempt held in the cache. Every path ends the ongoing save once and
        /// invokes the callback at most once.
        /// </summary>
        private static void SaveSyncRetry(string sphereId, CachedSphereData cachedSphereData, string stopEditingId, bool requireCloudSave, CompletionCallback callback)
        {
            SyncLog("SaveSyncRetry: ENTER sphere=" + sphereId + " saveAttemptThoughts=" + (cachedSphereData.SaveAttemptThoughts != null ? "<set>" : "<null>") + " changedSinceSaveAttempt=" + cachedSphereData.ChangedSinceSaveAttempt + " conflicted=" + MetadataManager.ConflictedSpheres.ContainsKey(sphereId) + " requireCloudSave=" + requireCloudSave);
            // Now we have stored the data locally since the sphere save attempt identifier was supplied, do the cloud save.
            if (cachedSphereData.SaveAttemptThoughts == null)
            {
                // We've already saved the sphere ids to Metadata in this scenario.
                // Nothing to do here - just in case we haven't already finished the save retry
                SyncLog("SaveSyncRetry: sphere=" + sphereId + " — SaveAttemptThoughts==null, no cloud POST will happen on this attempt");
                EndOngoingSave(sphereId);
                System.Diagnostics.Trace.WriteLine("OngoingSavingSpheres: SSR removed " + sphereId);

                // If have some stopEditingId then lets try to stop editing now.
                if (!string.IsNullOrEmpty(stopEditingId))
                {
                    SphereEditingOperations.StopEditing(sphereId, stopEditingId, callback);
                    return;
                }
                else   // otherwise check for additional changes and save if necessary
                {
                    // The follow-up Save can go ahead because EndOngoingSave has already released
                    // the guard.
                    if (cachedSphereData.ChangedSinceSaveAttempt)
                    {
                        // We can use LoadedSphere.Save as we know now there's nothing to save, so that will
                        // automatically re-sync
                        if (LoadedSphere.MainSet.ContainsKey(sphereId))
                        {
                            if (LoadedSphere.MainSet[sphereId].Metadata.CanEdit && !LoadedSphere.MainSet[sphereId].RequestingCollaboration && !LoadedSphere.MainSet[sphereId].CollaborationSphere)
                            {
                                LoadedSphere.MainSet[sphereId].Save();
                            }
                        }
                        else
                        {
                            // We can run this directly off here because we know there's nothing to actually save to the cloud.
                            Save(sphereId, null, false, false, null, null, 0, 0, null, false, false, null);
                        }
                    }
                    else
                    {
                        // Nothing to save to the cloud, nothing to save to the cache. We're done.
                        MetadataManager.RemoveChangedSphere(sphereId);
                        MetadataManager.Save();
                        MetadataManager.CacheManager.RecordSphereNotChanged(sphereId);
                        SphereMetadataOperations.RaiseSphereSync(sphereId);
                    }
                }

                // OK is reported even when nothing was uploaded.
                callback?.Invoke(HttpStatusCode.OK, null);
                return;
            }

            // Known conflict: don't even attempt.
            if (MetadataManager.ConflictedSpheres.ContainsKey(sphereId))
            {
                // Reports OK without uploading. SaveRetry therefore counts this as a success.
                SyncLog("SaveSyncRetry: SKIP sphere=" + sphereId + " — in ConflictedSpheres, awaiting UpdateCheck download/merge");
                if (!string.IsNullOrEmpty(stopEditingId))
                {
                    SphereEditingOperations.StopEditing(sphereId, stopEditingId, callback);
                }
                else
                {
                    callback?.Invoke(HttpStatusCode.OK, null);
                }
                EndOngoingSave(sphereId);
                return;
            }

            if (IsCloudRefused(sphereId))
            {
                SyncLog("SaveSyncRetry: SKIP sphere=" + sphereId + " — cloud refused it as frozen; kept locally until it is public or the account can sync");
                if (!string.IsNullOrEmpty(stopEditingId))
                {
                    SphereEditingOperations.StopEditing(sphereId, stopEditingId, callback);
                }
                else
                {
                    callback?.Invoke(HttpStatusCode.OK, null);
                }
                EndOngoingSave(sphereId);
                return;
            }

            // The GZip stream is left open and disposed before upload. Disposing writes the gzip
            // trailer, so outStream holds complete data.
            MemoryStream outStream = new MemoryStream();

            using (GZipStream outZip = new GZipStream(outStream, CompressionMode.Compress, true))
            {
                CloudSerializationManager.Serialize(outZip, cachedSphereData.SaveAttemptThoughts);
            }

            SphereEditingOperations.SaveSphere(sphereId, cachedSphereData.SaveAttemptBaseCloudVersion, cachedSphereData.SaveAttemptGuid, outStream, cachedSphereData.SaveAttemptCollaborated, cachedSphereData.SaveAttemptConflict, stopEditingId, (saveCode, saveData) => {
                if (saveCode != HttpStatusCode.OK)
                {
                    bool passedOnCallback = false;
                    bool frozenByAccount = false;

                    switch (saveCode)
                    {
                        // Possible account freeze. NoteCloudRefusal drops BadRequest when the
                        // sphere is not frozen by the account.
                        case HttpStatusCode.BadRequest:
                        case HttpStatusCode.PaymentRequired:
                            frozenByAccount = true;
                            break;
                        // No conflict mark and no refusal mark: the guard just ends and the code
                        // is reported.
                        case HttpStatusCode.Forbidden:
                        case HttpStatusCode.Unauthorized:
                            break;
                        case HttpStatusCode.NotFound:
                        case HttpStatusCode.PreconditionFailed:
                            SyncLog("SaveSyncRetry: sphere=" + sphereId + " saveCode=" + saveCode + " attemptBase=" + (cachedSphereData.SaveAttemptBaseCloudVersion ?? "<null>") + " currentBase=" + (cachedSphereData.BaseCloudVersion ?? "<null>"));

                            // The base changed after the attempt was made. The callback is handed
                            // to the retry inside the ClearSaveAttempt continuation.
                            if (cachedSphereData.BaseCloudVersion != cachedSphereData.SaveAttemptBaseCloudVersion)
                            {
                                // This scenario means that the BaseVersion has changed in the cache after the save attempt was started.
                                // Under these circumstances it doesn't make sense for the initiated invokation of Save to complete - drop through to not cause an issue.
                                passedOnCallback = true;
                            }

                            // Otherwise the BaseVersion has not changed, meaning that we're out of sync with the cloud.
                            // We mustn't attempt to save again until the sphere has been loaded and the mucky merge has resolved the conflict,
                            // so the sphere is recorded as conflicted (ConflictedSpheres.Add) once the save attempt is cleared.
                            MetadataManager.CacheManager.ClearSaveAttempt(sphereId, cachedSphereData.SaveAttemptGuid, null, (clearCode, clearData) => {
                                // This code called when the save attempt has failed and we've cleared the save attempt data from the cache (for retry and backup).

                                if (passedOnCallback)
                                {
                                    // We have checked that the base version has changed and the update needs to be loaded and try again

                                    if (LoadedSphere.MainSet.ContainsKey(sphereId))
                                    {
                                        // Only a writable, non-collaboration loaded sphere
                                        // re-saves itself. Either way, the caller gets the failing
                                        // code.
                                        if (!LoadedSphere.MainSet[sphereId].ReadOnly && !LoadedSphere.MainSet[sphereId].CollaborationSphere)
                                        {
                                            // Save has to be done via LoadedSphere.Save.  We don't want a save in progress to corrupt the mainline thoughts data on a mucky merge attempt.
                                            LoadedSphere.MainSet[sphereId].Save();
                                        }

                                        callback?.Invoke(saveCode, null);
                                    }
                                    else
                                    {
                                        // The block that captures whether we are already saving will prevent unnecessary parallelism in this scenario
                                        // Just call Save again - it will reload the local update from the cache and just try again
                                        // stopEditingId and requireCloudSave must be preserved so the retry attempts the same actions (EditingSpheres removal etc.)
                                        Save(sphereId, null, false, false, null, null, 0, 0, stopEditingId, requireCloudSave, false, callback);
                                        // This retry depends on the guard already being released
                                        // by the EndOngoingSave that follows the switch.
                                        return;
                                    }
                                }
                                else
                                {
                                    // We performed an upload attempt and it failed against the current base.
                                    // Record this as having remote changes needing syncing.
                                    SyncLog("SaveSyncRetry: marking sphere=" + sphereId + " as conflicted — saves will be skipped until UpdateCheck downloads new cloud version");
                                    System.Diagnostics.Trace.WriteLine("Conflict: Recording " + sphereId + " as having remote changes needing syncing");
                                    MetadataManager.ConflictedSpheres.Add(sphereId, true);
                                    MetadataManager.Save();
                                }
                            });

                            // Raised only for NotFound and PreconditionFailed. The last argument
                            // is true only for PreconditionFailed.
                            SphereCloudSaveAttemptComplete?.Invoke(null, new SphereCloudSaveAttemptEventArgs(sphereId, null, null, 0, 0, saveCode == HttpStatusCode.PreconditionFailed));
                            break;
                    }

                    // Every failure code releases the guard here, including the ones whose
                    // continuation is still pending.
                    EndOngoingSave(sphereId);

                    // When the callback was handed on, the ClearSaveAttempt continuation invokes
                    // it instead.
                    if (passedOnCallback == false)
                    {
                        callback?.Invoke(saveCode, null);
                    }

                    if (frozenByAccount)
                    {
                        NoteCloudRefusal(sphereId, saveCode);
                    }

                    return;
                }

                UpdateCheckResponse updateResponse = (UpdateCheckResponse)saveData;

                // Request saving the cloud version number from the save attempt to cache, so it's ready for the next time we need to save.

                ThoughtsReader savedThoughts = cachedSphereData.SaveAttemptThoughts;

                // Copied now because the continuation below shadows cachedSphereData with the
                // post-clear cache state.
                long saveAttemptDiscardCounter = cachedSphereData.SaveAttemptBaseDiscardCounter;
                long saveAttemptSyncTime = cachedSphereData.SaveAttemptSyncTime;

                // The cache clears the attempt and records the returned cloud version as the new
                // base version.
                MetadataManager.CacheManager.ClearSaveAttempt(sphereId, cachedSphereData.SaveAttemptGuid, updateResponse.Version, (updateCacheCode, updateCacheData) => {
                    // This code called when the save attempt has been succeeded and we've cleared the save attempt data from the cache (for retry and backup) and updated the vesion to the syncversion.

                    // Don't save between save attempts in progress - rest of this code prohibited while saving.
                    EndOngoingSave(sphereId);

                    if (updateCacheCode != HttpStatusCode.OK)
                    {
                        callback?.Invoke(updateCacheCode, null);
                        return;
                    }

                    // This is the fresh cache state after the clear, not the attempt that was
                    // uploaded.
                    CachedSphereData cachedSphereData = (CachedSphereData)updateCacheData;

                    if (cachedSphereData != null && cachedSphereData.ChangedSinceSaveAttempt)
                    {
                        // Since we logged the supplied thoughts, something else has been edited since then, so trigger re-save of the meta-thoughts and then re-save the main thoughts to the cloud.
                        if (LoadedSphere.MainSet.ContainsKey(sphereId))
                        {
                            if (LoadedSphere.MainSet[sphereId].Metadata.CanEdit && !LoadedSphere.MainSet[sphereId].RequestingCollaboration && !LoadedSphere.MainSet[sphereId].CollaborationSphere)
                            {
                                // This is fire & forget - best effort.
                                LoadedSphere.MainSet[sphereId].Save();
                            }
                        }
                        else
                        {
                            // This is fire & forget - just best effort - we will reload the sphere and retry save again next time the user tries to use it
                            Save(sphereId, null, false, false, null, null, 0, 0, null, false, false, null);
                        }
                    }
                    else
                    {
                        // It hasn't been edited since we created the save attempt or we're on an unloaded sphere so we've effectively synced up, or can do, so in sync.
                        MetadataManager.RemoveChangedSphere(sphereId);
                        MetadataManager.Save();
                        MetadataManager.CacheManager.RecordSphereNotChanged(sphereId);
                        SphereMetadataOperations.RaiseSphereSync(sphereId);
                    }

                    callback?.Invoke(updateCacheCode, null);

                    // Raised after the callback, with the uploaded thoughts and the new cloud
                    // version.
                    SphereCloudSaveAttemptComplete?.Invoke(null, new SphereCloudSaveAttemptEventArgs(sphereId, updateResponse.Version, savedThoughts, saveAttemptSyncTime, saveAttemptDiscardCounter, false));
                });
            });
        }

        /// <summary>
        /// Downloads the current version of the sphere from the cloud, along with the save attempt held in the cache.
        /// Callback may be invoked on a different thread to the one this function was called on
        /// </summary>
        /// <param name="sphereId">The Sphere ID of interest</param>
        /// <param name="callback">The code to call on the main thread when its ready - code takes an HTTP status code, and a list holding the CachedSphereData and save attempt details as its two args</param>
        internal static void Download(string sphereId, CompletionCallback callback)
        {
            // A cloud id of 0 means the sphere has no cloud copy, which is reported as code 0.
            long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

            if (cloudId == 0)
            {
                MetadataManager.InvokeDelegate(() => {
                    callback?.Invoke(0, null);
                });

                return;
            }

            // Note that download is logged in as a "saving-going-on", so no save can run while it takes place.
            // We don't want read-only downloads to happen in the middle of a save attempt anyway.
            // This also defensively handles merging on save - we don't allow downloaded spheres to be read (and potentially merged) while saving also takes place.

            if (OngoingSavingSpheres.ContainsKey(sphereId))
            {
                MetadataManager.InvokeDelegate(() => {
                    callback?.Invoke(0, null);
                });

                return;
            }

            // The download takes the same guard as a save, and every exit below must end it.
            OngoingSavingSpheres.Add(sphereId, null);
            System.Diagnostics.Trace.WriteLine("OngoingSavingSpheres: Download Added " + sphereId);

            // Take session at download start to make sure sphere won't get opened after session changed (e.g. logout)
            Guid session = MetadataManager.SessionGuid;

            int attemptCount = 1;

            Auth.Request(HttpMethod.Get, "sphere/download?sphere=" + cloudId.ToString(CultureInfo.InvariantCulture) + "&app_id=" + MetadataManager.AppId, null, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    EndOngoingSave(sphereId);

                    MetadataManager.InvokeDelegate(() => {
                        callback?.Invoke(code, null);
                    });

                    return;
                }

                // Fetch the version number
                string text = string.Empty;
                List<byte> byteData;

                byteData = new List<byte>();
                // The response starts with four UTF-8 fields, each ending at a zero byte or end of
                // stream: data version, links version, last save attempt guid, and discard
                // counter. Gzipped thoughts follow.
                while (true)
                {
                    int b = data.ReadByte();

                    if (b == 0 || b == -1)
                    {
                        break;
                    }

                    byteData.Add((byte)b);
                }
                
                text = System.Text.Encoding.UTF8.GetString(byteData.ToArray());

                string newCloudVersion = text;

                // Fetch the Links version number
                text = string.Empty;

                byteData = new List<byte>();
                while (true)
                {
                    int b = data.ReadByte();

                    if (b == 0 || b == -1)
                    {
                        break;
                    }

                    byteData.Add((byte)b);
                }

                text = System.Text.Encoding.UTF8.GetString(byteData.ToArray());

                string newLinksVersion = text;

                // Fetch the Save Attempt Guid
                text = string.Empty;

                byteData = new List<byte>();
                while (true)
                {
                    int b = data.ReadByte();

                    if (b == 0 || b == -1)
                    {
                        break;
                    }

                    byteData.Add((byte)b);
                }

                text = System.Text.Encoding.UTF8.GetString(byteData.ToArray());

                // An empty guid field becomes Guid.Empty.
                Guid lastSaveAttemptGuid = !string.IsNullOrEmpty(text) ? Guid.Parse(text) : Guid.Empty;

                // Fetch the Discard Counter

                text = string.Empty;

                byteData = new List<byte>();
                while (true)
                {
                    int b = data.ReadByte();

                    if (b == 0 || b == -1)
                    {
                        break;
                    }

                    byteData.Add((byte)b);
                }

                text = System.Text.Encoding.UTF8.GetString(byteData.ToArray());

                long cloudDiscardCount = long.Parse(text);

                // Copy for thread safety
                MemoryStream dataStream = new MemoryStream();
                // The rest of the stream is copied into memory so it can be decompressed three
                // times.
                data.CopyTo(dataStream);
                ThoughtsReader thoughtsData;
                ThoughtsReader callbackThoughtsData;
                ThoughtsReader baseThoughtsData;
                try
                {
                    dataStream.Position = 0;  // We've written it, so it's at the end - need to wind rewind before trying to read
                    using (GZipStream _input = new GZipStream(dataStream, CompressionMode.Decompress, true))  // true is leaveOpen - we're not done in here yet!
                    {
                        // VerifyAndUpdate alters the instance, so three separate copies are
                        // decoded: one for the cache, one for the caller, and one as the base.
                        thoughtsData = CloudSerializationManager.Deserialize<ThoughtsReader>(_input);
                        thoughtsData.VerifyAndUpdate(false, false, false);
                    }

                    // Unfortunately we turned the deserialized object into a bunch of junk, so we have to re-deserialize it: DONT try to write thoughtsData.Serialize()
                    dataStream.Position = 0;  // We've read it now, so it's at the end - need to wind rewind before trying to read
                    using (GZipStream _input = new GZipStream(dataStream, CompressionMode.Decompress, true))  // true is leaveOpen - we're not done in here yet!
                    {
                        callbackThoughtsData = CloudSerializationManager.Deserialize<ThoughtsReader>(_input);
                        callbackThoughtsData.VerifyAndUpdate(false, false, false);
                    }

                    // This is the base thoughts.  Disable GZip close after this as we don't need dataStream after this.
                    dataStream.Position = 0;  // We've read it now, so it's at the end - need to wind rewind before trying to read
                    // The last pass does not leave the stream open, so disposing it also disposes
                    // dataStream.
                    using (GZipStream _input = new GZipStream(dataStream, CompressionMode.Decompress))
                    {
                        baseThoughtsData = CloudSerializationManager.Deserialize<ThoughtsReader>(_input);
                        baseThoughtsData.VerifyAndUpdate(false, false, false);
                    }
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserializing downloaded sphere: " + exception.ToString());

                    EndOngoingSave(sphereId);

                    MetadataManager.InvokeDelegate(() => {
                        callback?.Invoke(0, null);
                    });

                    return;
                }

                // Do as much processing off the UI thread as possible, but we need to act on MetadataManager and LoadedSphere so invoke on the UI thread
                MetadataManager.InvokeDelegate(() => {
                    // The session is checked again here, and once more after the asynchronous
                    // save-attempt load, so a logout in between discards the result.
                    if (session != MetadataManager.SessionGuid)
                    {
                        EndOngoingSave(sphereId);

                        // Don't house this on file if logged out. Data integrity.
                        MetadataManager.InvokeDelegate(() => {
                            callback?.Invoke(0, null);
                        });

                        return;
                    }

                    // Need to also get the save attempt from the cache in case of the requirement for a mucky merge
                    MetadataManager.CacheManager.LoadSaveAttempt(sphereId, (loadSaveAttemptCode, loadSaveAttemptData) => {
                        if (loadSaveAttemptCode != HttpStatusCode.OK)
                        {
                            // Don't save between save attempts in progress - rest of this code prohibited while saving.
                            EndOngoingSave(sphereId);

                            MetadataManager.InvokeDelegate(() => {
                                callback?.Invoke(0, null);
                            });

                            return;
                        }

                        CachedSphereData saveAttemptOnlyData = (CachedSphereData)loadSaveAttemptData;

                        MetadataManager.InvokeDelegate(() => {
                            if (session != MetadataManager.SessionGuid)
                            {
                                // Don't save between save attempts in progress - rest of this code prohibited while saving.
                                EndOngoingSave(sphereId);

                                // Don't house this on file if logged out. Data integrity.
                                MetadataManager.InvokeDelegate(() => {
                                    callback?.Invoke(0, null);
                                });

                                return;
                            }

                            // Sets the version immediately, even if the thoughts themselves aren't used - we need to be last in update queue to be sure there isn't a update coming after an edit that we're just getting around to adding.
                            MetadataManager.SphereMetadata metadata = MetadataManager.GetInternal(sphereId);

                            // The version is set even if the caller ends up ignoring the
                            // downloaded thoughts.
                            if (metadata?.CloudSphere != null)
                            {
                                metadata.CloudSphere.DataVersion = newCloudVersion;
                                MetadataManager.Save();
                            }

                            MetadataManager.MapThoughts(thoughtsData, sphereId, false);
                            MetadataManager.MapThoughts(callbackThoughtsData, sphereId, false);

                            CachedSphereData cachedSphereData = new CachedSphereData()
                            {
                                Thoughts = callbackThoughtsData,
                                BaseThoughts = baseThoughtsData,
                                BaseCloudVersion = newCloudVersion,
                                BaseDiscardCounter = cloudDiscardCount,
                                BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                                ChangedSinceSaveAttempt = false,
                                CollaboratedSinceSaveAttempt = false,
                                ConflictSinceSaveAttempt = false
                            };

                            // Don't save between save attempts in progress - rest of this code prohibited while saving.
                            EndOngoingSave(sphereId);

                            // List slots: 0 cached data, 1 cloud last-save-attempt guid, 2 links
                            // version, 3 local save attempt guid, 4 attempt thoughts, 5 local base
                            // thoughts, 6 base sync time, 7 attempt sync time. The guard is
                            // already released, so the callback may start a save.
                            callback?.Invoke(code, new List<object>() { cachedSphereData, lastSaveAttemptGuid, newLinksVersion, saveAttemptOnlyData.SaveAttemptGuid, saveAttemptOnlyData.SaveAttemptThoughts, saveAttemptOnlyData.BaseThoughts, saveAttemptOnlyData.BaseThoughtsSyncTime, saveAttemptOnlyData.SaveAttemptSyncTime });

                            // Note that the cache saving bit is decoupled - it's just another background system

                            // Only update the picture and link metadata and the cache if the sphere has no local changes
                            if (!MetadataManager.ChangedSpheres.ContainsKey(sphereId))
                            {
                                List<string> arrayOfDownloadThoughtPictureIds = thoughtsData.GetPictureIds();
                                List<string> mergedAndDownloadedPictureIds = MetadataManager.GetSpherePictureIds(sphereId);
                                MetadataManager.SetSpherePictureIds(sphereId, new List<string>(arrayOfDownloadThoughtPictureIds.Union(mergedAndDownloadedPictureIds)));

                                List<string> arrayOfDownloadThoughtLinkIds = thoughtsData.GetLinkIds();
                                List<string> mergedAndDownloadedLinkIds = MetadataManager.GetSphereLinkIds(sphereId);
                                MetadataManager.SetSphereLinkIds(sphereId, new List<string>(arrayOfDownloadThoughtLinkIds.Union(mergedAndDownloadedLinkIds)));

                                MetadataManager.Save();

                                // Fire and forget: no callback, and the caller has already been
                                // answered.
                                MetadataManager.CacheManager.SaveSphere(sphereId.ToString(CultureInfo.InvariantCulture), thoughtsData, false, false, baseThoughtsData, newCloudVersion, cachedSphereData.BaseThoughtsSyncTime, cloudDiscardCount, false, null);
                            }
                        });
                    });
                });
            }, true, false);
        }

        /// <summary>
        /// Checks the version of a sphere on the cloud. Requests are batched and sent together shortly afterwards.
        /// Callback may be invoked on a different thread to the one this function was called on.
        /// </summary>
        /// <param name="sphereId">The sphere ID</param>
        /// <param name="callback">The code to call on completion - code takes an HTTP status code and UpdateCheckResponse as its two args</param>
        internal static void UpdateCheck(string sphereId, CompletionCallback callback)
        {
            long cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);

            if (cloudId == 0)
            {
                // A sphere with no cloud copy gets OK with empty versions, and no request is sent.
                UpdateCheckResponse updateResponse = new UpdateCheckResponse() { Version = "", LinksVersion = "" };

                MetadataManager.InvokeDelegate(() => {
                    callback?.Invoke(HttpStatusCode.OK, updateResponse);
                });

                return;
            }

            lock (_pendingUpdateChecks)
            {
                _pendingUpdateChecks.Add(new UpdateCheckRequest()
                {
                    CloudId = cloudId,
                    Callback = callback,
                    SessionGuid = MetadataManager.SessionGuid
                });
            }

            // Each call restarts the one-second wait. Checks arriving less than a second apart
            // therefore share one request, and a steady stream keeps postponing it.
            _pendingUpdateCheckTimer.Interval = 1000;
            _pendingUpdateCheckTimer.Enabled = true;
        }

        /// <summary>
        /// Run the passed code now when no save or download is in progress for the sphere.
        /// Otherwise, run it once that save or download has ended.
        /// </summary>
        /// <param name="sphereId">Sphere ID of spheres involved</param>
        /// <param name="action">Action to run if not downloading updates - must not be null</param>
        internal static void RunWhenCanSave(string sphereId, Action action)
        {
            if (OngoingSavingSpheres.ContainsKey(sphereId))
            {
                // The action is added to the multicast delegate; adding to null just gives the
                // action. Otherwise it runs synchronously on the caller's thread.
                OngoingSavingSpheres[sphereId] += action;
            }
            else
            {
                action();
            }
        }

        internal static bool IsSaveInProgress(string sphereId)
        {
            return OngoingSavingSpheres.ContainsKey(sphereId);
        }

        private static void EndOngoingSave(string sphereId)
        {
            // The dictionary indexer throws KeyNotFoundException when no save or download is
            // registered for this sphere.
            Action completeAction = OngoingSavingSpheres[sphereId];
            OngoingSavingSpheres.Remove(sphereId);
            System.Diagnostics.Trace.WriteLine("OngoingSavingSpheres: EOS Removed " + sphereId);

            if (completeAction != null)
            {
                // Queued actions run only after removal, so they see no save in progress and may
                // start one.
                MetadataManager.InvokeDelegate(completeAction);
            }
        }

        /// <summary>
        /// True if the cloud has refused this sphere as frozen. Loading,
        /// flagging and viewing all proceed locally; only the cloud actions are skipped.
        /// </summary>
        internal static bool IsCloudRefused(string sphereId)
        {
            // A lookup can also remove the entry, so both steps happen under one lock.
            lock (CloudRefusedSpheres)
            {
                if (!CloudRefusedSpheres.Contains(sphereId))
                {
                    return false;
                }

                // Self-heal: the refusal clears once the sphere is public, or the account
                // state that caused it no longer applies.
                if (!FrozenByAccount(sphereId))
                {
                    CloudRefusedSpheres.Remove(sphereId);
                    return false;
                }

                return true;
            }
        }

        private static bool FrozenByAccount(string sphereId)
        {
            ISphereMetadataProvider meta = MetadataManager.Get(sphereId);
            // A sphere with no metadata never counts as frozen.
            return meta != null && !meta.Public
                && !SphereMetadataOperations.CanKeepPrivate(meta.Organization);
        }

        private static void NoteCloudRefusal(string sphereId, HttpStatusCode code)
        {
            // A BadRequest on a sphere that's not frozen by the account is not a frozen refusal:
            // recording it would suppress every later retry and strand the sphere, so its saves
            // must keep being attempted.
            if (code == HttpStatusCode.BadRequest && !FrozenByAccount(sphereId))
            {
                return;
            }

            bool firstRefusal;
            lock (CloudRefusedSpheres)
            {
                // HashSet.Add returns false when the sphere is already recorded, so the user is
                // told once per refusal. After a self-heal removal, the next refusal tells them
                // again.
                firstRefusal = CloudRefusedSpheres.Add(sphereId);
            }

            SyncLog("SaveSyncRetry: sphere=" + sphereId + " refused by the cloud as frozen (" + (int)code + "); cloud saves paused, changes kept locally");

            // A cloud refusal is otherwise invisible - the change is safe on this device and
            // syncs once the sphere can be kept - so tell the user once, so it doesn't look
            // like a lost edit.
            if (firstRefusal)
            {
                TellNotSavedToCloud(sphereId);
            }
        }

        /// <summary>
        /// Posts a message whenever a person's change is saved locally but not to their cloud account.
        /// </summary>
        internal static void TellNotSavedToCloud(string sphereId)
        {
            // Read before the try block, so the handler still decides both the priority and the
            // raise even if posting the message throws.
            bool hasKeptOnDeviceHandler = SphereMetadataOperations.HasKeptOnDeviceHandler;

            try
            {
                SphereMessageLogger messages = LoadedSphere.StaticMessages;
                bool openInView = messages.HasSphere(sphereId);
                // A sphere open in view gets the message attached to it, so its name is left out.
                string name = openInView ? null : MetadataManager.Get(sphereId)?.Name;
                string label = string.IsNullOrEmpty(name) ? "this sphere" : "\"" + name + "\"";
                string body = "Private spheres are saved to the cloud with Garvivo Premium. "
                    + "Your work on " + label + " is kept on this device only. "
                    + "To save it to the cloud, make the sphere public or subscribe.";
                messages.AddMessage(openInView ? sphereId : null, null,
                    "Not Saved To The Cloud", body,
                    hasKeptOnDeviceHandler ? Priority.Low : Priority.High);
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine("TellNotSavedToCloud failed: " + exception.Message);
            }

            if (hasKeptOnDeviceHandler)
            {
                SphereMetadataOperations.RaiseKeptOnDevice(sphereId);
            }
        }

        /// <summary>
        /// Each call syncs one randomly chosen changed sphere, skipping refused ones. This spreads
        /// retries across spheres over successive calls.
        /// </summary>
        private static void SaveRetry()
        {
            if (_syncInProgressCount != 0)
            {
                return;
            }

            _syncDidAnything = false;

            // Retrying a refused-as-frozen sphere only re-earns the same refusal, so it's set
            // aside until the changing action (the public flag, or the account) makes the
            // saves acceptable again.
            List<string> changedSphereIds = new List<string>();

            foreach (KeyValuePair<string, bool> pair in MetadataManager.ChangedSpheres)
            {
                if (IsCloudRefused(pair.Key))
                {
                    continue;
                }

                changedSphereIds.Add(pair.Key);
            }

            if (changedSphereIds.Count > 0)
            {
                int rnd = RetryRandom.Next(changedSphereIds.Count);

                string sphereId = changedSphereIds[rnd];

                System.Diagnostics.Trace.WriteLine("Have " + changedSphereIds.Count + " sphere edits to sync, trying to sync: " + sphereId);

                // Every branch below must end in SyncSubprocessEnded. A callback that never fires
                // leaves the count above zero and stops all later retries.
                _syncInProgressCount++;

                if (LoadedSphere.MainSet.ContainsKey(sphereId))
                {
                    // Single code path that goes through UpdateCheck to sort out a conflict when loaded in the main set.
                    if (MetadataManager.ConflictedSpheres.ContainsKey(sphereId))
                    {
                        System.Diagnostics.Trace.WriteLine("Sphere ID " + sphereId + " is loaded and conflicting, attempting update check to deconflict.");

                        LoadedSphere.MainSet[sphereId].DoUpdateCheck(0, (code, ignored) => {
                            // Success is OK, or NotFound once the sphere is no longer marked as
                            // changed.
                            SyncSubprocessEnded(code == HttpStatusCode.OK || (code == HttpStatusCode.NotFound && !MetadataManager.ChangedSpheres.ContainsKey(sphereId)));
                        }, true);

                        return;
                    }

                    System.Diagnostics.Trace.WriteLine("Sphere ID " + sphereId + " is loaded and not conflicting, requesting loaded save.");

                    LoadedSphere.MainSet[sphereId].SaveBestEffort(true, (code, ignored) => {
                        SyncSubprocessEnded(code == HttpStatusCode.OK || (code == HttpStatusCode.NotFound && !MetadataManager.ChangedSpheres.ContainsKey(sphereId)));
                    });
                }
                else
                {
                    if (MetadataManager.ConflictedSpheres.ContainsKey(sphereId))
                    {
                        // To trigger a merge, we need to load it - the load function looks for a conflict.
                        System.Diagnostics.Trace.WriteLine("Sphere ID " + sphereId + " is not loaded and conflicting, requesting load to trigger merge.");

                        LoadedSphere.LoadOrGet(sphereId, null, false, (code, ignored) => {
                            SyncSubprocessEnded(code == HttpStatusCode.OK || (code == HttpStatusCode.NotFound && !MetadataManager.ChangedSpheres.ContainsKey(sphereId)));
                        });

                        return;
                    }

                    System.Diagnostics.Trace.WriteLine("Sphere ID " + sphereId + " is not loaded and not conflicting, attempting unloaded save.");

                    // requireCloudSave is true, so the callback waits for the cloud attempt.
                    Save(sphereId, null, false, false, null, null, 0, 0, null, true, false, (code, ignored) => {
                        SyncSubprocessEnded(code == HttpStatusCode.OK || (code == HttpStatusCode.NotFound && !MetadataManager.ChangedSpheres.ContainsKey(sphereId)));
                    });
                }
            }
        }

        private static void SyncSubprocessEnded(bool success)
        {
            _syncInProgressCount--;

            if (success)
            {
                _syncDidAnything = true;
            }

            // Retries again only when nothing is still running and at least one subprocess
            // succeeded, so repeated failures do not loop.
            if (_syncInProgressCount == 0 && _syncDidAnything)
            {
                ConnectivityNotifier.RetryNow();
            }
        }

        private static void HandleConnectionRetryTime(object sender, EventArgs e)
        {
            SaveRetry();
        }
    }
}
