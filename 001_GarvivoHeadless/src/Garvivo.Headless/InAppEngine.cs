/*
 * Exposes the agent command interface inside a running app. Each command becomes a closure queued
 * through the host's invoke delegate onto the update thread, where it gets a SphereSession bound
 * to the open sphere and calls into it. RunSync blocks the caller until the closure has run and
 * rethrows anything it threw. Edits do not pan the camera or settle the layout themselves: they
 * record a target and a layout-dirty flag, and a one-shot timer later does both on the update
 * thread once nobody is using the UI. Host features arrive as optional delegates, and a missing
 * one makes its op report false, null, a fallback string or NotImplemented.
 */
using Microsoft.Xna.Framework;
using Garvivo.Concepts;
using Garvivo.CloudClient;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Garvivo.Processing;

namespace Garvivo.Headless
{
    /// <summary>
    /// <para>EMBEDDED engine: agent commands run inside the app itself rather than over
    /// a separate transport.</para>
    /// <para>You cannot mutate an <see cref="Processing.LoadedSphere"/> off the update
    /// thread, so <see cref="RunSync{T}"/> marshals each call onto that thread first: the op
    /// runs with exclusive, uncontended access. The caller blocks only until its op has run,
    /// or until the pick-up deadline expires.</para>
    /// </summary>
    public sealed class InAppEngine : IAgentEngine, IDisposable
    {
        // ----- host bindings (cheap delegates; no game/engine types leak in) --------

        private readonly Func<LoadedSphere> _getCurrent;      // the open sphere, or null
        /// <summary>
        /// Every Session() call in this class runs inside a closure passed to this delegate.
        /// RunSync waits on events set inside the closure, so it works whether the host runs queued
        /// actions later or inline.
        /// </summary>
        private readonly Action<Action> _invoke;              // queue onto the update thread
        private readonly Action<string> _displaySphere;       // adopt an opened sphere locally
        private readonly Action<Vector3> _focusLocation;      // smooth-pan to a node location (null = no camera)
        private readonly Action<string> _playTrip;            // start trip playback by id (null = cannot)
        private readonly Func<string, bool> _setWorkingMode;  // set working mode (null/false = unavailable)
        private readonly Func<float> _getComfortableZoom;     // host's comfortable zoom distance for new trip steps
        private readonly Func<bool> _isUserInteracting;       // is a person driving the UI right now? (null = assume not)
        /// <summary>
        /// Read only through IsGuidanceGateActive, which turns a missing hook or a throwing hook
        /// into false.
        /// </summary>
        private readonly Func<bool> _isGuidanceGateActive;
        private readonly Action _settle;                      // post-edit overlap/corral pass
        private readonly Action<Guid, Guid, string, string, string[]> _showGuidanceCallout;
        private readonly Action<string> _setAiPosture;
        private readonly Func<string> _getAiPosture;
        private readonly Func<bool> _getSocraticEnabled;
        private readonly Func<bool> _getNoticeOnly;
        private readonly Action _clearGuidanceCallout;
        private readonly Action<string> _sendChatMessage;
        private readonly Action<string> _tellAi;
        private readonly Action<string, Guid?, Guid?> _presentGate;
        private readonly Func<object> _guidanceState;
        private readonly Action<bool> _setAiThinking;         // show/hide the guide's thinking mode (no-op when absent)

        /// <summary>Diagnostic sink (defaults to discard).</summary>
        public Action<string> Log { get; }

        /// <summary>
        /// Compared by reference to spot a sphere swap. EnsureBound and Session() always replace
        /// this and _session together, so the session always wraps this sphere.
        /// </summary>
        private LoadedSphere _boundSphere;   // the sphere _session manipulates
        private SphereSession _session;

        // Camera focus, debounced. Engine ops only RECORD the node they touched;
        // one FlushFocus fires after the caller has gone quiet and nobody is
        // driving the UI, and rearms while they are. _focusGate guards the pending
        // target: record runs on the update thread, the timer on a pool thread.
        private readonly object _focusGate = new();
        /// <summary>
        /// Only the latest recorded location is kept, so a burst of edits pans once, to the last
        /// node touched. Null means there is nothing to pan to.
        /// </summary>
        private Vector3? _pendingFocus;
        /// <summary>
        /// One-shot timer. It is disposed and recreated on every Focus and on every rearm, so at
        /// most one flush is pending at a time.
        /// </summary>
        private Timer _focusTimer;
        // Ops only RECORD that the layout is stale; the focus flush runs the settle
        // once, so a burst of mutations costs one settle.
        private volatile bool _layoutDirty;
        /// <summary>
        /// Set by MarkDirty from the session's Changed event and cleared by the push timer just
        /// before it raises SphereChanged.
        /// </summary>
        private volatile bool _dirty;   // a mutation or sphere swing happened (push polling)
        private bool _pushEnabled;      // server opted into push events (EnablePushEvents)
        private Timer _pushTimer;

        /// <summary>Raised from the push timer when the sphere changed since the last
        /// tick (dirty-coalesced: a burst of mutations → one event). Subscribers must be
        /// non-blocking. Only fires after <see cref="EnablePushEvents"/>.</summary>
        public event Action<object> SphereChanged;

        /// <summary>Optional host hooks for the GUI-level platform actions. All nullable:
        /// with none supplied the corresponding ops report themselves unavailable.</summary>
        public InAppEngine(Func<LoadedSphere> getCurrentSphere, Action<Action> invoke,
                           Action<string> log = null, Action<string> displaySphere = null,
                           Action<Vector3> focusLocation = null, Action<string> playTrip = null,
                           Func<string, bool> setWorkingMode = null,
                           Func<float> getComfortableZoom = null,
                           Func<bool> isUserInteracting = null,
                           Action settleLayout = null,
                           Action<Guid, Guid, string, string, string[]> showGuidanceCallout = null,
                           Action clearGuidanceCallout = null,
                           Func<bool> isGuidanceGateActive = null,
                           Action<string> sendChatMessage = null,
                           Action<string, Guid?, Guid?> presentGate = null,
                           Func<object> guidanceState = null,
                           Action<string> tellAi = null,
                           Action<string> setAiPosture = null,
                           Func<string> getAiPosture = null,
                           Func<bool> getSocraticEnabled = null,
                           Func<bool> getNoticeOnly = null,
                           Action<bool> setAiThinking = null,
                           Func<string, string> onboardingTest = null,
                           Func<string> frameStats = null)
        {
            // Only these two hooks are required. Log falls back to a discard so every Log call
            // below can skip a null check.
            _getCurrent = getCurrentSphere ?? throw new ArgumentNullException(nameof(getCurrentSphere));
            _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));
            Log = log ?? (_ => { });
            // The remaining hooks are stored as given. Each use checks for null, which is how an
            // op learns that the host lacks the feature.
            _displaySphere = displaySphere;
            _focusLocation = focusLocation;
            _playTrip = playTrip;
            _setWorkingMode = setWorkingMode;
            _getComfortableZoom = getComfortableZoom;
            _isUserInteracting = isUserInteracting;
            _settle = settleLayout;
            _showGuidanceCallout = showGuidanceCallout;
            _clearGuidanceCallout = clearGuidanceCallout;
            _isGuidanceGateActive = isGuidanceGateActive;
            _sendChatMessage = sendChatMessage;
            _presentGate = presentGate;
            _guidanceState = guidanceState;
            _tellAi = tellAi;
            _setAiPosture = setAiPosture;
            _getAiPosture = getAiPosture;
            _getSocraticEnabled = getSocraticEnabled;
            _getNoticeOnly = getNoticeOnly;
            _setAiThinking = setAiThinking;
            // Stored here, but these fields are declared further down with the onboarding hooks.
            _onboardingTest = onboardingTest;
            _frameStats = frameStats;
        }

        // ----- onboarding driver hooks ----------------------------------------------

        private readonly Func<string, string> _onboardingTest;
        private readonly Func<string> _frameStats;

        /// <summary>Drive an onboarding gesture against the current scene. Returns a
        /// reason string when no test driver is wired.</summary>
        public string OnboardingTest(string command)
            => RunSync(() => _onboardingTest == null
                ? "unsupported (test driver not wired — app not running with GARVIVO_ONBOARDING)"
                : _onboardingTest(command ?? "") ?? "");

        /// <summary>Dump rendered frame statistics.</summary>
        public string FrameStats()
            => RunSync(() => _frameStats == null
                ? "unsupported (frame stats not wired)"
                : _frameStats() ?? "");

        /// <summary>Stops the focus and push timers (app shutdown).</summary>
        public void Dispose()
        {
            // Focus and FlushFocus replace _focusTimer under this same lock, so the dispose cannot
            // interleave with a swap in progress.
            lock (_focusGate)
            {
                _focusTimer?.Dispose();
                _focusTimer = null;
            }
            // The push timer is only assigned in EnablePushEvents, so it is disposed outside the
            // focus lock.
            _pushTimer?.Dispose();
            _pushTimer = null;
        }

        // ----- push events: dirty-coalesced (mutation or sphere swing) -------------
        private const int PumpDeadlineMs = 5000;

        /// <summary>Turns event emission on (idempotent).</summary>
        public void EnablePushEvents(int pollMs = 500)
        {
            // A second call returns here, so its pollMs is ignored and no second timer is created.
            if (_pushEnabled) return;
            _pushEnabled = true;
            // Subscribes the session that already exists. Sessions created later subscribe when
            // they are bound, in EnsureBound or Session().
            if (_session != null) _session.Changed += MarkDirty;
            // Timer callbacks run on a pool thread. With the default of 500, the first tick comes
            // after 500 ms and then every 500 ms.
            _pushTimer = new Timer(_ =>
            {
                // Queues the rebind onto the update thread without waiting for it. A swap seen
                // here therefore marks dirt only on later ticks, and a failure to queue is
                // ignored.
                try { _invoke(EnsureBound); } catch { }
                // Cleared before the event is raised, so an edit made during a handler marks the
                // flag again and produces an event on the next tick. The event always carries
                // null.
                if (!_dirty) return;
                _dirty = false;
                try { SphereChanged?.Invoke(null); }
                catch (Exception e) { Log("push event failed: " + e.Message); }
            }, null, pollMs, pollMs);
        }

        /// <summary>
        /// Handler for SphereSession.Changed. It only sets the flag; the push timer decides when to
        /// raise an event.
        /// </summary>
        private void MarkDirty() { _dirty = true; }

        /// <summary>Swap the session to the current sphere if it changed — WITHOUT
        /// stamping _dirty (dirt comes from the Changed subscription, which only
        /// fires on a real mutation).</summary>
        private void EnsureBound()
        {
            // With no sphere open the old binding stays as it is. The same sphere object means
            // nothing changed.
            var s = _getCurrent();
            if (s == null || ReferenceEquals(s, _boundSphere)) return;
            // Unsubscribes the old session first so its Changed can no longer mark dirt after the
            // swap.
            if (_pushEnabled && _session != null) _session.Changed -= MarkDirty;
            _boundSphere = s;
            // fresh session: seeds the delete-baseline from the sphere's CURRENT
            // ids, so a swap is never mistaken for thousands of fresh deletions.
            _session = new SphereSession(s);
            if (_pushEnabled) _session.Changed += MarkDirty;
        }

        /// <summary>Notify the metadata manager that trips changed.</summary>
        private void ScheduleTripSync()
        {
            // A failure is logged and not thrown, so the trip op's own result still reaches the
            // caller.
            try { MetadataManager.NotifyTripsChanged(); }
            catch (Exception e) { Log("trips-changed notify failed: " + e.Message); }
        }

        // ============================= IAgentEngine =================================

        /// <summary>Always true: the host is already logged in.</summary>
        public bool IsLoggedIn => true;

        /// <summary>True while a person is driving the UI right now.</summary>
        public bool IsUserInteracting
        {
            // Runs on the calling thread, not through RunSync. A missing hook or a throwing hook
            // reads as not interacting.
            get { try { return _isUserInteracting != null && _isUserInteracting(); } catch { return false; } }
        }

        public bool IsGuidanceGateActive
        {
            get { try { return _isGuidanceGateActive != null && _isGuidanceGateActive(); } catch { return false; } }
        }

        /// <summary>
        /// Marshalled, so it can throw TimeoutException when the update thread is not servicing its
        /// queue.
        /// </summary>
        public bool HasSession => RunSync(() => _getCurrent() != null);

        /// <summary>
        /// Same value as HasSession: true whenever a sphere is open.
        /// </summary>
        public bool SessionIsCloud => HasSession;

        /// <summary>
        /// Null when no sphere is open or the sphere has no metadata.
        /// </summary>
        public string CurrentSphereId => RunSync(() => _getCurrent()?.Metadata?.Id);

        /// <summary>The open sphere is read-only (false when none is open or the check fails).</summary>
        public bool CurrentSphereReadOnly
        {
            // Session() may rebind on the way. Any exception, including a pick-up timeout, reads
            // as not read-only.
            get { try { return RunSync(() => _getCurrent() != null && Session().IsReadOnly); } catch { return false; } }
        }

        /// <summary>Resolve the session for the open sphere, rebinding when the sphere
        /// changed identity (callers must already be on the update thread).</summary>
        private SphereSession Session()
        {
            var live = _getCurrent();
            // RunSync rethrows this on the caller's thread, so every session op fails with this
            // message when no sphere is open.
            if (live == null) throw new InvalidOperationException("no_sphere_open");
            // The same rebind as EnsureBound. Both paths must keep the Changed subscription
            // matched to the session currently in use.
            if (!ReferenceEquals(live, _boundSphere))
            {
                if (_pushEnabled && _session != null) _session.Changed -= MarkDirty;
                _boundSphere = live;
                _session = new SphereSession(live);
                if (_pushEnabled) _session.Changed += MarkDirty;
            }
            return _session;
        }

        /// <summary>Block until <paramref name="f"/> has run on the update thread.
        /// Throws <see cref="TimeoutException"/> when the op is not picked up within
        /// <see cref="PumpDeadlineMs"/>; once picked up, waits for it to finish.</summary>
        private T RunSync<T>(Func<T> f, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // started signals that the update thread has picked the op up, and done signals that
            // it has finished. Both are disposed when RunSync returns.
            using (var started = new ManualResetEventSlim(false))
            using (var done = new ManualResetEventSlim(false))
            {
                var result = default(T);
                Exception err = null;
                long ranMs = 0;
                // Shared between the caller and the update thread. Only
                // Interlocked.CompareExchange changes it, so exactly one side wins the move away
                // from 0.
                int state = 0;   // 0 = queued, 1 = picked up, 2 = abandoned by the caller
                _invoke(() =>
                {
                    // When the caller has already given up (state 2), the op returns without
                    // running. A late pick-up therefore never runs a command whose caller got a
                    // timeout.
                    if (Interlocked.CompareExchange(ref state, 1, 0) != 0) return;
                    started.Set();
                    var sw = Stopwatch.StartNew();
                    // Exceptions are captured and not thrown on the update thread, so a failing op
                    // never throws into the host's loop.
                    try { result = f(); }
                    catch (Exception e) { err = e; }
                    finally { ranMs = sw.ElapsedMilliseconds; done.Set(); }
                });
                // Throws only when the wait timed out and this side won the 0-to-2 swap. Example:
                // the wait expires at 5000 ms, but the update thread picks up a moment later and
                // sets state to 1 first. The swap then fails, and the caller falls through to wait
                // for the result.
                if (!started.Wait(PumpDeadlineMs) && Interlocked.CompareExchange(ref state, 2, 0) == 0)
                    throw new TimeoutException("Garvivo did not pick up '" + caller + "' within " + PumpDeadlineMs + "ms: the app is not servicing its main-thread queue. Is the window minimised, or the app suspended?");
                // Has no timeout: once the op has started, the caller waits as long as it runs.
                done.Wait();
                // Ops longer than 60 ms are logged, since they held the update thread that long.
                if (ranMs > 60) Log($"[perf] engine op '{caller}' ran {ranMs}ms on the update thread (GUI-blocking)");
                // Rethrows the exception captured on the update thread on the caller's thread.
                if (err != null) throw err;
                return result;
            }
        }

        private void RunSync(Action a, [System.Runtime.CompilerServices.CallerMemberName] string caller = null)
        {
            // Passes caller through so timeouts and perf logs name the public op rather than this
            // overload.
            RunSync<object>(() => { a(); return null; }, caller);
        }

        // ============================== mutations ====================================

        public Guid AddMeltetix(string text, Guid? groupId = null, Guid? nearMeltetixId = null, Guid? nearGroupId = null,
                             string link = null, bool markAi = false, string placement = null)
            => RunSync(() =>
            {
                // Always marks the layout stale and records a focus on the new id. Focus does
                // nothing when the node has no location yet.
                var id = Session().AddMeltetix(text, groupId, nearMeltetixId, nearGroupId, link, markAi, placement);
                _layoutDirty = true;
                Focus(id);
                return id;
            });

        public bool SetMeltetixText(Guid meltetixId, string text)
            => RunSync(() =>
            {
                // Text edits record a focus but do not mark the layout stale.
                var ok = Session().SetMeltetixText(meltetixId, text);
                if (ok) Focus(meltetixId);
                return ok;
            });

        public bool DeleteMeltetix(Guid meltetixId)
            => RunSync(() =>
            {
                // No Focus call here, since the node is gone. The stale layout is settled at the
                // next focus flush.
                var ok = Session().DeleteMeltetix(meltetixId);
                if (ok) _layoutDirty = true;
                return ok;
            });

        public bool Disconnect(Guid from, Guid to)
            => RunSync(() =>
            {
                // The camera target is the from end of the removed link.
                var ok = Session().Disconnect(from, to);
                if (ok) Focus(from);
                return ok;
            });

        public Guid CreateGroup(IEnumerable<Guid> meltetixIds, string placement = null)
            => RunSync(() =>
            {
                // Always marks the layout stale, whatever ids were passed.
                var id = Session().CreateGroup(meltetixIds, placement);
                _layoutDirty = true;
                Focus(id);
                return id;
            });

        public bool MoveGroup(Guid groupId, float x, float y, float z)
            => RunSync(() =>
            {
                // The layout is marked stale only when the move succeeded.
                var ok = Session().MoveGroup(groupId, x, y, z);
                if (ok) { _layoutDirty = true; Focus(groupId); }
                return ok;
            });

        public object Connect(Guid from, Guid to, string relationship)
            => RunSync(() =>
            {
                // The session's result object is returned as is. A focus on from is recorded
                // whatever that result says.
                var r = Session().Connect(from, to, relationship);
                Focus(from);
                return r;
            });

        public bool SetMeltetixCategory(Guid meltetixId, string categoryRef, string categorySet = null)
            => RunSync(() =>
            {
                // Category changes record a focus but do not mark the layout stale.
                var ok = Session().SetMeltetixCategory(meltetixId, categoryRef, categorySet);
                if (ok) Focus(meltetixId);
                return ok;
            });

        public bool SetGroupCategory(Guid groupId, string categoryRef, string categorySet = null)
            => RunSync(() =>
            {
                var ok = Session().SetGroupCategory(groupId, categoryRef, categorySet);
                if (ok) Focus(groupId);
                return ok;
            });

        public bool MoveMeltetix(Guid meltetixId, Guid? targetGroupId, float? x, float? y)
            => RunSync(() =>
            {
                // A null targetGroupId, x or y is passed through to the session unchanged.
                var ok = Session().MoveMeltetix(meltetixId, targetGroupId, x, y);
                if (ok) { _layoutDirty = true; Focus(meltetixId); }
                return ok;
            });

        public bool SeparateMeltetix(Guid meltetixId)
            => RunSync(() =>
            {
                // On success the layout is marked stale and a focus is recorded.
                var ok = Session().SeparateMeltetix(meltetixId);
                if (ok) { _layoutDirty = true; Focus(meltetixId); }
                return ok;
            });

        public bool RenameGroup(Guid groupId, string name)
            => RunSync(() =>
            {
                // Renaming records a focus but does not mark the layout stale.
                var ok = Session().RenameGroup(groupId, name);
                if (ok) Focus(groupId);
                return ok;
            });

        /// <summary>
        /// Not marshalled: the search runs on the calling thread, without touching the sphere.
        /// </summary>
        public Task<object> SearchPicturesAsync(string query, int limit)
            => PictureSupport.SearchAsync(query, limit);

        public async Task<object> SetMeltetixPictureAsync(Guid meltetixId, string url, string thumbnailUrl, string name)
        {
            // The image is fetched before the update thread is involved, so a slow download does
            // not block the GUI. ConfigureAwait(false) resumes on a pool thread, and RunSync then
            // marshals the actual assignment.
            var pictureId = await PictureSupport.AdoptAsync(url, thumbnailUrl, name).ConfigureAwait(false);
            if (string.IsNullOrEmpty(pictureId))
                return new { ok = false, error = "could not fetch that image (the URL and its thumbnail both failed)" };
            var ok = RunSync(() =>
            {
                var set = Session().SetMeltetixPicture(meltetixId, pictureId);
                if (set) Focus(meltetixId);
                return set;
            });
            // The error is null on success. A false result means the session rejected the meltetix
            // id.
            return new { ok, pictureId, error = ok ? null : "unknown meltetix" };
        }

        public bool ClearMeltetixPicture(Guid meltetixId)
            => RunSync(() =>
            {
                // A null picture id asks the session to remove the picture.
                var ok = Session().SetMeltetixPicture(meltetixId, null);
                if (ok) Focus(meltetixId);
                return ok;
            });

        public object OptimiseGroupLayout(int iterations, float capDegrees)
            => RunSync(() =>
            {
                // The layout is marked stale whatever the optimiser reports.
                var r = Session().OptimiseGroupLayout(iterations, capDegrees);
                _layoutDirty = true;
                return r;
            });

        /// <summary>True when the update thread picks up an empty op within the deadline.</summary>
        public bool PumpCheck()
        {
            // Only a timeout reads as false, which happens about PumpDeadlineMs after the call
            // when the queue is not being serviced. The empty op itself cannot throw.
            try { return RunSync(() => true); }
            catch (TimeoutException) { return false; }
        }

        public int ArrangeLinks()
            => RunSync(() =>
            {
                // The count is the session's number of links arranged. Zero leaves the layout flag
                // alone.
                var n = Session().ArrangeLinks();
                if (n > 0) _layoutDirty = true;
                return n;
            });

        public bool SetSphereTheme(int backdropR, int backdropG, int backdropB, int sphere1R, int sphere1G, int sphere1B,
                                   int sphere2R, int sphere2G, int sphere2B)
            => RunSync(() => Session().SetSphereTheme(backdropR, backdropG, backdropB, sphere1R, sphere1G, sphere1B,
                                                      sphere2R, sphere2G, sphere2B));

        /// <summary>
        /// Read-only query, but it still runs on the update thread like every session call.
        /// </summary>
        public object ListThemes() => RunSync(() => Session().ListThemes());

        public bool SetTheme(string themeName, int? backdropR, int? backdropG, int? backdropB, int? sphere1R, int? sphere1G,
                             int? sphere1B, int? sphere2R, int? sphere2G, int? sphere2B, string surfaceTexture, out string error)
        {
            // An out parameter cannot be captured in a lambda, so a local is captured instead and
            // copied out. RunSync returns only after the op has finished, so err is already set by
            // then.
            string err = null;
            var ok = RunSync(() => Session().SetTheme(themeName, backdropR, backdropG, backdropB, sphere1R, sphere1G, sphere1B,
                                                      sphere2R, sphere2G, sphere2B, surfaceTexture, out err));
            error = err;
            return ok;
        }

        public bool SetSphereRadius(float radius, out string error)
        {
            string err = null;
            // The flag is set on the caller's thread after RunSync returns. It is volatile, so the
            // next focus flush on the update thread sees it.
            var ok = RunSync(() => Session().SetSphereRadius(radius, out err));
            if (ok) _layoutDirty = true;
            error = err;
            return ok;
        }

        /// <summary>Delete a sphere by local or cloud id; never the one currently open.</summary>
        public bool DeleteSphere(string cloudOrLocalId)
            => RunSync(() =>
            {
                // A numeric string is treated as a cloud id and mapped to a local id, and an
                // unknown cloud id returns false. Any other string is used as the local id
                // directly.
                if (string.IsNullOrEmpty(cloudOrLocalId)) return false;
                var id = cloudOrLocalId;
                if (long.TryParse(cloudOrLocalId, out var cloudId))
                {
                    var local = MetadataManager.GetSphereIdFromCloudId(cloudId);
                    if (string.IsNullOrEmpty(local)) return false;
                    id = local;
                }
                if (!MetadataManager.Has(id)) return false;
                var current = _getCurrent()?.Metadata?.Id;
                // Compared without regard to case, so the open sphere is refused even when the id
                // differs only in case.
                if (string.Equals(id, current, StringComparison.OrdinalIgnoreCase)) return false;
                SphereMetadataOperations.Delete(id);
                return true;
            });

        /// <summary>
        /// This op and the ones down to RemoveCategorySet forward straight to the session. They
        /// record no focus and leave the layout flag alone.
        /// </summary>
        public Guid CreateArrangement(string name) => RunSync(() => Session().CreateArrangement(name));

        public bool SwitchArrangement(Guid arrangementId) => RunSync(() => Session().SwitchArrangement(arrangementId));

        public bool RenameArrangement(Guid arrangementId, string name) => RunSync(() => Session().RenameArrangement(arrangementId, name));

        public Guid AddCategory(string name, int? r, int? g, int? b, string categorySet = null)
            => RunSync(() => Session().AddCategory(name, r, g, b, categorySet));

        public bool RenameCategory(Guid catId, string name) => RunSync(() => Session().RenameCategory(catId, name));

        public bool RecolourCategory(Guid catId, int r, int g, int b, int? textR = null, int? textG = null, int? textB = null)
            => RunSync(() => Session().RecolourCategory(catId, r, g, b, textR, textG, textB));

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
            => RunSync(() =>
            {
                // Returns false when no sphere is open. Otherwise the result of the metadata
                // rename decides.
                var id = _getCurrent()?.Metadata?.Id;
                return id != null && SphereMetadataOperations.Rename(id, name);
            });

        public bool SetSpherePublic(bool isPublic)
            => RunSync(() =>
            {
                var id = _getCurrent()?.Metadata?.Id;
                if (id == null) return false;
                // Only a switch to private is checked, against the sphere's organization, which is
                // 0 when its metadata is missing. Making a sphere public is never refused here.
                if (!isPublic && !SphereMetadataOperations.CanKeepPrivate(MetadataManager.Get(id)?.Organization ?? 0L))
                    return false;
                SphereMetadataOperations.ChangeSpherePublic(id, isPublic);
                return true;
            });

        public Task<(HttpStatusCode, string, long)> LinkSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null)
        {
            // Does not go through RunSync, so there is no pick-up deadline: the task stays pending
            // until the session's callback fires.
            var tcs = new TaskCompletionSource<(HttpStatusCode, string, long)>();
            _invoke(() =>
            {
                try
                {
                    // When no sphere is open, Session() throws and the task faults with that
                    // exception.
                    Session().LinkSphere(otherSphereIdOrCloud, nearGroupId, (code, data) =>
                    {
                        string sphereId = null;
                        long cloudId = 0;
                        // When the callback's data is not a LoadedSphere, the result carries a
                        // null sphere id and cloud id 0. A failed cloud lookup also leaves 0.
                        if (data is LoadedSphere linked)
                        {
                            sphereId = linked.Metadata.Id;
                            try { cloudId = MetadataManager.GetCloudIdFromSphereId(sphereId); } catch { }
                        }
                        tcs.TrySetResult((code, sphereId, cloudId));
                    });
                }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        public Task<(HttpStatusCode, string)> EmbedSphereAsync(string otherSphereIdOrCloud, string nearGroupId = null)
        {
            var tcs = new TaskCompletionSource<(HttpStatusCode, string)>();
            _invoke(() =>
            {
                try
                {
                    Session().EmbedSphere(otherSphereIdOrCloud, nearGroupId, (code, data) =>
                    {
                        // The group id is returned as a string only when the callback's data is a
                        // Guid; otherwise it is null.
                        var groupId = data is Guid g ? g.ToString() : null;
                        tcs.TrySetResult((code, groupId));
                    });
                }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Relayout and Coagulate forward without setting the layout flag or recording a focus.
        /// </summary>
        public void Relayout() => RunSync(() => Session().Relayout());

        public void Coagulate() => RunSync(() => Session().Coagulate());

        public object ArrangeGroup(Guid groupId, string formation)
            => RunSync(() =>
            {
                var r = Session().ArrangeGroup(groupId, formation);
                // Success is judged by SphereSession.SucceededSummary, because the session reports
                // its result as an object rather than a bool.
                if (SphereSession.SucceededSummary(r)) { _layoutDirty = true; Focus(groupId); }
                return r;
            });

        /// <summary>
        /// Arrange and Untangle forward without setting the layout flag or recording a focus.
        /// </summary>
        public object Arrange(List<Guid> scope, string style, string spacing, bool reduceCrossings)
            => RunSync(() => Session().Arrange(scope, style, spacing, reduceCrossings));

        public object Untangle(List<Guid> scope, bool turnGroups = true, float maxGroupMoveDegrees = 10f)
            => RunSync(() => Session().Untangle(scope, turnGroups, maxGroupMoveDegrees));

        public object DistributeGroups()
            => RunSync(() =>
            {
                // DistributeGroups, GatherGroups, EncircleGroup and GroupByCategory always mark
                // the layout stale.
                var r = Session().DistributeGroups();
                _layoutDirty = true;
                return r;
            });

        public object GatherGroups(List<Guid> scope, string side, float? spreadDegrees)
            => RunSync(() =>
            {
                var r = Session().GatherGroups(scope, side, spreadDegrees);
                _layoutDirty = true;
                return r;
            });

        public object EncircleGroup(Guid coreGroupId)
            => RunSync(() =>
            {
                var r = Session().EncircleGroup(coreGroupId);
                _layoutDirty = true;
                Focus(coreGroupId);
                return r;
            });

        public object GroupByCategory(Guid? categorySetId)
            => RunSync(() =>
            {
                var r = Session().GroupByCategory(categorySetId);
                _layoutDirty = true;
                return r;
            });

        /// <summary>
        /// Snapshot and GroupOfMeltetix only read, and both still run on the update thread.
        /// </summary>
        public object Snapshot() => RunSync(() => Session().Snapshot());

        public Guid? GroupOfMeltetix(Guid meltetixId) => RunSync(() => Session().GroupOfMeltetix(meltetixId));

        // ============================== camera focus =================================

        private void Focus(Guid? nodeId)
        {
            // Runs on the update thread inside an op that has just called Session(), so _session
            // is already bound. It returns quietly when there is no camera hook, no session, no id
            // or no location.
            if (_focusLocation == null || _session == null || !nodeId.HasValue) return;
            var loc = _session.NodeLocation(nodeId.Value);
            if (!loc.HasValue) return;
            // RECORD only — re-arm the settle window; the actual pan is FlushFocus's,
            // off the caller and off the user.
            lock (_focusGate)
            {
                _pendingFocus = loc.Value;
                _focusTimer?.Dispose();
                // Debounce: each call replaces the timer. Example: ten adds 100 ms apart produce
                // one flush, 600 ms after the last add.
                _focusTimer = new Timer(_ => FlushFocus(), null, 600, Timeout.Infinite);
            }
        }

        /// <summary>Timer tick: on the update thread, run the pending settle and pan to
        /// the latest target. Rearms while a person is driving the UI.</summary>
        private void FlushFocus()
        {
            // Runs on a pool thread, so the target is read under the lock. A null target means an
            // earlier flush already handled it.
            Vector3? target;
            lock (_focusGate) target = _pendingFocus;
            if (target == null) return;
            _invoke(() =>
            {
                var busy = false;
                // Checked on the update thread. A throwing hook counts as not busy.
                try { busy = _isUserInteracting != null && _isUserInteracting(); } catch { }
                if (busy)
                {
                    // While someone is using the UI, the pending target is kept and the flush is
                    // retried after 700 ms. A Focus in the meantime replaces both the target and
                    // the timer.
                    lock (_focusGate)
                    {
                        _focusTimer?.Dispose();
                        _focusTimer = new Timer(_ => FlushFocus(), null, 700, Timeout.Infinite);
                    }
                    return;
                }
                // Cleared before the settle and the pan, so a later tick with no new Focus finds
                // nothing to do.
                lock (_focusGate) _pendingFocus = null;
                // The settle runs only here. A stale layout with no focus recorded, such as after
                // a DeleteMeltetix on its own, waits until a later Focus arms the timer.
                if (_layoutDirty)
                {
                    _layoutDirty = false;
                    var sw = Stopwatch.StartNew();
                    try { _settle?.Invoke(); }
                    catch (Exception e) { Log("settle failed: " + e.Message); }
                    sw.Stop();
                    // Settles longer than 30 ms are logged as GUI-blocking.
                    if (sw.ElapsedMilliseconds > 30)
                        Log($"[perf] settle (group-repulsion+coagulation) ran {sw.ElapsedMilliseconds}ms on the update thread (GUI-blocking)");
                }
                // A throwing camera hook is logged so that the host's update loop keeps running.
                try { _focusLocation(target.Value); }
                catch (Exception e) { Log("focus failed: " + e.Message); }
            });
        }

        // ================================= trips =====================================

        public string CreateTrip(string name)
            => RunSync(() =>
            {
                // Trip changes notify the metadata manager. A failed notify is only logged and
                // does not change the result.
                var id = Session().CreateTrip(name);
                ScheduleTripSync();
                return id;
            });

        public bool AddTripStep(string tripId, string description, string arrangementId, string focusGroupId, string focusMeltetixId,
                                string name, string framing, string networkSphereId = null, string networkArrangementId = null,
                                float? zoom = null)
            => RunSync(() =>
            {
                // Without a host zoom hook, 88 is used as the comfortable zoom. The explicit zoom
                // argument is passed to the session separately.
                var ok = Session().AddTripStep(tripId, description, arrangementId, focusGroupId, focusMeltetixId, name, framing,
                                               _getComfortableZoom != null ? _getComfortableZoom() : 88f,
                                               networkSphereId, networkArrangementId, zoom);
                if (ok) ScheduleTripSync();
                return ok;
            });

        /// <summary>
        /// ListTrips and GetTrip only read, but still run on the update thread.
        /// </summary>
        public object ListTrips() => RunSync(() => Session().ListTrips());

        public object GetTrip(string tripId) => RunSync(() => Session().GetTrip(tripId));

        public bool DeleteTrip(string tripId)
            => RunSync(() =>
            {
                var ok = Session().DeleteTrip(tripId);
                if (ok) ScheduleTripSync();
                return ok;
            });

        public bool PlayTrip(string tripId)
            => RunSync(() =>
            {
                // Three checks in order: playback is wired, the id parses as a Guid, and the
                // metadata manager's trip list contains that Guid. Only then is the original
                // string handed to the host.
                if (_playTrip == null) return false;
                if (!Guid.TryParse(tripId, out var tg)) return false;
                if (!MetadataManager.GetTripsList().Exists(o => o.Guid == tg)) return false;
                _playTrip(tripId);
                return true;
            });

        public bool RenameTrip(string tripId, string name)
            => RunSync(() =>
            {
                var ok = Session().RenameTrip(tripId, name);
                if (ok) ScheduleTripSync();
                return ok;
            });

        public bool SetTripPublic(string tripId, bool isPublic)
            => RunSync(() =>
            {
                var ok = Session().SetTripPublic(tripId, isPublic);
                if (ok) ScheduleTripSync();
                return ok;
            });

        public bool EditTripStep(string tripId, int stepIndex, string description, string arrangementId, string focusGroupId,
                                 string focusMeltetixId, string name)
            => RunSync(() =>
            {
                // Uses the same 88 fallback as AddTripStep when the host has no zoom hook.
                var ok = Session().EditTripStep(tripId, stepIndex, description, arrangementId, focusGroupId, focusMeltetixId, name,
                                                _getComfortableZoom != null ? _getComfortableZoom() : 88f);
                if (ok) ScheduleTripSync();
                return ok;
            });

        public bool DeleteTripStep(string tripId, int stepIndex)
            => RunSync(() =>
            {
                // A notify is sent only when the session reports that the step was removed.
                var ok = Session().DeleteTripStep(tripId, stepIndex);
                if (ok) ScheduleTripSync();
                return ok;
            });

        public bool ReorderTripSteps(string tripId, List<int> newOrder)
            => RunSync(() =>
            {
                var ok = Session().ReorderTripSteps(tripId, newOrder);
                if (ok) ScheduleTripSync();
                return ok;
            });

        // ============================ platform actions ===============================

        public bool NavigateTo(Guid nodeId)
            => RunSync(() =>
            {
                // Pans immediately. It skips the debounce and the check for a person using the UI,
                // unlike Focus.
                if (_focusLocation == null) return false;
                var loc = Session().NodeLocation(nodeId);
                if (!loc.HasValue) return false;
                _focusLocation(loc.Value);
                return true;
            });

        /// <summary>
        /// A null mode is passed as an empty string. A missing hook reads as unavailable.
        /// </summary>
        public bool SetWorkingMode(string mode)
            => RunSync(() => _setWorkingMode != null && _setWorkingMode(mode ?? ""));

        public bool ShowGuidanceCallout(Guid meltetixId, string title, string body)
            => RunSync(() =>
            {
                if (_showGuidanceCallout == null) return false;
                // Guid.Empty for the group and null options mark this as the plain callout form of
                // the shared host hook.
                _showGuidanceCallout(meltetixId, Guid.Empty, title ?? "", body ?? "", null);
                return true;
            });

        public bool ShowCustomCallout(Guid meltetixId, Guid groupId, string title, string body, string[] options)
            => RunSync(() =>
            {
                if (_showGuidanceCallout == null) return false;
                _showGuidanceCallout(meltetixId, groupId, title ?? "", body ?? "", options);
                return true;
            });

        public void SetAiPosture(string mode)
        {
            // Failures, including a pick-up timeout, are logged and not thrown to the caller.
            try { RunSync(() => _setAiPosture?.Invoke(mode ?? "")); }
            catch (Exception e) { Log("set-posture: " + e.Message); }
        }

        public string AiPosture
        {
            get
            {
                // Read on the calling thread. A missing hook, a null reply or a throw all give
                // "autonomous".
                try { return _getAiPosture == null ? "autonomous" : _getAiPosture() ?? "autonomous"; }
                catch { return "autonomous"; }
            }
        }

        public bool SocraticEnabled
        {
            // Unlike the other flags, this one defaults to true when the hook is missing or
            // throws.
            get { try { return _getSocraticEnabled == null || _getSocraticEnabled(); } catch { return true; } }
        }

        public bool NoticeOnly
        {
            get { try { return _getNoticeOnly != null && _getNoticeOnly(); } catch { return false; } }
        }

        /// <summary>
        /// These providers are settable after construction. The getters copy each one to a local so
        /// a concurrent reassignment cannot null it between the check and the call.
        /// </summary>
        public Func<bool> TeachOnlyProvider { get; set; }

        public Func<bool> AnswersOnlyWhenAskedProvider { get; set; }

        public bool TeachOnly
        {
            get
            {
                try { var p = TeachOnlyProvider; return p != null && p(); }
                catch { return false; }
            }
        }

        public bool AnswersOnlyWhenAsked
        {
            get
            {
                try { var p = AnswersOnlyWhenAskedProvider; return p != null && p(); }
                catch { return false; }
            }
        }

        public void BeginEditBatch()
        {
            // Begin and end failures, including timeouts, are logged rather than thrown. An
            // unmatched Begin stays open in the session.
            try { RunSync(() => Session().BeginBatch()); }
            catch (Exception e) { Log("begin-batch: " + e.Message); }
        }

        public void EndEditBatch()
        {
            try { RunSync(() => Session().EndBatch()); }
            catch (Exception e) { Log("end-batch: " + e.Message); }
        }

        public bool ClearGuidanceCallout()
            => RunSync(() =>
            {
                // Returns false when the host has no callout, without touching the UI.
                if (_clearGuidanceCallout == null) return false;
                _clearGuidanceCallout();
                return true;
            });

        public bool SendChatMessage(string text)
            => RunSync(() =>
            {
                // A null text is sent as an empty string.
                if (_sendChatMessage == null) return false;
                _sendChatMessage(text ?? "");
                return true;
            });

        public bool TellAi(string text)
        {
            // Not marshalled: the hook runs on the calling thread. Failures are logged and
            // reported as false.
            if (_tellAi == null) return false;
            try
            {
                _tellAi(text ?? "");
                return true;
            }
            catch (Exception e)
            {
                Log("TellAi failed: " + e.Message);
                return false;
            }
        }

        public bool PresentGate(string gateId, Guid? fromId = null, Guid? toId = null)
            => RunSync(() =>
            {
                // A null gate id is passed as an empty string. The from and to ids go to the host
                // as given.
                if (_presentGate == null) return false;
                _presentGate(gateId ?? "", fromId, toId);
                return true;
            });

        /// <summary>
        /// Null when the host supplies no guidance state.
        /// </summary>
        public object GuidanceState()
            => RunSync(() => _guidanceState == null ? null : _guidanceState());

        public Func<object> UserContextProvider { get; set; }

        public object UserContext()
        {
            // Copied to a local so a concurrent reassignment cannot null it after the check. The
            // provider runs on the update thread.
            var p = UserContextProvider;
            if (p != null) return RunSync(() => p());
            return null;
        }

        public void SetAiThinking(bool thinking)
        {
            // Returns before marshalling when the hook is absent, so this never waits on the
            // update thread for nothing.
            if (_setAiThinking == null) return;
            try { RunSync(() => _setAiThinking(thinking)); }
            catch (Exception e) { Log("set-ai-thinking: " + e.Message); }
        }

        // ============================ account & spheres ==============================

        public Task<HttpStatusCode> LoginAsync(string email, string password)
            => Task.FromResult(IsLoggedIn ? HttpStatusCode.OK : HttpStatusCode.Unauthorized);

        public Task<HttpStatusCode> RegisterAsync(string email, string password)
            => Task.FromResult(HttpStatusCode.NotImplemented);

        public List<string> ListSpheres()
            => RunSync(() =>
            {
                // Keeps the metadata manager's sphere order. A null order list gives an empty
                // list.
                var list = new List<string>();
                var ids = MetadataManager.SphereOrderIDs;
                if (ids != null)
                    foreach (var id in ids) list.Add(id.ToString());
                return list;
            });

        /// <summary>Runs each search phase for the scope, collecting results over four
        /// polls per phase (1.3 s apart) on the update thread.</summary>
        public Task<object> SearchSpheresAsync(string query, string scope, int limit)
        {
            // A limit of zero or less becomes 25. The collected dictionary is shared by every
            // phase, so results add up across phases.
            if (limit <= 0) limit = 25;
            var tcs = new TaskCompletionSource<object>();
            var phases = SearchSupport.Phases(scope);
            var collected = new Dictionary<string, object>();
            var idx = 0;
            Action runPhase = null;
            // Calls itself through the captured variable to move to the next phase once the
            // current phase's polls are done.
            runPhase = () =>
            {
                // A failure to start a phase is logged, and the polls for that phase still run.
                try { SearchSupport.SetSearch(phases[idx], query); }
                catch (Exception e) { Log("search set error: " + e); }
                var polls = 0;
                Action poll = null;
                poll = () =>
                {
                    try { SearchSupport.Collect(collected, limit); }
                    catch (Exception e) { Log("search collect error: " + e); }
                    // After SearchSupport.Polls collections the phase ends. After the last phase
                    // the task completes with everything collected. The task never faults; errors
                    // are only logged.
                    if (++polls >= SearchSupport.Polls)
                    {
                        idx++;
                        if (idx < phases.Count)
                        {
                            runPhase();
                            return;
                        }
                        tcs.TrySetResult(new { count = collected.Count, spheres = new List<object>(collected.Values) });
                        return;
                    }
                    // The delay runs off the update thread, and the next poll is queued back onto
                    // it, so no search step holds the GUI while waiting.
                    Task.Delay(SearchSupport.PollMs).ContinueWith(_ => _invoke(poll));
                };
                poll();
            };
            _invoke(runPhase);
            return tcs.Task;
        }

        public Task<(HttpStatusCode, string, long)> CreateSphereAsync(string name, bool isPublic)
        {
            // Without a display hook nothing is created, and the result is NotImplemented, null,
            // 0.
            if (_displaySphere == null)
                return Task.FromResult((HttpStatusCode.NotImplemented, (string)null, 0L));
            var tcs = new TaskCompletionSource<(HttpStatusCode, string, long)>();
            _invoke(() =>
            {
                try
                {
                    string localId = null;
                    // The callback reads localId through the closure, so it sees the id only if it
                    // runs after Create has returned.
                    localId = SphereMetadataOperations.Create(name ?? "Untitled", isPublic, 0L, (code, data) =>
                    {
                        long cloudId = 0;
                        try { cloudId = MetadataManager.GetCloudIdFromSphereId(localId); } catch { }
                        // Only a successful creation is displayed. The task completes with the
                        // status code either way.
                        if (code == HttpStatusCode.OK)
                        {
                            try { _displaySphere(localId); }
                            catch (Exception e) { Log("display new sphere failed: " + e.Message); }
                        }
                        tcs.TrySetResult((code, localId, cloudId));
                    });
                }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        public Task<(HttpStatusCode, string)> OpenSphereAsync(string sphereIdOrCloud)
        {
            if (_displaySphere == null)
                return Task.FromResult((HttpStatusCode.NotImplemented, (string)null));
            // The work is synchronous behind a Task signature. A pick-up timeout escapes from the
            // call itself rather than faulting the returned task.
            return Task.FromResult(RunSync(() =>
            {
                var id = sphereIdOrCloud;
                if (long.TryParse(id, out var cloudId))
                {
                    var local = MetadataManager.GetSphereIdFromCloudId(cloudId);
                    // An unknown cloud id falls through, and the raw string is handed to the
                    // display hook.
                    if (!string.IsNullOrEmpty(local)) id = local;
                }
                _displaySphere(id);
                // Reports OK once the display hook returns. This does not confirm that the sphere
                // opened.
                return (HttpStatusCode.OK, id);
            }));
        }

        public Task<HttpStatusCode> SaveAsync()
        {
            var tcs = new TaskCompletionSource<HttpStatusCode>();
            _invoke(() =>
            {
                // The task completes with the status code from the session's save callback. With
                // no sphere open it faults instead.
                try { Session().Save((code, data) => tcs.TrySetResult(code)); }
                catch (Exception e) { tcs.TrySetException(e); }
            });
            return tcs.Task;
        }

        /// <summary>
        /// The embedded engine never hosts a separate session.
        /// </summary>
        public bool HostSession() => false;

        public void NewLocalSphere()
        {
            // Spheres are only opened or created through the app or the Create/Open ops.
            throw new NotSupportedException("Open or create a sphere in the app.");
        }

        public string ConnectAgent(string provider, string apiKey, string model = null, string systemPrompt = null, string baseUrl = null)
        {
            throw new NotSupportedException("In embedded mode the external MCP client is the agent.");
        }

        /// <summary>
        /// Nothing to disconnect, because ConnectAgent always throws in this mode.
        /// </summary>
        public void DisconnectAgent() { }
    }
}
