using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Processing;

namespace Garvivo.Headless;

/// <summary>
/// The single owner of all Garvivo state on a headless host (see
/// HEADLESS_ENGINE_PORT.md). A dedicated pump thread stands in for the MonoGame main
/// thread: every call that touches the app's shared caches is posted to the pump and the
/// caller blocks for the reply, so the engine runs strictly one operation at a time,
/// exactly like the game loop. Nothing in Garvivo.Processing is modified.
/// </summary>
public sealed class HeadlessEngine : IAgentEngine
{
    private readonly BlockingCollection<Action> _pump = new();
    private readonly Thread _pumpThread;
    private readonly string _cacheDir;
    private readonly string _appId;
    private readonly HeadlessTokenManager _tokenManager;

    // One open sphere at a time (HEADLESS_ENGINE_LAYER2.md).
    private SphereSession _session;

    /// <summary>
    /// Intent: the AI or operator asked to be in a live collaboration. The open
    /// sphere's link can drop mid-session, which leaves the loaded sphere idle;
    /// while this intent stands, RejoinCheck re-arms it. A deliberate
    /// StopSession clears the intent so a chosen leave is not undone.
    /// </summary>
    private volatile bool _wantCollaboration;

    /// <summary>The periodic hook that posts RejoinCheck to the pump.</summary>
    private readonly Timer _rejoinTimer;

    /// <summary>
    /// Raised on the pump thread with a snapshot of the bound session.
    /// </summary>
    public event Action<object> SphereChanged;

    public string AppId => _appId;
    public string UserId => _tokenManager.UserId;
    public bool IsLoggedIn => !string.IsNullOrEmpty(_tokenManager.UserId);

    // --- The slice of the IAgentEngine seam the MCP-side decisions read -----------------
    // Headless there is no GUI to interact with, so the suppression gates are inert
    // (IAgentEngine's own defaults say exactly this); AiPosture is fixed at "autonomous".
    public bool IsUserInteracting => false;
    public bool IsGuidanceGateActive => false;

    public bool HasSession => _session != null;
    public bool SessionIsCloud => _session != null && _session.IsCloud;
    /// <summary>
    /// Any failure, including one thrown by the pump round trip, reads as not read-only.
    /// </summary>
    public bool CurrentSphereReadOnly { get { try { return RunSync(() => _session != null && _session.IsReadOnly); } catch { return false; } } }
    /// <summary>
    /// Only the property reads are guarded. A failure there gives null, the same value as having no
    /// loaded sphere.
    /// </summary>
    public bool? CurrentSphereLogReadOnly => RunSync<bool?>(() => { try { return _session?.Loaded?.ReadOnly; } catch { return null; } });
    /// <summary>
    /// Set only on the pump, and null for a new local sphere, which makes RenameSphere and
    /// SetSpherePublic return false.
    /// </summary>
    public string CurrentSphereId { get; private set; }

    /// <summary>
    /// Log sink — stderr, so Console.Out stays free for the stdio host's JSON-RPC framing.
    /// </summary>
    public Action<string> Log { get; set; } = s => { Console.Error.WriteLine(s); Console.Error.Flush(); };

    public HeadlessEngine(string cacheDir)
    {
        _cacheDir = cacheDir;
        // The cache directory must exist before the app id and metadata paths under it are used.
        Directory.CreateDirectory(cacheDir);

        // --- Substrate the MonoGame host supplies, supplied here instead ---
        ProtoMessageManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
        // Both serializers are given the type model before anything on the pump can serialize.
        CloudSerializationManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);

        // Marshaller: posting a delegate to the pump = "invoke this on the main thread".
        Action<Action> onMain = a => _pump.Add(a);

        _appId = HeadlessTokenManager.LoadOrCreateAppId(cacheDir);
        _tokenManager = new HeadlessTokenManager(_appId);

        // Auth gets onMain, so its completions are marshalled onto the pump.
        Auth.Initialize(_tokenManager, TaskScheduler.Default, onMain, "headless-0.1");

        MetadataManager.Initialize(onMain,
            ex => Log("CRASH: " + ex),
            cacheDir + Path.DirectorySeparatorChar);
        MetadataManager.InitializeWasmDefaults();

        TlsCertificateProvider.Initialize(cacheDir + Path.DirectorySeparatorChar);

        // Background, so the pump never keeps the process alive. Adding is never completed, so
        // PumpLoop runs for the life of the process.
        _pumpThread = new Thread(PumpLoop) { IsBackground = true, Name = "ts-headless-pump" };
        _pumpThread.Start();

        // Auto-rejoin watchdog: while our intent is "I want to be in a collaboration",
        // a link that has dropped back to idle is put back.
        _rejoinTimer = new Timer(_ => _pump.Add(RejoinCheck), null, 10000, 10000);

        Log("Garvivo headless engine ready. AppId=" + _appId);
    }

    // --- Pump ---

    private void PumpLoop()
    {
        foreach (var action in _pump.GetConsumingEnumerable())
        {
            // An action that throws is logged and the pump moves on. Actions without their own
            // handler leave their caller's task as it was.
            try { action(); }
            catch (Exception e) { Log("PUMP ERROR: " + e); }
        }
    }

    private T RunSync<T>(Func<T> f)
    {
        // A call made on the pump thread runs inline: posting it and then waiting would deadlock,
        // because the pump cannot take the posted action while it is still running the caller.
        if (Thread.CurrentThread == _pumpThread)
            return f(); // re-entrant call from a continuation already on the pump
        var tcs = new TaskCompletionSource<T>();
        _pump.Add(() =>
        {
            try { tcs.SetResult(f()); }
            catch (Exception e) { tcs.SetException(e); }
        });
        // Blocks the calling thread until the pump has run f. GetResult rethrows f's own exception
        // rather than an AggregateException, so callers see the original type, such as
        // "no_sphere_open".
        return tcs.Task.GetAwaiter().GetResult();
    }

    private void RunSync(Action a) => RunSync<object>(() => { a(); return null; });

    // --- Auth ---

    public Task<HttpStatusCode> LoginAsync(string email, string password)
    {
        var tcs = new TaskCompletionSource<HttpStatusCode>();
        _pump.Add(() =>
        {
            Auth.Login(email, password, (code, data) =>
            {
                // OnLoggedIn runs before the task completes, so the metadata path has been
                // switched by the time the caller resumes.
                if (code == HttpStatusCode.OK) OnLoggedIn();
                tcs.TrySetResult(code);
            });
        });
        return tcs.Task;
    }

    /// <summary>
    /// Adopt a user id + bearer token the caller already fetched from the server —
    /// token shipping from another computer, where a password prompt can't work.
    /// A failure while adopting the token faults the returned task.
    /// </summary>
    public Task LoginWithTokenAsync(string userId, string token)
    {
        var tcs = new TaskCompletionSource<bool>();
        _pump.Add(() =>
        {
            try
            {
                _tokenManager.Login(userId, token);
                OnLoggedIn();
                tcs.TrySetResult(true);
            }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    public Task<HttpStatusCode> RegisterAsync(string email, string password)
    {
        var tcs = new TaskCompletionSource<HttpStatusCode>();
        _pump.Add(() =>
        {
            Auth.Register(email, password, (code, data) =>
            {
                if (code == HttpStatusCode.OK) OnLoggedIn();
                tcs.TrySetResult(code);
            });
        });
        return tcs.Task;
    }

    private void OnLoggedIn()
    {
        // Failures are only logged. The caller still sees the login status it was given.
        try
        {
            // Per-user metadata lives under cacheDir/meta/userId; for example, cache "/c" and user
            // "42" give "/c/meta/42".
            string userDir = Path.Combine(_cacheDir, "meta", _tokenManager.UserId);
            Directory.CreateDirectory(userDir);
            MetadataManager.SwitchMetadataPath(_appId, _tokenManager.UserId, userDir);
            MetadataManager.Update(null, false); // kick the metadata sync (pump thread, as MonoGame's Update())
        }
        catch (Exception e) { Log("OnLoggedIn error: " + e); }
    }

    // --- MCP-host operations ---

    public List<string> ListSpheres() => RunSync(() =>
    {
        var list = new List<string>();
        // No sphere order yet yields an empty list rather than an error.
        var ids = MetadataManager.SphereOrderIDs;
        if (ids != null)
            foreach (var id in ids)
                list.Add(id.ToString());
        return list;
    });

    public bool DeleteSphere(string cloudOrLocalId) => RunSync(() =>
    {
        if (string.IsNullOrEmpty(cloudOrLocalId)) return false;
        string sphereId = cloudOrLocalId;
        // Any id that parses as a long is taken as a cloud id. If it has no local mapping, nothing
        // is deleted, unlike OpenSphereAsync, which falls back to the raw string.
        if (long.TryParse(cloudOrLocalId, out var cloudId))
        {
            // Map a cloud id back to the local id via the processed metadata.
            string localId = MetadataManager.GetSphereIdFromCloudId(cloudId);
            if (string.IsNullOrEmpty(localId)) return false;
            sphereId = localId;
        }
        // An unknown local id returns false without calling Delete.
        if (!MetadataManager.Has(sphereId)) return false;
        SphereMetadataOperations.Delete(sphereId);
        return true;
    });

    /// <summary>
    /// Search the cloud for a named sphere: for each search phase, set the search and
    /// poll the results a few times. Continuations post back to the pump, so no locking
    /// is needed around the result dictionary.
    /// </summary>
    public Task<object> SearchSpheresAsync(string query, string scope, int limit)
    {
        // A limit of zero or below falls back to 25.
        if (limit <= 0) limit = 25;
        var tcs = new TaskCompletionSource<object>();
        if (!IsLoggedIn)
        {
            // Not logged in: the task completes at once with an empty result and no search is run.
            tcs.TrySetResult(new { count = 0, results = new List<object>(), note = "not logged in" });
            return tcs.Task;
        }

        var phases = SearchSupport.Phases(scope);
        var collected = new Dictionary<string, object>();
        int idx = 0;

        void RunPhase()
        {
            try { SearchSupport.SetSearch(phases[idx], query); }
            catch (Exception e) { Log("search set error: " + e); }
            // The poll count restarts for every phase, while idx persists across them.
            int polls = 0;
            void Poll()
            {
                try { SearchSupport.Collect(collected, limit); } catch (Exception e) { Log("search collect error: " + e); }
                // Each phase polls SearchSupport.Polls times, with a PollMs wait between polls but
                // none after the last. For example, 2 phases with 3 polls each give 6 Collect
                // calls and 4 waits.
                if (++polls >= SearchSupport.Polls)
                {
                    // The next phase starts straight away on the pump, with its own poll count and
                    // the same collected results.
                    if (++idx < phases.Count) RunPhase();
                    else tcs.TrySetResult(new { count = collected.Count, results = new List<object>(collected.Values) });
                    return;
                }
                // The delay's continuation runs on the thread pool and only posts Poll, so Collect
                // always runs on the pump and the pump is free while waiting.
                Task.Delay(SearchSupport.PollMs).ContinueWith(_ => _pump.Add(Poll));
            }
            Poll();
        }
        _pump.Add(RunPhase);
        return tcs.Task;
    }

    /// <summary>Create a sphere. Returns (status, localId, cloudId).</summary>
    public Task<(HttpStatusCode status, string id, long cloudId)> CreateSphereAsync(string name, bool isPublic)
    {
        var tcs = new TaskCompletionSource<(HttpStatusCode, string, long)>();
        _pump.Add(() =>
        {
            try
            {
                // The callback reads localId, which is assigned only when Create returns. A
                // callback that ran inside Create would see null.
                string localId = null;
                localId = SphereMetadataOperations.Create(name ?? "Untitled", isPublic, 0, (code, _) =>
                {
                    long cloudId = 0;
                    // A failed cloud-id lookup leaves 0, and the status from Create is still
                    // reported.
                    try { cloudId = MetadataManager.GetCloudIdFromSphereId(localId); } catch { }
                    tcs.TrySetResult((code, localId, cloudId));
                });
            }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    /// <summary>Open a sphere by local id or cloud id and bind it to the session.</summary>
    public Task<(HttpStatusCode, string)> OpenSphereAsync(string sphereIdOrCloud)
    {
        var tcs = new TaskCompletionSource<(HttpStatusCode, string)>();
        _pump.Add(() =>
        {
            try
            {
                string sphereId = sphereIdOrCloud;
                // An all-digit id is tried as a cloud id first. When no local id maps to it, the
                // string itself is used as the local id.
                if (long.TryParse(sphereId, out var cloudId))
                {
                    string localId = MetadataManager.GetSphereIdFromCloudId(cloudId);
                    if (!string.IsNullOrEmpty(localId)) sphereId = localId;
                }

                LoadedSphere.LoadOrGet(sphereId, null, true, (code, data) =>
                {
                    // Only an OK load with a LoadedSphere binds. Any other outcome reports (code,
                    // null) and leaves the current session in place.
                    if (code == HttpStatusCode.OK && data is LoadedSphere loaded)
                    {
                        BindSession(new SphereSession(loaded), sphereId);
                        tcs.TrySetResult((code, sphereId));
                    }
                    else
                        tcs.TrySetResult((code, null));
                });
            }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    /// <summary>Make a loaded session current and wire its change events (session change events fire on the pump).</summary>
    private void BindSession(SphereSession session, string sphereId)
    {
        // Must run before _session is replaced, since LeaveCollaborationFor reads the outgoing
        // sphere from _session.
        LeaveCollaborationFor(session.Loaded);
        _session = session;
        CurrentSphereId = sphereId;
        // Coalesces bursts. Any number of Changed events raised before the pump gets round to the
        // posted emit produce a single SphereChanged carrying one fresh snapshot.
        var changePending = false;
        session.Changed += () =>
        {
            if (!ReferenceEquals(_session, session) || changePending) return;
            changePending = true;
            _pump.Add(() =>
            {
                // Cleared before the snapshot is taken, so a change raised during the emit queues
                // one more emit instead of being lost.
                changePending = false;
                // Checked again on the pump because another sphere may have been bound between the
                // post and this run.
                if (!ReferenceEquals(_session, session)) return;
                try { SphereChanged?.Invoke(session.Snapshot()); }
                catch (Exception e) { Log("SphereChanged emit error: " + e); }
            });
        };
    }

    /// <summary>The current sphere gives way to <paramref name="next"/>: a collaboration on it ends and is no longer wanted.</summary>
    private void LeaveCollaborationFor(LoadedSphere next)
    {
        var previous = _session?.Loaded;
        // Reopening the sphere that is already loaded keeps its collaboration and the intent
        // untouched.
        if (ReferenceEquals(previous, next)) return;
        if (previous != null && (_wantCollaboration || previous.IsShared)) previous.StopNetworkedEditing(null);
        // The intent is cleared even when nothing was stopped, so the next sphere never inherits a
        // rejoin.
        _wantCollaboration = false;
    }

    public void NewLocalSphere()
    {
        RunSync(() =>
        {
            // One sphere at a time: the new local session replaces the current one.
            LeaveCollaborationFor(null);
            // The new local session has no sphere id and is not a cloud session, so save, link and
            // embed answer BadRequest.
            _session = new SphereSession();
            CurrentSphereId = null;
        });
    }

    // --- Sphere operations ---

    public Task<HttpStatusCode> SaveAsync()
    {
        var tcs = new TaskCompletionSource<HttpStatusCode>();
        _pump.Add(() =>
        {
            // Only cloud sessions can be saved; otherwise the answer is BadRequest without a
            // network call.
            if (_session == null || !_session.IsCloud)
            {
                tcs.TrySetResult(HttpStatusCode.BadRequest);
                return;
            }
            _session.Save((code, _) => tcs.TrySetResult(code));
        });
        return tcs.Task;
    }

    // --- Live collaboration (LoadedSphere.StopNetworkedEditing / WantToBeMainEditor) ---

    public bool StopSession()
    {
        return RunSync(() =>
        {
            _wantCollaboration = false; // a deliberate leave must not count as "link idle"
            var loaded = _session?.Loaded;
            // With nothing loaded the intent is still cleared, but false is returned.
            if (loaded == null) return false;
            loaded.StopNetworkedEditing(null);
            return true;
        });
    }

    public bool HostSession()
    {
        // The cloud's start-v2 answer decides: wait for it, so that a refusal reaches the caller.
        HttpStatusCode refusal = 0;
        // Runs on whichever thread raises EditError. Only refusals for the current sphere are
        // recorded, and refusal is read only after the handler has been removed.
        EventHandler<EditErrorEventArgs> refused = (s, e) => { if (e.SphereId == CurrentSphereId) refusal = e.Code; };
        // Subscribed before WantToBeMainEditor is armed, so an early refusal is not missed.
        LoadedSphere.EditError += refused;
        try
        {
            if (!RunSync(() =>
            {
                if (_session == null || !_session.IsCloud) return false;
                _session.Loaded.WantToBeMainEditor = true;
                _wantCollaboration = true;
                return true;
            })) return false;
            // Waits on the caller's thread while StartingEditing is true, checking every 100 ms
            // for up to 30 s. Each check is a separate pump round trip, so the pump keeps running
            // between checks. Running out of time without a refusal still returns true.
            for (var until = DateTime.UtcNow.AddSeconds(30); RunSync(() => _session?.Loaded?.StartingEditing == true) && DateTime.UtcNow < until;)
                Thread.Sleep(100);
        }
        finally { LoadedSphere.EditError -= refused; }
        if (refusal == 0) return true;
        // Both the intent and the flag are dropped so that RejoinCheck does not re-arm a refused
        // collaboration.
        RunSync(() => { _wantCollaboration = false; if (_session?.Loaded != null) _session.Loaded.WantToBeMainEditor = false; });
        throw new InvalidOperationException("Live collaboration refused by the cloud: " + (int)refusal + " " + refusal);
    }

    /// <summary>
    /// Every Session() call below throws InvalidOperationException("no_sphere_open") on the pump
    /// when nothing is open, and RunSync rethrows it to the caller.
    /// </summary>
    public Guid AddMeltetix(string text, Guid? groupId = null, Guid? nearMeltetixId = null, Guid? nearGroupId = null, string link = null, bool markAi = false, string placement = null)
        => RunSync(() => Session().AddMeltetix(text, groupId, nearMeltetixId, nearGroupId, link, markAi, placement));

    public bool SetMeltetixText(Guid meltetixId, string text)
        => RunSync(() => Session().SetMeltetixText(meltetixId, text));

    public bool DeleteMeltetix(Guid meltetixId)
        => RunSync(() => Session().DeleteMeltetix(meltetixId));

    public bool Disconnect(Guid from, Guid to)
        => RunSync(() => Session().Disconnect(from, to));

    public Guid CreateGroup(IEnumerable<Guid> meltetixIds, string placement = null)
        => RunSync(() => Session().CreateGroup(meltetixIds, placement));

    public bool MoveGroup(Guid groupId, float x, float y, float z)
        => RunSync(() => Session().MoveGroup(groupId, x, y, z));

    public object Connect(Guid from, Guid to, string relationship)
        => RunSync(() => Session().Connect(from, to, relationship));

    public void Relayout() => RunSync(() => Session().Relayout());

    public void Coagulate() => RunSync(() => Session().Coagulate());

    public object ArrangeGroup(Guid groupId, string formation)
        => RunSync(() => Session().ArrangeGroup(groupId, formation));

    public object Arrange(List<Guid> scope, string style, string spacing, bool reduceCrossings)
        => RunSync(() => Session().Arrange(scope, style, spacing, reduceCrossings));

    public object Untangle(List<Guid> scope, bool turnGroups = true, float maxGroupMoveDegrees = 10f)
        => RunSync(() => Session().Untangle(scope, turnGroups, maxGroupMoveDegrees));

    public object DistributeGroups()
        => RunSync(() => Session().DistributeGroups());

    public object GatherGroups(List<Guid> scope, string side, float? spreadDegrees)
        => RunSync(() => Session().GatherGroups(scope, side, spreadDegrees));

    public object EncircleGroup(Guid coreGroupId)
        => RunSync(() => Session().EncircleGroup(coreGroupId));

    public object GroupByCategory(Guid? categorySetId)
        => RunSync(() => Session().GroupByCategory(categorySetId));

    public object Snapshot() => RunSync(() => Session().Snapshot());

    public Guid? GroupOfMeltetix(Guid meltetixId)
        => RunSync(() => Session().GroupOfMeltetix(meltetixId));

    public bool SetMeltetixCategory(Guid meltetixId, string categoryRef, string categorySet = null)
        => RunSync(() => Session().SetMeltetixCategory(meltetixId, categoryRef, categorySet));

    public bool SetGroupCategory(Guid groupId, string categoryRef, string categorySet = null)
        => RunSync(() => Session().SetGroupCategory(groupId, categoryRef, categorySet));

    public bool MoveMeltetix(Guid meltetixId, Guid? targetGroupId, float? x, float? y)
        => RunSync(() => Session().MoveMeltetix(meltetixId, targetGroupId, x, y));

    public int ArrangeLinks()
        => RunSync(() => Session().ArrangeLinks());

    public bool SetSphereTheme(int backdropR, int backdropG, int backdropB, int sphere1R, int sphere1G, int sphere1B, int sphere2R, int sphere2G, int sphere2B)
        => RunSync(() => Session().SetSphereTheme(backdropR, backdropG, backdropB, sphere1R, sphere1G, sphere1B, sphere2R, sphere2G, sphere2B));

    public bool RenameGroup(Guid groupId, string name)
        => RunSync(() => Session().RenameGroup(groupId, name));

    public Task<object> SearchPicturesAsync(string query, int limit)
        => PictureSupport.SearchAsync(query, limit);

    public async Task<object> SetMeltetixPictureAsync(Guid meltetixId, string url, string thumbnailUrl, string name)
    {
        // Download off the pump; stamp on it.
        string pictureId = await PictureSupport.AdoptAsync(url, thumbnailUrl, name).ConfigureAwait(false);
        // An empty id means neither URL could be fetched, so nothing is stamped.
        if (string.IsNullOrEmpty(pictureId))
            return new { ok = false, error = "could not fetch that image (the URL and its thumbnail both failed)" };

        bool ok = RunSync(() => Session().SetMeltetixPicture(meltetixId, pictureId));
        return new { ok, pictureId, error = ok ? null : "unknown meltetix" };
    }

    public bool ClearMeltetixPicture(Guid meltetixId)
        => RunSync(() => Session().SetMeltetixPicture(meltetixId, null));

    public object OptimiseGroupLayout(int iterations, float capDegrees)
        => RunSync(() => Session().OptimiseGroupLayout(iterations, capDegrees));

    /// <summary>Round-trip a no-op through the pump; false on a TimeoutException.</summary>
    public bool PumpCheck()
    {
        // Only TimeoutException maps to false; any other exception reaches the caller.
        try { return RunSync(() => true); }
        catch (TimeoutException) { return false; }
    }

    public bool SeparateMeltetix(Guid meltetixId)
        => RunSync(() => Session().SeparateMeltetix(meltetixId));

    public object ListThemes() => RunSync(() => Session().ListThemes());

    public bool SetTheme(string themeName, int? backdropR, int? backdropG, int? backdropB, int? sphere1R, int? sphere1G, int? sphere1B, int? sphere2R, int? sphere2G, int? sphere2B, string surfaceTexture, out string error)
    {
        // Lambdas cannot capture out parameters, so the pump writes into a local that is copied
        // out afterwards.
        string err = null;
        bool ok = RunSync(() => Session().SetTheme(themeName, backdropR, backdropG, backdropB, sphere1R, sphere1G, sphere1B, sphere2R, sphere2G, sphere2B, surfaceTexture, out err));
        error = err;
        return ok;
    }

    public bool SetSphereRadius(float radius, out string error)
    {
        string err = null;
        bool ok = RunSync(() => Session().SetSphereRadius(radius, out err));
        error = err;
        return ok;
    }

    public Guid CreateArrangement(string name) => RunSync(() => Session().CreateArrangement(name));

    public bool SwitchArrangement(Guid arrangementId) => RunSync(() => Session().SwitchArrangement(arrangementId));

    public bool RenameArrangement(Guid arrangementId, string name) => RunSync(() => Session().RenameArrangement(arrangementId, name));

    public Guid AddCategory(string name, int? r, int? g, int? b, string categorySet = null) => RunSync(() => Session().AddCategory(name, r, g, b, categorySet));

    public bool RenameCategory(Guid catId, string name) => RunSync(() => Session().RenameCategory(catId, name));
    public bool RecolourCategory(Guid catId, int r, int g, int b, int? textR = null, int? textG = null, int? textB = null) => RunSync(() => Session().RecolourCategory(catId, r, g, b, textR, textG, textB));
    public bool RemoveCategory(Guid catId) => RunSync(() => Session().RemoveCategory(catId));

    public Guid AddCategorySet(string name) => RunSync(() => Session().AddCategorySet(name));

    public bool SetDefaultCategory(Guid catId) => RunSync(() => Session().SetDefaultCategory(catId));

    public bool RenamePathType(string nameOrId, string newName) => RunSync(() => Session().RenamePathType(nameOrId, newName));
    public bool RecolourPathType(string nameOrId, int r, int g, int b) => RunSync(() => Session().RecolourPathType(nameOrId, r, g, b));
    public bool ReorderPathTypes(List<string> namesOrIds) => RunSync(() => Session().ReorderPathTypes(namesOrIds));

    public bool DeleteArrangement(Guid arrangementId) => RunSync(() => Session().DeleteArrangement(arrangementId));

    public bool ReorderArrangements(List<Guid> newOrder) => RunSync(() => Session().ReorderArrangements(newOrder));

    public bool RenameCategorySet(Guid setId, string name) => RunSync(() => Session().RenameCategorySet(setId, name));

    public bool RemoveCategorySet(Guid setId) => RunSync(() => Session().RemoveCategorySet(setId));

    public bool RenameSphere(string name)
        => RunSync(() => CurrentSphereId != null && SphereMetadataOperations.Rename(CurrentSphereId, name));

    public bool SetSpherePublic(bool isPublic) => RunSync(() =>
    {
        if (CurrentSphereId == null) return false;
        if (!isPublic)
        {
            // A sphere without metadata counts as organisation 0.
            var org = MetadataManager.Get(CurrentSphereId)?.Organization ?? 0;
            if (!SphereMetadataOperations.CanKeepPrivate(org)) return false; // GUI shows the upgrade modal
        }
        SphereMetadataOperations.ChangeSpherePublic(CurrentSphereId, isPublic);
        return true;
    });

    public Task<(HttpStatusCode status, string id, long cloudId)> LinkSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null)
    {
        var tcs = new TaskCompletionSource<(HttpStatusCode, string, long)>();
        _pump.Add(() =>
        {
            try
            {
                if (_session == null || !_session.IsCloud) { tcs.TrySetResult((HttpStatusCode.BadRequest, null, 0)); return; }
                _session.LinkSphere(otherSphereIdOrCloud, nearGroupId, (code, data) =>
                {
                    string id = null; long cloudId = 0;
                    // A failed cloud-id lookup leaves 0 while the status and local id are still
                    // returned.
                    if (data is LoadedSphere ls) { id = ls.Metadata.Id; try { cloudId = MetadataManager.GetCloudIdFromSphereId(id); } catch { } }
                    tcs.TrySetResult((code, id, cloudId));
                });
            }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    public Task<(HttpStatusCode status, string id)> EmbedSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null)
    {
        var tcs = new TaskCompletionSource<(HttpStatusCode, string)>();
        _pump.Add(() =>
        {
            try
            {
                if (_session == null || !_session.IsCloud) { tcs.TrySetResult((HttpStatusCode.BadRequest, null)); return; }
                _session.EmbedSphere(otherSphereIdOrCloud, nearGroupId, (code, data) =>
                    tcs.TrySetResult((code, data is Guid g ? g.ToString() : null)));
            }
            catch (Exception e) { tcs.TrySetException(e); }
        });
        return tcs.Task;
    }

    private SphereSession Session()
    {
        if (_session == null)
            throw new InvalidOperationException("no_sphere_open");
        return _session;
    }

    // --- Embedded agent ---

    private AgentController _agent;

    public string ConnectAgent(string provider, string apiKey, string model = null, string systemPrompt = null, string baseUrl = null)
    {
        // The client is built before the old agent is disposed, so a failing Create leaves the
        // current agent running.
        var client = LlmClientFactory.Create(provider, apiKey, model, baseUrl);
        // One agent at a time: the previous one is disposed before its replacement starts.
        _agent?.Dispose();
        _agent = new AgentController(this, client, systemPrompt);
        _agent.Start();
        return client.Provider + "/" + client.Model;
    }

    public void DisconnectAgent()
    {
        _agent?.Dispose();
        _agent = null;
    }

    public string CreateTrip(string name) => RunSync(() =>
    {
        var id = Session().CreateTrip(name);
        // Trips are pushed after every change. Creation always syncs, while the edits below sync
        // only when they succeed.
        MetadataManager.SyncTripsNow();
        return id;
    });

    public bool AddTripStep(string tripId, string description, string arrangementId, string focusGroupId, string focusMeltetixId, string name, string framing, string networkSphereId = null, string networkArrangementId = null, float? zoom = null) => RunSync(() =>
    {
        var ok = Session().AddTripStep(tripId, description, arrangementId, focusGroupId, focusMeltetixId, name, framing, networkSphereId: networkSphereId, networkArrangementId: networkArrangementId, zoomOverride: zoom);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public object ListTrips() => RunSync(() => Session().ListTrips());
    public object GetTrip(string tripId) => RunSync(() => Session().GetTrip(tripId));

    public bool DeleteTrip(string tripId) => RunSync(() =>
    {
        var ok = Session().DeleteTrip(tripId);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public bool PlayTrip(string tripId) => throw new NotSupportedException("Playing a journey is an in-app (Present-mode) feature; not available headless.");

    public bool RenameTrip(string tripId, string name) => RunSync(() =>
    {
        var ok = Session().RenameTrip(tripId, name);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public bool SetTripPublic(string tripId, bool isPublic) => RunSync(() =>
    {
        var ok = Session().SetTripPublic(tripId, isPublic);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public bool EditTripStep(string tripId, int stepIndex, string description, string arrangementId, string focusGroupId, string focusMeltetixId, string name) => RunSync(() =>
    {
        var ok = Session().EditTripStep(tripId, stepIndex, description, arrangementId, focusGroupId, focusMeltetixId, name);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public bool DeleteTripStep(string tripId, int stepIndex) => RunSync(() =>
    {
        var ok = Session().DeleteTripStep(tripId, stepIndex);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    public bool ReorderTripSteps(string tripId, List<int> newOrder) => RunSync(() =>
    {
        var ok = Session().ReorderTripSteps(tripId, newOrder);
        if (ok) MetadataManager.SyncTripsNow();
        return ok;
    });

    /// <summary>
    /// Wait until the trip edits made so far have been posted and accepted by the
    /// server; the headless caller owns the flush and must call it before exiting.
    /// </summary>
    public async Task<bool> FlushTripsAsync(int timeoutMs = 30000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // At most timeoutMs of 200 ms rounds; for example, 30000 ms gives roughly 150 checks
        // before false is returned.
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var (pending, syncing) = RunSync(() => (MetadataManager.PendingTripSyncCount, MetadataManager.IsSyncingTrips));
            // Flushed only when nothing is pending and no sync is running.
            if (pending == 0 && !syncing) return true;
            // Pending edits with no sync running start a new sync, and the next round checks it.
            if (!syncing) RunSync(() => MetadataManager.SyncTripsNow()); // re-kick any
            await Task.Delay(200);
        }
        return false;
    }

    /// <summary>Camera moves are in-app only; headless has no camera.</summary>
    public bool NavigateTo(Guid nodeId) => throw new NotSupportedException("Navigation (camera focus) is an in-app feature; not available headless.");
    /// <summary>A working mode spotlights one body of hidden work, which needs the GUI; headless has no view.</summary>
    public bool SetWorkingMode(string mode) => throw new NotSupportedException("Working modes are an in-app feature; not available headless.");
    /// <summary>Callouts and the onboarding gate are GUI surfaces (the neon balloon plus
    /// the in-app gate buttons). Headless there is nothing to point at.</summary>
    public bool ShowGuidanceCallout(Guid meltetixId, string title, string body) => throw new NotSupportedException("Guidance callouts are an in-app feature; not available headless.");
    public bool ClearGuidanceCallout() => throw new NotSupportedException("Guidance callouts are an in-app feature; not available headless.");
    public bool ShowCustomCallout(Guid meltetixId, Guid groupId, string title, string body, string[] options) => throw new NotSupportedException("Custom callouts are an in-app feature; not available headless.");
    public void SetAiPosture(string mode) { /* no GUI to move */ }
    public string AiPosture => "autonomous"; // the IAgentEngine default — headless has no posture to set
    public bool SocraticEnabled => true; // the IAgentEngine default
    public bool NoticeOnly => false;
    public bool TeachOnly => false;
    public bool AnswersOnlyWhenAsked => false;
    public void BeginEditBatch() { /* undo is in-app only */ }
    public void EndEditBatch() { /* undo is in-app only */ }
    public bool SendChatMessage(string text) => throw new NotSupportedException("AI chat is an in-app feature; not available headless.");
    public string FrameStats() => throw new NotSupportedException("Frame-rate counters are an in-app feature; there are no frames headless.");
    public string OnboardingTest(string command) => throw new NotSupportedException("The onboarding test driver is an in-app feature; not available headless.");
    public bool TellAi(string text) => throw new NotSupportedException("The onboarding AI chat is an in-app feature; not available headless.");
    public bool PresentGate(string gateId, Guid? fromId = null, Guid? toId = null) => throw new NotSupportedException("Learning gates are an in-app feature; not available headless.");
    /// <summary>The AI-input seam's guidance views are about in-app gates/callouts
    /// — nothing headless. The seam's inert defaults hold.</summary>
    public object GuidanceState() => null;
    public object UserContext() => null;
    public void SetAiThinking(bool thinking) { }

    /// <summary>
    /// If a collaboration should be live but the open sphere's link has dropped to
    /// idle, put it back. Runs on the pump every 10s.
    /// </summary>
    private void RejoinCheck()
    {
        try
        {
            // Rejoin applies only while collaboration is wanted and a cloud session is open.
            if (!_wantCollaboration || _session == null || !_session.IsCloud) return;
            var loaded = _session.Loaded;
            if (loaded == null) return;
            // Those two are fine transient moments: actively collaborating, or a
            // collaboration request already pending.
            if (loaded.IsShared || loaded.RequestingCollaboration) return;
            // No link state, no pending intent, collaboration still wanted: put it back.
            if (!loaded.WantToBeMainEditor)
            {
                Log("auto-rejoin: link idle, re-arming WantToBeMainEditor");
                // Setting the flag again is what re-arms the link; the pump picks it up like any
                // other request.
                loaded.WantToBeMainEditor = true;
            }
        }
        catch (Exception e) { Log("RejoinCheck error: " + e.Message); }
    }
}
