using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;
using Garvivo.Network;

namespace Garvivo.Processing
{
  /// <summary>
  /// Operations that change state go on _writeQueue and lookups go on _readQueue. ProcessCache runs
  /// writes only after every dispatched read has finished, so reads never overlap writes. Results
  /// reach callers through _invokeDelegate.
  /// </summary>
  internal class CacheManager : IDisposable
  {
    private readonly string _cacheRootDir;
    private readonly Action<Action> _invokeDelegate;
    private readonly Action<Exception> _crashHandler;
    /// <summary>
    /// _cache and _cacheByLastAccess hold the same ids, and the list is ordered most recent first.
    /// Both are only changed inside write ops.
    /// </summary>
    private readonly Dictionary<string, bool> _cache = new();
    private readonly List<string> _cacheByLastAccess = new();
    //To avoid IO freeze from threads having a lock on the cache too long. These variables are only updated from the write queue, as to not sync with the write cache state.
    private List<string> _cachedByLastAccessApprox = new();
    private CacheTimeState _cacheTimeState = new();
    private Dictionary<string, long> _timeLastSavedApprox = new();
    private Dictionary<string, long> _timeLastVisitedApprox = new();
    private readonly Dictionary<string, bool> _locallyChangedSpheres = new();
    private readonly Dictionary<string, bool> _locallyCreatedSpheres = new();
    //we need to make sure all write operations are serialized so that we don't have races between reads and writes.
    private readonly Garvivo.Concepts.GenericDataStructures.ConcurrentFifo<Action> _writeQueue = new();
    private readonly Garvivo.Concepts.GenericDataStructures.ConcurrentFifo<Action> _readQueue = new();
    //These are used to support high level batching of write operations.
    private readonly MemoryStream _writeBuffer = new();
    //Used in the disposable queue to clean up message for write operations.
    private readonly List<WaitHandle> _readOperations = new();
    //Currently, we flush the full queues when the event triggers, sharing that event between the two
    private readonly ManualResetEvent _queueEvent = new(false);
    /// <summary>
    /// Lets SaveCacheTimeState(true) serialize without clobbering _writeBuffer while a write op is
    /// using it.
    /// </summary>
    private readonly MemoryStream _mainThreadWriteBuffer = new();
    private readonly TaskFactory _ioTaskFactory;
    //State
    private string _currentCacheDir = null!;
    private string _currentSphereCacheDir = null!;
    //Cleanup
    private bool _disposed;

    public CacheManager(TaskFactory ioTaskFactory, Action<Action> eventHandler, Action<Exception> crashHandler, string cacheRootDir)
    {
      _ioTaskFactory = ioTaskFactory;
      _invokeDelegate = eventHandler;
      _crashHandler = crashHandler;
      _cacheRootDir = cacheRootDir;
      // executeOnlyOnce is true. ProcessCache registers itself again when it finishes, so only one
      // pump pass is ever pending.
      ThreadPool.RegisterWaitForSingleObject(_queueEvent, ProcessCache, null, -1, true);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// With merge, every cached sphere of the current user is copied into the new user's folder.
    /// The caller blocks until the copy has finished, but not until the cache rebuild that follows.
    /// </summary>
    internal void SetCurrentUser(string id, bool merge)
    {
      if (string.IsNullOrEmpty(id))
      {
        throw new ArgumentException("User ID must not be null or empty.", nameof(id));
      }
      ManualResetEventSlim? transferringDone = null;
      if (merge) { transferringDone = new(false); }
      AddToQueue(_writeQueue, () =>
      {
        // Paths are built by concatenation, so _cacheRootDir must already end with a separator.
        string userCacheDir = _cacheRootDir + id + Path.DirectorySeparatorChar;
        string userSphereCacheDir = userCacheDir + "spheres" + Path.DirectorySeparatorChar;
        List<FileInfo> spheresList;
        if (merge)
        {
          foreach (string track in _cache.Keys)
          {
            try
            {
              byte[] data = AtomicFileAccess.Load(_currentSphereCacheDir + track);
              AtomicFileAccess.Replace(userSphereCacheDir + track, data);
            }
            catch (Exception ex)
            {
              _crashHandler.Invoke(ex);
            }
          }
          transferringDone?.Set();
        }
        _cache.Clear();
        _cacheByLastAccess.Clear();
        //Just in case the user currently has something to save when doing an account merge.
        _locallyChangedSpheres.Clear();
        _locallyCreatedSpheres.Clear();
        _currentCacheDir = userCacheDir;
        _currentSphereCacheDir = userSphereCacheDir;
        // Must come after _currentCacheDir is switched, because it loads from that folder. On
        // merge it also needs the old user's times, which are still in _cacheTimeState at this
        // point.
        ReadCacheTimeState(merge);
        try
        {
          if (Directory.Exists(_currentSphereCacheDir))
          {
            DirectoryInfo dir = new(_currentSphereCacheDir);
            spheresList = new(dir.GetFiles());
          }
          else
          {
            spheresList = new();
          }
        }
        catch (Exception ex)
        {
          _crashHandler.Invoke(ex);
          return;
        }
        List<string> spheresIdsList = new();
        List<string> spheresWithOldVersionList = new();
        List<string> spheresWithNewVersionList = new();
        foreach (FileInfo track in spheresList)
        {
          string trackName = track.Name;
          if (trackName.EndsWith(".old"))
          {
            // Strips the four-character extension, so "abc.old" becomes "abc".
            spheresWithOldVersionList.Add(trackName[..^4]);
          }
          else if (trackName.EndsWith(".new"))
          {
            spheresWithNewVersionList.Add(trackName[..^4]);
          }
          else
          {
            spheresIdsList.Add(trackName);
          }
        }
        // A sphere known only from .new/.old files is listed only when both versions are present.
        foreach (string track in spheresWithNewVersionList)
        {
          if (spheresWithOldVersionList.Contains(track))
          {
            spheresIdsList.Add(track);
          }
        }
        // Ordered newest first by the later of the visit and edit times. Ids with no recorded time
        // count as 0 and sort last.
        spheresIdsList.Sort((a, b) =>
        {
          long aAcc = GetTimeVisitedInternal(a);
          long aMod = GetTimeEditedInternal(a);
          long bAcc = GetTimeVisitedInternal(b);
          long bMod = GetTimeEditedInternal(b);
          long latestA = aAcc > aMod ? aAcc : aMod;
          long latestB = bAcc > bMod ? bAcc : bMod;
          return latestB.CompareTo(latestA);
        });
        foreach (string track in spheresIdsList)
        {
          _cacheByLastAccess.Add(track);
          _cache.Add(track, true);
        }
        UpdateApproxData();
      });
      if (transferringDone != null)
      {
        // Waits without a limit, logging every 10 s so a stalled pump can be seen in the trace.
        int elapsedMs = 0;
        while (!transferringDone.Wait(10000))
        {
          elapsedMs += 10000;
          Trace.WriteLine("[cache] account-merge transfer blocked " + (elapsedMs / 1000) + "s waiting for the cache pump");
        }
        transferringDone.Dispose();
      }
    }

    internal void CreateSphere(string sphereId)
    {
      CachedSphereData defaultCachedSphere = new()
      {
        Thoughts = Thoughts.NewDefault(140f, true, MetadataManager.GetDefaultTheme(), sphereId)
      };
      //Don't mark that a change has been made. This is so we don't try to sync an unchanged default sphere to cloud.
      Thoughts tempThoughts = new(defaultCachedSphere.Thoughts, false, false);
      ThoughtsReader cloudThoughts = tempThoughts.Serialize(false, false);
      MetadataManager.MapThoughts(cloudThoughts, sphereId, true);
      AddToQueue(_writeQueue, () =>
      {
        _locallyCreatedSpheres[sphereId] = true;
        // It is still marked as locally created, which keeps it from being evicted until
        // CreateSphereCompleted.
        if (_cache.ContainsKey(sphereId))
        {
          return;
        }
        defaultCachedSphere.BaseThoughts = cloudThoughts;
        //Set the base time to some default amount so the next sync has a valid time range to check against incoming sphere trash data.
        defaultCachedSphere.BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        //Used as an offline timestamp, until we get a confirmation back from cloud.
        _cacheTimeState.TimeLastSaved[sphereId] = MetadataManager.GetChangeTime();
        SaveSphereWriteOp(sphereId, defaultCachedSphere, true);
        SaveCacheTimeState(false);
      });
    }

    internal void CreateSphereCompleted(string sphereId)
    {
      AddToQueue(_writeQueue, () =>
      {
        _locallyCreatedSpheres.Remove(sphereId);
      });
    }

    internal void RecordSphereChanged(string sphereId)
    {
      AddToQueue(_writeQueue, () =>
      {
        _locallyChangedSpheres[sphereId] = true;
      });
    }

    internal void RecordSphereNotChanged(string sphereId)
    {
      AddToQueue(_writeQueue, () =>
      {
        _locallyChangedSpheres.Remove(sphereId);
      });
    }

    //Using callback as we don't wanna tie up a thread waiting for a cloud request, and this doesn't get called multiple times at once.
    //Yea callbacks can get a little complex, but it keeps the code giant on a single thread.
    internal void LoadSphere(string sphereId, CompletionCallback callback)
    {
      // The first try runs as a read op. On any failure the same op is queued once as a write op,
      // because deleting the bad entry changes _cache, and that is only allowed from writes.
      // writeOp tells the second run that it is the retry.
      bool writeOp = false;
      Guid session = MetadataManager.SessionGuid;
      Action op = null!;
      //Currently this makes each cache object (even diff accounts) effectively a valid way to find the object the cache was created on.
      //But opening ones cache at at time should be fine.
      op = () =>
      {
        CachedSphereData cachedSphere;
        try
        {
          if (_cache.ContainsKey(sphereId.ToString(CultureInfo.InvariantCulture)))
          {
            using MemoryStream memStream = new(AtomicFileAccess.Load(_currentSphereCacheDir + sphereId.ToString(CultureInfo.InvariantCulture)));
            using GZipStream gzipStream = new(memStream, CompressionMode.Decompress);
            cachedSphere = CloudSerializationManager.Deserialize<CachedSphereData>(gzipStream);
          }
          else
          {
            _invokeDelegate.Invoke(() =>
            {
              // If the session changed while the request waited, the result is dropped. The
              // callback gets code 0, which is not an HTTP status, and null.
              if (session != MetadataManager.SessionGuid)
              {
                callback?.Invoke(0, null);
                return;
              }
              MetadataManager.CanLoad(sphereId, (code, data) =>
              {
                if (session != MetadataManager.SessionGuid)
                {
                  callback?.Invoke(0, null);
                  return;
                }
                if (code == HttpStatusCode.OK)
                {
                  CachedSphereData defaultCachedSphere = new()
                  {
                    //Although it isn't stored in the cache, it can be found when the sphere is returned.
                    Default = true,
                    Thoughts = Thoughts.NewDefault(140f, true, MetadataManager.GetDefaultTheme(), sphereId),
                  };
                  //Marking base thoughts as modified so we sync it.
                  Thoughts tempThoughts = new(defaultCachedSphere.Thoughts, false, false);
                  defaultCachedSphere.BaseThoughts = tempThoughts.Serialize(false, false);
                  //Set the base time to some default amount so the next sync has a valid time range to check against incoming sphere trash data.
                  defaultCachedSphere.BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                  // The default sphere is written to the cache first. The callback then receives
                  // the in-memory copy, which carries Default = true.
                  SaveSphere(sphereId, defaultCachedSphere.Thoughts, false, false, defaultCachedSphere.BaseThoughts, defaultCachedSphere.BaseCloudVersion, defaultCachedSphere.BaseThoughtsSyncTime, defaultCachedSphere.BaseDiscardCounter, false, (saveCode, saveData) =>
                  {
                    callback?.Invoke(code, defaultCachedSphere);
                  });
                }
                else
                {
                  callback?.Invoke(code, null);
                }
              });
            });
            return;
          }
          if (cachedSphere.Thoughts == null)
          {
            throw new InvalidDataException("Outdated cache entry; predates switch to using CachedSphereData.");
          }
        }
        catch
        {
          if (!writeOp)
          {
            writeOp = true;
            AddToQueue(_writeQueue, op);
            return;
          }
          DeleteCacheEntry(sphereId);
          DeleteSphereFile(sphereId);
          _invokeDelegate.Invoke(() =>
          {
            if (session != MetadataManager.SessionGuid)
            {
              callback?.Invoke(0, null);
              return;
            }
            MetadataManager.CanLoad(sphereId, (code, data) =>
            {
              if (session != MetadataManager.SessionGuid)
              {
                callback?.Invoke(0, null);
                return;
              }
              if (code == HttpStatusCode.OK)
              {
                CachedSphereData defaultCachedSphere = new()
                {
                  Default = true,
                  Thoughts = Thoughts.NewDefault(140f, true, MetadataManager.GetDefaultTheme(), sphereId),
                };
                Thoughts tempThoughts = new(defaultCachedSphere.Thoughts, false, false);
                // Loops over a copy of Thorts.
                foreach (Meltetix track in new List<Meltetix>(tempThoughts.Thorts))
                {
                  track.ArrangementData[Guid.Empty].CurrentGroup = null;
                }
                defaultCachedSphere.BaseThoughts = tempThoughts.Serialize(false, false);
                defaultCachedSphere.BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
                SaveSphere(sphereId, defaultCachedSphere.Thoughts, false, false, defaultCachedSphere.BaseThoughts, defaultCachedSphere.BaseCloudVersion, defaultCachedSphere.BaseThoughtsSyncTime, defaultCachedSphere.BaseDiscardCounter, false, (saveCode, saveData) =>
                {
                  callback?.Invoke(code, defaultCachedSphere);
                });
              }
              else
              {
                callback?.Invoke(code, null);
              }
            });
          });
          UpdateApproxData();
          return;
        }
        _invokeDelegate.Invoke(() =>
        {
          callback?.Invoke(HttpStatusCode.OK, cachedSphere);
        });
      };
      AddToQueue(_readQueue, op);
    }

    /// <summary>
    /// Never mutates the cache. A missing entry returns OK with an empty record stamped with the
    /// current time; a read failure returns code 0 with the same kind of record.
    /// </summary>
    internal void LoadSaveAttempt(string sphereId, CompletionCallback callback)
    {
      AddToQueue(_readQueue, () =>
      {
        CachedSphereData cachedSphere;
        try
        {
          if (_cache.ContainsKey(sphereId.ToString(CultureInfo.InvariantCulture)))
          {
            using MemoryStream memStream = new(AtomicFileAccess.Load(_currentSphereCacheDir + sphereId.ToString(CultureInfo.InvariantCulture)));
            using GZipStream gzipStream = new(memStream, CompressionMode.Decompress);
            cachedSphere = CloudSerializationManager.Deserialize<CachedSphereData>(gzipStream);
          }
          else
          {
            _invokeDelegate.Invoke(() => callback?.Invoke(HttpStatusCode.OK, new CachedSphereData() { BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds }));
            return;
          }
        }
        catch
        {
          _invokeDelegate.Invoke(() => callback?.Invoke(0, new CachedSphereData() { BaseThoughtsSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds }));
          return;
        }
        _invokeDelegate.Invoke(() =>
        {
          callback?.Invoke(HttpStatusCode.OK, cachedSphere);
        });
      });
    }

    /// <summary>
    /// When thoughts is null, the cached copy is reused and only a save attempt is tried; a sphere
    /// that is not cached answers NotFound. Otherwise the given data replaces the cached data, and
    /// the collaborated and conflict flags accumulate until an attempt consumes them.
    /// </summary>
    internal void SaveSphere(string sphereId, ThoughtsReader thoughts, bool collaboratedSinceSave, bool conflictSinceSave, ThoughtsReader baseThoughts, string baseCloudVersion, long baseThoughtsSyncTime, long baseDiscardCounter, bool updateEditedTime, CompletionCallback callback)
    {
      Guid session = MetadataManager.SessionGuid;
      AddToQueue(_writeQueue, () =>
      {
        //We do this even if the sphere doesn't exist, which could be a problem with sync logic, but I believe it's still required.
        if (updateEditedTime)
        {
          _cacheTimeState.TimeLastSaved[sphereId] = MetadataManager.GetChangeTime();
        }
        SaveCacheTimeState(false);
        CachedSphereData? cachedSphere = null;
        if (thoughts == null)
        {
          cachedSphere = LoadSphereForWrite(sphereId);
          if (cachedSphere == null)
          {
            _invokeDelegate.Invoke(() =>
            {
              callback?.Invoke(HttpStatusCode.NotFound, null);
            });
            return;
          }
        }
        cachedSphere ??= new CachedSphereData();
        if (thoughts != null)
        {
          cachedSphere.Thoughts = thoughts;
          cachedSphere.BaseThoughts = baseThoughts;
          cachedSphere.BaseCloudVersion = baseCloudVersion;
          cachedSphere.BaseDiscardCounter = baseDiscardCounter;
          cachedSphere.BaseThoughtsSyncTime = baseThoughtsSyncTime;
          cachedSphere.ChangedSinceSaveAttempt = true;
          cachedSphere.CollaboratedSinceSaveAttempt |= collaboratedSinceSave;
          cachedSphere.ConflictSinceSaveAttempt |= conflictSinceSave;
        }
        // A new attempt is only built when none is pending. Edits made while one is in flight stay
        // flagged until ClearSaveAttempt removes it.
        if (cachedSphere.SaveAttemptThoughts == null && cachedSphere.ChangedSinceSaveAttempt)
        {
          //Note that when creating a new sphere on the cloud, we can change some config data (that was in the local database) to match what will be on the cloud side.
          //This would allow us to map the data to cloud space without constantly updating the metadata manager.
          //This is not just a database remap, database remap doesn't happen on a non-changed space, so we'd still always have to (de)serialize like this when mapping for cloud space.
          //Faster to just do the below, but if we wanted to maintain the separate caches and map id's internally again, we wouldn't be able to.
          _writeBuffer.Position = 0;
          _writeBuffer.SetLength(0);
          CloudSerializationManager.Serialize(_writeBuffer, cachedSphere.Thoughts);
          _writeBuffer.Position = 0;
          ThoughtsReader cloudThoughts = CloudSerializationManager.Deserialize<ThoughtsReader>(_writeBuffer);
          _writeBuffer.Position = 0;
          _writeBuffer.SetLength(0);
          long cloudId = 0;
          bool mappingSuccess = false;
          bool mappingFailDueToSessionChange = false;
          Action mapAction = () =>
          {
            if (session != MetadataManager.SessionGuid)
            {
              Trace.WriteLine("Skipped mapping sphere information because of session change.");
              mappingFailDueToSessionChange = true;
              return;
            }
            cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId);
            if (cloudId != 0)
            {
              mappingSuccess = MetadataManager.MapThoughts(cloudThoughts, sphereId, true);
            }
          };
          ManualResetEventSlim sleepEvent = new();
          _invokeDelegate.Invoke(() =>
          {
            mapAction();
            sleepEvent.Set();
          });
          // After a timeout the flags are read as they stand. At their defaults of 0 and false, no
          // attempt is created this cycle.
          if (!sleepEvent.Wait(10000))
          {
            Trace.WriteLine("Sync hold: UI thread did not service sphere mapping in time (possible UI stall); skipping save attempt this cycle, for sphere ID: " + sphereId);
          }
          if (cloudId != 0 & mappingSuccess)
          {
            try
            {
              //We do this to be extra safe, definitely make sure the cloud changes here are applying similar to the cloud, even though the cloud will also check it (and so we could skip this).
              //We also do this with a copy though, as even though we should theoretically be mapping back to cache space properly, I expect their might be cross contamination if the cloud apply logic
              //changed a mutable reference object between our copies.
              _writeBuffer.Position = 0;
              _writeBuffer.SetLength(0);
              CloudSerializationManager.Serialize(_writeBuffer, cloudThoughts);
              _writeBuffer.Position = 0;
              ThoughtsReader thoughtsCopy = CloudSerializationManager.Deserialize<ThoughtsReader>(_writeBuffer);
              _writeBuffer.Position = 0;
              _writeBuffer.SetLength(0);
              //We want to know if a real change has occured.
              if (Thoughts.GetDifference(cachedSphere.BaseThoughts, thoughtsCopy).ChangeSet.Count != 0)
              {
                cachedSphere.SaveAttemptGuid = Guid.NewGuid();
                cachedSphere.SaveAttemptThoughts = cloudThoughts;
                cachedSphere.SaveAttemptCollaborated = cachedSphere.CollaboratedSinceSaveAttempt;
                cachedSphere.SaveAttemptConflict = cachedSphere.ConflictSinceSaveAttempt;
                cachedSphere.SaveAttemptBaseCloudVersion = cachedSphere.BaseCloudVersion;
                cachedSphere.SaveAttemptBaseDiscardCounter = cachedSphere.BaseDiscardCounter;
                //Setting time this way as it's easier than remapping the time serialized on another computer into cloud time, and will always be faster (most likely).
                cachedSphere.SaveAttemptSyncTime = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
              }
              cachedSphere.ChangedSinceSaveAttempt = false;
              cachedSphere.CollaboratedSinceSaveAttempt = false;
              cachedSphere.ConflictSinceSaveAttempt = false;
            }
            catch (BadThoughtsException ex)
            {
              // A model-validation failure converting this sphere for cloud save (e.g. dangling meltetix references).
              // Don't let it bubble up and kill the sync pump — skip this save attempt and make the failure visible.
              Console.WriteLine("[cache] SAVE SKIPPED — sphere " + sphereId + " failed model validation (kept local, not synced): " + ex.Message);
              Trace.WriteLine("Save skipped for sphere " + sphereId + " — BadThoughtsException: " + ex);
              // Only the change flag is cleared. The collaborated and conflict flags are kept for
              // the next attempt.
              cachedSphere.ChangedSinceSaveAttempt = false;
            }
          }
          else if (mappingFailDueToSessionChange)
          {
            Trace.WriteLine("Sync hold: Not creating attempt to cloud sync sphere because we've switched session, for sphere ID: " + sphereId);
          }
          else
          {
            if (cloudId == 0)
            {
              Trace.WriteLine("Sync hold: Not creating attempt to cloud sync sphere because creation isn't synced yet, for sphere ID: " + sphereId);
            }
            if (!mappingSuccess)
            {
              Trace.WriteLine("Sync hold: Not creating attempt to cloud sync sphere because referenced content isn't synced yet, for sphere ID: " + sphereId);
            }
          }
        }
        if (cachedSphere.Thoughts != null)
        {
          SaveSphereWriteOp(sphereId, cachedSphere, updateEditedTime);
        }
        _invokeDelegate.Invoke(() =>
        {
          callback?.Invoke(HttpStatusCode.OK, cachedSphere);
        });
      });
    }

    internal void ClearDefaultUser()
    {
      AddToQueue(_writeQueue, () =>
      {
        string userCacheDir = _cacheRootDir + "default" + Path.DirectorySeparatorChar;
        string userSphereCacheDir = userCacheDir + "spheres" + Path.DirectorySeparatorChar;
        AtomicFileAccess.Delete(userCacheDir + "cache_time_state");
        try
        {
          List<FileInfo> spheresList;
          if (Directory.Exists(userSphereCacheDir))
          {
            DirectoryInfo dir = new(userSphereCacheDir);
            spheresList = new(dir.GetFiles());
          }
          else
          {
            spheresList = new();
          }
          foreach (FileInfo track in spheresList)
          {
            track.Delete();
          }
        }
        catch (Exception)
        {
          return;
        }
      });
    }

    internal void RemoveSphere(string id)
    {
      AddToQueue(_writeQueue, () =>
      {
        DeleteCacheEntry(id);
        DeleteSphereFile(id);
        UpdateApproxData();
      });
    }

    /// <summary>
    /// The Guid must match, so a confirmation for an older attempt is ignored. A non-null version
    /// means the attempt was accepted and becomes the new base. A null version puts its flags back
    /// so the next attempt carries them. The callback always reports OK, even when nothing matched.
    /// </summary>
    internal void ClearSaveAttempt(string sphereId, Guid saveAttemptGuid, string newCloudVersion, CompletionCallback callback)
    {
      AddToQueue(_writeQueue, () =>
      {
        CachedSphereData? cachedSphere = LoadSphereForWrite(sphereId);
        if (cachedSphere != null && cachedSphere.SaveAttemptGuid == saveAttemptGuid)
        {
          if (newCloudVersion != null)
          {
            cachedSphere.BaseThoughts = cachedSphere.SaveAttemptThoughts!;
            cachedSphere.BaseCloudVersion = newCloudVersion;
            cachedSphere.BaseDiscardCounter = cachedSphere.SaveAttemptBaseDiscardCounter;
            cachedSphere.BaseThoughtsSyncTime = cachedSphere.SaveAttemptSyncTime;
          }
          else
          {
            cachedSphere.CollaboratedSinceSaveAttempt |= cachedSphere.SaveAttemptCollaborated;
            cachedSphere.ConflictSinceSaveAttempt |= cachedSphere.SaveAttemptConflict;
          }
          cachedSphere.SaveAttemptGuid = Guid.Empty;
          cachedSphere.SaveAttemptThoughts = null;
          cachedSphere.SaveAttemptBaseCloudVersion = "";
          cachedSphere.SaveAttemptBaseDiscardCounter = 0;
          cachedSphere.SaveAttemptCollaborated = false;
          cachedSphere.SaveAttemptConflict = false;
          cachedSphere.SaveAttemptSyncTime = 0;
          SaveSphereWriteOp(sphereId, cachedSphere, false);
        }
        _invokeDelegate.Invoke(() =>
        {
          callback?.Invoke(HttpStatusCode.OK, cachedSphere);
        });
      });
    }

    internal void SaveMetadataFile(string path, byte[] data)
    {
      AddToQueue(_writeQueue, () =>
      {
        try
        {
          AtomicFileAccess.Replace(path, data);
        }
        catch (Exception ex)
        {
          _crashHandler.Invoke(ex);
        }
      });
    }

    internal void DeleteMetadataFile(string path)
    {
      AddToQueue(_writeQueue, () =>
      {
        try
        {
          AtomicFileAccess.Delete(path);
        }
        catch (Exception ex)
        {
          _crashHandler.Invoke(ex);
        }
      });
    }

    /// <summary>
    /// Blocks the caller until the read op has run. A missing file or folder returns null quietly;
    /// any other error goes to the crash handler and also returns null.
    /// </summary>
    internal byte[]? LoadMetadataFile(string path)
    {
      byte[]? data = null;
      ManualResetEvent loadedMetadata = new(false);
      AddToQueue(_readQueue, () =>
      {
        try
        {
          data = AtomicFileAccess.Load(path);
        }
        catch (FileNotFoundException)
        {
        }
        catch (DirectoryNotFoundException)
        {
        }
        catch (Exception ex)
        {
          _crashHandler.Invoke(ex);
        }
        loadedMetadata.Set();
      });
      int elapsedMs = 0;
      while (!loadedMetadata.WaitOne(10000))
      {
        elapsedMs += 10000;
        // If this is the UI thread, the app is frozen until the cache pump answers — surface exactly what's blocking.
        Trace.WriteLine("[cache] LoadMetadataFile blocked " + (elapsedMs / 1000) + "s waiting for the cache pump (path: " + path + ") — if this is the UI thread the app is frozen");
      }
      loadedMetadata.Dispose();
      return data;
    }

    /// <summary>
    /// Queued as a read, it runs only after every write op queued before it. It may run at the same
    /// time as other reads.
    /// </summary>
    internal void RunOncePreviousOpsDone(Action action)
    {
      AddToQueue(_readQueue, action);
    }

    /// <summary>
    /// Reads the snapshot and returns 0 when the time is unknown. It can lag behind writes still in
    /// the queue.
    /// </summary>
    internal long GetTimeVisited(string sphereId)
    {
      _timeLastVisitedApprox.TryGetValue(sphereId, out long time);
      return time;
    }

    private long GetTimeVisitedInternal(string sphereId)
    {
      _cacheTimeState.TimeLastVisited.TryGetValue(sphereId, out long time);
      return time;
    }

    /// <summary>
    /// Moves the sphere to the front. An id that was not cached is added, which can evict another
    /// sphere.
    /// </summary>
    internal void BumpTimeVisited(string sphereId)
    {
      AddToQueue(_writeQueue, () =>
      {
        _cacheTimeState.TimeLastVisited[sphereId] = MetadataManager.GetChangeTime();
        SaveCacheTimeState(false);
        DeleteCacheEntry(sphereId);
        AddCacheEntry(sphereId);
      });
    }

    internal long GetTimeEdited(string sphereId)
    {
      _timeLastSavedApprox.TryGetValue(sphereId, out long time);
      return time;
    }

    private long GetTimeEditedInternal(string sphereId)
    {
      _cacheTimeState.TimeLastSaved.TryGetValue(sphereId, out long time);
      return time;
    }

    internal IEnumerable<string> GetLocalSphereList()
    {
      // The returned list is never changed afterwards, because later updates swap in a new list.
      return _cachedByLastAccessApprox;
    }

    internal bool Has(string sphereId)
    {
      return _cachedByLastAccessApprox.Contains(sphereId);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        if (disposing)
        {
          _queueEvent.Dispose();
        }
      }
      _disposed = true;
    }

    private void AddToQueue(ConcurrentFifo<Action> queue, Action op)
    {
      queue.Enqueue(op);
      _queueEvent.Set();
    }

    /// <summary>
    /// Evicts from the least recently used end until fewer than 1000 remain. Spheres that are
    /// locally created or changed are skipped, so when every candidate is protected the cache grows
    /// past 1000.
    /// </summary>
    private void AddCacheEntry(string sphereId)
    {
      while (_cache.Count >= 1000)
      {
        int i = _cacheByLastAccess.Count - 1;
        while (i >= 0)
        {
          if (_locallyCreatedSpheres.ContainsKey(_cacheByLastAccess[i]))
          {
            i--;
            continue;
          }
          if (_locallyChangedSpheres.ContainsKey(_cacheByLastAccess[i]))
          {
            i--;
            continue;
          }
          break;
        }
        if (i < 0)
        {
          break;
        }
        string remove = _cacheByLastAccess[i];
        DeleteCacheEntry(remove);
        DeleteSphereFile(remove);
      }
      _cacheByLastAccess.Insert(0, sphereId);
      _cache.Add(sphereId, true);
      UpdateApproxData();
    }

    private void DeleteCacheEntry(string id)
    {
      if (_cache.ContainsKey(id))
      {
        _cache.Remove(id);
        _cacheByLastAccess.Remove(id);
      }
    }

    /// <summary>
    /// Any read failure deletes the entry and its file, then returns null. A record without
    /// Thoughts is also treated as missing, but its file is kept.
    /// </summary>
    private CachedSphereData? LoadSphereForWrite(string sphereId)
    {
      CachedSphereData? cachedSphere = null;
      try
      {
        if (_cache.ContainsKey(sphereId.ToString(CultureInfo.InvariantCulture)))
        {
          using MemoryStream memStream = new(AtomicFileAccess.Load(_currentSphereCacheDir + sphereId.ToString(CultureInfo.InvariantCulture)));
          using GZipStream gzipStream = new(memStream, CompressionMode.Decompress);
          cachedSphere = CloudSerializationManager.Deserialize<CachedSphereData>(gzipStream);
        }
        if (cachedSphere != null && cachedSphere.Thoughts == null)
        {
          cachedSphere = null;
        }
      }
      catch
      {
        DeleteCacheEntry(sphereId);
        DeleteSphereFile(sphereId);
        UpdateApproxData();
      }
      return cachedSphere;
    }

    private void SaveSphereWriteOp(string sphereId, CachedSphereData cachedSphere, bool updateEditedTime)
    {
      _writeBuffer.Position = 0;
      _writeBuffer.SetLength(0);
      byte[] data;
      // leaveOpen keeps _writeBuffer alive. The gzip stream must be disposed before ToArray so the
      // compressed data is complete.
      using (GZipStream gzipStream = new(_writeBuffer, CompressionMode.Compress, true))
      {
        CloudSerializationManager.Serialize(gzipStream, cachedSphere);
      }
      data = _writeBuffer.ToArray();
      _writeBuffer.Position = 0;
      _writeBuffer.SetLength(0);
      try
      {
        AtomicFileAccess.Replace(_currentSphereCacheDir + sphereId.ToString(CultureInfo.InvariantCulture), data);
      }
      catch (Exception ex)
      {
        _crashHandler.Invoke(ex);
        return;
      }
      // The cache is only reordered on an edit. This is also how CreateSphere adds its new sphere
      // to the cache.
      if (updateEditedTime)
      {
        DeleteCacheEntry(sphereId);
        AddCacheEntry(sphereId);
      }
    }

    private void DeleteSphereFile(string id)
    {
      try
      {
        AtomicFileAccess.Delete(_currentSphereCacheDir + id);
      }
      catch
      {
        return;
      }
    }

    /// <summary>
    /// A missing or unreadable state file gives an empty state. On merge, the previous user's times
    /// fill in only ids the new user has no time for, and the result is saved.
    /// </summary>
    private void ReadCacheTimeState(bool merge)
    {
      CacheTimeState? cacheTimeState;
      try
      {
        using MemoryStream memStream = new(AtomicFileAccess.Load(_currentCacheDir + "cache_time_state"));
        cacheTimeState = CloudSerializationManager.Deserialize<CacheTimeState>(memStream);
      }
      catch
      {
        cacheTimeState = new();
      }
      if (merge)
      {
        foreach (KeyValuePair<string, long> track in _cacheTimeState.TimeLastVisited)
        {
          if (!cacheTimeState.TimeLastVisited.ContainsKey(track.Key))
          {
            cacheTimeState.TimeLastVisited.Add(track.Key, track.Value);
          }
        }
        foreach (KeyValuePair<string, long> track in _cacheTimeState.TimeLastSaved)
        {
          if (!cacheTimeState.TimeLastSaved.ContainsKey(track.Key))
          {
            cacheTimeState.TimeLastSaved.Add(track.Key, track.Value);
          }
        }
      }
      _cacheTimeState = cacheTimeState;
      if (merge)
      {
        SaveCacheTimeState(false);
      }
    }

    /// <summary>
    /// The bytes are captured now, but the file is written by a separate write op on a later pump
    /// pass. Serialization errors are swallowed.
    /// </summary>
    private void SaveCacheTimeState(bool mainThread)
    {
      byte[] timeBytes;
      try
      {
        MemoryStream ws = mainThread ? _mainThreadWriteBuffer : _writeBuffer;
        ws.Position = 0;
        ws.SetLength(0);
        CloudSerializationManager.Serialize(ws, _cacheTimeState);
        timeBytes = ws.ToArray();
        ws.Position = 0;
        ws.SetLength(0);
        AddToQueue(_writeQueue, () =>
        {
          AtomicFileAccess.Replace(_currentCacheDir + "cache_time_state", timeBytes);
        });
      }
      catch
      {
        return;
      }
    }

    /// <summary>
    /// Call from a write op after changing the cache. Copying into new objects gives readers a
    /// consistent snapshot.
    /// </summary>
    private void UpdateApproxData()
    {
      _cachedByLastAccessApprox = new(_cacheByLastAccess);
      _timeLastSavedApprox = new(_cacheTimeState.TimeLastSaved);
      _timeLastVisitedApprox = new(_cacheTimeState.TimeLastVisited);
      //We raise that we've updated cache, so that observers of metadata can respond.
      //But we need to do this on the main thread.
      MetadataManager.RaiseCacheChangedOnMainThread();
    }

    /// <summary>
    /// WaitHandle.WaitAll over the pump's in-flight I/O ops, but stall-observable: on a plain
    /// blocking WaitAll the pump going quiet was indistinguishable from idle (exactly the cold-start
    /// freeze reports). Polls in 15s slices, logging every slice that elapses without the WHOLE
    /// batch completing. Timing/logging only — identical wait semantics to the blocking call.
    /// </summary>
    private static void WaitAllWithStallLogging(WaitHandle[] operations)
    {
      int elapsedMs = 0;
      while (!WaitHandle.WaitAll(operations, 15000))
      {
        elapsedMs += 15000;
        Trace.WriteLine("[cache-pump] STALLED: " + operations.Length + " read op(s) incomplete after " + (elapsedMs / 1000) + "s — an op is blocked or the io scheduler is starved");
      }
    }

    private void ProcessCache(object? ignored, bool ignored2)
    {
      // Reset happens before dequeuing, so an op queued during this pass sets the event again and
      // is picked up on the next pass instead of being lost.
      _queueEvent.Reset();
      try
      {
        //We always allow reads to get ahead of writes, if a write causes a read and the queue is processed again, we catch it next time.
        //Writes after a read command should be allowed to go ahead (unless blocked by a read), so we dequeue all of both for safety then dispatch each as necessary.
        IEnumerable<Action> readQueue = _readQueue.DequeueAll();
        IEnumerable<Action> writeQueue = _writeQueue.DequeueAll();
        //We check if any operations have completed in our completion list to clean it up.
        for (int i = 0; i < _readOperations.Count; i++)
        {
          if (_readOperations[i].WaitOne(0))
          {
            _readOperations[i].Close();
            // Removes by swapping in the last handle, and i-- rechecks the handle that was moved
            // in.
            _readOperations[i] = _readOperations[^1];
            _readOperations.RemoveAt(_readOperations.Count - 1);
            i--;
          }
        }
        //This is how we guarentee all queued write operations complete before cascading to read operations.
        //safe locks is also to make sure we don't run out of allowed wait handles to wait for.
        if (writeQueue != null)
        {
          //We must wait for all reads to complete before allowing our write operations to go.
          if (_readOperations.Count > 0)
          {
            // WaitHandle.WaitAll accepts at most 64 handles.
            if (_readOperations.Count <= 64)
            {
              WaitAllWithStallLogging(_readOperations.ToArray());
              foreach (WaitHandle track in _readOperations)
              {
                track.Close();
              }
              _readOperations.Clear();
            }
            else
            {
              //We wait in groups of 64, as that is the most handles a single wait allows, until all read operations complete.
              while (_readOperations.Count > 0)
              {
                int count = Math.Min(64, _readOperations.Count);
                WaitHandle[] ops = new WaitHandle[count];
                _readOperations.CopyTo(0, ops, 0, count);
                _readOperations.RemoveRange(0, count);
                WaitAllWithStallLogging(ops);
                foreach (WaitHandle track in ops)
                {
                  track.Close();
                }
              }
            }
          }
          // Contain per-op exceptions (mirrors the read path below) — a throw here would abort
          // this batch AND leave the liveness trampoline unscheduled, silently killing the pump.
          foreach (Action track in writeQueue)
          {
            try
            {
              track.Invoke();
            }
            catch (Exception ex)
            {
              Trace.WriteLine("[cache-pump] EXCEPTION in write op (contained, batch continues): " + ex);
            }
          }
        }
        if (readQueue != null)
        {
          foreach (Action track in readQueue)
          {
            Action copyOfReadOp = track;
            //The ops list is portion specific, we don't need the handle closing at the end of this scope,
            //since we check every time we requeue a task and make sure all tasks complete.
            //However, we do need the let the system know that we'll handle disposal of this object properly (I believe).
            ManualResetEvent completedEvent = new(false);
            int queuedTick = Environment.TickCount;
            Action readOp = () =>
            {
              // Int subtraction wraps the same way TickCount does, so the delay stays correct
              // across a rollover.
              int startDelayMs = Environment.TickCount - queuedTick;
              if (startDelayMs > 5000)
              {
                Trace.WriteLine("[cache-pump] read op started LATE (" + startDelayMs + "ms after queueing) — io task scheduler starved");
              }
              try
              {
                copyOfReadOp.Invoke();
              }
              catch (Exception ex)
              {
                // A faulting read op must NOT kill the pump thread — that would silently end
                // all cache I/O for the session (the "frozen sync" symptom). Contain it here.
                Trace.WriteLine("[cache-pump] EXCEPTION in read op (contained, pump continues): " + ex);
              }
              finally
              {
                completedEvent.Set();
              }
            };
            _ioTaskFactory.StartNew(readOp);
            _readOperations.Add(completedEvent);
          }
        }
      }
      finally
      {
        //This section is written in a convoluted way to allow us to continue running the task even when controlled by the threadpool.
        //This is because the threadpool is nice and does our threading for us rather than issuing more than we can handle, but it does make it a little hard to understand logically.
        ThreadPool.RegisterWaitForSingleObject(_queueEvent, ProcessCache, null, -1, true);
      }
    }
  }
}
