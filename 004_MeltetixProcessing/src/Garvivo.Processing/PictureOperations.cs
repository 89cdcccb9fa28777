using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Garvivo.CloudClient;
using Garvivo.Processing.AbstractManagers;

namespace Garvivo.Processing
{
    /// <summary>
    /// Applies picture changes locally first, as entries in MetadataManager's create, rename and
    /// delete overlays, then sends them to the cloud. Overlays that fail to sync stay in place and
    /// are retried by SyncRetry.
    /// </summary>
    public static class PictureOperations
    {
        /// <summary>
        /// Raised when a picture is created either locally or in the cloud.  Use CloudPictureIdFor() to 
        /// retrieve the cloud id, if any.
        /// </summary>
        public static event EventHandler<CreateDeleteEventArgs> PictureCreate;

        /// <summary>
        /// Raised when a picture is renamed either locally or in the cloud.  Use CloudPictureIdFor() to
        /// retrieve the cloud id, if any.
        /// </summary>
        public static event EventHandler<RenameEventArgs> PictureRename;

        /// <summary>
        /// Raised when a picture is deleted either locally or in the cloud.  Use CloudPictureIdFor() to
        /// retrieve the cloud id, if any.
        /// </summary>
        public static event EventHandler<CreateDeleteEventArgs> PictureDelete;

        // Support syncRetry()
        static readonly Dictionary<string, CompletionCallback> UploadCallbacks = new Dictionary<string, CompletionCallback>();
        /// <summary>
        /// Number of sync subprocesses started by SyncRetry that have not yet reported through
        /// SyncSubprocessEnded. Every increment needs exactly one matching SyncSubprocessEnded
        /// call. If the count never returns to zero, SyncRetry returns early on every later retry.
        /// </summary>
        static long _syncInProgressCount = 0;
        static bool _syncDidAnything = false;
        static readonly Random RetryRandom = new Random();
        /// <summary>
        /// The id is appended directly in CloudPictureUrl, so a value taken from
        /// GARVIVO_PICTURE_URL must end with a slash, as the fallback does.
        /// </summary>
        internal static readonly string PictureBucketUrl = Environment.GetEnvironmentVariable("GARVIVO_PICTURE_URL") ?? "https://storage.googleapis.com/example-picture-bucket/";

        /// <summary>
        /// Raised when a locally created picture has been created in the cloud.
        /// </summary>
        public static event EventHandler<CreateDeleteEventArgs> PictureCloudCreation;

        // -------------------------------------------------------------------------------------------

        /// <summary>
        /// Request the list of available pictures (either user or shared depending on the parameter given).
        /// </summary>
        public static void GetPictures(bool shared, string cursor, CompletionCallback callback)
        {
            // shared is rendered by bool.ToString as True or False.
            var commandLine = new StringBuilder("picture/list?shared=" + shared);
            if (cursor != null)
                commandLine.Append("&cursor=" + cursor);

            int attemptCount = 1;
            Auth.Request(HttpMethod.Get, commandLine.ToString(), null, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(code, null));
                    return;
                }

                PictureListResults userPictures;
                try
                {
                    userPictures = CloudSerializationManager.Deserialize<PictureListResults>(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising PictureListResults: " + e);
                    // Deserialisation failures are reported as code 0, not as an HTTP status, so
                    // callers must treat 0 as failure.
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                    return;
                }

                // Cloud ids in the results are replaced in place by local ids before the callback
                // sees them.
                for (int ii = 0; ii < userPictures.PictureListItems.Count; ii++)
                    userPictures.PictureListItems[ii].PictureEntityID = MetadataManager.GetPictureIdFromCloudPictureId(userPictures.PictureListItems[ii].PictureEntityID);
                MetadataManager.InvokeDelegate(() => callback?.Invoke(code, userPictures));
            }, true, false);
        }

        /// <summary>
        /// Request search results from the picture list (either user or shared depending on the parameter given).
        /// </summary>
        public static void SearchPictures(string query, bool shared, string cursor, CompletionCallback callback)
        {
            var commandLine = new StringBuilder("picture/list_search");

            int attemptCount = 1;
            Auth.Request(HttpMethod.Post, commandLine.ToString(), () =>
            {
                // The form is built in a factory so each attempt gets a new content object with
                // its own boundary.
                var form = new MultipartFormDataContent(Guid.NewGuid().ToString());
                form.Add(new StringContent(shared.ToString()), "shared");
                // StringContent rejects null, so query must not be null.
                form.Add(new StringContent(query), "query");

                if (cursor != null)
                    form.Add(new StringContent(cursor), "cursor");

                return form;
            }, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(code, null));
                    return;
                }

                PictureListResults searchPictures;
                try
                {
                    searchPictures = CloudSerializationManager.Deserialize<PictureListResults>(data);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error deserialising PictureListResults: " + e);
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                    return;
                }

                MetadataManager.InvokeDelegate(() => {
                    for (int ii = 0; ii < searchPictures.PictureListItems.Count; ii++)
                        searchPictures.PictureListItems[ii].PictureEntityID = MetadataManager.GetPictureIdFromCloudPictureId(searchPictures.PictureListItems[ii].PictureEntityID);
                    callback?.Invoke(code, searchPictures);
                });
            }, true, false);
        }

        /// <summary>
        /// Create a picture in the cloud from an image on another server.
        /// </summary>
        public static void UploadFromUrl(string pictureUrl, string imageName, CompletionCallback callback)
        {
            // Compose command line
            var commandLine = new StringBuilder("picture/upload_url");

            // Trigger the request
            int attemptCount = 1;
            // imageName and pictureUrl must not be null, since StringContent rejects null.
            // Callbacks here are not routed through MetadataManager.InvokeDelegate.
            Auth.Request(HttpMethod.Post, commandLine.ToString(), () => new MultipartFormDataContent(Guid.NewGuid().ToString()) {
                {new StringContent(imageName), "name" },
                {new StringContent(pictureUrl), "url"}
            }, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    callback?.Invoke(code, null);
                    return;
                }

                var sr = new StreamReader(data);
                // The callback receives the id as mapped by GetPictureIdFromCloudPictureId, not
                // the raw response body.
                string cloudPictureId = MetadataManager.GetPictureIdFromCloudPictureId(sr.ReadToEnd());

                // Force the picture recents list to be regenerated as a new picture has been added
                MetadataManager.UpdatePictureList(null, false);

                callback?.Invoke(code, cloudPictureId);
            }, true, true);
        }
        /// <summary>
        /// Create a preliminary version of a picture locally; the upload to the cloud will happen after
        /// create() returns.  Triggers the PictureCreate event.
        /// </summary>
        public static void Create(MemoryStream imageData, string imageName, bool waitForCloudSync, CompletionCallback callback)
        {
            // Conversion runs on MeltetixIoTaskScheduler. Metadata changes, events and the
            // callback then happen inside MetadataManager.InvokeDelegate.
            Action makeOverdueData = () =>
            {
                byte[] convertedImageData;
                try
                {
                    // Any conversion failure ends here with code 0. No local id is created and
                    // nothing is stored.
                    convertedImageData = AbstractImageConversionManager.Instance.ConvertToPng24(imageData.ToArray());
                }
                catch
                {
                    MetadataManager.InvokeDelegate(() => callback?.Invoke(0, null));
                    return;
                }

                MetadataManager.InvokeDelegate(() => {
                    string pictureId = MetadataManager.NewLocalId();

                    // Store this picture locally
                    MetadataManager.PictureCacheFileManager.AddCreatedPicture(pictureId, convertedImageData);

                    // Start off with create
                    var createOverride = new CreateDeleteChange()
                    {
                        ChangeTime = MetadataManager.GetChangeTime(),
                        LastUpdateCloudTime = MetadataManager.GetLastCloudTime()
                    };
                    MetadataManager.PictureCreateOverlay.Add(pictureId, createOverride);

                    // And name it
                    var nameOverride = new NameChange()
                    {
                        ChangeTime = MetadataManager.GetChangeTime(),
                        LastUpdateCloudTime = MetadataManager.GetLastCloudTime(),
                        NewName = imageName
                    };
                    MetadataManager.PictureRenameOverlay.Add(pictureId, nameOverride);

                    // Saved before the upload starts, so the pending create persists and SyncRetry
                    // can pick it up from PictureCreateOverlay if this upload fails.
                    MetadataManager.Save();

                    // Trigger events
                    PictureCreate?.Invoke(null, new CreateDeleteEventArgs(pictureId));
                    // The old name is empty because the picture had no name before.
                    PictureRename?.Invoke(null, new RenameEventArgs(pictureId, ""));

                    // Without waiting, the caller gets OK and the local id at once. Otherwise the
                    // callback goes to CreateSync and fires with the upload's result.
                    if (!waitForCloudSync)
                    {
                        callback?.Invoke(HttpStatusCode.OK, pictureId);
                    }

                    // Begin syncing
                    CreateSync(pictureId, waitForCloudSync ? callback : null);
                });
            };

            // Returns before conversion has run, and all results arrive through callback.
            Task t = MeltetixIoTaskScheduler.TaskFactory.StartNew(makeOverdueData);
        }
        /// <summary>
        /// Sync a picture creation override – there should one exist which probably hasn't been processed
        /// before.
        /// </summary>
        public static void CreateSync(string pictureId, CompletionCallback callback)
        {
            // Only one upload per picture is in flight at a time. A later caller's callback is
            // chained onto the stored delegate and fires with the same result, and no second
            // request is sent.
            if (UploadCallbacks.ContainsKey(pictureId))
            {
                if (callback != null) UploadCallbacks[pictureId] += callback;
                return;
            }
            // Stored even when callback is null, because the key's presence marks the upload as in
            // flight. The += above works on a null value.
            UploadCallbacks[pictureId] = callback;

            // Ignore upload request if already cloud-created
            if (CheckForRedundantOverlays(pictureId))
                MetadataManager.Save();
            // A picture that already has a cloud id is not uploaded again. Waiting callbacks then
            // get code 0 and no id, the same as a failure.
            if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId)))
            {
                // Be sure all callbacks are called
                var allCallbacks = UploadCallbacks[pictureId];
                // Copied before Remove so the deferred invocation still reaches every chained
                // callback.
                if (allCallbacks != null)
                    MetadataManager.InvokeDelegate(() => allCallbacks(0, null));
                UploadCallbacks.Remove(pictureId);
                return;
            }

            string imageName = MetadataManager.GetPictureName(pictureId);

            MetadataManager.PictureCacheFileManager.GetCreatedPicture(pictureId, createdImageData => {
                // The cached bytes are gone, so the picture cannot be uploaded. It is dropped
                // locally and every waiting callback gets code 0.
                if (createdImageData == null)
                {
                    // Error – remove the picture from the cloud queue and stop waiting for it
                    MetadataManager.InvokeDelegate(() => {
                        MetadataManager.PictureCreateOverlay.Remove(pictureId);
                        MetadataManager.PictureRenameOverlay.Remove(pictureId);
                        PictureDelete?.Invoke(null, new CreateDeleteEventArgs(pictureId));
                        UploadCallbacks[pictureId]?.Invoke(0, null);
                        UploadCallbacks.Remove(pictureId);
                    });
                    return;
                }

                // Compose command line
                var commandLine = new StringBuilder("picture/upload?name=" + Uri.EscapeDataString(imageName));

                int attemptCount = 1;

                // Trigger the request
                Auth.Request(HttpMethod.Post, commandLine.ToString(), () => {
                    var form = new MultipartFormDataContent(Guid.NewGuid().ToString());
                    var byteContent = new ByteArrayContent(createdImageData);
                    byteContent.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/octet-stream");
                    form.Add(byteContent, "image", Uri.EscapeDataString(imageName));

                    return form;
                }, attemptCount, (code, pictureIdData, newAttemptCount) => {
                    attemptCount = newAttemptCount;

                    if (code != HttpStatusCode.OK)
                    {
                        if (UploadCallbacks.ContainsKey(pictureId))
                        {
                            UploadCallbacks[pictureId]?.Invoke(code, null);
                            UploadCallbacks.Remove(pictureId);
                        }
                        return;
                    }

                    var sr = new StreamReader(pictureIdData);
                    var cloudPictureId = sr.ReadToEnd();

                    bool created = false;
                    // The mapping is checked again because it may have been recorded while this
                    // request was running. Only the response that finds none records it, and only
                    // then is PictureCloudCreation raised.
                    if (String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId)) && code == HttpStatusCode.OK)
                    {
                        MetadataManager.CreateCloudPicture(cloudPictureId, pictureId, imageName);
                        created = true;
                    }

                    CheckForRedundantOverlays(pictureId);
                    MetadataManager.Save();

                    if (created)
                    {
                        // This picture create was the one that triggered the cloud creation
                        PictureCloudCreation?.Invoke(null, new CreateDeleteEventArgs(pictureId));

                        // Force the picture recents list to be regenerated as a new file has been uploaded
                        MetadataManager.UpdatePictureList(null, false);
                    }

                    // On success the callbacks receive the local id, not the cloud id.
                    UploadCallbacks[pictureId]?.Invoke(HttpStatusCode.OK, pictureId);
                    UploadCallbacks.Remove(pictureId);
                }, true, true);
            });
        }
        /// <summary>
        /// Supplies a download URL for a given Cloud picture ID (to use with the CloudImageView component).
        /// </summary>
        public static string CloudPictureUrl(string cloudPictureId)
        {
            // Always points at the Jpeg80-Small variant of the picture.
            return PictureBucketUrl + cloudPictureId + "/Jpeg80-Small";
        }

        /// <summary>
        /// Raised when the user's profile picture has been updated, whether in cloud or locally
        /// </summary>
        public static event EventHandler<EventArgs> ProfilePictureChanged;

        /// <summary>
        /// Supplies the cloud picture id, if any, associated with a local id.
        /// </summary>
        public static string CloudPictureIdFor(string pictureId)
        {
            return MetadataManager.GetCloudPictureIdFromPictureId(pictureId);
        }

        /// <summary>
        /// Supplies the local picture id for a given cloud picture id.
        /// </summary>
        public static string LocalPictureIdFor(string cloudPictureId)
        {
            return MetadataManager.GetPictureIdFromCloudPictureId(cloudPictureId);
        }

        /// <summary>
        /// Gets the picture ID of the user's profile picture, or null if they
        /// have not set one yet.
        /// </summary>
        public static void GetProfilePicture(CompletionCallback callback)
        {
            Auth.Request(HttpMethod.Get, "user/profile_picture", null, 1, (code, data, ostensibleAttempt) => {
                string pictureId = null;
                if (code == HttpStatusCode.OK)
                {
                    // Read picture id
                    try
                    {
                        // A failed read leaves the id null while the code stays OK, so a callback
                        // can receive OK with null.
                        pictureId = new StreamReader(data).ReadToEnd().Trim();
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("Error reading profile picture id: " + e);
                        pictureId = null;
                    }
                }

                callback?.Invoke(code, pictureId);
            }, true);
        }

        /// <summary>
        /// Sets the picture ID of the user's profile picture. The callback is invoked once
        /// the change is processed by the cloud, and will receive HTTP code OK only
        /// for an actual successful change. Pass null for pictureId to erase the user's profile picture.
        /// </summary>
        public static void SetProfilePicture(string cloudPictureId, CompletionCallback callback)
        {
            // A null id is sent as an empty value.
            string commandLine = "user/profile_picture?picture=" + Uri.EscapeDataString(cloudPictureId ?? "");
            Auth.Request(HttpMethod.Post, commandLine, null, 1, (code, data, ostensibleAttempt) => {
                string pictureId = null;
                if (code == HttpStatusCode.OK)
                {
                    // Read picture id
                    try
                    {
                        pictureId = new StreamReader(data).ReadToEnd().Trim();
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("Error reading profile picture id: " + e);
                        pictureId = null;
                    }
                }
                if (code == HttpStatusCode.OK)
                {
                    // Raised on OK even if reading the returned id failed.
                    ProfilePictureChanged?.Invoke(null, EventArgs.Empty);
                }

                callback?.Invoke(code, pictureId);
            }, true);
        }

        /// <summary>
        /// Delete the picture locally and in the cloud, if synced.
        /// </summary>
        public static void Delete(string pictureId)
        {
            // Get a time for this change
            long changeTime = MetadataManager.GetChangeTime();

            // Add a change list entry
            var deleteOverride = new CreateDeleteChange()
            {
                ChangeTime = changeTime,
                LastUpdateCloudTime = MetadataManager.GetLastCloudTime()
            };
            // Removed first so Add never meets an existing entry, and the latest delete's change
            // time wins.
            MetadataManager.PictureDeleteOverlay.Remove(pictureId);
            MetadataManager.PictureDeleteOverlay.Add(pictureId, deleteOverride);

            // For a picture never known in the cloud, this completes the delete at once through
            // HandlePictureDeleteComplete.
            CheckForRedundantOverlays(pictureId);
            MetadataManager.Save();

            // Regenerate the remote picture lists as a picture has been deleted
            MetadataManager.PictureListGenerator.RegenerateRemoteLists();

            PictureDelete?.Invoke(null, new CreateDeleteEventArgs(pictureId));

            // Start syncing
            DeleteSync(pictureId, null);
        }
        /// <summary>
        /// Sync a picture delete override to the cloud.
        /// </summary>
        private static void DeleteSync(string pictureId, Action<bool> syncEnded)
        {
            // If the creation had never been confirmed as through to the cloud, delete overrides should
            // all have been cleared.  Ignore request in that case.
            if (CheckForRedundantOverlays(pictureId))
                MetadataManager.Save();

            // Get the id associated with the upload if it exists
            string cloudPictureId = MetadataManager.GetCloudPictureIdFromPictureId(pictureId);
            // A delete is sent only once the cloud name is known. Pictures with a cloud id but no
            // name get a name lookup from SyncRetry and are deleted in a later round.
            if (String.IsNullOrEmpty(MetadataManager.GetCloudPictureName(pictureId)))
            {
                syncEnded?.Invoke(false);
                return;
            }

            // Check for a delete in the overlay
            CreateDeleteChange deleteOverride;
            MetadataManager.PictureDeleteOverlay.TryGetValue(pictureId, out deleteOverride);
            if (deleteOverride == null)
            {
                syncEnded?.Invoke(false);
                return;
            }

            // Compose command line
            var commandLine = new StringBuilder("picture/delete");

            string imageName = MetadataManager.GetCloudPictureName(pictureId);

            int attemptCount = 1;

            // Trigger the request
            Auth.Request(HttpMethod.Post, commandLine.ToString(), () => new MultipartFormDataContent(Guid.NewGuid().ToString()) {
                    {new StringContent(imageName), "pictureName" },
                    {new StringContent(cloudPictureId), "pictureID" }
            }, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;
                if (code != HttpStatusCode.OK)
                {
                    syncEnded?.Invoke(false);
                    return;
                }

                if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId)))
                {
                    MetadataManager.HandlePictureCloudDelete(cloudPictureId);

                    // See if all or part of the delete has overridden back into the real list
                    CreateDeleteChange currentOverride;
                    MetadataManager.PictureDeleteOverlay.TryGetValue(pictureId, out currentOverride);
                    // The override is removed only if its change time is the one that was sent. A
                    // newer delete made while the request ran stays for another attempt.
                    if (currentOverride != null && currentOverride.ChangeTime == deleteOverride.ChangeTime)
                    {
                        MetadataManager.PictureDeleteOverlay.Remove(pictureId);
                    }

                    CheckForRedundantOverlays(pictureId);
                    MetadataManager.Save();

                    PictureDelete?.Invoke(null, new CreateDeleteEventArgs(pictureId));
                }
                // Reported as success even when the mapping was already gone and nothing local
                // changed.
                syncEnded?.Invoke(true);
            }, true, true);
        }
        /// <summary>
        /// Change the name of the picture.  This works on local-only created pictures as well as
        /// uploaded.
        /// </summary>
        public static bool RenamePicture(string pictureId, string newName)
        {
            // If no cloud id and not a created picture we can do nothing
            if (!MetadataManager.PictureCreateOverlay.ContainsKey(pictureId) &&
                MetadataManager.GetCloudPictureIdFromPictureId(pictureId) == null)
            {
                // Only pictures with a pending create or a cloud id can be renamed.
                return false;
            }

            long changeTime = MetadataManager.GetChangeTime();
            string oldName = MetadataManager.GetPictureName(pictureId);

            var renameOverride = new NameChange()
            {
                NewName = newName,
                ChangeTime = changeTime,
                LastUpdateCloudTime = MetadataManager.GetLastCloudTime()
            };

            // Removed first so Add never meets an existing entry, and the latest rename wins.
            MetadataManager.PictureRenameOverlay.Remove(pictureId);
            MetadataManager.PictureRenameOverlay.Add(pictureId, renameOverride);

            CheckForRedundantOverlays(pictureId);
            MetadataManager.Save();

            // Raised before any cloud request, with the name the picture had before this change.
            PictureRename?.Invoke(null, new RenameEventArgs(pictureId, oldName));

            // Start syncing
            RenameSync(pictureId, null);

            return true;
        }

        /// <summary>
        /// Sync a picture rename override to the cloud.
        /// </summary>
        private static void RenameSync(string pictureId, Action<bool> syncEnded)
        {
            // If there is no cloud-created upload yet, the rename can't be integrated yet.  Ignore
            // request in that case and wait.
            if (CheckForRedundantOverlays(pictureId))
                MetadataManager.Save();

            // Renames wait until the cloud id exists. The override stays in PictureRenameOverlay,
            // and SyncRetry only picks renames that have one.
            string cloudPictureId = MetadataManager.GetCloudPictureIdFromPictureId(pictureId);
            if (String.IsNullOrEmpty(cloudPictureId))
            {
                syncEnded?.Invoke(false);
                return;
            }

            // Check for a rename in the overlay
            NameChange nameOverride;
            MetadataManager.PictureRenameOverlay.TryGetValue(pictureId, out nameOverride);
            if (nameOverride == null)
            {
                syncEnded?.Invoke(false);
                return;
            }
            string newName = nameOverride.NewName;

            // Compose command line
            var commandLine = new StringBuilder("picture/copy");

            int attemptCount = 1;

            // Trigger the request
            Auth.Request(HttpMethod.Post, commandLine.ToString(), () => new MultipartFormDataContent(Guid.NewGuid().ToString()) {
                    {new StringContent(newName), "pictureName" },
                    {new StringContent(cloudPictureId), "pictureID" }
            }, attemptCount, (code, data, newAttemptCount) => {
                attemptCount = newAttemptCount;

                if (code != HttpStatusCode.OK)
                {
                    // A 404 is taken to mean the cloud picture is gone. The cached local copy is
                    // re-created as a new local picture under the pending name, and only then is
                    // the old cloud record dropped.
                    if (code == HttpStatusCode.NotFound)
                    {
                        // Special case: if the picture doesn't exist in the cloud, fake out a delete of
                        // the picture rather than retrying the rename which cannot possibly succeed.

                        // But only if the download succeeds, don't lose the picture.
                        Guid ourSessionGuid = MetadataManager.SessionGuid;
                        // If MetadataManager.SessionGuid changed while waiting for the cache, the
                        // metadata belongs to another session, so nothing is touched.
                        MetadataManager.PictureCacheFileManager.GetPicture(pictureId, stream => {
                            MetadataManager.InvokeDelegate(() => {
                                // We don't believe this can ever happen, but it never
                                // hurts to double-check.
                                if (ourSessionGuid != MetadataManager.SessionGuid)
                                {
                                    syncEnded?.Invoke(false);
                                    return;
                                }

                                if (stream != null)
                                {
                                    // ms is disposed as soon as Create returns, but Create reads
                                    // it later on a background task through ToArray.
                                    // MemoryStream.ToArray still works after disposal, so the copy
                                    // survives.
                                    using (var ms = new MemoryStream())
                                    {
                                        stream.CopyTo(ms);

                                        // Re-create the picture locally under the new name
                                        Create(ms, newName, false, null);
                                    }
                                }
                                else
                                {
                                    // Without a local copy nothing is removed, so the picture and
                                    // its pending rename stay for a later attempt.
                                    syncEnded?.Invoke(false);
                                    return;
                                }

                                // The old cloud record is dropped only after the copy has been
                                // queued for creation.
                                MetadataManager.HandlePictureCloudDelete(cloudPictureId);
                                MetadataManager.Save();

                                PictureDelete?.Invoke(null, new CreateDeleteEventArgs(pictureId));

                                // We don't retry the rename, we know it's doomed
                                syncEnded?.Invoke(false);
                            });
                        }, false);
                        return;
                    }

                    syncEnded?.Invoke(false);
                    return;
                }
                string newRealName = new StreamReader(data).ReadToEnd();

                // Save the remote name of the picture
                string oldName = MetadataManager.GetPictureName(pictureId);
                MetadataManager.SetCloudPictureName(pictureId, newRealName);

                // Check name against that used for the upload
                NameChange currentOverride;
                MetadataManager.PictureRenameOverlay.TryGetValue(pictureId, out currentOverride);
                // The server may return a different name than requested. The override is removed
                // only when the returned name and the change time both match what was sent.
                // Otherwise it stays, and CheckForRedundantOverlays compares it with the cloud
                // name just stored.
                if (currentOverride != null && currentOverride.NewName == newRealName && currentOverride.ChangeTime == nameOverride.ChangeTime)
                {
                    MetadataManager.PictureRenameOverlay.Remove(pictureId);
                }

                CheckForRedundantOverlays(pictureId);
                MetadataManager.Save();

                // Raised only when the visible name actually changed, for example when the server
                // returned a different name than the one shown locally.
                if (oldName != MetadataManager.GetPictureName(pictureId))
                {
                    PictureRename?.Invoke(null, new RenameEventArgs(pictureId, oldName));
                }
                syncEnded?.Invoke(true);
            }, true, true);
        }

        /// <summary>
        /// Each call adds another handler to ConnectionRetryTime, so this should be called once.
        /// </summary>
        internal static void StartSyncRetries()
        {
            ConnectivityNotifier.ConnectionRetryTime += HandleConnectionRetryTime;
        }

        /// <summary>
        /// Drops overlays that the cloud state has made unnecessary. Returns true when metadata
        /// changed and the caller should Save.
        /// </summary>
        internal static bool CheckForRedundantOverlays(string pictureId)
        {
            // Delete the create override if cloud create has already been done
            bool dirty = false;
            if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId)))
            {
                // Remove reports whether an entry existed, so the cache file is released only
                // once.
                if (MetadataManager.PictureCreateOverlay.Remove(pictureId))
                {
                    // We needed the cache file until the upload completed in order to make cloud image
                    // dimensions, but now we don't.
                    MetadataManager.PictureCacheFileManager.CreatePictureCompleted(pictureId);
                    dirty = true;
                }
            }

            // A picture with neither a cloud name nor a cloud id was never synced, so a pending
            // delete is finished locally.
            if (String.IsNullOrEmpty(MetadataManager.GetCloudPictureName(pictureId)))
            {
                // If not known in the cloud, the picture has only been deleted locally but cloud
                // sync was never done, so clear any delete override.  Otherwise, leave it for a later attempt to
                // wipe it out in the cloud.
                if (String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId)))
                {
                    CreateDeleteChange deleteOverride;
                    MetadataManager.PictureDeleteOverlay.TryGetValue(pictureId, out deleteOverride);
                    if (deleteOverride != null)
                    {
                        MetadataManager.HandlePictureDeleteComplete(pictureId);
                        return true; // So that the picture gets removed from the recents immediately
                    }
                }
                return dirty;
            }

            NameChange nameOverride;
            MetadataManager.PictureRenameOverlay.TryGetValue(pictureId, out nameOverride);
            // A rename whose name already matches the cloud name needs no request.
            if (nameOverride != null && nameOverride.NewName == MetadataManager.GetCloudPictureName(pictureId))
            {
                MetadataManager.PictureRenameOverlay.Remove(pictureId);
                dirty = true;
            }

            return dirty;
        }

        /// <summary>
        /// Runs on each connection retry event. It starts at most one create, one rename and one
        /// delete, plus up to five name lookups. Picks are random so repeated rounds spread over
        /// all pending pictures rather than hitting the same one each time. If nothing is started,
        /// SyncSubprocessEnded is never called and no extra round is requested.
        /// </summary>
        private static void SyncRetry()
        {
            // Skipped entirely while a previous round still has subprocesses outstanding.
            if (_syncInProgressCount != 0) return;

            _syncDidAnything = false;

            // Pictures whose cloud names need to be retrieved
            var userPictures = new List<string>();

            List<KeyValuePair<string, CreateDeleteChange>> createSourceList = new List<KeyValuePair<string, CreateDeleteChange>>();
            foreach (var pair in MetadataManager.PictureCreateOverlay)
            {
                createSourceList.Add(pair);
            }

            // Start up to one of each overlay operation
            if (createSourceList.Count > 0)
            {
                int r = RetryRandom.Next(createSourceList.Count);
                var pictureId = createSourceList[r].Key;

                // Incremented before the call because several sync paths report their end
                // synchronously, such as RenameSync's early returns. Counting afterwards would let
                // that report decrement the count before it was raised.
                _syncInProgressCount++;
                // If the picture already has a cloud id, CreateSync reports code 0, which counts
                // here as a failed subprocess.
                CreateSync(pictureId, (code, ignored) => SyncSubprocessEnded(code == HttpStatusCode.OK));
            }

            // It makes no sense to rename a picture in the cloud while its creation has not been processed yet, so exclude those
            List<KeyValuePair<string, NameChange>> renameSourceList = new List<KeyValuePair<string, NameChange>>();
            foreach (var pair in MetadataManager.PictureRenameOverlay)
            {
                if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pair.Key)))
                {
                    renameSourceList.Add(pair);
                }
            }

            if (renameSourceList.Count > 0)
            {
                int r = RetryRandom.Next(renameSourceList.Count);
                var pictureId = renameSourceList[r].Key;

                _syncInProgressCount++;
                RenameSync(pictureId, SyncSubprocessEnded);
            }

            List<KeyValuePair<string, CreateDeleteChange>> deleteSourceList = new List<KeyValuePair<string, CreateDeleteChange>>();
            foreach (var pair in MetadataManager.PictureDeleteOverlay)
            {
                // Deletes need a cloud name. Pictures with a cloud id but no name are queued for a
                // name lookup instead.
                if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureName(pair.Key)))
                {
                    deleteSourceList.Add(pair);
                }
                else
                {
                    if (!String.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pair.Key)))
                    {
                        if (!userPictures.Contains(pair.Key))
                            userPictures.Add(pair.Key);
                    }
                }
            }

            if (deleteSourceList.Count > 0)
            {
                int r = RetryRandom.Next(deleteSourceList.Count);
                var pictureId = deleteSourceList[r].Key;

                _syncInProgressCount++;
                DeleteSync(pictureId, SyncSubprocessEnded);
            }

            // Start up lots of name requests
            for (int ii = 0; ii < 5; ii++)
            {
                // Up to five distinct pictures per round. Each pick is removed so none is looked
                // up twice.
                if (userPictures.Count > 0)
                {
                    int r = RetryRandom.Next(userPictures.Count);
                    _syncInProgressCount++;
                    MetadataManager.RetrievePictureName(userPictures[r], (code, ignored) => SyncSubprocessEnded(code == HttpStatusCode.OK));
                    userPictures.RemoveAt(r);
                }
            }
        }

        static void SyncSubprocessEnded(bool success)
        {
            _syncInProgressCount--;
            if (success) _syncDidAnything = true;

            // Another round is requested only after the last subprocess ends and at least one
            // succeeded. If all failed, the next round waits for the notifier's own timing.
            if (_syncInProgressCount == 0 && _syncDidAnything)
            {
                // Schedule max update
                ConnectivityNotifier.RetryNow();
            }
        }

        private static void HandleConnectionRetryTime(object sender, EventArgs e)
        {
            SyncRetry();
        }
    }
}
