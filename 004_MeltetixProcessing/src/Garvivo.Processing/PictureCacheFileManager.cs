/*
 * Keeps a per-user disk cache of pictures in two folders under a root, one for downloaded pictures
 * and one for locally created ones, and runs every file operation as a queued action. Callers put
 * actions on a read queue or a write queue, and setting one event wakes ProcessCache on the thread
 * pool. ProcessCache starts reads concurrently through the injected TaskFactory and tracks a
 * completion handle for each. Before running writes one after another, it waits for every running
 * read. The current folders and the _cache set are changed only by write actions, and those
 * folders stay null until a SetCurrentUser action has run.
 */
using Garvivo.CloudClient;
using Garvivo.Concepts.GenericDataStructures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable IDE0130
namespace Garvivo.Processing;
#pragma warning restore IDE0130

public class PictureCacheFileManager
{
    /// <summary>
    /// Joined to the user id by plain concatenation, so it needs a trailing separator: root "/c/"
    /// and id "u1" give "/c/u1/pictures/".
    /// </summary>
    readonly string _cacheRootDir;
    readonly TaskFactory _ioTaskFactory;
    /// <summary>
    /// Picture IDs known to have a file in the current downloaded-pictures folder; the value is
    /// always true. It is only modified inside write-queue actions, which never overlap reads or
    /// each other.
    /// </summary>
    readonly Dictionary<string, bool> _cache = [];
    /// <summary>
    /// Manual-reset event: AddToQueue sets it and ProcessCache resets it. The wait on it is
    /// registered for one firing only, so ProcessCache must register again each time.
    /// </summary>
    private readonly ManualResetEvent _queueEvent = new(false);
    /// <summary>
    /// Completion handles of reads that ProcessCache has started; only ProcessCache touches this
    /// list, and it never runs twice at once.
    /// </summary>
    private readonly List<WaitHandle> _readOperations = [];
    private readonly ConcurrentFifo<Action> _readQueue = new();
    private readonly ConcurrentFifo<Action> _writeQueue = new();
    /// <summary>
    /// Both folders end with a separator because picture IDs are appended directly to them.
    /// </summary>
    string _currentCreatedPictureCacheDir;
    string _currentPictureCacheDir;

    public PictureCacheFileManager(TaskFactory ioTaskFactory, string cacheRootDir)
    {
        _ioTaskFactory = ioTaskFactory;
        _cacheRootDir = cacheRootDir;

        // Register wait on queue event
        ThreadPool.RegisterWaitForSingleObject(_queueEvent, ProcessCache, null, -1, true);
    }

    // Callback may be invoked with a valid stream, or null if the image could
    // not be obtained. If the request does not specify to get it from the cloud
    // and it is not a local picture, null will be given. This function may be
    // invoked from any thread.
    public void GetPicture(string pictureId, Action<Stream?> callbackOnTaskThread, bool fromCloud)
    {
        // Both lookups run on the caller's thread before queueing, so the action uses the overlay
        // and cloud-ID state from the time of the call.
        bool isLocallyCreated = MetadataManager.PictureCreateOverlay.ContainsKey(pictureId);
        string? cloudPictureId = MetadataManager.GetCloudPictureIdFromPictureId(pictureId);

        AddToQueue(_readQueue, () =>
        {
            // Pick up cached picture
            byte[]? imageBytes = null;
            Stream? stream = null;
            bool successStatus = false;
            string fileName;
            string fileName2;
            try
            {
                // fileName is where a download gets saved, and fileName2 is where the cached copy
                // is read from. A locally created picture is read from the created folder but
                // still saved to the downloaded folder.
                fileName = PictureFilePath(_currentPictureCacheDir, pictureId);
                fileName2 = isLocallyCreated ? PictureFilePath(_currentCreatedPictureCacheDir, pictureId) : fileName;
            }
            catch (ArgumentException)
            {
                System.Diagnostics.Trace.WriteLine("GetPicture: Picture ID does not name a file in the picture cache, failing.");
                callbackOnTaskThread(null);
                return;
            }
            // Any read failure leaves successStatus false, so a missing or unreadable local file
            // falls through to the download path.
            if (File.Exists(fileName2))
                try
                {
                    imageBytes = isLocallyCreated ? AtomicFileAccess.Load(fileName2) : File.ReadAllBytes(fileName2);
                    stream = new MemoryStream(imageBytes);
                    successStatus = true;
                }
                catch { }

            if (successStatus)
            {
                callbackOnTaskThread(stream);
                return;
            }

            if (!fromCloud)
            {
                System.Diagnostics.Trace.WriteLine("GetPicture: No local picture found, and not downloading from cloud, failing.");
                callbackOnTaskThread(null);
                return;
            }
            // Determine picture name and authentication. Also, handle URLs
            bool isFb = false;
            string url;
            if (pictureId.StartsWith("url@"))
            {
                url = Uri.UnescapeDataString(pictureId[4..]);
            }
            else if (pictureId.StartsWith("fbpicture@"))
            {
                // "fbpicture@" is 10 characters; the remaining id is escaped again as a query
                // value of a relative path that Auth.Request resolves.
                url = "facebook/user/picture?facebook_id=" + Uri.EscapeDataString(pictureId[10..]);
                isFb = true;
            }
            else
            {
                if (string.IsNullOrEmpty(cloudPictureId))
                {
                    System.Diagnostics.Trace.WriteLine("GetPicture: Unable to map picture ID to cloud picture ID.");
                    callbackOnTaskThread(null);
                    return;
                }
                // Any other ID must map to a cloud picture ID, and the picture is fetched from the
                // bucket base URL plus that ID.
                url = PictureOperations.PictureBucketUrl + cloudPictureId + "/Jpeg80";
            }

            // Both download paths finish here. A null result reports null to the caller. Otherwise
            // the bytes are wrapped in a stream, saved to fileName and recorded in _cache. The
            // caller gets the stream even when saving fails.
            Action<byte[]?> resultHandler = (result) =>
            {
                if (result == null)
                {
                    System.Diagnostics.Trace.WriteLine("GetPicture: Error downloading picture (" + url + ")");
                    stream = null;
                    callbackOnTaskThread(stream);
                    return;
                }

                imageBytes = result;
                stream = new MemoryStream(imageBytes);

                // Save to cache
                try
                {
                    // On success this handler runs as a write action, so the replace and the
                    // _cache update cannot race with reads or other writes.
                    AtomicFileAccess.Replace(fileName, imageBytes);
                    _cache[pictureId] = true;
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("GetPicture: Error saving downloaded picture: (" + url + "):" + e);
                    // Avoid possibility of a partially written file remaining on disk, error on this side should be catastrophic but will not be checked
                    try { AtomicFileAccess.Delete(fileName); }
                    catch { }
                }
                callbackOnTaskThread(stream);
            };

            if (!isFb)
            {
                using (WebClient webClient = new())
                {
                    webClient.Headers.Add("User-Agent", "Garvivo");
                    webClient.DownloadDataCompleted += (sender, e) =>
                    {
                        // The WebClient completion is moved onto the write queue so that the save
                        // happens under the write barrier, not on the download callback thread.
                        AddToQueue(_writeQueue, () =>
                        {
                            byte[]? result = null;
                            try
                            {
                                // Reading e.Result throws when the download failed or was
                                // cancelled; every such case becomes a null result.
                                if (e.Error == null)
                                    result = e.Result;
                            }
                            catch (Exception) { }

                            resultHandler(result);
                        });
                    };
                    webClient.DownloadDataAsync(new Uri(url));
                }
            }
            else
            {
                // A response other than OK calls resultHandler directly without queueing; that
                // path touches neither files nor _cache.
                Auth.Request(HttpMethod.Get, url, null, 0, (code, response, aceCount) =>
                {
                    if (code == HttpStatusCode.OK)
                    {
                        // The response is copied into a byte array inside the callback, so the
                        // queued write holds only plain bytes.
                        MemoryStream ms = new();
                        response.CopyTo(ms);
                        byte[] downloaded = ms.ToArray();
                        AddToQueue(_writeQueue, () => resultHandler(downloaded));
                        return;
                    }

                    resultHandler(null);
                    return;
                }, false /* No sync here or else may sync infinite */, false /* No auth for FB pictures */);
            }
        });
    }

    // Adds a complete local picture file as processed in metadtaManager
    internal void AddCreatedPicture(string pictureId, byte[] canonicalPictureData, CompletionCallback? callbackOnTaskThread = null)
    {
        // The optional callback gets status 0 when the write fails, including an ID rejected by
        // PictureFilePath, and OK after the file is replaced.
        AddToQueue(_writeQueue, () =>
        {
            try
            {
                AtomicFileAccess.Replace(PictureFilePath(_currentCreatedPictureCacheDir, pictureId), canonicalPictureData);
            }
            catch { callbackOnTaskThread?.Invoke(0, null); return; }
            callbackOnTaskThread?.Invoke(HttpStatusCode.OK, null);
        });
    }

    // Deletes a local picture file as processed in metadtaManager
    internal void CreatePictureCompleted(string pictureId)
    {
        // Delete failures are ignored, so a missing created file is not an error.
        AddToQueue(_writeQueue, () =>
        {
            try
            {
                AtomicFileAccess.Delete(PictureFilePath(_currentCreatedPictureCacheDir, pictureId));
            }
            catch { }
        });
    }

    internal void GetCreatedPicture(string pictureId, Action<byte[]?> createdImageDataCallbackOnTaskThread)
    {
        AddToQueue(_readQueue, () =>
        {
            try
            {
                // A missing file, a failed load or a rejected ID all reach the catch and report
                // null.
                createdImageDataCallbackOnTaskThread(AtomicFileAccess.Load(PictureFilePath(_currentCreatedPictureCacheDir, pictureId)));
            }
            catch
            {
                createdImageDataCallbackOnTaskThread(null);
            }
        });
    }

    internal void SetCurrentUser(string id, bool merge)
    {
        // The overlay is cloned on the caller's thread; the queued action uses this snapshot to
        // decide which created files survive.
        var clonePictureOverlay = new Dictionary<string, CreateDeleteChange>(MetadataManager.PictureCreateOverlay);

        ManualResetEventSlim? transferringDone = null;
        // The event exists only when merging, so just a merging call blocks until the queued
        // switch has finished; otherwise the method returns at once.
        if (merge) transferringDone = new ManualResetEventSlim(false);
        AddToQueue(_writeQueue, () =>
        {
            // With root "/c/" and id "u1" this gives "/c/u1/pictures/" and
            // "/c/u1/created_pictures/".
            string pictureCacheDir = _cacheRootDir + id + Path.DirectorySeparatorChar + "pictures" + Path.DirectorySeparatorChar;
            string createdPictureCacheDir = _cacheRootDir + id + Path.DirectorySeparatorChar + "created_pictures" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(pictureCacheDir);
            Directory.CreateDirectory(createdPictureCacheDir);
            // Copy all over for the default to an account change, there live going to be simultanious reads on that directory which would be tough to keep in sync any better way. It's a small amount of data to copy, so it's fine.
            if (merge)
            {
                // Copies only the pictures recorded in _cache, which still holds the outgoing
                // user's folder listing at this point.
                foreach (string pictureId in _cache.Keys) // If I didn't already clear at LogIn this wouldn't work
                {
                    try
                    {
                        byte[] data = AtomicFileAccess.Load(_currentPictureCacheDir + pictureId);
                        AtomicFileAccess.Replace(pictureCacheDir + pictureId, data);
                    }
                    catch { }
                }
                string[]? fileNames;
                try
                {
                    // Created pictures are copied wholesale, including any .old or .new leftovers,
                    // because the tombstone pass below filters them.
                    fileNames = Directory.GetFiles(_currentCreatedPictureCacheDir, "*");
                }
                catch { fileNames = null; }
                if (fileNames != null)
                    foreach (string fileName in fileNames)
                    {
                        try
                        {
                            byte[] data = AtomicFileAccess.Load(fileName);
                            AtomicFileAccess.Replace(createdPictureCacheDir + Path.GetFileName(fileName), data);
                        }
                        catch { }
                    }
            }

            // _cache is rebuilt from the new folder's listing instead of being carried over.
            _cache.Clear();

            _currentPictureCacheDir = pictureCacheDir;
            _currentCreatedPictureCacheDir = createdPictureCacheDir;

            List<FileInfo> fileInfos;
            try
            {
                if (Directory.Exists(_currentPictureCacheDir))
                {
                    var directory = new DirectoryInfo(_currentPictureCacheDir); // Inspect filesystem
                    fileInfos = [.. directory.GetFiles()];
                }
                else
                {
                    fileInfos = [];
                }
            }
            catch (Exception) { transferringDone?.Set(); return; }

            var pictureIdsSrc = new List<string>();
            var oldPictures = new List<string>();
            var newPictures = new List<string>();

            foreach (FileInfo file in fileInfos)
            {
                string name = file.Name;
                // The ".old" and ".new" suffixes are 4 characters each, so "p1.new" records "p1".
                if (name.EndsWith(".old"))
                {
                    oldPictures.Add(name[0..^4]);
                    continue;
                }

                if (name.EndsWith(".new"))
                {
                    newPictures.Add(name[0..^4]);
                    continue;
                }

                pictureIdsSrc.Add(name);
            }

            foreach (string newPicture in newPictures)
            {
                // A name that has both .old and .new leftovers also counts as cached: "p2.old"
                // plus "p2.new" adds "p2", while a lone "p3.new" does not.
                if (oldPictures.Contains(newPicture))
                {
                    pictureIdsSrc.Add(newPicture); // roll back failed replace operations
                }
            }

            foreach (string pictureId in pictureIdsSrc)
            {
                _cache.Add(pictureId, true);
            }

            // Clear tombstone images
            if (Directory.Exists(_currentCreatedPictureCacheDir))
                foreach (var file in Directory.GetFiles(_currentCreatedPictureCacheDir, "*"))
                {
                    string? fileName = Path.GetFileName(file);
                    if (fileName == null)
                    {
                        DebugCode.DebugBreak.TryBreak();
                        throw new InvalidOperationException("Somehow got null filename from path from Directory.GetFiles");
                    }
                    if (clonePictureOverlay.ContainsKey(fileName) == false)
                    {
                        if ((!fileName.EndsWith(".old") && !fileName.EndsWith(".new")) || clonePictureOverlay.ContainsKey(fileName.Split('.')[0]) == false)
                            File.Delete(file);
                    }
                }

            transferringDone?.Set();
        });
        // The wait also ends when listing the folder fails, because that path sets the event
        // before returning.
        if (transferringDone != null) // Ensures MetadataManager doesn't start up tasks expecting the transferred files before the transfer is done
        {
            transferringDone.Wait();
            transferringDone.Dispose();
        }
        
    }

    internal void DropForgottenPictures(List<string> neededPictureIds)
    {
        AddToQueue(_writeQueue, () =>
        {
            // Iterates over a copy of the keys because removing entries while enumerating the
            // dictionary would throw. Files not recorded in _cache are never considered.
            foreach (string pictureId in new List<string>(_cache.Keys))
            {
                if (!neededPictureIds.Contains(pictureId))
                {
                    AtomicFileAccess.Delete(_currentPictureCacheDir + pictureId);
                    _cache.Remove(pictureId);
                }
            }
        });
    }

    internal void ClearDefaultUser()
    {
        // Deletes only top-level files in the "default" user's two folders and leaves _cache and
        // the current folders alone. The first exception silently skips every remaining deletion.
        AddToQueue(_writeQueue, () =>
        {
            string pictureCacheDir = _cacheRootDir + "default" + Path.DirectorySeparatorChar + "pictures" + Path.DirectorySeparatorChar;
            string createdPictureCacheDir = _cacheRootDir + "default" + Path.DirectorySeparatorChar + "created_pictures" + Path.DirectorySeparatorChar;
            try
            {
                List<FileInfo> fileInfos;
                if (Directory.Exists(pictureCacheDir))
                {
                    var directory = new DirectoryInfo(pictureCacheDir); // Inspect filesystem
                    fileInfos = new List<FileInfo>(directory.GetFiles());
                }
                else
                {
                    fileInfos = [];
                }
                foreach (FileInfo file in fileInfos)
                {
                    file.Delete();
                }
                if (Directory.Exists(createdPictureCacheDir))
                {
                    var directory = new DirectoryInfo(createdPictureCacheDir); // Inspect filesystem
                    fileInfos = new List<FileInfo>(directory.GetFiles());
                }
                else
                {
                    fileInfos = [];
                }
                foreach (FileInfo file in fileInfos)
                {
                    file.Delete();
                }
            }
            catch (Exception) { }
        });
    }

    // Builds the file path of a picture and makes sure it lies inside the given cache directory
    private static string PictureFilePath(string? directory, string pictureId)
    {
        // The unnormalized path is returned, and the full path is used only for the check. With
        // directory "/c/u1/pictures/", ID "../x" resolves to "/c/u1/x" and is rejected. An empty
        // ID resolves to the folder itself and is rejected by the length test. A null or empty
        // directory checks against the working directory.
        string path = directory + pictureId;
        string baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory)) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        // The comparison is ordinal, so it is case-sensitive.
        if (!fullPath.StartsWith(baseDir, StringComparison.Ordinal) || fullPath.Length == baseDir.Length)
            throw new ArgumentException("Picture ID does not name a file in the picture cache.", nameof(pictureId));
        return path;
    }

    private void AddToQueue(ConcurrentFifo<Action> queue, Action op)
    {
        // The action is enqueued before the event is set. If a Set happens before ProcessCache's
        // Reset, its action was already enqueued and is picked up by the DequeueAll that follows.
        // A later Set fires the callback again.
        queue.Enqueue(op);
        _queueEvent.Set();
    }

    private void ProcessCache(object? ignored, bool ignored2) // Not UI thread
    {
        // Resetting before dequeuing means anything enqueued after the dequeue sets the event
        // again, which triggers another pass.
        _queueEvent.Reset();

        var readOps = _readQueue.DequeueAll();
        var writeOps = _writeQueue.DequeueAll();

        // Complete all started operations event-driven
        for (int i = 0; i < _readOperations.Count; i++)
        {
            if (_readOperations[i].WaitOne(0))
            {
                _readOperations[i].Close();
                _readOperations[i] = _readOperations[^1];
                _readOperations.RemoveAt(_readOperations.Count - 1);
                i--;
            }
        }

        // Perform a barrier synchronization before any write operations
        if (writeOps != null)
        {
            // WaitAll is skipped when no reads are in flight.
            if (_readOperations.Count > 0)
            {
                // Iterate through active concurrent read operations
                while (_readOperations.Count > 0)
                {
                    // Waits in batches of at most 64 handles: 150 handles wait as 64, then 64,
                    // then the last 22 in this branch.
                    if (_readOperations.Count <= 64) // WaitHandle.WaitAll limits to 64
                    {
                        WaitHandle.WaitAll(_readOperations.ToArray());
                        foreach (WaitHandle op in _readOperations)
                        {
                            op.Close();
                        }
                        _readOperations.Clear();
                    }
                    else
                    {
                        WaitHandle[] waitHandles = new WaitHandle[64];
                        _readOperations.CopyTo(0, waitHandles, 0, 64);
                        _readOperations.RemoveRange(0, 64);
                        WaitHandle.WaitAll(waitHandles);
                        foreach (WaitHandle op in waitHandles)
                        {
                            op.Close();
                        }
                    }
                }
            }
            // Writes run one after another on this callback thread. No read is running, and queued
            // reads start only after the writes, so each write sees the results of the writes
            // before it.
            foreach (Action op in writeOps)
            {
                op();
            }
        }

        // Register queued concurrent read operations
        if (readOps != null)
        {
            foreach (Action readOp in readOps)
            {
                Action copyOfReadOp = readOp;
                // Each read gets its own event, which is set when its action returns. A GetPicture
                // read returns once its download has started, and the save then arrives later as a
                // separate write.
                ManualResetEvent completedEvent = new(false);
                Action copyOp = () =>
                {
                    copyOfReadOp();
                    completedEvent.Set();
                };
                // Reads go through the injected factory, so they run concurrently with each other
                // and outside this callback.
                _ioTaskFactory.StartNew(copyOp);
                _readOperations.Add(completedEvent);
            }
        }

        // Registering again at the very end keeps passes from overlapping. If the event was set
        // during this pass, the next callback fires immediately.
        ThreadPool.RegisterWaitForSingleObject(_queueEvent, ProcessCache, null, -1, true);
    }
}
