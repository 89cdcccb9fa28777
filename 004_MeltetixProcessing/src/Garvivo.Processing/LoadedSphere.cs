using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Timers;
using Microsoft.Xna.Framework;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Concepts.ChangeData;
using Garvivo.Concepts.ChangeTypes;
using Garvivo.Concepts.GenericDataStructures;
using Garvivo.Network;

namespace Garvivo.Processing
{
	// Represent a sphere with all its database data internally cached.
	// The various SphereOperation types contain checks returning bad results
	// if the local cache does not contain the information requested, with the
	// implication being that the caller should retrieve first before calling
	// operations, or should've provided the needed data in the original object
	// passed to an Add() call or similar.
	public class LoadedSphere : IConnEventSource, IDisposable
	{
		// The virtualised result strings can be accumulated into the trace file for a whole
		// session and then flooded into the browser console at once - which truncates the
		// earliest lines when the accumulation exceeds the console's limit. Off by default:
		// set GARVIVO_VERBOSE_SYNC=1 to re-enable these routine operation logs.
		private static readonly bool VerboseSyncLog = Environment.GetEnvironmentVariable("GARVIVO_VERBOSE_SYNC") == "1";
		/// <summary>
		/// Writes only when GARVIVO_VERBOSE_SYNC is exactly "1". The variable is read once, when
		/// the type is initialised.
		/// </summary>
		private static void SyncLog(string message)
		{
			if (VerboseSyncLog)
				Trace.WriteLine(message);
		}

		// Access all loaded spheres (i.e. ones that we've retrieved in the past or start retrieve now)
		public static SphereSet MainSet = new SphereSet();
		public static readonly SphereMessageLogger StaticMessages = new SphereMessageLogger();
		private static readonly Random UpdateDelayRandomiser = new Random();
		// Delays after a joiner's connection ended at which we look whether the sphere is stuck.
		private static readonly int[] StuckCheckDelaysMs = new int[] { 30000, 90000, 210000 };

		// The sphere we're currently editing, endpoint of a network direction.
		public static LoadedSphere NetworkSphere { get; private set; } = null;
		// Raised when the NetworkSphere's links change, which affects every sphere's links.
		public static event EventHandler<EventArgs>? NetworkSphereLinksChanged;

		/// <summary>
		/// Switching the network sphere re-evaluates the links of every sphere in every set.
		/// Passing the same sphere again does nothing.
		/// </summary>
		public static void SetNetworkSphere(LoadedSphere? loadedSphere)
		{
			if (ReferenceEquals(NetworkSphere, loadedSphere))
				return;
			// Unsubscribe from the outgoing network sphere before clearing it, so that deleting a
			// network link on it no longer drives link updates.
			if (NetworkSphere != null)
				NetworkSphere.Changed -= HandleNetworkSphereChanged;
			NetworkSphere = loadedSphere;
			if (NetworkSphere != null)
				NetworkSphere.Changed += HandleNetworkSphereChanged;
			TraceNetworkDirectionState();
			// Runs after the subscription swap, so links are rebuilt against the new network
			// sphere.
			ResetAllLinks();
		}

		private static void TraceNetworkDirectionState()
		{
			// Diagnostic for "Link direction is a location in another sphere" - shows, per sphere,
			// whether a NetworkDirection link exists and what entry it has for the current arrangement.
			try
			{
				Trace.WriteLine("[NetDir] NetworkSphere is now " + (NetworkSphere == null ? "<null>" : NetworkSphere.Metadata.Id));
				// Diagnostic only; the surrounding catch keeps a trace failure from stopping the
				// switch.
				foreach (SphereSet set in SphereSet.Sets)
					foreach (KeyValuePair<string, LoadedSphere> kvp in set)
					{
						Thoughts? t = kvp.Value.Thoughts;
						if (t == null)
							continue;
						List<LinkLocation> netDirs = t.LinkLocations.FindAll(o => o.IsNetworkDirection);
						if (netDirs.Count == 0)
							continue;
						// Guid.Empty is used as the lookup key when there is no current
						// arrangement.
						Guid arr = t.CurrentArrangement == null ? Guid.Empty : t.CurrentArrangement.Guid;
						foreach (LinkLocation loc in netDirs)
						{
							string val = loc.ContainsKey(arr) ? loc[arr].ToString() : "<no entry for current arrangement>";
							Trace.WriteLine("[NetDir]   on " + kvp.Value.Metadata.Id + " arrangement " + arr.ToString() + ": " + loc.Id + " = " + val);
						}
					}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("[NetDir] trace failed: " + ex.Message);
			}
		}

		private static void ResetAllLinks()
		{
			foreach (SphereSet set in SphereSet.Sets)
			{
				foreach (KeyValuePair<string, LoadedSphere> kvp in set)
				{
					kvp.Value.ResetLinks();
				}
			}
		}

		/// <summary>
		/// Static handler for the current network sphere only; sender is that sphere.
		/// </summary>
		private static void HandleNetworkSphereChanged(object? sender, ThoughtsChangeEventArgs e)
		{
			// Path steps between two network thorts and changes of a meltetix's sphere link alter which
			// spheres are linked through the network sphere.
			LoadedSphere netSphere = (LoadedSphere)sender!;
			switch (e.Type)
			{
				case ThoughtsChangeType.NetworkSphereChanged:
					NetworkSphereLinksChanged?.Invoke(null, EventArgs.Empty);
					ResetAllLinks();
					break;
				case ThoughtsChangeType.PathStepAdd:
				case ThoughtsChangeType.PathStepRemove:
					Pair<Guid, PathStep> pathStepChange = (Pair<Guid, PathStep>)e.Object!;
					// Only path steps in the network sphere's current arrangement affect links.
					if (pathStepChange.One == netSphere.Thoughts!.CurrentArrangement!.Guid)
					{
						int networkMeltetixCount = 0;
						bool foundBegin = false;
						bool foundGoto = false;
						// Counts how many of the step's two ends link to a sphere; the scan stops
						// once both ends are found.
						foreach (Meltetix meltetix in netSphere.Thoughts!.Thorts)
						{
							if (foundGoto && foundBegin)
								break;
							if (!foundBegin && meltetix.Guid == pathStepChange.Two.BeginGuid)
							{
								if (!string.IsNullOrEmpty(meltetix.SphereId))
									networkMeltetixCount++;
								foundBegin = true;
							}
							if (!foundGoto && meltetix.Guid == pathStepChange.Two.GotoGuid)
							{
								if (!string.IsNullOrEmpty(meltetix.SphereId))
									networkMeltetixCount++;
								foundGoto = true;
							}
						}

						// Only a step between two sphere-linked thorts changes which spheres are
						// linked.
						if (networkMeltetixCount > 1)
						{
							NetworkSphereLinksChanged?.Invoke(null, EventArgs.Empty);
							ResetAllLinks();
						}
					}
					break;
				case ThoughtsChangeType.MeltetixChangeLink:
					// BeforeState holds the old link text. Only a change of the sphere it points
					// to matters.
					string networkMeltetixOldId = Meltetix.ExtractSphereIdFromLink((string)e.BeforeState!);
					if (networkMeltetixOldId != ((Meltetix)e.Object!).SphereId)
					{
						NetworkSphereLinksChanged?.Invoke(null, EventArgs.Empty);
						ResetAllLinks();
					}
					break;
			}
		}

		// Timers used locally.
		private readonly System.Timers.Timer _autosaveTimer = new System.Timers.Timer(30e3);
		/// <summary>
		/// Retries sending connection codes to the cloud after a failed update.
		/// </summary>
		private readonly System.Timers.Timer _collaborateTimer = new System.Timers.Timer(10e3);
		/// <summary>
		/// The local takeover fires at 12 s. That gives the 2 s cloud reload below ten seconds to
		/// succeed first.
		/// </summary>
		private readonly System.Timers.Timer _collaborationReplaceLocalTimer = new System.Timers.Timer(12e3);
		private readonly System.Timers.Timer _collaborationReplaceTimer = new System.Timers.Timer(2e3);
		private readonly List<Guid> _offlineCategoryPictures = new List<Guid>();
		private readonly List<Guid> _offlineMeltetixPictures = new List<Guid>();
		/// <summary>
		/// 30 minutes by default. It is one-shot and is re-armed after each check.
		/// </summary>
		private readonly Timer _updateCheckTimer = new Timer(30 * 60 * 1000);

		// Ordinary automatic update checks are skipped (rather than deferred) while "work
		// offline" is switched on, so the 30-minute timer can't fire and pull down a new
		// version of the sphere. (The manual update check is not affected.)
		private bool _automaticUpdates = true;
		/// <summary>
		/// Any set, on or off, clears a skipped check and runs it at once.
		/// </summary>
		public bool AutomaticUpdates { get => _automaticUpdates; set { _automaticUpdates = value; if (_automaticUpdateSkipped) { _automaticUpdateSkipped = false; DoUpdateCheck(_updateCheckTimer.Interval, null, false); } } }
		// An automatic update check was due while automatic updates were off, and is run when
		// automatic updates are switched back on.
		private bool _automaticUpdateSkipped = false;
		private DateTime _lastUpdateCheckRequest = DateTime.MinValue;
		/// <summary>
		/// Callbacks waiting for the running update check; all get its single result.
		/// </summary>
		private List<CompletionCallback> _updateCallbacks = new List<CompletionCallback>();

		// Additional details - Collaboration.
		private const int MAX_SERVER_RESTARTS = 3;
		private int _serverRestartCount = 0;
		private Timer? _serverRestartTimer;
		private const int MAX_CONNECTION_RECOVERY_ATTEMPTS = 3;
		private int _connectionRecoveryCount = 0;
		private Timer? _connectionRecoveryTimer;
		private Timer? _strandedRejoinTimer;

		private int _strandedRejoinAttempts = 0;
		private bool _rejoinInProgress = false;
		private bool _stoppedDeliberately = false;

		// Connection being watched to report how a collaboration session ended.
		private TsConn? _monitoredConn;
		private DateTime _monitoredConnSinceUtc;
		private string? _localCloseReason;

		public bool PreviouslyVisible = true;

		public object? Data = null;

		/// <summary>
		/// Reset when cloud editing starts; until then it holds the construction time.
		/// </summary>
		private double _editingStartTime = NetTime.Now;
		private string _currentOperationDescription = "";

		// Additional details - Updates.
		private string _baseCloudVersion;

		// Cached copy of the thoughts we last saved/synced and the counter of reverts discarded at that point.
		// These are needed to compute correct user-visible diffs (items) and to compare reverts without dropping
		// change flags when the local state is ahead of the cloud.
		private long _baseDiscardCounter;
		private long _baseThoughtsSyncTime;
		private ThoughtsReader? _baseThoughts;
		// GUID of the last save sent (saveThoughtsGuid); used as a signal that the cached base thoughts are current.
		private Guid _baseThoughtsLastSaveGuid;

		// Additional details - Cloud editing state.
		private CloudEditingState? _cloudEditingState = null;
		private bool _collaboratedSinceLastSave = false;
		// Set when loading moved at least one category reference to a fresh id because the stored
		// reference wasn't injective. Forces one save so the stored copy is REPAIRED, not just the
		// in-memory copy being fixed every load.
		private bool _idSpaceRepairSavePending = false;
		private bool _collaborationReplaceLocalTriggered = false;
		private bool _conflictSinceLastSave = false;
		private ClientConn? _conn = null;
		private bool _disposed = false;
		private long _editingMeltetixAddTextCount = 0;
		private bool _ignoredDelayStartEditing = false;
		private bool _ignoredWantToBeMainEditor = false;
		// Used to indicate that we've completed creating the Thoughts object - even if we've Disposed this object later on
		private bool _initialised = false;
		private bool _isServerReady = false;
		/// <summary>
		/// Token of the latest connection-code notification. Only the reply carrying it may mark
		/// the server ready.
		/// </summary>
		private object? _lastConnCodeNotificationAttempt = null;
		private bool _removed = false;
		private bool _requestingCollaboration = false;
		private bool _updateRequiresCloudSave = false;

		// Additional details - Normal operations.
		private Server? _server = null;

		// Outside of dispose-style stuff.
		private TransactionLog? _transactionLog;
		private bool _updating = false;
		private double _retryAfter = 0;
		private bool _workingModeReadOnly = false;

		private LoadedSphere(SphereSet set, ISphereMetadataProvider metadata)
		{
			Set = set;
			Metadata = metadata;
			// Only main-set spheres listen to cloud-side events and run update checks.
			// RemoveInternal undoes these subscriptions.
			if (Set == MainSet)
			{
				MetadataManager.Updated += HandleUpdate;
				SphereDataOperations.SphereCloudSaveAttemptComplete += HandleSphereCloudSaveAttemptComplete;
				SphereMetadataOperations.SphereCloudCreation += HandleSphereCloudCreation;
				SphereMetadataOperations.SphereDelete += HandleSphereDelete;
				SphereMetadataOperations.LinkCloudCreation += HandleLinkCloudCreation;
				PictureOperations.PictureCloudCreation += HandlePictureCloudCreation;
				_updateCheckTimer.AutoReset = false;
				// Marshal the timer event onto the main thread.
				_updateCheckTimer.Elapsed += (sender, e) => MetadataManager.InvokeDelegate(() =>
				{
					// The skipped check is remembered, not rescheduled. The one-shot timer stays
					// off until AutomaticUpdates is set.
					if (!_automaticUpdates)
					{
						// Defer to when automatic updates are switched back on.
						_automaticUpdateSkipped = true;
						return;
					}
					DoUpdateCheck(30 * 60 * 1000, null, false);
				});
			}
			ConnectivityNotifier.ConnectivityEvent += HandleConnectivityEvent;
			SphereMetadataOperations.SphereRename += HandleSphereRename;
			_collaborateTimer.Elapsed += HandleRetryCollaborationUpdate;
			_collaborateTimer.AutoReset = false;
			_autosaveTimer.Elapsed += HandleAutosaveTimer;
			_autosaveTimer.AutoReset = false;
			_collaborationReplaceTimer.Elapsed += HandleCollaborationReplaceTime;
			_collaborationReplaceTimer.AutoReset = false;
			// Marshalled here. The cloud reload timer's handler does its own marshalling.
			_collaborationReplaceLocalTimer.Elapsed += (sender, e) => MetadataManager.InvokeDelegate(() => HandleCollaborationReplaceLocalTime(sender, e));
			_collaborationReplaceLocalTimer.AutoReset = false;
		}

		public long EstimatedCollaborationSaveTime { get; private set; } = 0;

		/// <summary>
		/// Number of editing states that are starting or holding an edit, across all spheres.
		/// </summary>
		public static int EditingCount { get; internal set; } = 0;

		public SphereSet Set { get; }

		public ISphereMetadataProvider Metadata { get; }

		public Thoughts? Thoughts => _transactionLog?.Thoughts;

		public Thoughts? Deleted => _transactionLog?.Deleted;

		public ChangeTracker? MainChanges => _transactionLog?.MainChanges;
		private ChangeTracker? DeletedChanges => _transactionLog?.DeletedChanges;

		public OperationTracker? Operations { get; set; } = null;

		/// <summary>
		/// Read-only until a transaction log exists.
		/// </summary>
		public bool ReadOnly => _transactionLog == null || _transactionLog.ReadOnly || _workingModeReadOnly || Metadata.Archived;

		public bool MainEditor => _cloudEditingState != null && _cloudEditingState.MainEditor;
		public bool StartingEditing => _cloudEditingState != null && _cloudEditingState.StartingEditing;

		/// <summary>
		/// Time the stop countdown started, or 0 when none is running.
		/// </summary>
		public double TimeLastWantedToBeMainEditor => _cloudEditingState == null ? 0 : _cloudEditingState.TimeStopCountdownStarted;

		public bool CollaborationSphere { get; private set; } = false;

		/// <summary>
		/// The editing state gets each new version, so its next start uses it.
		/// </summary>
		private string BaseCloudVersion { get => _baseCloudVersion; set { _baseCloudVersion = value; _cloudEditingState?.UpdateBaseCloudVersion(value); } }

		internal bool RequestingCollaboration
		{
			get => _requestingCollaboration;
			set
			{
				bool oldValue = _requestingCollaboration;
				_requestingCollaboration = value;
				// Needs a transaction log. Read-only state and the editing block follow the flag
				// at once.
				_transactionLog!.ReadOnly = ShouldBeReadOnly();
				UpdateCloudEditingBlocked();

				// Add debugging to track when collaboration requests are set to false
				if (!oldValue && value)
				{
					Trace.WriteLine($"DEBUG: RequestingCollaboration - Firing ConnStatusChanged event for collaboration request");
					ConnStatusChanged?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.LookupDone, null, "Attempting to join collaboration session"));
				}
				else if (oldValue && !value)
				{
					Trace.WriteLine($"DEBUG: RequestingCollaboration - Collaboration request ended");
				}
			}
		}

		public bool WantToBeMainEditor {
			get {
				// Without an editing state the value is only stored here. It is not handed on when
				// a state is created later. Collaboration and virtual spheres never get a state.
				if (_cloudEditingState != null) {
					return _cloudEditingState.WantToBeMainEditor;
				}
				return _ignoredWantToBeMainEditor;
			}
			set {
				if (_cloudEditingState != null) {
					_cloudEditingState.WantToBeMainEditor = value;
				} else {
					_ignoredWantToBeMainEditor = value;
				}
			}
		}

		public bool DelayStartEditing {
			get {
				if (_cloudEditingState != null) {
					return _cloudEditingState.DelayStart;
				}
				return _ignoredDelayStartEditing;
			}
			set {
				if (_cloudEditingState != null) {
					_cloudEditingState.DelayStart = value;
				} else {
					_ignoredDelayStartEditing = value;
				}
			}
		}

		/// <summary>
		/// Also true for metadata that isn't cloud sphere metadata, such as a virtual sphere's.
		/// </summary>
		public bool LocalOnly => !(Metadata is MetadataManager.SphereMetadata metadata) || metadata.CloudId == 0;
		/// <summary>
		/// Any of these blocks cloud editing through ShouldCloudEditingBeBlocked.
		/// </summary>
		private bool HasOfflineContent => _offlineMeltetixPictures.Count > 0 || _offlineCategoryPictures.Count > 0 || MetadataManager.LinkAddOverlay.ContainsKey(Metadata.Id);

		// Additional details - Collaboration.
		// null indicates "not loaded" - we're not connected or the connection isn't authenticated yet.
		public List<ClientInfo>? Users => _conn == null || !_conn.Authenticated ? null : _conn.ClientList;

		public bool IsShared => _conn != null;
		public bool IsServer => _conn != null && _server != null;
		public bool IsReadyServer => _conn != null && _server != null && _isServerReady;
		/// <summary>
		/// Needs a transaction log.
		/// </summary>
		public long UserId => _transactionLog!.Id;

		public List<Link> Links = new List<Link>();

		// Events raised by this class.
		////////////////////////////////////////////////////////////////////////////////////////////////
		public event EventHandler<SphereRemoveEventArgs>? Removed;
		///////////////////////////////////////////////////////////////////////////////////////////
		// Forwarded connection events.
		public event EventHandler<ConnStatusEventArgs>? ConnStatusChanged;
		public event EventHandler<ConnStatusEventArgs>? StatusChange
		{
			add => ConnStatusChanged += value;
			remove => ConnStatusChanged -= value;
		}
		public event EventHandler<EventArgs>? ServerReadyChange;

		public event EventHandler<TransactionLogOperationEventArgs>? LogOperationBefore
		{
			// Subscribes to the log object current at that moment. A later replacement of
			// _transactionLog doesn't carry these handlers over.
			add => _transactionLog!.Before += value;
			remove => _transactionLog!.Before -= value;
		}
		public event EventHandler<TransactionLogOperationEventArgs>? LogOperationAfter
		{
			add => _transactionLog!.After += value;
			remove => _transactionLog!.After -= value;
		}
		public event EventHandler<EventArgs>? EditConflict;
		////////////////////////////////////////////////////////////////////////////////////////////////
		// Events related to Update.
		public event EventHandler<ThoughtsChangeEventArgs>? Changed;

		public event EventHandler<EventArgs>? ThoughtsReplaced;

		public event EventHandler<SharingEventArgs>? SharingEvent;
		////////////////////////////////////////////////////////////////////////////////////////////////
		// Events stemming from LinkedSpheres.
		// Keep local and LinkedSpheres in sync for these lists.

		public event EventHandler<LinkStateEventArgs>? LinkStateChanged;

		/// <summary>
		/// Dispose(true) still removes the sphere and raises Removed, with no replacement, when it
		/// wasn't removed before.
		/// </summary>
		public void Dispose()
		{
			this._serverRestartTimer?.Dispose();
			this._connectionRecoveryTimer?.Dispose();
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		// Events related to collaboration.
		public static event EventHandler<EventArgs>? EditingStart;
		public static event EventHandler<EditingStopEventArgs>? EditingStop;
		public static event EventHandler<EditErrorEventArgs>? EditError;
		public static event EventHandler<UpdateErrorEventArgs>? UpdateError;

		// Create/load spheres or resume previous editing session.
		public static void New(string name, bool isPublic, long org, CompletionCallback callback)
		{
			// A null key means creation was refused; this is reported as RequestEntityTooLarge.
			string? key = SphereMetadataOperations.Create(name, isPublic, org, null);
			if (key == null)
			{
				callback?.Invoke(HttpStatusCode.RequestEntityTooLarge, null);
				return;
			}

			LoadOrGet(key, null, false, callback);
		}

		public static void Copy(string name, string originalSphereId, CompletionCallback callback, bool isPublic = false)
		{
			// A loaded source sphere is copied with its current content, unsaved changes included.
			if (MainSet.ContainsKey(originalSphereId))
			{
				NewImported(name, MainSet[originalSphereId].Thoughts!.Serialize(false, false), callback, isPublic);
			}
			else
			{
				LoadOrGet(originalSphereId, null, false, (code, _) =>
				{
					if (code != HttpStatusCode.OK)
					{
						callback?.Invoke(code, null);
						return;
					}
					NewImported(name, MainSet[originalSphereId].Thoughts!.Serialize(false, false), callback, isPublic);
				});
			}
		}

		public static void NewImported(string name, ThoughtsReader importedThoughts, CompletionCallback callback, bool isPublic = false)
		{
			// Imported spheres are always created with org 0.
			string? key = SphereMetadataOperations.Create(name, isPublic, 0, null);
			if (key == null)
			{
				callback?.Invoke(HttpStatusCode.RequestEntityTooLarge, null);
				return;
			}

			// If a sphere is already loaded under the new key, this reports OK with no data and
			// imports nothing.
			if (MainSet.ContainsKey(key))
			{
				callback?.Invoke(HttpStatusCode.OK, null);
			}
			else
			{
				LoadAndImport(key, importedThoughts, callback);
			}
		}

		public static LoadedSphere NewVirtualSphere(SphereSet set, string name, ThoughtsReader? contents)
		{
			if (set == MainSet)
				throw new ArgumentException("Cannot create a virtual sphere in the main set.", nameof(set));

			LoadedSphere s = new LoadedSphere(set, new MetadataManager.VirtualSphereMetadata(set.FreeId(), name));
			try
			{
				Thoughts thoughts = new Thoughts(contents ?? Thoughts.NewDefault(80f, false, MetadataManager.GetDefaultTheme(), "virtual"), false, false);
				s._transactionLog = new TransactionLog(thoughts, Thoughts.NewSecondaryContainer());
				s._transactionLog.After += s.HandleLogOperationAfter;
				s._transactionLog.EditConflict += s.HandleTransactionEditConflict;

				// Create our helper objects.
				StaticMessages.InitializeForSphere(s);

				// Mark as unchanged - we're new!
				s.MainChanges!.IsSaved = true;
				// A new virtual sphere starts as saved, so nothing asks to save it.
				s.MainChanges!.ClearChangesets();
				s.DeletedChanges!.ClearChangesets();

				// Start up behaviours.
				s.Initialise(Guid.Empty, null);

				return s;
			}
			catch
			{
				// On failure the half-built sphere is disposed, which removes it and drops its
				// subscriptions.
				s.Dispose();
				throw;
			}
		}


		// Used from previous and new.
		private static void LoadInternal(string sphereId, bool download, Func<bool>? abortLoadCallback, CompletionCallback? ourCallback)
		{
			// Prevent multiple calls on the same sphere.
			if (MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? callbacks))
			{
				// A load already in progress for this id absorbs the callback. A plain load then
				// returns. A download still goes ahead, and the first load to finish takes the
				// shared callbacks.
				if (ourCallback != null)
				{
					callbacks += ourCallback;
					MainSet.SphereLoadCallbacks[sphereId] = callbacks;
				}
				if (!download)
					return;
			}
			else
			{
				// Will be invoked/removed later.
				if (ourCallback != null)
				{
					// With no callback a null delegate is stored. The entry still marks the load
					// as in progress, and later readers allow for null.
					callbacks += ourCallback;
				}
				// Indicate that we're in progress.
				MainSet.SphereLoadCallbacks.Add(sphereId, callbacks);
			}

			// Built before the request, so it already subscribes to events while loading. The
			// wrapper captures this one instance.
			LoadedSphere loadedSphere = new LoadedSphere(MainSet, MetadataManager.Get(sphereId));
			// We NEED the extra temp variable as loadedSphere might have changed by the time the callback is invoked - this capture does it in one bound variable.
			CompletionCallback loadSphereCallbackWrapper = (code, data) =>
				{
					// The load is abandoned when abortLoadCallback returns false. Its waiting
					// callbacks move to a fresh local load, which registers its own entry because
					// this one is removed first.
					if (abortLoadCallback != null && !abortLoadCallback())
					{
						// Hand the pending callbacks to a local load instead of leaving them waiting.
						if (MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? pending))
						{
							MainSet.SphereLoadCallbacks.Remove(sphereId);
							LoadInternal(sphereId, false, null, pending);
						}
						return;
					}
					// Removed while loading: the waiting callbacks get the code with no sphere.
					if (loadedSphere._removed)
					{
						if (MainSet.SphereLoadCallbacks.ContainsKey(sphereId))
						{
							CompletionCallback callback = MainSet.SphereLoadCallbacks[sphereId];
							MainSet.SphereLoadCallbacks.Remove(sphereId);
							if (callback == null)
								return;
							callback(code, null);
						}
						return;
					}
					if (code != HttpStatusCode.OK)
					{
						Console.WriteLine($"WASM: [LoadSphere] loadSphereCallback FAILED for {sphereId}, code={code}, download={download}");
						MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? callback);
						MainSet.SphereLoadCallbacks.Remove(sphereId);
						callback?.Invoke(code, null);
						return;
					}

					// Run heavy data-processing on the MeltetixIo thread so the main thread stays
					// light for UI/event handling
					// Post back to main thread for all event-handler registration, UpdateCheckTimer, Trace calls
					Console.WriteLine("LoadedSphere.loadSphereCallback: starting MeltetixIoTaskScheduler task");
					// The new sphere's fields are filled on the MeltetixIo thread. Main-thread
					// work starts only afterwards, through InvokeDelegate.
					MeltetixIoTaskScheduler.TaskFactory.StartNew(() =>
					{
						Console.WriteLine("LoadedSphere.loadSphereCallback: MeltetixIoTask STARTED");
						// Data layout: 0 is the cached sphere data, 1 the last save guid, 2 the
						// linked spheres version.
						CachedSphereData sphereData = (CachedSphereData)((List<object>)data!)[0];
						ThoughtsReader thoughts = sphereData.Thoughts;
						loadedSphere._baseThoughts = sphereData.BaseThoughts;
						loadedSphere.BaseCloudVersion = sphereData.BaseCloudVersion;
						loadedSphere._baseDiscardCounter = sphereData.BaseDiscardCounter;
						loadedSphere._baseThoughtsSyncTime = sphereData.BaseThoughtsSyncTime;
						loadedSphere._baseThoughtsLastSaveGuid = (Guid)((List<object>)data!)[1];
						string newLinksVersion = (string)((List<object>)data!)[2];
						Thoughts sphereThoughts;
						try
						{
							Console.WriteLine("LoadedSphere: creating Thoughts from readThoughts...");
							sphereThoughts = new Thoughts(thoughts, false, false);
							Console.WriteLine("LoadedSphere: Thoughts created OK");
						}
						catch (Exception ex)
						{
							Console.WriteLine($"LoadedSphere: FAILED to create Thoughts: {ex.GetType().Name}: {ex.Message}");
							MetadataManager.InvokeDelegate(() =>
							{
								Trace.WriteLine("Failed to create Thoughts object: " + ex.StackTrace);
								MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? callback);
								MainSet.SphereLoadCallbacks.Remove(sphereId);
								callback?.Invoke(0, null);
							});
							return;
						}
						loadedSphere._transactionLog = new TransactionLog(sphereThoughts, Thoughts.NewSecondaryContainer());
						loadedSphere._transactionLog.After += loadedSphere.HandleLogOperationAfter;
						loadedSphere._transactionLog.EditConflict += loadedSphere.HandleTransactionEditConflict;
						// Mark as unchanged - validation/resolution might have changed it.
						loadedSphere.MainChanges!.IsSaved = true;
						// A fresh load counts as saved, so validation changes are not kept as
						// pending changes.
						loadedSphere.MainChanges!.ClearChangesets();
						loadedSphere.DeletedChanges!.ClearChangesets();

						CompletionCallback linksUpdatedCallback = (linksCode, linksData) =>
						{
							if (linksCode != HttpStatusCode.OK)
							{
								MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? cback);
								MainSet.SphereLoadCallbacks.Remove(sphereId);
								cback?.Invoke(linksCode, null);
								return;
							}
							// Disposed while links were being fetched: waiting callbacks get code
							// 0.
							if (loadedSphere._disposed)
							{
								MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? cback);
								MainSet.SphereLoadCallbacks.Remove(sphereId);
								cback?.Invoke(0, null);
								return;
							}

							// Run on main thread - picture ID remapping and meltetix-editing
							Console.WriteLine($"WASM: [LoadSphere] linksUpdatedCallback: {loadedSphere.Thoughts!.Thorts.Count()} thorts");
							Action mainThreadActions = () => {
								Console.WriteLine("WASM: [LoadSphere] picture ID remapping...");
								// AutoChanges marks the remapping as automatic. IsSaved is
								// restored after clearing, so remapping neither needs a save nor
								// hides one.
								loadedSphere.MainChanges!.AutoChanges = true;
								foreach (Meltetix meltetix in loadedSphere.Thoughts!.Thorts)
								{
									// A "/" in a picture id marks a cloud id, which is mapped to
									// the local id.
									if (!string.IsNullOrEmpty(meltetix.MeltetixPictureId))
									{
										// If we find we're loading a cloud picture id, map the local GUID - remember that we're already mapping thorts.
										if (meltetix.MeltetixPictureId.Contains("/"))
											meltetix.MeltetixPictureId = MetadataManager.GetPictureIdFromCloudPictureId(meltetix.MeltetixPictureId!);
									}
								}
								foreach (CategorySet set in loadedSphere.Thoughts.CategorySets)
								{
									foreach (Category category in set.Categories)
									{
										if (!string.IsNullOrEmpty(category.PictureId))
										{
											// If we find we're loading a cloud picture id, map the local GUID - remember that we're already mapping thorts.
											if (category.PictureId.Contains("/"))
												loadedSphere.Thoughts.CategoryChangePicture(category, MetadataManager.GetPictureIdFromCloudPictureId(category.PictureId!));
										}
									}
								}
								bool save = loadedSphere.MainChanges.IsSaved;
								loadedSphere.MainChanges.ClearChangesets();
								loadedSphere.MainChanges.IsSaved = save;
								loadedSphere.MainChanges.AutoChanges = false;
								Console.WriteLine("WASM: [LoadSphere] picture ID remapping done");
							};
							Action initialiseActions = () => {
								Console.WriteLine("WASM: [LoadSphere] Initialise (main thread)...");
								StaticMessages.InitializeForSphere(loadedSphere);
								loadedSphere.Initialise(sphereData.SaveAttemptGuid, sphereData.SaveAttemptThoughts);
								Console.WriteLine("WASM: [LoadSphere] Initialise done");
								loadedSphere._transactionLog!.ReadOnly = loadedSphere.ShouldBeReadOnly();
								// A default sphere reports itself loaded only after an update
								// check, whatever that check's result.
								if (sphereData.Default)
								{
									// A default sphere reports itself loaded only once an update check has run.
									if (MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? defaultCallback))
										MainSet.SphereLoadCallbacks.Remove(sphereId);
									loadedSphere.DoUpdateCheck(loadedSphere._updateCheckTimer.Interval, (ignored1, ignored2) =>
									{
										defaultCallback?.Invoke(HttpStatusCode.OK, loadedSphere);
									}, false);
									return;
								}
								// Spread out the first update checks of freshly loaded spheres.
								loadedSphere._updateCheckTimer.Interval = (download ? 1740000 : 0) + UpdateDelayRandomiser.Next(30, 100) * 100;
								// The interval above: a download waits 1 740 000 ms (29 min) plus
								// 3 000 to 9 900 ms, since Next(30, 100) gives 30 to 99 and is
								// multiplied by 100. A plain load waits only 3.0 to 9.9 s.
								loadedSphere._updateCheckTimer.Enabled = true;
								if (MainSet.SphereLoadCallbacks.TryGetValue(sphereId, out CompletionCallback? loadedCallback))
									MainSet.SphereLoadCallbacks.Remove(sphereId);
								loadedCallback?.Invoke(code, loadedSphere);
							};
							// Picture ids are remapped before Initialise, so the offline-picture
							// scan sees local ids.
							mainThreadActions();
							initialiseActions();
						};

						// Add any pictures to the cloud which we didn't previously have.
						int pictureCount = 0;
						// Uploads run only when the first picture has a file name.
						if (loadedSphere.Thoughts!.Pictures.Count > 0 && !loadedSphere.Thoughts.Pictures[0].FileName.Equals(""))
						{
							MetadataManager.InvokeDelegate(() =>
							{
								foreach (SerializablePicture currentPicture in loadedSphere.Thoughts.Pictures)
								{
									MemoryStream stream = new MemoryStream(currentPicture.PngData!);
									PictureOperations.Create(stream, "default", false, (uploadCode, uploadObject) =>
									{
										string uploadedPictureId = (string)uploadObject!;
										// Counts completions, successful or not, so the last
										// callback finishes the load even when uploads failed.
										// Failed pictures keep their file-name references.
										pictureCount++;
										if (uploadCode == HttpStatusCode.OK)
										{
											foreach (CategorySet set in loadedSphere.Thoughts.CategorySets)
											{
												foreach (Category category in set.Categories)
												{
													if (!string.IsNullOrEmpty(category.PictureId) && category.PictureId.Equals(currentPicture.FileName))
														loadedSphere.Thoughts.CategoryChangePicture(category, uploadedPictureId);
												}
											}
											foreach (Meltetix meltetix in loadedSphere.Thoughts.Thorts)
												if (meltetix.MeltetixPictureId == currentPicture.FileName)
													meltetix.MeltetixPictureId = uploadedPictureId;
										}
										if (pictureCount == loadedSphere.Thoughts.Pictures.Count)
										{
											// Indicate we've handled all pictures.
											loadedSphere.Thoughts.Pictures.Clear();
											// Marked unsaved so the replaced picture ids reach the
											// stored copy.
											loadedSphere.MainChanges!.IsSaved = false;
											// If the links version changed since the data was
											// read, metadata is fetched before the load completes.
											if (MetadataManager.GetInternal(sphereId).LinkedSpheresVersion == newLinksVersion)
												MetadataManager.InvokeDelegate(() => linksUpdatedCallback(HttpStatusCode.OK, null));
											else
												MetadataManager.RetrieveMetadata(sphereId, null, linksUpdatedCallback, false, true);
										}
									});
								}
							});
							return;
						}

						Console.WriteLine("LoadedSphere: no pictures, invoking linksUpdatedCallback path");
						MetadataManager.InvokeDelegate(() =>
						{
							Console.WriteLine("LoadedSphere: linksUpdatedCallback delegate running");
							if (MetadataManager.GetInternal(sphereId).LinkedSpheresVersion == newLinksVersion)
							{
								Console.WriteLine("LoadedSphere: links version match, invoking linksUpdatedCallback directly");
								linksUpdatedCallback(HttpStatusCode.OK, null);
							}
							else
							{
								MetadataManager.RetrieveMetadata(sphereId, null, linksUpdatedCallback, false, true);
							}
						});
					});
				};

			if (download)
				SphereDataOperations.Download(sphereId, loadSphereCallbackWrapper);
			else
				SphereDataOperations.Load(sphereId, loadSphereCallbackWrapper);
		}

		public static void LoadAndImport(string sphereId, ThoughtsReader? importThoughts, CompletionCallback callback)
		{
			// An import doesn't register in SphereLoadCallbacks, so it isn't merged with loads of
			// the same id.
			LoadedSphere loadedSphere = new LoadedSphere(MainSet, MetadataManager.Get(sphereId));
			Thoughts thoughts;
			try
			{
				thoughts = new Thoughts(importThoughts, false, false);
			}
			catch (BadThoughtsException bte)
			{
				// Bad imported thoughts are reported as RequestedRangeNotSatisfiable, with the
				// exception as data.
				callback?.Invoke(HttpStatusCode.RequestedRangeNotSatisfiable, bte);
				return;
			}
			loadedSphere._transactionLog = new TransactionLog(thoughts, Thoughts.NewSecondaryContainer());
			loadedSphere._transactionLog.After += loadedSphere.HandleLogOperationAfter;
			loadedSphere._transactionLog.EditConflict += loadedSphere.HandleTransactionEditConflict;

			// Create our helper objects.
			StaticMessages.InitializeForSphere(loadedSphere);
			loadedSphere._transactionLog.ReadOnly = loadedSphere.ShouldBeReadOnly();

			// Mark as changed - the imported content still has to be saved.
			loadedSphere.MainChanges!.IsSaved = false;
			loadedSphere.MainChanges!.IsUserSaved = false;
			loadedSphere.MainChanges!.ClearChangesets();
			loadedSphere.DeletedChanges!.ClearChangesets();

			// This extra call allows the sphere to uniquely record that it does NOT have a cloud copy, even without a cloud version at all.
			// (Otherwise no-cloud spheres with a blank cloud version might get confused with just-loaded default spheres with the same blank cloud version)
			loadedSphere._baseThoughts = Thoughts.NewDefault(140f, true, MetadataManager.GetDefaultTheme(), sphereId);
			loadedSphere.BaseCloudVersion = "";

			// Start up behaviours.
			loadedSphere.Initialise(Guid.Empty, null);
			callback?.Invoke(HttpStatusCode.OK, loadedSphere);
		}

		public static void CopySphereToMainSet(LoadedSphere sphere, string name, CompletionCallback callback)
		{
			if (sphere.Set == MainSet)
				throw new ArgumentException("Cannot copy a sphere already in the main set into the main set.", nameof(sphere));

			// This becomes a local copy of all the current data in the sphere.
			ThoughtsReader thoughts = sphere.Thoughts!.Serialize(false, false);
			NewImported(name, thoughts, callback);
		}

		private static void LoadCollaboration(SphereSet set, string sphereId, List<string> connectionCodesV4, List<string> connectionCodesV6, string key,
			System.Security.Cryptography.X509Certificates.X509Certificate serverCertificate, EventHandler<ConnStatusEventArgs> statusCallback)
		{
			// A joining copy never gets a cloud editing state and never saves itself.
			LoadedSphere loadedSphere = new LoadedSphere(set, MetadataManager.Get(sphereId))
			{
				CollaborationSphere = true,
				// When collaborating, save operations have to succeed before the host app closes down.
				EstimatedCollaborationSaveTime = MetadataManager.GetChangeTime()
			};

			// Any existing sphere must be replaced once we're connected.
			LoadedSphere? replacing = null;
			if (set.ContainsKey(sphereId))
			{
				replacing = set[sphereId];
				// Makes the existing copy read-only and blocks its cloud editing while the join
				// runs.
				replacing.RequestingCollaboration = true;

				// Don't fire the generic LookupDone event here - we'll provide more detailed status updates via ConnectionAttempt
				Trace.WriteLine($"DEBUG: LoadCollaboration - Skipping generic LookupDone event, detailed networking status updates will be provided by ConnectionAttempt");
			}

			Action startAttempt = () => {
				// Note we capture the sphereId, not replacing.Metadata.Id.
				ConnectionAttempt attempt = new ConnectionAttempt(connectionCodesV4, connectionCodesV6, key, serverCertificate, MeltetixIoTaskScheduler.TaskFactory, MetadataManager.InvokeDelegate,
					(thoughts, toCloud) => MetadataManager.MapThoughts(thoughts, sphereId, toCloud),
					(tle, toCloud) => MetadataManager.MapTle(tle, sphereId, toCloud),
					(guid, toCloud) => MetadataManager.MapCatGuid(sphereId, MetadataManager.GetCloudIdFromSphereId(sphereId), toCloud, guid)
				);
				// Runs for every status of the attempt. Error and Disconnected end the attempt and
				// release the existing copy's block.
				attempt.StatusCallback = (_, e) => {
					// Send most status updates to the caller while we're busy attempting a connection.
					if (e.Change == ConnStatusChange.Error || e.Change == ConnStatusChange.Disconnected)
					{
						// These indicate the connection attempt is finished - one way or another.
						if (replacing != null)
							replacing.RequestingCollaboration = false;
						statusCallback?.Invoke(null, new ConnStatusEventArgs(e.Change, null, e.Message)); // Ditch any connection we were provided with - we're going to close it down anyway.
					}
					else if (e.Change == ConnStatusChange.LookupDone)
					{
						// Forward LookupDone events to our StatusChange callback
						Trace.WriteLine($"DEBUG: LoadCollaboration.StatusCallback - Forwarding LookupDone: {e.Message}");
						MetadataManager.InvokeDelegate(() => statusCallback?.Invoke(null, e));
					}
					else if (e.Change != ConnStatusChange.Burst && e.Change != ConnStatusChange.Connected)
					{
						// Forward all other detailed networking status updates
						Trace.WriteLine($"DEBUG: LoadCollaboration.StatusCallback - Forwarding detailed networking status: {e.Change}, Message: {e.Message}");
						MetadataManager.InvokeDelegate(() => statusCallback?.Invoke(null, e));
					}
					else
					{
						// Starting/Success indicate we've got our connection.
						// replacing could be null if the sphere has been removed.

						loadedSphere._transactionLog = e.Conn!.TransactionLog!;
						// The connection's transaction log becomes this sphere's log, so handlers
						// are attached to it here.
						loadedSphere._transactionLog.After += loadedSphere.HandleLogOperationAfter;
						loadedSphere._transactionLog.EditConflict += loadedSphere.HandleTransactionEditConflict;
						if (replacing != null)
							replacing.RequestingCollaboration = false;

						if (loadedSphere._removed)
						{
							// Our removal handler has already been executed.
							// We still close the connection - the peer doesn't know we've been removed yet.
							e.Conn.Close("");
						}
						else
						{
							loadedSphere._conn = (ClientConn)e.Conn;
							loadedSphere.BeginConnectionMonitoring(e.Conn);
							// From here on, the sphere's own handler receives the connection's
							// status instead of the attempt's.
							loadedSphere._conn.StatusChange -= attempt.StatusCallback;
							loadedSphere._conn.StatusChange += loadedSphere.HandleConnStatusChange;
							// Set a default category based on the ID provided by the collaboration server.
							CategorySet? cat = loadedSphere.Thoughts!.CategorySets.Find(o => o.Guid == loadedSphere.Users![1].CurrentCategorySet);
							// Users![1] needs an authenticated connection. The host's current
							// category set is adopted when this sphere has it.
							if (cat != null)
								loadedSphere.Thoughts.CurrentCategorySet = cat;

							// Now initialise - there might be an existing sphere, we'll take from that first.
							loadedSphere.BaseCloudVersion = e.Conn.DataVersion;
							// Initialise finds the existing copy in the set and removes it. It
							// then raises that copy's Removed with this sphere as the replacement.
							// Collaboration spheres never merge the old content.
							loadedSphere.Initialise(Guid.Empty, null);

							// Indicate connection success.
							statusCallback?.Invoke(null, new ConnStatusEventArgs(ConnStatusChange.Burst, null, ""));
						}
					}
				};
				attempt.SharingEventCallback = loadedSphere.HandleSharingEvent;
				attempt.Start();
			};

			if (replacing != null)
			{
				// Close our local version, so we know we actually have all our changes saved to the cloud (we might be in an expired edit state).
				if (!replacing.MainChanges!.IsSaved || MetadataManager.ChangedSpheres.ContainsKey(replacing.Metadata.Id))
				{
					// Local changes must reach the cloud first. If they still aren't saved after
					// this attempt, joining is refused and the block is lifted.
					replacing.SaveBestEffort(true, (saveCode, saveData) =>
					{
						// At this stage we can fail because we're editing the sphere and have local changes.
						// We can still succeed if we're editing and we saved, if we're not editing and the cloud now matches, etc.
						if (!replacing.MainChanges!.IsSaved || MetadataManager.ChangedSpheres.ContainsKey(replacing.Metadata.Id))
						{
							statusCallback?.Invoke(null, new ConnStatusEventArgs(ConnStatusChange.Error, null, "Can't join a collaboration session while we have local changes."));
							replacing.RequestingCollaboration = false;
						}
						else
							startAttempt();
					});
				}
				else
					startAttempt();
			}
			else startAttempt();
		}

		public static void LoadOrGet(string link, string? sharingCode, bool directRequest, CompletionCallback callback)
		{
			CompletionCallback metaCallback = (code, data) =>
				{
					if (code != HttpStatusCode.OK)
					{
						callback?.Invoke(code, null);
					}
					else
					{
						// Because other events may be pending from this point onwards, we have to check the sphere isn't already spawned.
						if (MainSet.ContainsKey(link))
						{
							// The sphere was loaded while the metadata was being fetched.
							LoadedSphere sphere = MainSet[link];
							callback?.Invoke(HttpStatusCode.OK, sphere);
						}
						else
						{
							LoadInternal(link, false, null, callback);
						}
					}
				};
			// A sharing code always goes through a metadata fetch, even for a sphere that is
			// already loaded.
			if (MainSet.ContainsKey(link) && sharingCode == null)
			{
				LoadedSphere sphere = MainSet[link];
				callback?.Invoke(HttpStatusCode.OK, sphere);
			}
			else
			{
				MetadataManager.RetrieveMetadata(link, sharingCode, metaCallback, directRequest, false);
			}
		}

		// Enforce working operation as read-only.
		public void SetWorkingModeReadOnly(bool readOnly)
		{
			// ReadOnly reflects this at once. The transaction log's own ReadOnly changes only when
			// ShouldBeReadOnly is next applied.
			_workingModeReadOnly = readOnly;
		}

		private void Initialise(Guid saveAttemptGuid, ThoughtsReader? saveAttemptThoughts)
		{
			// Create other local instances.
			Operations = new OperationTracker(this, _transactionLog!);

			// Attach events.
			_transactionLog!.After += HandleTransactionLogAfter;
			Thoughts!.Changed += HandleThoughtsChanged;
			Deleted!.Changed += HandleDeletedChanged;

			// Handle special case of cloud editing and loading an existing sphere.
			LoadedSphere? existing = null;
			// Looked up before Set.Add; until then the set still maps this id to the older copy.
			if (Set.ContainsKey(Metadata.Id))
				existing = Set[Metadata.Id];

			// Create cloud editing state.
			if (Set == MainSet && !CollaborationSphere)
			{
				CloudEditingState? oldState = null;
				if (existing != null)
					oldState = existing._cloudEditingState;
				// The old state is passed so that its start-attempt history carries over.
				_cloudEditingState = new CloudEditingState(Metadata.Id, BaseCloudVersion, CloudEditingStartResponseHandler, oldState);
				_cloudEditingState.Started += HandleCloudEditingStart;
				_cloudEditingState.Stopped += HandleCloudEditingStop;
				_cloudEditingState.Error += HandleCloudEditingError;
			}

			if (existing != null)
			{
				// We don't forward dispose on the removal events because we are spawned from this sphere (inherit its removal event).
				if (!existing.CollaborationSphere && !CollaborationSphere)
					Merge(existing._baseThoughts, existing.Thoughts!.Serialize(false, false), saveAttemptThoughts, saveAttemptGuid);
				// Removed before Set.Add, so the set never holds two copies of the id.
				existing.RemoveInternal("ReplacedByLoad");
			}

			Set.Add(this);
			// Set right after Set.Add; RemoveInternal tears down the editing state, sharing and
			// links only when this is true.
			_initialised = true; // Set.Add isn't exception safe, if that method errored we have a partially complete sphere and we can't even clean up - basically a goner.

			// Raised after Set.Add, so handlers can already find the replacement in the set.
			if (existing != null && existing.Removed != null)
				// Notify the removal handler to any interested parties and pass on the late-arriving version of this sphere.
				existing.Removed(existing, new SphereRemoveEventArgs(this)); // Forward removal event and tell what replaced this sphere.

			// Load the links for this session.
			AddMissingLinkLocations();
			// Link locations for all linked spheres are added before links are activated from
			// them.
			ResetLinks();

			// Load offline content.
			foreach (Meltetix meltetix in Thoughts.Thorts)
			{
				// A picture id with no cloud id means the picture exists only locally. Such
				// pictures block cloud editing.
				if (!string.IsNullOrEmpty(meltetix.MeltetixPictureId) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(meltetix.MeltetixPictureId!)))
					_offlineMeltetixPictures.Add(meltetix.Guid);
			}
			foreach (CategorySet set in Thoughts.CategorySets)
			{
				foreach (Category category in set.Categories)
				{
					if (!string.IsNullOrEmpty(category.PictureId) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(category.PictureId!)))
						_offlineCategoryPictures.Add(category.Guid);
				}
			}
			// Runs after the offline lists are filled, because those lists decide the block.
			UpdateCloudEditingBlocked();

			// Save category references repaired on load, so the stored copy is fixed too.
			if (Thoughts.IdSpaceRepairs > 0 && Metadata.CanEdit && !CollaborationSphere)
			{
				Trace.WriteLine($"Category id-space repair: sphere {Metadata.Id} — re-pointed {Thoughts.IdSpaceRepairs} category reference(s) on load; saving to repair the stored copy.");
				MainChanges!.IsSaved = false;
				_idSpaceRepairSavePending = true;
			}
			if (Metadata.CanEdit && !CollaborationSphere)
			{
				// A replacement also saves when the sphere is still recorded as changed, even with
				// nothing unsaved.
				if (!MainChanges!.IsSaved || (existing != null && MetadataManager.ChangedSpheres.ContainsKey(Metadata.Id)))
					SaveBestEffort(false, null);
			}
		}

		// Link management.
		private void ResetLinks()
		{
			// Without a network sphere, links come from link locations. With one, only
			// location-less links derived from its path steps remain.
			if (NetworkSphere == null)
			{
				// Iterates over a copy because DeactivateLink removes from Links.
				foreach (Link link in new List<Link>(Links))
				{
					// Location-less links only come from a network sphere; with none, they are all
					// dropped.
					if (link.Location == null)
						DeactivateLink(link.Other);
				}

				foreach (LinkLocation location in Thoughts!.LinkLocations)
				{
					// Network directions (netdir_...) record the upstream/downstream direction between
					// connected sub sphere types - it's the link between those spheres, not a distinct link.
					if (!location.IsNetworkDirection && !Links.Exists(o => ReferenceEquals(o.Location, location)))
						TryActivateLink(location);
				}
			}
			else
			{
				foreach (Link link in new List<Link>(Links))
				{
					// With a network sphere, every location-based link is dropped.
					if (link.Location != null)
						DeactivateLink(link.Other);
				}

				// We have to deactivate all links we're not considered to be active with as a link in the network sphere.
				List<string> networkSpheres = DetermineNetworkLinks();
				foreach (Link link in new List<Link>(Links))
				{
					if (!networkSpheres.Contains(link.Other.Metadata.Id))
						DeactivateLink(link.Other);
				}

				// We have to activate all upstream/downstream spheres the network sphere tells us about.
				foreach (string node in networkSpheres)
					TryActivateNetworkLink(node);
			}
		}

		// The link location id recording the direction towards another sphere relative to the network sphere.
		private static string NetworkDirectionId(LoadedSphere network, LoadedSphere to)
		{
			return LinkLocation.ComposeNetworkDirectionId(network.Metadata.Id, to.Metadata.Id);
		}

		public static bool TryGetNetworkLinkDirection(LoadedSphere from, LoadedSphere to, out Vector3 direction)
		{
			// Direction is Zero whenever false is returned.
			direction = Vector3.Zero;
			LoadedSphere? network = NetworkSphere;
			if (network == null || from == null || to == null || from.Thoughts?.CurrentArrangement == null)
				return false;

			Guid arrangementGuid = from.Thoughts.CurrentArrangement.Guid;
			string lookupId = NetworkDirectionId(network, to);
			LinkLocation? location = from.Thoughts.LinkLocations.Find(o => o.Id == lookupId);
			if (location == null || !location.ContainsKey(arrangementGuid))
				return false;

			direction = location[arrangementGuid];
			// Backward marks an unset direction, Zero a sphere not connected to the network sphere.
			// Neither expresses a usable direction.
			return direction != Vector3.Backward && direction != Vector3.Zero;
		}

		public static bool SetNetworkLinkDirection(LoadedSphere from, LoadedSphere to, Vector3 direction)
		{
			if (!CanSetNetworkLinkDirection(from, to))
				return false;

			direction.Normalize();

			string networkDirId = NetworkDirectionId(NetworkSphere!, to);
			bool created = !from.Thoughts!.LinkLocations.Exists(o => o.Id == networkDirId);
			if (created)
				Trace.WriteLine("[NetDir] CREATE " + networkDirId + " on " + from.Metadata.Id + " arrangement " + from.Thoughts!.CurrentArrangement!.Guid.ToString());
			// The entry is stored under the network-direction id for the from-sphere's current
			// arrangement.
			from.Thoughts!.LinkLocationAdd(networkDirId, from.Thoughts!.CurrentArrangement!.Guid, direction, true);
			return true;
		}

		// Diagnostic: what the stored link direction between two spheres is (and why a query in that
		// direction can't succeed).
		public static string DescribeNetworkLinkDirection(LoadedSphere from, LoadedSphere to)
		{
			LoadedSphere? network = NetworkSphere;
			if (network == null) return "no network sphere";
			if (from == null || to == null || from.Thoughts == null) return "missing sphere or thoughts";
			if (from.Thoughts.CurrentArrangement == null) return "from-sphere " + from.Metadata.Id + " has NO current arrangement";
			Guid arrangementGuid = from.Thoughts.CurrentArrangement.Guid;
			string lookupId = NetworkDirectionId(network, to);
			LinkLocation? location = from.Thoughts.LinkLocations.Find(o => o.Id == lookupId);
			if (location == null) return "NO entry " + lookupId + " on " + from.Metadata.Id + "; that sphere holds [" + string.Join(", ", from.Thoughts.LinkLocations.FindAll(o => o.IsNetworkDirection).ConvertAll(o => o.Id).ToArray()) + "]";
			if (!location.ContainsKey(arrangementGuid)) return "entry " + lookupId + " exists but has NO value for arrangement " + arrangementGuid.ToString();
			return "entry " + lookupId + " arrangement " + arrangementGuid.ToString() + " = " + location[arrangementGuid].ToString();
		}

		// The LinkLocation id used to store the spin of a link relative to `from`.
		// Shared by TryGetLinkSpin and SetLinkSpin.
		private static string? LinkSpinId(LoadedSphere from, LoadedSphere to, bool networkLink)
		{
			if (from == null || to == null) return null;
			// Argument order: the target sphere's id comes first.
			if (!networkLink) return LinkLocation.ComposeSpinId(to.Metadata.Id, from.Metadata.Id);
			LoadedSphere? network = NetworkSphere;
			return network == null ? null : LinkLocation.ComposeNetworkSpinId(network.Metadata.Id, to.Metadata.Id, from.Metadata.Id);
		}

		// Reads the stored spin (layout right) for a link's movement arrow, returning whether one was stored.
		public static bool TryGetLinkSpin(LoadedSphere from, LoadedSphere to, bool networkLink, out Vector3 right)
		{
			right = Vector3.Zero;
			string? id = LinkSpinId(from, to, networkLink);
			if (id == null || from.Thoughts?.CurrentArrangement == null) return false;

			Guid arrangementGuid = from.Thoughts.CurrentArrangement.Guid;
			LinkLocation? location = from.Thoughts.LinkLocations.Find(o => o.Id == id);
			if (location == null || !location.ContainsKey(arrangementGuid)) return false;

			right = location[arrangementGuid];
			return right != Vector3.Backward && right != Vector3.Zero;
		}

		public static bool SetLinkSpin(LoadedSphere from, LoadedSphere to, bool networkLink, Vector3 right, bool requireEdit = true)
		{
			// Without requireEdit only the shape of the request is checked; edit rights and
			// read-only state are ignored.
			bool canSet = requireEdit ? CanSetLinkSpin(from, to, networkLink) : (from != null && to != null && from != to && from.Thoughts?.CurrentArrangement != null);
			if (!canSet) return false;

			right.Normalize();
			string? id = LinkSpinId(from, to, networkLink);
			if (id == null) return false;

			from.Thoughts!.LinkLocationAdd(id, from.Thoughts.CurrentArrangement!.Guid, right, true);
			return true;
		}

		// Conservative presence checks for manipulation: a link can be spun/direction-set when the
		// inputs are valid and the sphere is editable in its current mode.
		public static bool CanSetLinkSpin(LoadedSphere from, LoadedSphere to, bool networkLink)
		{
			// A network link also needs a network sphere, which LinkSpinId checks.
			return from != null && to != null && from != to
				&& LinkSpinId(from, to, networkLink) != null
				&& from.Thoughts?.CurrentArrangement != null
				&& from.Metadata.CanEdit && !from.ReadOnly;
		}

		public static bool CanSetNetworkLinkDirection(LoadedSphere from, LoadedSphere to)
		{
			return NetworkSphere != null && from != null && to != null && from != to
				&& from.Thoughts?.CurrentArrangement != null
				&& from.Metadata.CanEdit && !from.ReadOnly;
		}

		public List<string> DetermineNetworkLinks()
		{
			// This list is What the network sphere thinks we should be linked to.
			if (NetworkSphere == null || NetworkSphere.Thoughts!.CurrentArrangement == null || Set != MainSet)
				return new List<string>();

			// Example: if this sphere is A, steps A-B, B-C and C-A give [B, C]. A step A-A adds
			// nothing, and a repeated A-B is not listed twice. Outside the main set the list is
			// always empty.
			List<string> result = new List<string>();
			foreach (PathStep pathStep in NetworkSphere.Thoughts.CurrentArrangement.PathSteps)
			{
				Meltetix? first = NetworkSphere.Thoughts.Thorts.FirstOrDefault(o => o.Guid == pathStep.BeginGuid);
				Meltetix? second = NetworkSphere.Thoughts.Thorts.FirstOrDefault(o => o.Guid == pathStep.GotoGuid);
				if (first != null && second != null && !string.IsNullOrEmpty(first.SphereId) && !string.IsNullOrEmpty(second.SphereId))
				{
					string? otherSphereId = null;
					// When both ends are this sphere, the second check wins and the self-reference
					// is dropped below.
					if (first.SphereId == Metadata.Id)
						otherSphereId = second.SphereId;
					if (second.SphereId == Metadata.Id)
						otherSphereId = first.SphereId;
					if (otherSphereId != null && otherSphereId != Metadata.Id && !result.Contains(otherSphereId))
						result.Add(otherSphereId);
				}
			}

			return result;
		}

		// NOTE: We merge automatic changes (not yet saved) which might be more recent than the local sphere cloud version.
		// This allows us to always start editing without changing local content to conform to the cloud.
		private void Merge(ThoughtsReader? oldBaseThoughts, ThoughtsReader oldCurrentThoughts, ThoughtsReader? oldSaveAttemptThoughts, Guid oldSaveAttemptGuid)
		{
			// No user-level changes have occurred - we just have local data not yet pushed to the cloud.
			// Our old version could just be a local downloaded version which was unchanged.
			// With this version, we create changes which maps the version we're created from, to our
			// new copy of the data (copied from the old sphere).
			// NOTE: We don't have to worry about Guids which do not map to our data, because
			//       we're arbitrarily creating new changes to the old version.
			MainChanges!.AutoChanges = true;

			TransactionLogEntry differ;
			// Guid.Empty means no save attempt. Only a save attempt already confirmed as the last
			// save may serve as the base.
			if (oldSaveAttemptGuid != Guid.Empty && oldSaveAttemptGuid == _baseThoughtsLastSaveGuid)
			{
				// The outstanding save attempt has completed (our cached base was updated to it by the completion callback).
				// Use the save attempt as base - this keeps the diff as small as possible.
				ThoughtsReader convertedBase = new Thoughts(oldSaveAttemptThoughts, false, false).Serialize(false, false);
				// Mapped with toCloud false, so both sides of the diff use local ids.
				MetadataManager.MapThoughts(convertedBase, Metadata.Id, false);
				differ = Thoughts.GetDifference(convertedBase, oldCurrentThoughts);
			}
			else
			{
				// We don't know if the save attempt matches the cloud or not, so we have to use the last save.
				ThoughtsReader convertedBase = new Thoughts(oldBaseThoughts, false, false).Serialize(false, false);
				MetadataManager.MapThoughts(convertedBase, Metadata.Id, false);
				differ = Thoughts.GetDifference(convertedBase, oldCurrentThoughts);
			}
			if (differ.ChangeSet.Count > 0)
			{
				// Added as an automatic change, since AutoChanges is on.
				_transactionLog!.Add(differ, false, true);
				differ.Source = -_transactionLog!.Id;
			}

			// Future merges can do diffs as normal.
			MainChanges!.AutoChanges = false;
		}

		// Ensures that all sensitive objects are disposed of properly.
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					// The removal event should still be fired.
					if (!_removed)
					{
						// A sphere disposed before removal still raises Removed, with no
						// replacement.
						RemoveInternal("Disposed");
						this.Removed?.Invoke(this, new SphereRemoveEventArgs(null));
					}
				}
				_disposed = true;
			}
		}

		public void Remove()
		{
			Remove("Removed");
		}

		internal void Remove(string reason)
		{
			if (_removed)
				return;

			LoadedSphere? replacingSphere = null;
			// The first linked sphere is passed on as the replacement.
			if (Links.Count > 0)
				replacingSphere = Links[0].Other;

			RemoveInternal(reason);
			Removed?.Invoke(this, new SphereRemoveEventArgs(replacingSphere));
		}

		// Function has to work on objects similar to Dispose().
		private void RemoveInternal(string reason)
		{
			if (_removed)
				return;
			// Set first, so any re-entry through the events below returns at once.
			_removed = true;

			// Unbind event handlers.
			MetadataManager.Updated -= HandleUpdate;
			SphereDataOperations.SphereCloudSaveAttemptComplete -= HandleSphereCloudSaveAttemptComplete;
			SphereMetadataOperations.SphereCloudCreation -= HandleSphereCloudCreation;
			SphereMetadataOperations.LinkCloudCreation -= HandleLinkCloudCreation;
			SphereMetadataOperations.SphereDelete -= HandleSphereDelete;
			PictureOperations.PictureCloudCreation -= HandlePictureCloudCreation;
			ConnectivityNotifier.ConnectivityEvent -= HandleConnectivityEvent;
			SphereMetadataOperations.SphereRename -= HandleSphereRename;

			// Terminate all timer activity.
			_updateCheckTimer.Enabled = false;
			// Timers are stopped before they are disposed.
			_collaborateTimer.Enabled = false;
			_autosaveTimer.Enabled = false;

			// Clean up all local components.
			_updateCheckTimer.Dispose();
			_collaborateTimer.Dispose();
			_autosaveTimer.Dispose();

			_collaborationReplaceLocalTimer.Dispose();
			_collaborationReplaceTimer.Dispose();
			_strandedRejoinTimer?.Dispose();
			_connectionRecoveryTimer?.Dispose();
			_serverRestartTimer?.Dispose();

			// There is no backing transaction log (i.e. no Thoughts installed) because we weren't fully initialised yet.
			if (!_initialised)
				return;
			// Also sends a stop request if an editing id is held.
			_cloudEditingState?.Remove();

			if (IsShared)
				StopSharing("Removed:" + reason);

			// Update our links and the links to us.
			foreach (Link link in new List<Link>(Links))
				DeactivateLink(link.Other.Metadata.Id);
			if (Set.ContainsKey(Metadata.Id))
				Set.Remove(Metadata.Id);
		}

		public bool CanAddPicture(string? pictureId)
		{
			if (!string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(pictureId!)))
				return true;
			// Only a sphere that isn't shared may use a picture without a cloud id.
			return !IsShared; // You can't do it if it's shared because you could be sharing with a guest.
		}

		public void Save(CompletionCallback? callback = null, bool requireCloudSave = false)
		{
			SaveBestEffort(requireCloudSave, callback);
		}

		private void AttemptSave(bool stopEditing, bool requireCloudSave, CompletionCallback? parentCallback)
		{
			SyncLog("AttemptSave: ENTER sphere=" + Metadata.Id + " stopEditing=" + stopEditing + " requireCloudSave=" + requireCloudSave + " IsSaved=" + MainChanges!.IsSaved
				+ " CanEdit=" + Metadata.CanEdit + " CollaborationSphere=" + CollaborationSphere + " IsShared=" + IsShared + " ReadOnly=" + ReadOnly
				+ " inMainSet=" + (Set == MainSet) + " saveInProgress=" + SphereDataOperations.IsSaveInProgress(Metadata.Id));

			// Skip save if sphere is not in MainSet (invalid sphere reference — e.g. a virtual cache or dangling object).
			if (Set != MainSet)
			{
				// Every skip path reports code 0 through InvokeDelegate.
				Trace.WriteLine("AttemptSave: SKIP sphere=" + Metadata.Id + " — not in MainSet");
				MetadataManager.InvokeDelegate(() => parentCallback?.Invoke(0, null));
				return;
			}

			// Skip save if user does not have EDIT access.
			if (!Metadata.CanEdit)
			{
				Trace.WriteLine("AttemptSave: SKIP sphere=" + Metadata.Id + " — !CanEdit");
				MetadataManager.InvokeDelegate(() => parentCallback?.Invoke(0, null));
				return;
			}

			// Skip save for collaboration spheres - the session host saves them.
			if (CollaborationSphere)
			{
				Trace.WriteLine("AttemptSave: SKIP sphere=" + Metadata.Id + " — CollaborationSphere=true");
				MetadataManager.InvokeDelegate(() => parentCallback?.Invoke(0, null));
				return;
			}

			// Defer while another save of this sphere is in flight.
			if (!stopEditing && requireCloudSave && SphereDataOperations.IsSaveInProgress(Metadata.Id))
			{
				// Only a cloud-required save that doesn't stop editing waits for an in-flight
				// save; other saves go ahead.
				Trace.WriteLine("AttemptSave: sphere=" + Metadata.Id + " — save in flight, queueing retry on completion");
				// Queue a follow-up save to run as soon as the in-flight save completes (on its main-thread continuation).
				SphereDataOperations.RunWhenCanSave(Metadata.Id, () =>
				{
					// If the sphere was removed meanwhile, the caller still gets a callback, with
					// code 0.
					if (!_removed)
						AttemptSave(stopEditing, requireCloudSave, parentCallback);
					else
						parentCallback?.Invoke(0, this);
				});
				return;
			}

			// Snapshot the thoughts at the time of save - this is passed through so the completion
			// callback can compute the correct diff (items) even though it fires asynchronously.
			ThoughtsReader? saveThoughtsSnapshot = null;
			// Kept so a failed save can restore the flags this call changes.
			bool wasAlreadySaved = MainChanges!.IsSaved;
			bool wasAlreadyUserSaved = MainChanges!.IsUserSaved;
			if (!wasAlreadySaved)
			{
				// Generate all the changed data we have to save.
				// We can fail in serialisation if we have really bad thoughts.
				try
				{
					// Serialised only when unsaved; when already saved, a null snapshot is passed.
					saveThoughtsSnapshot = Thoughts!.Serialize(false, false);
				}
				catch (Exception x)
				{
					Trace.WriteLine("Fault in AttemptSave for sphere " + Metadata.Id + ": " + x);
					StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Sphere Save Failed", "We couldn't save this sphere due to an internal error. Your changes are kept locally; another save attempt will follow shortly.");
					MetadataManager.InvokeDelegate(() => parentCallback?.Invoke(0, null));
					return;
				}

				// Marked saved before the request. The callback undoes this on failure and
				// restarts the autosave timer.
				MainChanges!.IsSaved = true;
				_autosaveTimer.Enabled = false;
			}

			// _baseThoughts and sync state will be updated by the HandleSphereCloudSaveAttemptComplete handler.

			CompletionCallback callbackInner = (code, data) =>
				{
					// Because we get the last event delayed a little bit, there's a chance the sphere has been removed despite the save having been successful.
					if (_removed)
					{
						parentCallback?.Invoke(0, this);
						return;
					}
					// Only a call that did the marking undoes it. A save that found the sphere
					// already saved leaves the flags alone.
					if (code != HttpStatusCode.OK && !wasAlreadySaved)
					{
						// Save failed, so we're still not saved.
						MainChanges!.IsSaved = false;
						MainChanges!.IsUserSaved = wasAlreadyUserSaved;
						_autosaveTimer.Enabled = true;
					}

					// Update the server collab client re our new save state.
					if (code == HttpStatusCode.OK && IsServer)
					{
						// Tell the client that we're current into this save.
						_conn!.DataVersion = BaseCloudVersion;
						// Clients are told about the save only once the connection has burst.
						if (_conn.HasBurst)
							_conn.WriteMessage(MessageType.Saved, new Pair<bool, string>(true, BaseCloudVersion));
					}
					// User message about a successful save.
					if (code == HttpStatusCode.OK)
						StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Sphere Saved", "The sphere has been saved.");

					// A pending repair survives a failed save and is retried with the next one.
					if (_idSpaceRepairSavePending)
					{
						if (code == HttpStatusCode.OK)
						{
							_idSpaceRepairSavePending = false;
							Trace.WriteLine($"Category id-space repair: sphere {Metadata.Id} — stored copy REPAIRED, save OK.");
						}
						else
							Trace.WriteLine($"Category id-space repair: sphere {Metadata.Id} — save FAILED ({((int)code)}); the stored copy still holds references an older client deletes. The next successful save of this sphere repairs it.");
					}
					// Deliver any completion callback to our parent.
					parentCallback?.Invoke(code, this);
				};
			// Stopping goes through the editing state, which also clears the editing id once the
			// save is OK.
			if (stopEditing)
				_cloudEditingState!.SaveAndStop(saveThoughtsSnapshot, _collaboratedSinceLastSave, _conflictSinceLastSave, _baseThoughts, _baseThoughtsSyncTime, _baseDiscardCounter, requireCloudSave, !wasAlreadyUserSaved, callbackInner);
			else
				SphereDataOperations.Save(Metadata.Id, saveThoughtsSnapshot, _collaboratedSinceLastSave, _conflictSinceLastSave, _baseThoughts, BaseCloudVersion, _baseThoughtsSyncTime, _baseDiscardCounter, null, requireCloudSave, !wasAlreadyUserSaved, callbackInner);
			// Cleared once the request is issued, whatever its result.
			_conflictSinceLastSave = false;
			_collaboratedSinceLastSave = false;
		}

		// Saves without stopping editing.
		internal void SaveBestEffort(bool requireCloudSave, CompletionCallback? callback)
		{
			AttemptSave(false, requireCloudSave, callback);
		}

		// Stop all local timer activity,
		// Set a flag so that timer activity callbacks still running know they shouldn't do anything critical, return immediately
		// If local content has changed, save that first while still attempting to stop editing.
		public void StopNetworkedEditing(CompletionCallback? callback)
		{
			// Runs once no save of this sphere is in flight.
			Action stopSharing = () => {
				// Indicate to any running background threads doing save-type behaviours that they should abort.
				_stoppedDeliberately = true;
				// Dropping the wish arms the stop countdown. The save-and-stop or Stop below
				// cancels it straight away.
				WantToBeMainEditor = false;
				if (_cloudEditingState != null && _cloudEditingState.MainEditor)
				{
					// Unsaved changes are saved and editing is stopped in one request.
					if (!MainChanges!.IsSaved)
					{
						// We have to attempt to stop editing still at this point.
						AttemptSave(true, false, (saveCode, saveData) =>
						{
							StopSharing("StopEditing-AfterSave");
							callback?.Invoke(saveCode, saveData);
						});
					}
					else
					{
						// Has to come before we close connections so that users know we're not supplying collaboration data.
						_cloudEditingState.Stop((stopCode, stopData) =>
						{
							StopSharing("StopEditing");
							callback?.Invoke(stopCode, stopData);
						});
					}
				}
				else if (IsShared)
				{
					// We don't need cloud editing in this state.
					StopSharing("StopEditing-Collaborator");
					// Without the editing role, only the connection needs closing.
					callback?.Invoke(HttpStatusCode.OK, this);
				}
				else
					AttemptSave(false, false, callback);
			};

			// Workaround to stop a race where explicitly triggered saves are being benched due to an automatic save being issued.
			SphereDataOperations.RunWhenCanSave(Metadata.Id, stopSharing);
		}

		private void Share()
		{
			Trace.WriteLine($"★★★ LoadedSphere.Share() CALLED for sphere {Metadata?.Id} ★★★");
			if (_cloudEditingState == null)
			{
				Trace.WriteLine($"★★★ LoadedSphere.Share() - _cloudEditingState is NULL, returning ★★★");
				return;
			}

			// Prevent creation of duplicate servers for the same sphere
			if (_server != null)
			{
				// Share can be reached again by server restarts and replace timers, so an existing
				// server is kept.
				Trace.WriteLine($"★★★ LoadedSphere.Share() - server already exists for sphere {Metadata?.Id}, skipping creation ★★★");
				return;
			}

			// The server uses the editing id and the list servers recorded from the last Start
			// response.
			_server = _cloudEditingState.CreateAttachedCollaborationServer();

			if (_server == null)
				return;

			Trace.WriteLine($"★★★ LoadedSphere subscribing to _server.StatusChange events for sphere {Metadata?.Id} ★★★");
			_server.StatusChange += HandleConnStatusChange;
			List<Pair<string, string>> v4 = new();
			foreach (ListServer server in _cloudEditingState.ListServersV4)
				v4.Add(new Pair<string, string>(server.Location!, server.Ip!));

			List<Pair<string, string>> v6 = new();
			foreach (ListServer server in _cloudEditingState.ListServersV6)
				v6.Add(new Pair<string, string>(server.Location!, server.Ip!));

			_server.Start(v4, v6);
		}

		private void StopSharing(string reason)
		{
			Trace.WriteLine("Stopping all collaboration on sphere (" + reason + ")");
			if (_conn == null && _server == null)
				return;
			// A connection closing because this app ended the session - record the reason so the
			// close handler can report who ended it and why.
			if (_conn != null && ReferenceEquals(_conn, _monitoredConn))
			{
				// Recorded so that NoteConnectionEnd reports the app as the closer.
				_localCloseReason = reason;
				Trace.WriteLine($"[collab-end] sphere {Metadata?.Id} closing its own connection: {reason} via {MonitoringCallSite()}");
			}

			// Save local copies of our connection, then nullify in the local object.
			ClientConn? conn = _conn;
			Server? server = _server;
			_conn = null;
			_server = null;

			// Actually close things (may recursively re-enter).
			if (conn != null)
				conn.Close("");
			server?.Dispose();

			_lastConnCodeNotificationAttempt = null;
			_isServerReady = false;

			// TransactionLog can be there or not there at this point, depending on which side is currently executing.
			if (CollaborationSphere && _transactionLog != null)
				_transactionLog.ReadOnly = ShouldBeReadOnly();

			// No longer hosting, so a later stop countdown uses the short delay.
			if (_cloudEditingState != null)
				_cloudEditingState.HostingCollaboration = false;
		}

		private bool ShouldBeReadOnly()
		{
			if (_workingModeReadOnly)
				return true;
			// Reads fresh metadata, so a change of edit rights is seen. A collaboration sphere
			// without a connection is read-only.
			return RequestingCollaboration || !MetadataManager.Get(Metadata.Id).CanEdit || ((CollaborationSphere) && !IsShared);
		}

		private bool ShouldCloudEditingBeBlocked()
		{
			// Blocked while joining a session, while any picture exists only locally, or when the
			// sphere has no cloud id.
			return RequestingCollaboration || HasOfflineContent || LocalOnly;
		}

		public void AddLink(LoadedSphere other, Vector3 location, bool moveIfExisting, CompletionCallback callback)
		{
			SyncLog("AddLink: ENTER this=" + Metadata.Id + " other=" + other.Metadata.Id
				+ " thisReadOnly=" + ReadOnly + " otherReadOnly=" + other.ReadOnly
				+ " thisIsShared=" + IsShared + " otherLocalOnly=" + other.LocalOnly);

			// Core add-link logic factored out so the deferred-CreateSync path can call it without duplicating.
			Action addLink = () => {
				// Normalises the captured variable, so the other sphere gets the normalised
				// opposite direction.
				location.Normalize();
				if (ReadOnly || other.ReadOnly)
				{
					SyncLog("AddLink: addLink BAIL — readOnly this=" + ReadOnly + " other=" + other.ReadOnly);
					return;
				}

				// When this sphere is shared we wait for the cloud link before recording it, as another machine could be editing the sphere with the link.
				bool waitForLinkToSync = IsShared;
				// Both spheres are updated only on OK; each side is skipped if it has been removed
				// meanwhile.
				CompletionCallback linkAdded = (code, data) =>
				{
					SyncLog("AddLink: linkAdded fired this=" + Metadata.Id + " other=" + other.Metadata.Id
						+ " code=" + code + " thisRemoved=" + _removed + " otherRemoved=" + other._removed);
					if (code != HttpStatusCode.OK)
					{
						callback?.Invoke(code, null);
						return;
					}
					if (!_removed)
					{
						// Pending user changes are committed first, so the link is recorded as its
						// own transaction with a forced remote source.
						EndTransaction();
						Thoughts!.LinkLocationAdd(other.Metadata.Id, Thoughts.CurrentArrangement!.Guid, location, moveIfExisting);
						DescribeOperation("Added Link", null);
						EndTransactionInternal(true);
						SyncLog("AddLink: invoking SaveBestEffort on parent " + Metadata.Id);
						SaveBestEffort(true, null);
					}
					if (!other._removed)
					{
						other.EndTransaction();
						// The other sphere stores the opposite direction and never moves an
						// existing one.
						other.Thoughts!.LinkLocationAdd(Metadata.Id, other.Thoughts.CurrentArrangement!.Guid, -location, false);
						other.DescribeOperation("Added Link", null);
						other.EndTransactionInternal(true);
						SyncLog("AddLink: invoking SaveBestEffort on new sphere " + other.Metadata.Id);
						other.SaveBestEffort(true, null);
					}
					callback?.Invoke(code, other);
				};
				if (waitForLinkToSync)
				{
					SyncLog("AddLink: waitForLinkToSync=true, calling AddLink with linkAdded callback");
					SphereMetadataOperations.AddLink(Metadata.Id, other.Metadata.Id, linkAdded);
				}
				else
				{
					SyncLog("AddLink: waitForLinkToSync=false, calling AddLink and synthesising linkAdded(OK)");
					// Serialise anyway.
					SphereMetadataOperations.AddLink(Metadata.Id, other.Metadata.Id);
					// The cloud call still goes out, but the local link is recorded at once as if
					// it had succeeded.
					linkAdded.Invoke(HttpStatusCode.OK, null);
				}
			}; // end local function addLink

			// Fast path: the other sphere has a cloud id, or this sphere isn't shared. The link is recorded on the
			// cloud in the background, but we don't block the caller's save on it.
			if (!other.LocalOnly || !IsShared)
			{
				SyncLog("AddLink: taking FAST path (otherLocalOnly=" + other.LocalOnly + " thisIsShared=" + IsShared + ")");
				addLink();
				// If other is local-only, kick off CreateSync in the background so the cloud side catches up.
				// When the cloud id arrives, save the local copy so the merged state reaches disk - and only then
				// send the remote LinkAdd, so the link can't overtake the sphere data it references.
				if (other.LocalOnly)
				{
					SyncLog("AddLink: starting deferred CreateSync for " + other.Metadata.Id);
					SphereMetadataOperations.CreateSync(other.Metadata.Id, (createCode, createData) =>
					{
						SyncLog("AddLink: deferred CreateSync for " + other.Metadata.Id + " returned " + createCode + ", LocalOnly=" + other.LocalOnly);
						// The other sphere's data is saved, and the link sent, only after it has a
						// cloud id. A failed CreateSync adds nothing here.
						if (!other.LocalOnly && !other._removed)
						{
							other.SaveBestEffort(true, null);
							SyncLog("AddLink: deferred AddLinkSync trigger for " + Metadata.Id + " <-> " + other.Metadata.Id);
							SphereMetadataOperations.AddLink(Metadata.Id, other.Metadata.Id);
						}
					});
				}
				return;
			}

			// Otherwise the other sphere only exists locally and this sphere is shared - so the link would
			// never reach the other collaboration peer. Push the CreateSync first.
			SyncLog("AddLink: taking SYNC-FIRST path (otherLocalOnly=true && thisIsShared=true)");
			SphereMetadataOperations.CreateSync(other.Metadata.Id, (createCode, createData) =>
			{
				// If the sync failed to give other a cloud id, LocalOnly is still true, which disables addLink properly.
				if (!other.LocalOnly)
					addLink();
				else
					callback?.Invoke(createCode, null);
			});
		}

		// Sets up our side of the link in memory, but it's "global" - that is, applies to all network directions.
		private void TryActivateNetworkLink(string sphereID)
		{
			// FirstOrDefault over the set yields a default pair with a null Value when nothing
			// matches.
			KeyValuePair<string, LoadedSphere> other = Set.FirstOrDefault(o => o.Value.Metadata.Id == sphereID)!;
			// If we don't have a copy of the sphere, have to return for now.
			if (other.Value != null && !Links.Exists(o => o.Other == other.Value))
				ActivateNetworkLink(other.Value);
		}

		// Sets up our side of the link in memory, but it's "global" - that is, applies to all network directions.
		public Link ActivateNetworkLink(LoadedSphere other)
		{
			bool created = false;
			// Network links are the ones without a location.
			Link? link = Links.FirstOrDefault(o => o.Location == null && o.Other == other);
			if (link == null)
			{
				link = new Link(other, null);
				Links.Add(link);
				created = true;
			}

			// Any link back from the other sphere counts, with or without a location.
			Link? link2 = other.Links.FirstOrDefault(o => o.Other == this);
			if (link2 == null)
			{
				link2 = new Link(this, null);
				other.Links.Add(link2);
				created = true;
			}

			// Events fire for both sides when either side was created.
			if (created)
			{
				LinkStateChanged?.Invoke(this, new LinkStateEventArgs(true, link));
				other.LinkStateChanged?.Invoke(other, new LinkStateEventArgs(true, link2));
			}

			return link;
		}

		public Link ActivateLink(string link)
		{
			KeyValuePair<string, LoadedSphere> other = Set.FirstOrDefault(o => o.Value.Metadata.Id == link)!;
			if (other.Value == null)
				throw new InvalidOperationException("Attempted to activate link to sphere which isn't loaded.");
			// Only two-way links are activated. This sphere's own location may still be missing.
			if (!other.Value.Thoughts!.LinkLocations.Exists(o => o.Id == Metadata.Id))
				throw new InvalidOperationException("Attempted to activate one-way link to sphere.");
			LinkLocation? myLocation = Thoughts!.LinkLocations.Find(o => o.Id == link); // may be null
			LinkLocation otherLocation = other.Value.Thoughts.LinkLocations.Find(o => o.Id == Metadata.Id)!; // can't be null because we checked it above
			bool created = false;
			Link? myLink = Links.FirstOrDefault(o => o.Location == myLocation);
			if (myLink == null)
			{
				myLink = new Link(other.Value, myLocation);
				Links.Add(myLink);
				created = true;
			}

			Link? otherLink = other.Value.Links.FirstOrDefault(o => o.Other == this);
			if (otherLink == null)
			{
				otherLink = new Link(this, otherLocation);
				other.Value.Links.Add(otherLink);
				created = true;
			}

			if (created)
			{
				LinkStateChanged?.Invoke(this, new LinkStateEventArgs(true, myLink));
				other.Value.LinkStateChanged?.Invoke(other.Value, new LinkStateEventArgs(true, otherLink));
			}
			return myLink;
		}

		public void RemoveLink(LoadedSphere other)
		{
			// Removes the cloud link, then drops locations on both spheres that their
			// linked-sphere lists no longer contain.
			SphereMetadataOperations.RemoveLink(Metadata.Id, other.Metadata.Id);
			// It might have been us or the other where the link failed to remove -
			// we don't want the LinkedSpheres list to override the data associated
			// with this link if it continues to exist after a failure.
			if (!_removed)
				RemoveLocationsForMissingLinks();
			if (!other._removed)
				other.RemoveLocationsForMissingLinks();
		}

		public void DeactivateLink(string otherSphere)
		{
			KeyValuePair<string, LoadedSphere> other = Set.FirstOrDefault(o => o.Value.Metadata.Id == otherSphere)!;
			if (other.Value == null)
				throw new InvalidOperationException("Attempted to deactivate link to sphere which isn't loaded.");
			DeactivateLink(other.Value);
		}

		private void DeactivateLink(LoadedSphere other)
		{
			Link? myLink = Links.Find(o => o.Other == other);
			Link? otherLink = other.Links.Find(o => o.Other == this);
			// A link held on only one side throws. A link held on neither side is a no-op.
			if (myLink == null && otherLink != null)
				throw new InvalidOperationException("This sphere is not linked to the sphere to remove.");
			if (myLink != null && otherLink == null)
				throw new InvalidOperationException("The other sphere is not linked to us. A one-way link has occurred somehow.");
			if (myLink == null)
				return;

			Links.Remove(myLink);
			other.Links.Remove(otherLink!);

			LinkStateChanged?.Invoke(this, new LinkStateEventArgs(false, myLink));
			other.LinkStateChanged?.Invoke(other, new LinkStateEventArgs(false, otherLink!));
		}

		// Sends message to other users editing sphere.
		public void SendUserMessage(string message)
		{
			_conn?.WriteMessage(MessageType.UserMessage, message);
		}

		// Operations - operations sent out to other users to make it obvious what is being edited,
		// since we can't otherwise edit a sphere with other people.
		public void DescribeOperation(string description, List<Pair<Guid, /* Target ID */ Guid /* Target ID 2 */>>? targets)
		{
			// Repeating the current description sends nothing.
			if (_currentOperationDescription == description) // Not interesting even if technically wrong.
				return;
			if (ReadOnly)
				return;

			// A new description is combined with one still in progress. Move Thorts then Delete
			// Thorts keeps Delete Thorts. Add Category then Reordered Category Set stays Add
			// Category. Reordered Category Set after anything else stays as it is. Most other
			// pairs become Multiple Changes.
			if (!string.IsNullOrEmpty(_currentOperationDescription) && !string.IsNullOrEmpty(description))
			{
				// Merge identified operations which sync on a shared thing.
				switch (description)
				{
					case "Delete Thorts":
					case "Delete Meltetix":
					case "Delete Meltetix Group":
						if (_currentOperationDescription == "Move Thorts" || _currentOperationDescription == "Move Meltetix Group" || _currentOperationDescription == "Change Hierarchy Order")
							break;
						description = "Multiple Changes";
						break;
					case "Delete Category":
						if (_currentOperationDescription == "Move Category")
							break;
						description = "Multiple Changes";
						break;
					case "Reordered Category Set":
						if (_currentOperationDescription == "Add Category")
							description = "Add Category";
						break;
					case "Reordered Path Type":
						if (_currentOperationDescription == "Add Path Type")
							description = "Add Path Type";
						break;
					default:
						description = "Multiple Changes";
						break;
				}
			}
			_currentOperationDescription = description;

			if (Users != null)
			{
				// Users[1] is treated throughout as this user's own entry.
				Users[1].CurrentOperation = description;
				_conn!.WriteMessage(MessageType.OperationChange, new Pair<string, List<Pair<Guid, Guid>>?>(description, targets != null ? new List<Pair<Guid, Guid>>(targets) : null));
			}
		}

		// Ends the current user operation.
		public void EndTransaction()
		{
			EndTransactionInternal(false);
		}

		private TransactionLogEntry? EndTransactionInternal(bool forceRemote)
		{
			TransactionLogEntry? currentTransaction;
			// Only a transaction with pending changes is collected. Otherwise an empty entry is
			// used and dropped below.
			if (MainChanges!.IsTransactionChanged || DeletedChanges!.IsTransactionChanged)
			{
				// Collect the pending changes into a transaction.
				currentTransaction = ChangeTracker.GetTransaction(MainChanges!, DeletedChanges!);
				// Writing after an undo, with nothing unconfirmed, makes the new entry branch from
				// the current position.
				if (_transactionLog!.Position != _transactionLog.Log.Count && _transactionLog!.UnconfirmedLog.Count == 0)
					currentTransaction.BranchAt = _transactionLog.InitialPosition + _transactionLog.Position;
				currentTransaction.DescriptiveText = _currentOperationDescription;
				MainChanges!.ClearChangesets();
				DeletedChanges!.ClearChangesets();

				MainChanges!.NotifyThoughtMove = false;
			}
			else
				currentTransaction = new TransactionLogEntry();
			// A forced remote source is the negated log id, or -1 when the id is 0.
			if (forceRemote)
				currentTransaction.Source = (_transactionLog!.Id != 0) ? -_transactionLog.Id : -1;
			if (currentTransaction.ChangeSet.Count != 0)
			{
				// Once collaborating, the entry goes to the connection instead of straight into
				// the log.
				if (_conn != null && _conn.Authenticated && (_conn.Bursting || _conn.HasBurst))
				{
					// Collaborating - the transaction goes through the connection.
					_conn.WriteMessage(MessageType.Transaction, currentTransaction);
				}
				else
				{
					// Non-collaborative mode or collaboration not yet established.
					_transactionLog!.Add(currentTransaction, true, false);
				}
				_currentOperationDescription = ""; // Transaction has completed.
				if (Users != null)
					Users[1].CurrentOperation = "";
			}
			else
			{
				// Nothing changed: the described operation is cleared and null is returned.
				DescribeOperation("", null);
				currentTransaction = null;
			}
			// Always notify - undo/redo state can change even when there is no transaction.
			EndedTransactionOrUndoRedoChange?.Invoke(this, EventArgs.Empty);
			return currentTransaction;
		}
		public event EventHandler<EventArgs>? EndedTransactionOrUndoRedoChange;

		// Skips straight to committed transaction, rather than messing with the transaction log.
		public bool UndoTransaction(CompletionCallback? callback)
		{
			// Pending edits are committed first, so they can be undone.
			EndTransaction();
			TransactionLogEntry? undo = GetUndo();
			if (undo == null)
			{
				if (callback != null) callback(HttpStatusCode.BadRequest, null);
				return false;
			}
			// Marked undone before reversing. The reversal, described as Undo, becomes the new
			// entry.
			undo.Undone = true;
			_transactionLog!.Reverse(undo);
			DescribeOperation("Undo", null);
			// A null result means the undo changed nothing; the entry is flagged so that redo
			// skips the reversal. Otherwise before and after are swapped for arrangement and
			// category set.
			TransactionLogEntry? reversed = EndTransactionInternal(false);
			// We allow for the possibility the undo() above removed the links we previously added.
			// In this case the code wouldn't be able to set CurrentArrangement/CurrentCategorySet on reversed.
			if (reversed != null)
			{
				if (undo.CurrentArrangement.HasValue)
					reversed.CurrentArrangement = new(undo.CurrentArrangement.Value.After, undo.CurrentArrangement.Value.Before);
				if (undo.CurrentCategorySet.HasValue)
					reversed.CurrentCategorySet = new(undo.CurrentCategorySet.Value.After, undo.CurrentCategorySet.Value.Before);
			}
			else
				undo.UndoneWithoutChange = true;
			callback?.Invoke(HttpStatusCode.OK, null);
			return true;
		}

		public bool RedoTransaction(CompletionCallback? callback)
		{
			EndTransaction();
			TransactionLogEntry? redo = GetRedo();
			if (redo == null)
			{
				if (callback != null) callback(HttpStatusCode.BadRequest, null);
				return false;
			}
			// This is always the unconfirmed log item we touched - it might get committed later on.
			redo.Undone = false;
			// An undo that changed nothing is redone by clearing its flag only.
			if (!redo.UndoneWithoutChange)
			{
				// We do a Reverse operation on an Undo item.
				// This doesn't just assume that the last item in the log buffer is the undo required.
				// There may also be further unconfirmed items on the end of the log which we have to add to the stack, so it searches backwards.
				TransactionLogEntry? undo = null;
				if (_transactionLog!.UnconfirmedLog.Count != 0)
				{
					for (int index = _transactionLog.UnconfirmedLog.Count - 1; index >= 0; index--)
					{
						// Source 0 or this log's id marks this user's own entries; others' entries
						// are skipped.
						if (_transactionLog.UnconfirmedLog[index].Source == 0 || _transactionLog.UnconfirmedLog[index].Source == _transactionLog.Id)
						{
							if (!_transactionLog.UnconfirmedLog[index].Undone && _transactionLog.UnconfirmedLog[index].DescriptiveText == "Undo")
							{
								undo = _transactionLog.UnconfirmedLog[index];
								break;
							}
						}
					}
				}
				// The committed log is searched only when no undo was found among the unconfirmed
				// entries.
				if (undo == null && _transactionLog!.Position > 0)
				{
					for (int index = _transactionLog.Position - 1; index >= 0; index--)
					{
						if (_transactionLog.Log[index].Source == 0 || _transactionLog.Log[index].Source == _transactionLog.Id)
						{
							if (!_transactionLog.Log[index].Undone && _transactionLog.Log[index].DescriptiveText == "Undo")
							{
								undo = _transactionLog.Log[index];
								break;
							}
						}
					}
				}
				// The undo is gone from the log but not blocked from being a redo, the sphere may have gotten saved and reloaded.
				if (undo == null)
				{
					callback?.Invoke(HttpStatusCode.BadRequest, null);
					return false;
				}
				// We need to do the same behaviours as we do with Undo above.
				undo.Undone = true;
				_transactionLog.Reverse(undo);
				DescribeOperation("Redo", null);
				// We might have no change in redo between undo and redo actions - this happens when moving between branches in the transaction log,
				// so we don't report an event at that stage, but we should note that conditionally.
				TransactionLogEntry? reversedExtra = EndTransactionInternal(false);
				if (reversedExtra == null)
					undo.UndoneWithoutChange = true;
			}
			else
			{
				// Same story as above.
				redo.UndoneWithoutChange = false;
				// Entry change only.
				EndedTransactionOrUndoRedoChange?.Invoke(this, EventArgs.Empty);
			}
			callback?.Invoke(HttpStatusCode.OK, null);
			return true;
		}

		public TransactionLogEntry? GetUndo()
		{
			// We do a simple reverse mapping to work out what the last availabe item in the log
			// is to undo. Some cases need special handling:
			// Undo: Record as well so it can be undone.
			// Redo: Immediately marked as undone so doesn't get detected.
			// We also need to special case the local in-flight change.
			if (MainChanges!.IsTransactionChanged || DeletedChanges!.IsTransactionChanged)
			{
				// Uncommitted in-flight changes are undone first. They are returned as an entry
				// that isn't in any log.
				TransactionLogEntry? local = ChangeTracker.GetTransaction(MainChanges, DeletedChanges);
				if (local.ChangeSet.Count > 0)
				{
					local.DescriptiveText = _currentOperationDescription;
					return local;
				}
			}
			// The newest own entry that is not undone and is not itself an undo or redo wins.
			// Unconfirmed entries come before committed ones.
			if (_transactionLog!.UnconfirmedLog.Count != 0)
			{
				// We check the unconfirmed log before the committed log.
				for (int index = _transactionLog.UnconfirmedLog.Count - 1; index >= 0; index--)
				{
					if (_transactionLog.UnconfirmedLog[index].Source == 0 || _transactionLog.UnconfirmedLog[index].Source == _transactionLog.Id)
					{
						if (!_transactionLog.UnconfirmedLog[index].Undone && _transactionLog.UnconfirmedLog[index].DescriptiveText != "Undo" && _transactionLog.UnconfirmedLog[index].DescriptiveText != "Redo")
						{
							return _transactionLog.UnconfirmedLog[index];
						}
					}
				}
			}
			if (_transactionLog.Position > 0) // It's an index so silly to run this loop with 0.
			{
				for (int index = _transactionLog.Position - 1; index >= 0; index--)
				{
					if (_transactionLog.Log[index].Source == 0 || _transactionLog.Log[index].Source == _transactionLog.Id)
					{
						if (!_transactionLog.Log[index].Undone && _transactionLog.Log[index].DescriptiveText != "Undo" && _transactionLog.Log[index].DescriptiveText != "Redo")
							return _transactionLog.Log[index];
					}
				}
			}
			return null;
		}

		public TransactionLogEntry? GetRedo()
		{
			// For this case we simply reverse the order and search only the one log.
			// Redo: Record as well so it can be redone further.
			// Undo: Immediately mark as not undone.
			if (MainChanges!.IsTransactionChanged || DeletedChanges!.IsTransactionChanged)
			{
				// We don't do redo otherwise.
				return null;
			}
			// Walking back, each run of undone entries is followed to its oldest member, which is
			// returned at the first entry still applied. Example: A applied, B undone, C undone
			// gives B. RedoBlocked entries and undo/redo entries are passed over.
			TransactionLogEntry? bestUnconfirmed = null;
			if (_transactionLog!.UnconfirmedLog.Count != 0)
			{
				// We have to check unconfirmed before the transaction log.
				for (int index = _transactionLog.UnconfirmedLog.Count - 1; index >= 0; index--)
				{
					if (_transactionLog.UnconfirmedLog[index].Source == 0 || _transactionLog.UnconfirmedLog[index].Source == _transactionLog.Id)
					{
						if (_transactionLog.UnconfirmedLog[index].DescriptiveText != "Undo" && _transactionLog.UnconfirmedLog[index].DescriptiveText != "Redo" && !_transactionLog.UnconfirmedLog[index].RedoBlocked)
						{
							if (_transactionLog.UnconfirmedLog[index].Undone)
								bestUnconfirmed = _transactionLog.UnconfirmedLog[index];
							else
								return bestUnconfirmed;
						}
					}
				}
			}
			// The candidate from the unconfirmed log carries over into the committed-log search.
			if (_transactionLog.Position > 0)
			{
				// Position number can be one above the last element in the list, since it's the true end of the list.
				for (int index = _transactionLog.Position - 1; index >= 0; index--)
				{
					if (_transactionLog.Log[index].Source == 0 || _transactionLog.Log[index].Source == _transactionLog.Id)
					{
						if (_transactionLog.Log[index].DescriptiveText != "Undo" && _transactionLog.Log[index].DescriptiveText != "Redo" && !_transactionLog.Log[index].RedoBlocked)
						{
							if (_transactionLog.Log[index].Undone)
								bestUnconfirmed = _transactionLog.Log[index];
							else
								return bestUnconfirmed;
						}
					}
				}
			}
			return bestUnconfirmed;
		}

		////////////////////////////////////////////////////////////////

		private void HandleTransactionLogAfter(object? sender, TransactionLogOperationEventArgs e)
		{
			if (e.NewEntry != null)
			{
				// Indicate back to us that network sphere was changed by a different party.
				// Save to get updated in the cloud.
				// We don't care if we don't save, it's just an update for other users.
				if (e.NewEntry.ChangeSet.Exists(o => o.Type == TransactionLogEntryType.NetworkSphereChanged) &&
					e.NewEntry.Source < -1 && e.NewEntry.Source != -_transactionLog!.Id && IsServer)
				{
					// The host saves when a network sphere change arrives with a source below -1
					// that isn't its own negated id.
					SaveBestEffort(true, null);
				}
			}
		}

		private void HandleCloudEditingStart(object? sender, EventArgs e)
		{
			// Starts the per-session count of thorts given text.
			_editingStartTime = NetTime.Now;
			_editingMeltetixAddTextCount = 0;
			EditingStart?.Invoke(this, e);
		}

		private void HandleCloudEditingStop(object? sender, EventArgs e)
		{
			Trace.WriteLine("Cloud editing stop event, stopping sharing.");
			StopSharing("CloudEditingStopped");
			// The count is reset after the event, so handlers read the finished session's total.
			EditingStop?.Invoke(this, new EditingStopEventArgs(_editingStartTime, _editingMeltetixAddTextCount));
			_editingMeltetixAddTextCount = 0;
		}

		private void HandleCloudEditingError(object? sender, EditErrorEventArgs e)
		{
			Trace.WriteLine("Cloud editing error event, stopping sharing.");
			StopSharing("CloudEditingError");
			EditError?.Invoke(this, e);
		}

		// ----------------------------------------------------------------------------------------
		// Connection status changes.
		public static event EventHandler<CollaborationEndedEventArgs>? CollaborationEnded;

		// Raised when a sphere looks permanently stuck after its collaboration connection ended:
		// it stays read-only while nothing is recovering it. The host decides what to do.
		public static event EventHandler<CollaborationStuckEventArgs>? CollaborationStuck;

		/// <summary>
		/// Starts a fresh record; the start time and any earlier app close reason are reset.
		/// </summary>
		private void BeginConnectionMonitoring(TsConn conn)
		{
			_monitoredConn = conn;
			_monitoredConnSinceUtc = DateTime.UtcNow;
			_localCloseReason = null;
		}

		// Work out (and remember) why a monitored connection ended. The monitored connection is
		// cleared in every case.
		private CollaborationEndedEventArgs? NoteConnectionEnd(ConnStatusEventArgs e)
		{
			// Only the end of the watched connection counts. Later events for it return null
			// because it is cleared below.
			if ((e.Change != ConnStatusChange.Disconnected && e.Change != ConnStatusChange.Error)
				|| e.Conn == null || !ReferenceEquals(e.Conn, _monitoredConn))
				return null;

			string? localReason = _localCloseReason;
			CollaborationEndedEventArgs args = new CollaborationEndedEventArgs
			{
				SphereId = Metadata?.Id,
				Role = CollaborationSphere ? "Joiner" : "Host",
				Seconds = (DateTime.UtcNow - _monitoredConnSinceUtc).TotalSeconds,
				CloudSphereId = MonitoringCloudId(),
				OtherUsers = CountOtherUsers(e.Conn as ClientConn),
			};
			// A reason recorded by StopSharing means this app closed the connection. Otherwise the
			// message text is classified.
			if (localReason != null)
			{
				args.Closer = "App";
				args.Reason = localReason;
			}
			else
				ClassifyConnectionEnd(e, out args.Closer, out args.Reason);

			_monitoredConn = null;
			_localCloseReason = null;
			Trace.WriteLine($"[collab-end] sphere {args.SphereId} {args.Role} connection ended by {args.Closer} ({args.Reason}) after {args.Seconds.ToString("F1", CultureInfo.InvariantCulture)} s, {args.OtherUsers} other user(s); message '{e.Message}'");
			return args;
		}

		// Publish the end details for host-side monitoring (on the main thread, so the state
		// description is accurate), and watch what happens next.
		private void ReportConnectionEnd(CollaborationEndedEventArgs args)
		{
			// The host closing its own collaboration session with nobody else in it is routine - it
			// goes in the trace for debugging, but isn't reported.
			bool routine = args.Role == "Host" && args.Closer == "App" && args.OtherUsers <= 0;
			// The state is described on the InvokeDelegate context, after the status change has
			// been handled.
			MetadataManager.InvokeDelegate(() =>
			{
				try
				{
					args.StateAfter = DescribeCollaborationState();
					Trace.WriteLine($"[collab-end] sphere {args.SphereId} state after: {args.StateAfter}");
					if (!routine)
						CollaborationEnded?.Invoke(this, args);
				}
				catch (Exception ex) { Trace.WriteLine("[collab-monitor] reporting a connection end failed: " + ex.Message); }
			});
			// The joiner is the side that can silently get stuck - it usually recovers moments after a
			// connection end, so whether it is stuck is judged some time afterwards.
			if (args.Role == "Joiner")
				ScheduleStuckCheck(0, args);
		}

		private void ScheduleStuckCheck(int attempt, CollaborationEndedEventArgs ended)
		{
			// At most three checks. Each delay counts from the previous check, so the checks fall
			// 30, 120 and 330 s after the end.
			if (attempt >= StuckCheckDelaysMs.Length)
				return;

			Timer timer = new Timer(StuckCheckDelaysMs[attempt]) { AutoReset = false };
			timer.Elapsed += (sender, e) =>
			{
				// Each timer disposes itself and is not kept in a field.
				timer.Dispose();
				MetadataManager.InvokeDelegate(() =>
				{
					try
					{
						CheckStuck(attempt, ended);
					}
					catch (Exception ex)
					{
						Trace.WriteLine("[collab-monitor] stuck check failed: " + ex.Message);
					}
				});
			};
			timer.Enabled = true;
		}

		private void CheckStuck(int attempt, CollaborationEndedEventArgs ended)
		{
			// The sphere may have been replaced by a reloaded copy in the meantime.
			LoadedSphere? current = this;
			// If this copy was removed or isn't in the main set, the current main-set copy is
			// checked instead.
			if (_removed || Set != MainSet)
				current = MainSet.ContainsKey(Metadata.Id) ? MainSet[Metadata.Id] : null;
			if (current == null)
				return;

			if (!current.LooksStuck(out bool recovering, out string? kind))
			{
				Trace.WriteLine("[collab-check] sphere " + Metadata.Id + " " + (recovering ? "still recovering" : "fine") + " " + (StuckCheckDelaysMs[attempt] / 1000) + " s after its connection ended; state " + current.DescribeCollaborationState());
				// A sphere that is fine ends the checks. Only one still recovering is checked
				// again.
				if (recovering)
					ScheduleStuckCheck(attempt + 1, ended);
				return;
			}

			CollaborationStuckEventArgs args = new CollaborationStuckEventArgs
			{
				Sphere = current,
				SphereId = Metadata.Id,
				Kind = kind,
				Replaced = !ReferenceEquals(current, this),
				SecondsSinceEnd = StuckCheckDelaysMs[attempt] / 1000,
				Ended = ended,
				StateNow = current.DescribeCollaborationState(),
			};
			Trace.WriteLine("[collab-stuck] sphere " + args.SphereId + " " + kind + " " + args.SecondsSinceEnd + " s after its connection ended (" + ended.Closer + ": " + ended.Reason + ")" + (args.Replaced ? ", replaced since" : "") + "; state " + args.StateNow);
			CollaborationStuck?.Invoke(this, args);
		}

		private bool LooksStuck(out bool recovering, out string? kind)
		{
			kind = null;
			// Any pending rejoin, reload, recovery or start counts as recovering.
			recovering = RequestingCollaboration || _rejoinInProgress
				|| (_strandedRejoinTimer != null && _strandedRejoinTimer.Enabled)
				|| (_connectionRecoveryTimer != null && _connectionRecoveryTimer.Enabled)
				|| _collaborationReplaceTimer.Enabled || _collaborationReplaceLocalTimer.Enabled
				|| (_cloudEditingState != null && _cloudEditingState.StartingEditing);
			if (recovering || !ReadOnly)
				return false;

			ISphereMetadataProvider? metadata = MetadataManager.Get(Metadata.Id);
			// Being read-only for a plain reason (no edit rights, working mode, archived) is not
			// counted as stuck.
			if (metadata == null || !metadata.CanEdit || _workingModeReadOnly || Metadata.Archived)
				return false;

			if (CollaborationSphere && _conn == null)
			{
				kind = _stoppedDeliberately ? "JoinerStopped" : "JoinerDisconnected";
				return true;
			}
			if (!CollaborationSphere && _conn == null && _server == null && (_cloudEditingState == null || !_cloudEditingState.MainEditor))
			{
				kind = "ReadOnlyNotEditing";
				return true;
			}
			return false;
		}

		public string DescribeCollaborationState()
		{
			try
			{
				ISphereMetadataProvider? metadata = MetadataManager.Get(Metadata.Id);
				return "ro=" + Flag(ReadOnly)
					+ ",collab=" + Flag(CollaborationSphere)
					+ ",conn=" + Flag(_conn != null)
					+ ",srv=" + Flag(_server != null)
					+ ",req=" + Flag(RequestingCollaboration)
					+ ",rejoin=" + Flag(_rejoinInProgress)
					+ ",rejoinT=" + Flag(_strandedRejoinTimer != null && _strandedRejoinTimer.Enabled)
					+ ",recovT=" + Flag(_connectionRecoveryTimer != null && _connectionRecoveryTimer.Enabled)
					+ ",replT=" + Flag(_collaborationReplaceTimer.Enabled || _collaborationReplaceLocalTimer.Enabled)
					+ ",stopped=" + Flag(_stoppedDeliberately)
					+ ",removed=" + Flag(_removed)
					+ ",editor=" + Flag(_cloudEditingState != null && _cloudEditingState.MainEditor)
					+ ",starting=" + Flag(_cloudEditingState != null && _cloudEditingState.StartingEditing)
					+ ",want=" + Flag(WantToBeMainEditor)
					+ ",canEdit=" + Flag(metadata != null && metadata.CanEdit)
					+ ",modeRO=" + Flag(_workingModeReadOnly);
			}
			catch (Exception)
			{
				return "?";
			}
		}

		private static string Flag(bool value)
		{
			return value ? "1" : "0";
		}

		private long MonitoringCloudId()
		{
			try
			{
				return MetadataManager.GetCloudIdFromSphereId(Metadata.Id);
			}
			catch (Exception)
			{
				return 0;
			}
		}

		// Users other than ourselves on a connection, or -1 when unknown.
		private static int CountOtherUsers(ClientConn? conn)
		{
			try
			{
				List<ClientInfo>? clients = conn?.ClientList;
				// Two entries are not counted as other users. Example: 3 entries give 1, and fewer
				// than 2 give 0. No list gives -1.
				return clients == null ? -1 : Math.Max(0, clients.Count - 2);
			}
			catch (Exception)
			{
				return -1;
			}
		}

		private static void ClassifyConnectionEnd(ConnStatusEventArgs e, out string closer, out string reason)
		{
			string message = (e.Message ?? "").ToLowerInvariant();
			// Any Disconnected counts as a peer close. Only errors are classified by their message
			// text, in this order.
			if (e.Change == ConnStatusChange.Disconnected || message.Contains("peer terminated cleanly"))
			{
				closer = "Peer";
				reason = "Closed";
				return;
			}
			if (message.Contains("stopped editing"))
			{
				closer = "Peer";
				reason = "StoppedEditing";
				return;
			}
			if (message.Contains("timed out") || message.Contains("ping timeout"))
			{
				closer = "Link";
				reason = "PingTimeout";
				return;
			}
			if (message.Contains("too slow") || message.Contains("maximum time"))
			{
				closer = "Link";
				reason = "TooSlow";
				return;
			}
			if (message.Contains("not compatible"))
			{
				closer = "Link";
				reason = "Incompatible";
				return;
			}
			closer = "Link";
			reason = "Error";
		}

		// The methods that led to the current call, for the trace.
		private static string MonitoringCallSite()
		{
			try
			{
				// Skips this method and its caller, so the list starts at StopSharing's caller. At
				// most 8 names are listed.
				StackFrame[]? frames = new StackTrace(2, false).GetFrames();
				if (frames == null)
					return "?";
				List<string> names = new List<string>();
				foreach (StackFrame frame in frames)
				{
					System.Reflection.MethodBase? method = frame.GetMethod();
					if (method == null)
						continue;
					names.Add((method.DeclaringType != null ? method.DeclaringType.Name + "." : "") + method.Name);
					if (names.Count == 8)
						break;
				}
				return string.Join(" < ", names);
			}
			catch (Exception)
			{
				return "?";
			}
		}

		private void HandleConnStatusChange(object? sender, ConnStatusEventArgs e)
		{
			Trace.WriteLine($"★★★ LoadedSphere.HandleConnStatusChange CALLED ★★★ Change: {e?.Change}, Sender: {sender?.GetType().Name}, SphereId: {Metadata?.Id}");
			CollaborationEndedEventArgs? ended = null;
			try
			{
				// Noted before handling, because handling can close or replace the watched
				// connection.
				ended = NoteConnectionEnd(e!);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("[collab-monitor] noting a connection end failed: " + ex.Message);
			}

			Trace.WriteLine($"DEBUG: LoadedSphere.HandleConnStatusChange - processing event: {e!.Change}, Message: {e.Message}");
			try
			{
				switch (e.Change)
				{
					case ConnStatusChange.Connected:
						HandleConnectionEstablished(e);
						break;
					case ConnStatusChange.Disconnected:
					case ConnStatusChange.Error:
						HandleConnectionLost(e);
						break;
					case ConnStatusChange.Listed:
					case ConnStatusChange.Delisted:
						HandleListingChange(e);
						break;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"Exception in HandleConnStatusChange: {ex}");
				Trace.WriteLine("DEBUG: LoadedSphere.HandleConnStatusChange - exception occurred, still firing event: " + ex.Message);
			}

			if (ended != null)
			{
				try
				{
					ReportConnectionEnd(ended);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("[collab-monitor] reporting a connection end failed: " + ex.Message);
				}
			}

			Trace.WriteLine($"DEBUG: LoadedSphere.HandleConnStatusChange - firing ConnStatusChanged event: {e.Change}, Message: {e.Message}");
			// Raised even when handling threw.
			ConnStatusChanged?.Invoke(this, e);
		}

		private void HandleConnectionEstablished(ConnStatusEventArgs e)
		{
			// A successful connection restores the full recovery budget.
			if (_connectionRecoveryCount > 0)
				_connectionRecoveryCount = 0;

			// With no connection in the event, a loopback client to the hosted server is created.
			// Otherwise the given connection is authenticated.
			if (e.Conn == null)
				CreateNewConnection();
			else
				AuthenticateConnection(e.Conn);
		}

		// Connect our own client to the collaboration server we host.
		private void CreateNewConnection()
		{
			_conn = new ClientConn(MeltetixIoTaskScheduler.TaskFactory, MetadataManager.InvokeDelegate, _server!.BurstPassword, _server.TlsCertificate, false,
				(thoughts, toCloud) => MetadataManager.MapThoughts(thoughts, Metadata.Id, toCloud),
				(tle, toCloud) => MetadataManager.MapTle(tle, Metadata.Id, toCloud),
				(guid, toCloud) => MetadataManager.MapCatGuid(Metadata.Id, MetadataManager.GetCloudIdFromSphereId(Metadata.Id), toCloud, guid));
			BeginConnectionMonitoring(_conn);
			// The client starts from this sphere's base version and transaction log.
			_conn.SetStarter(BaseCloudVersion, _transactionLog);
			Trace.WriteLine("★★★ LoadedSphere subscribing to _conn.StatusChange events for sphere " + Metadata?.Id + " ★★★");
			_conn.StatusChange += HandleConnStatusChange;
			_conn.SharingEvent += HandleSharingEvent;
			_conn.InitializeConnection(IPAddress.Loopback, _server.TcpPort);
		}

		private void AuthenticateConnection(TsConn conn)
		{
			((ClientConn)conn).Authenticate();
		}

		public void RejoinCollaboration(string reason)
		{
			// Only a main-set joiner that isn't connected, isn't rejoining and wasn't stopped
			// deliberately rejoins.
			if (!CollaborationSphere || IsShared || _removed || _rejoinInProgress || _stoppedDeliberately || Set != MainSet)
				return;

			_rejoinInProgress = true;
			_strandedRejoinTimer?.Dispose();
			_strandedRejoinTimer = null;
			Trace.WriteLine("[collab-rejoin] sphere " + Metadata.Id + " rejoining its collaboration session: " + reason);
			if (_transactionLog != null)
				_transactionLog.ReadOnly = true;
			StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Reconnecting", "Reconnecting to the collaboration session...");

			EventHandler<SphereRemoveEventArgs>? removedHandler = null;
			// The handler removes itself on first use. The reloaded replacement then asks to edit,
			// which leads to a new join.
			removedHandler = (sender, e) =>
			{
				Removed -= removedHandler;
				if (e.Replacement != null)
					e.Replacement.WantToBeMainEditor = true;
			};
			Removed += removedHandler;
			// This is a download reload. On success, Initialise replaces this sphere, so nothing
			// more happens here.
			LoadInternal(Metadata.Id, true, null, (code, data) =>
			{
				if (code == HttpStatusCode.OK || _removed)
					return;
				Trace.WriteLine("[collab-rejoin] sphere " + Metadata.Id + " reload for rejoin failed (" + code + "); will retry");
				Removed -= removedHandler;
				_rejoinInProgress = false;
				ScheduleStrandedRejoin();
			});
		}

		// A joiner whose connection ended tries to rejoin its session after a growing delay.
		private void ScheduleStrandedRejoin()
		{
			if (!CollaborationSphere || _removed || _stoppedDeliberately)
				return;

			if (_transactionLog != null)
				_transactionLog.ReadOnly = true;

			// Delays are 15 s, 30 s, then 60 s from the third attempt on.
			int delayMs = Math.Min(60000, 15000 * (1 << Math.Min(_strandedRejoinAttempts, 2)));
			_strandedRejoinAttempts++;
			_strandedRejoinTimer?.Dispose();
			_strandedRejoinTimer = new Timer(delayMs) { AutoReset = false };
			_strandedRejoinTimer.Elapsed += (sender, e) => MetadataManager.InvokeDelegate(() =>
			{
				if (CollaborationSphere && !IsShared && !_removed && !RequestingCollaboration)
					RejoinCollaboration("still disconnected after " + (delayMs / 1000) + " s");
			});
			_strandedRejoinTimer.Enabled = true;
		}

		private void HandleConnectionLost(ConnStatusEventArgs e)
		{
			bool wasClient = CollaborationSphere;
			string? errorMessage = e.Change == ConnStatusChange.Error ? e.Message : null;
			// A joiner schedules a rejoin even when recovery is also attempted.
			if (wasClient)
				ScheduleStrandedRejoin();

			if (e.Change == ConnStatusChange.Error)
				Trace.WriteLine("Error from collaboration connection: " + errorMessage);
			else
				Trace.WriteLine("Disconnect from collaboration connection.");

			if (ShouldAttemptConnectionRecovery(errorMessage))
			{
				AttemptConnectionRecovery(wasClient, errorMessage);
				return;
			}

			Trace.WriteLine("Fatal connection error - terminating collaboration");
			TerminateCollaboration(wasClient, e);
		}

		private bool ShouldAttemptConnectionRecovery(string? errorMessage)
		{
			// After three recoveries, or after errors naming authentication refusals, a stop or a
			// clean peer termination, the session ends.
			if (_connectionRecoveryCount >= MAX_CONNECTION_RECOVERY_ATTEMPTS)
				return false;

			if (!string.IsNullOrEmpty(errorMessage))
			{
				string message = errorMessage.ToLowerInvariant();
				if (message.Contains("authentication") || message.Contains("unauthorized") || message.Contains("forbidden") || message.Contains("stopped editing") || message.Contains("peer terminated cleanly"))
					return false;
			}
			return true;
		}

		private void AttemptConnectionRecovery(bool wasClient, string? errorMessage)
		{
			if (_removed)
				return;
			_connectionRecoveryCount++;
			// Delays are 1 s, 2 s and 4 s for the first, second and third recovery.
			int delay = Math.Min(4000, (int)Math.Pow(2, _connectionRecoveryCount - 1) * 1000);
			Trace.WriteLine($"Attempting connection recovery in {delay}ms due to: {errorMessage ?? "disconnect"}");

			_connectionRecoveryTimer?.Dispose();
			_connectionRecoveryTimer = new Timer(delay);
			_connectionRecoveryTimer.Elapsed += (sender, e) => MetadataManager.InvokeDelegate(() =>
			{
				_connectionRecoveryTimer.Enabled = false;
				if (wasClient)
					InitiateClientRecovery();
				else
					ScheduleServerRestart();
			});
			_connectionRecoveryTimer.AutoReset = false;
			_connectionRecoveryTimer.Enabled = true;
		}

		private void TerminateCollaboration(bool wasClient, ConnStatusEventArgs e)
		{
			Trace.WriteLine("Terminating collaboration session");
			// The recovery budget is reset when giving up.
			_connectionRecoveryCount = 0;
			StopSharing("RecoveryGaveUp");
			// Unconfirmed entries are committed locally, so local edits survive the end of the
			// session.
			CleanupTransactionLog();

			// A joiner falls back to reloading and hosting. A host restarts its server only after
			// an error.
			if (wasClient)
				InitiateClientRecovery();
			else if (e.Change == ConnStatusChange.Error)
				ScheduleServerRestart();

			StaticMessages.ClearUserIds(Metadata.Id, _transactionLog!.Id);
		}

		// Commit the unconfirmed transactions locally, giving up after 30 seconds.
		private void CleanupTransactionLog()
		{
			// The loop ends only when Add has drained the unconfirmed list or 30 s have passed.
			DateTime start = DateTime.UtcNow;
			int processed = 0;
			while (_transactionLog!.UnconfirmedLog.Count > 0)
			{
				if (DateTime.UtcNow - start > TimeSpan.FromSeconds(30))
				{
					Trace.WriteLine($"Transaction log cleanup timeout after {processed} items");
					break;
				}
				_transactionLog.Add(_transactionLog.UnconfirmedLog[0], false, false);
				processed++;
			}
		}

		private void InitiateClientRecovery()
		{
			_transactionLog!.ReadOnly = ShouldBeReadOnly();
			// Both fallbacks start together: the cloud reload at 2 s, and the local takeover at 12
			// s unless the cloud reload has succeeded.
			_collaborationReplaceTimer.Enabled = true;
			_collaborationReplaceLocalTimer.Enabled = true;
		}

		private void ScheduleServerRestart()
		{
			if (_removed)
				return;
			_serverRestartCount++;
			if (_serverRestartCount > MAX_SERVER_RESTARTS)
			{
				Trace.WriteLine($"Too many server restart attempts ({_serverRestartCount}), giving up");
				return;
			}

			// Delays are 2 s, 4 s and 8 s; the fourth call gives up.
			double delay = Math.Min(30000, Math.Pow(2, _serverRestartCount) * 1000);
			_serverRestartTimer?.Dispose();
			_serverRestartTimer = new Timer(delay);
			_serverRestartTimer.Elapsed += (sender, e) => MetadataManager.InvokeDelegate(() =>
			{
				_serverRestartTimer.Enabled = false;
				Share();
			});
			_serverRestartTimer.AutoReset = false;
			_serverRestartTimer.Enabled = true;
		}

		private void HandleListingChange(ConnStatusEventArgs e)
		{
			List<string> v4Codes = _server!.GetConnectionCodes(false);
			List<string> v6Codes = _server.GetConnectionCodes(true);
			// A fresh token is made per notification; only the reply to the latest one may mark
			// the server ready.
			object notificationAttempt = new object();

			// A listing without any codes changes nothing.
			if (e.Change == ConnStatusChange.Listed && (v4Codes.Count > 0 || v6Codes.Count > 0))
			{
				_lastConnCodeNotificationAttempt = notificationAttempt;
				UpdateCloudCollaborationInfo(v4Codes, v6Codes, notificationAttempt);
				return;
			}
			if (e.Change == ConnStatusChange.Delisted)
			{
				_lastConnCodeNotificationAttempt = null;
				ClearCloudCollaborationInfo();
			}
		}

		private void UpdateCloudCollaborationInfo(List<string> v4Codes, List<string> v6Codes, object notificationAttempt)
		{
			_cloudEditingState!.SetCollaborationInfo(v4Codes, v6Codes, (code, ignored) => RetryCollaborationUpdate(code, notificationAttempt));
		}

		private void ClearCloudCollaborationInfo()
		{
			_isServerReady = false;
			ServerReadyChange?.Invoke(this, EventArgs.Empty);
			_cloudEditingState!.SetCollaborationInfo(new List<string>(), new List<string>(), null);
		}

		// Reads the data of a transaction log change.
		private static T DeserializeChangeData<T>(TransactionLogEntryChange change)
		{
			if (!ChangeType.EntryChangeType.TryGetValue(change.Type, out ChangeType? changeType))
				throw new InvalidOperationException("TLE change type does not have corresponding change type class.");
			return (T)changeType.Deserialize(change.Type, change.Data);
		}

		private void HandleSharingEvent(object? sender, SharingEventArgs e)
		{
			if (_removed)
				return;
			if (_conn == null)
				throw new InvalidOperationException("Network event notification called while not connected: " + Enum.GetName(typeof(MessageType), e.Message.Type));

			if (e.Message.Type == MessageType.ClientConnect)
			{
				// Every client connection triggers an update check.
				DoUpdateCheck(_updateCheckTimer.Interval, null, false);
				// A different email means real collaboration, which switches the stop countdown to
				// the long delay.
				if (e.Message.ClientInfo.UserEmail.ToLower(CultureInfo.InvariantCulture) != Users![1].UserEmail.ToLower(CultureInfo.InvariantCulture))
				{
					_collaboratedSinceLastSave = true;
					if (_cloudEditingState != null)
						_cloudEditingState.HostingCollaboration = true;
				}
			}
			// With fewer than three entries, no other user remains.
			if (e.Message.Type == MessageType.ClientDisconnect && _cloudEditingState != null && Users!.Count < 3)
				_cloudEditingState.HostingCollaboration = false;
			if (e.Message.Type == MessageType.Saved && !IsServer)
			{
				// Joiners take the host's saved version as their base.
				BaseCloudVersion = e.Message.PBooleanString.Two;
				EstimatedCollaborationSaveTime = MetadataManager.GetChangeTime();
			}
			if (e.Message.Type == MessageType.OperationChange)
			{
				// Our own operations need no conflict handling.
				if (e.Message.PInt64PStringListPGuidGuid.One == Users![1].Id)
					return;

				// When another user starts an operation on these targets, this user's pending
				// edits on the same targets are dropped.
				string operation = e.Message.PInt64PStringListPGuidGuid.Two.One;
				List<Pair<Guid, Guid>> targets = e.Message.PInt64PStringListPGuidGuid.Two.Two;
				bool removedConflict = false;

				// Drop our own pending edits on the things another user is now editing.
				if (operation == "Edit Meltetix Text")
				{
					_transactionLog!.RunCleanModify(currentTransaction =>
					{
						foreach (Pair<Guid, Guid> target in targets)
						{
							Guid removingGuid = target.Two;
							if (currentTransaction.RemoveMatching(change =>
							{
								if (change.Type != TransactionLogEntryType.MeltetixChangeText)
									return false;
								PropertyChangeData<Guid, string> data = DeserializeChangeData<PropertyChangeData<Guid, string>>(change);
								if (data.Selector != removingGuid)
									return false;
								// Only changes that set non-empty text are dropped; clearing text
								// is kept.
								return !string.IsNullOrEmpty(data.Change.After);
							}))
								removedConflict = true;
						}
					});
				}
				if (operation == "Edit Group Text")
				{
					_transactionLog!.RunCleanModify(currentTransaction =>
					{
						foreach (Pair<Guid, Guid> target in targets)
						{
							Pair<Guid, Guid> removingTarget = target;
							if (currentTransaction.RemoveMatching(change =>
							{
								if (change.Type != TransactionLogEntryType.MeltetixGroupRename)
									return false;
								PropertyChangeData<Pair<Guid, Guid>, string> data = DeserializeChangeData<PropertyChangeData<Pair<Guid, Guid>, string>>(change);
								if (data.Selector != removingTarget)
									return false;
								return !string.IsNullOrEmpty(data.Change.After);
							}))
								removedConflict = true;
						}
					});
				}
				if (operation == "Move Thorts" || operation == "Move Meltetix Group")
				{
					_transactionLog!.RunCleanModify(currentTransaction =>
					{
						foreach (Pair<Guid, Guid> target in targets)
						{
							Pair<Guid, Guid> removingTarget = target;
							TransactionLogEntryChange? moveChange = currentTransaction.Find(change =>
							{
								if (change.Type != TransactionLogEntryType.MeltetixMove)
									return false;
								PropertyChangeData<Pair<Guid, Guid>, SerializableVector3> data = DeserializeChangeData<PropertyChangeData<Pair<Guid, Guid>, SerializableVector3>>(change);
								if (data.Selector != removingTarget)
									return false;
								// Moves to the zero vector are not treated as conflicts.
								return data.Change.After.ToVector3() != Vector3.Zero;
							});
							if (moveChange == null)
								continue;

							// Drop our moves of every meltetix in the moved meltetix's group.
							Meltetix? meltetix = Thoughts!.Thorts.FirstOrDefault(o => o.Guid == target.Two);
							// Once one move conflicts, this user's moves of every meltetix in that
							// group are dropped.
							if (meltetix != null && meltetix.ArrangementData.TryGetValue(target.One, out MeltetixArrangementData? arrangementData))
							{
								MeltetixGroup group = arrangementData.CurrentGroup;
								currentTransaction.RemoveMatching(change =>
								{
									if (change.Type != TransactionLogEntryType.MeltetixMove)
										return false;
									PropertyChangeData<Pair<Guid, Guid>, SerializableVector3> data = DeserializeChangeData<PropertyChangeData<Pair<Guid, Guid>, SerializableVector3>>(change);
									if (!group.Thorts.Exists(o => o.Guid == data.Selector.Two))
										return false;
									return data.Change.After.ToVector3() != Vector3.Zero;
								});
								removedConflict = true;
							}
						}
					});
				}

				if (removedConflict)
					EditConflict?.Invoke(this, EventArgs.Empty);
			}

			SharingEvent?.Invoke(this, e);
		}

		private void HandleLogOperationAfter(object? sender, TransactionLogOperationEventArgs e)
		{
			if (!e.Move && e.NewEntry != null)
			{
				// Count thorts given text for the first time.
				int addedTexts = e.NewEntry.Count(change =>
				{
					// Counts text changes from empty to non-empty. Entries arriving as log moves
					// are not counted.
					if (change.Type != TransactionLogEntryType.MeltetixChangeText)
						return false;
					PropertyChangeData<Guid, string> data = DeserializeChangeData<PropertyChangeData<Guid, string>>(change);
					return string.IsNullOrEmpty(data.Change.Before) && !string.IsNullOrEmpty(data.Change.After);
				});
				_editingMeltetixAddTextCount += addedTexts;
			}

			// Any locally stored picture ends sharing.
			if (HasOfflineContent)
			{
				Trace.WriteLine("Sphere has offline content, stopping editing...");
				StopSharing("OfflineContent");
			}
			UpdateCloudEditingBlocked();
		}

		private void HandleTransactionEditConflict(object? sender, EventArgs e)
		{
			EditConflict?.Invoke(this, e);
		}

		private void HandleThoughtsChanged(object? sender, ThoughtsChangeEventArgs e)
		{
			if (_removed)
				return;

			switch (e.Type)
			{
				case ThoughtsChangeType.LinkAdd:
					LinkLocation? addedLocation = e.Object as LinkLocation;
					// With a network sphere, links come from it rather than from link locations.
					if (NetworkSphere == null)
						TryActivateLink(addedLocation!);
					break;
				case ThoughtsChangeType.LinkRemove:
					LinkLocation? removedLocation = e.Object as LinkLocation;
					if (NetworkSphere == null && Links.Exists(o => ReferenceEquals(o.Location, removedLocation)))
						DeactivateLink(removedLocation!.Id);
					break;
				case ThoughtsChangeType.CurrentCategorySetChange:
					if (Users != null)
					{
						Guid categorySetGuid = Guid.Empty;
						if (Thoughts?.CurrentCategorySet != null)
							categorySetGuid = Thoughts.CurrentCategorySet.Guid;
						// Sent only on an actual change.
						if (Users[1].CurrentCategorySet != categorySetGuid)
						{
							Users[1].CurrentCategorySet = categorySetGuid;
							_conn!.WriteMessage(MessageType.CategorySetChange, MetadataManager.MapCatGuid(Metadata.Id, MetadataManager.GetCloudIdFromSphereId(Metadata.Id), true, categorySetGuid));
						}
					}
					break;
			}

			UpdateOfflineLists(e);
			Changed?.Invoke(this, e);
			// Autosave starts on the first unsaved change. Collaboration spheres never autosave.
			if (!CollaborationSphere && MainChanges != null && !MainChanges.IsSaved && !_autosaveTimer.Enabled)
				_autosaveTimer.Enabled = true;
		}

		private void TryActivateLink(LinkLocation link)
		{
			KeyValuePair<string, LoadedSphere> other = Set.FirstOrDefault(o => o.Value.Metadata.Id == link.Id)!;
			if (other.Value != null && !Links.Exists(o => ReferenceEquals(o.Location, link)))
			{
				// The other sphere must also hold a location for this one. If it doesn't, it runs
				// an update check with a 10 s retry interval.
				if (other.Value.Thoughts!.LinkLocations.Exists(o => o.Id == Metadata.Id))
					ActivateLink(link.Id);
				else
					// The other sphere doesn't know about the link yet - check for its newer version.
					other.Value.DoUpdateCheck(10000, null, false);
			}
		}

		private void HandleDeletedChanged(object? sender, ThoughtsChangeEventArgs e)
		{
			UpdateOfflineLists(e);
		}

		private void UpdateOfflineLists(ThoughtsChangeEventArgs e)
		{
			switch (e.Type)
			{
				case ThoughtsChangeType.CategoryPictureChange:
					Pair<CategorySet, Category> categoryChange = (Pair<CategorySet, Category>)e.Object!;
					string? oldCategoryPicture = (string?)e.BeforeState;
					bool categoryOffline = !string.IsNullOrEmpty(categoryChange.Two.PictureId) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(categoryChange.Two.PictureId));
					bool categoryWasOffline = !string.IsNullOrEmpty(oldCategoryPicture) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(oldCategoryPicture));
					// Only transitions change the lists, so each item is listed at most once.
					if (categoryOffline && !categoryWasOffline)
						_offlineCategoryPictures.Add(categoryChange.Two.Guid);
					else if (!categoryOffline && categoryWasOffline)
						_offlineCategoryPictures.Remove(categoryChange.Two.Guid);
					break;
				case ThoughtsChangeType.MeltetixChangePicture:
					Meltetix meltetix = (Meltetix)e.Object!;
					string? oldMeltetixPicture = (string?)e.BeforeState;
					bool meltetixOffline = !string.IsNullOrEmpty(meltetix.MeltetixPictureId) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(meltetix.MeltetixPictureId));
					bool meltetixWasOffline = !string.IsNullOrEmpty(oldMeltetixPicture) && string.IsNullOrEmpty(MetadataManager.GetCloudPictureIdFromPictureId(oldMeltetixPicture));
					if (meltetixOffline && !meltetixWasOffline)
						_offlineMeltetixPictures.Add(meltetix.Guid);
					else if (!meltetixOffline && meltetixWasOffline)
						_offlineMeltetixPictures.Remove(meltetix.Guid);
					break;
			}
			UpdateCloudEditingBlocked();
		}

		private void UpdateCloudEditingBlocked()
		{
			if (_cloudEditingState != null)
				_cloudEditingState.Blocked = ShouldCloudEditingBeBlocked();
		}

		private void HandlePictureCloudCreation(object? sender, CreateDeleteEventArgs e)
		{
			if (_disposed || _removed)
				return;

			if (Thoughts != null)
			{
				foreach (Meltetix meltetix in Thoughts.Thorts)
				{
					if (meltetix.MeltetixPictureId == e.Id)
						_offlineMeltetixPictures.Remove(meltetix.Guid);
				}
				foreach (CategorySet set in Thoughts.CategorySets)
				{
					foreach (Category category in set.Categories)
					{
						if (category.PictureId == e.Id)
							_offlineCategoryPictures.Remove(category.Guid);
					}
				}
			}
			if (Deleted != null)
			{
				foreach (Meltetix meltetix in Deleted.Thorts)
				{
					if (meltetix.MeltetixPictureId == e.Id)
						_offlineMeltetixPictures.Remove(meltetix.Guid);
				}
			}
			// Cloud editing is re-evaluated only once nothing is left offline.
			if (!HasOfflineContent)
				UpdateCloudEditingBlocked();
		}

		private void HandleLinkCloudCreation(object? sender, LinkCreateDeleteEventArgs e)
		{
			MetadataManager.SphereMetadata metadata = MetadataManager.GetInternal(Metadata.Id);
			if ((e.FirstSphereId == Metadata.Id && metadata.LinkedSpheres.Contains(e.SecondSphereId)) || (e.SecondSphereId == Metadata.Id && metadata.LinkedSpheres.Contains(e.FirstSphereId)))
				UpdateCloudEditingBlocked();
		}

		private void HandleUpdate(object? sender, SphereListUpdateEventArgs e)
		{
			if (e != null)
				CheckExist(e.Update);
		}

		private void HandleSphereDelete(object? sender, CreateDeleteEventArgs e)
		{
			if (e.Id == Metadata.Id)
				CheckExist(null);
		}

		private void HandleSphereCloudSaveAttemptComplete(object? sender, SphereCloudSaveAttemptEventArgs e)
		{
			if (e.SphereId == Metadata.Id && Set == MainSet)
			{
				// Only a save that produced a new version moves the base. A conflict triggers an
				// update check either way.
				if (!string.IsNullOrEmpty(e.NewCloudVersion))
				{
					_baseThoughts = e.SavedThoughts;
					BaseCloudVersion = e.NewCloudVersion;
					_baseDiscardCounter = e.SaveAttemptDiscardCounter;
					_baseThoughtsSyncTime = e.SaveAttemptSyncTime;
				}
				if (e.Conflict)
					DoUpdateCheck(_updateCheckTimer.Interval, null, false);
			}
		}

		private void HandleSphereCloudCreation(object? sender, CreateDeleteEventArgs e)
		{
			if (e.Id == Metadata.Id && Set == MainSet)
				UpdateCloudEditingBlocked();
		}

		// Removes this sphere once it's no longer available to us.
		private void CheckExist(SphereList? update)
		{
			if (MetadataManager.Has(Metadata.Id))
				return;

			CompletionCallback metadataCallback = (code, data) =>
			{
				// No metadata returned means the sphere is gone, so it is removed.
				if (data == null)
					Remove("NoLongerAvailable");
			};
			// Without an outdated list, the sphere is removed at once.
			if (update != null && update.Outdated)
				MetadataManager.RetrieveMetadata(Metadata.Id, null, metadataCallback, false, false);
			else
				metadataCallback(HttpStatusCode.OK, null);
		}

		public void CheckForUpdateNow()
		{
			// Requests within 10 s of the last request are ignored.
			if (DateTime.UtcNow - _lastUpdateCheckRequest < TimeSpan.FromSeconds(10))
				return;
			DoUpdateCheck(30 * 60 * 1000, null, false);
		}

		public void DoUpdateCheck(double retryAfter, CompletionCallback? ourCallback, bool updateRequiresCloudSave = false)
		{
			if (_transactionLog == null)
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted because connected/connecting to collaboration.");
				ourCallback?.Invoke(0, null);
				return;
			}
			if (LocalOnly)
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted it's a local sphere.");
				ourCallback?.Invoke(0, null);
				return;
			}
			if (_removed)
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted because it's been removed.");
				ourCallback?.Invoke(0, null);
				return;
			}

			// The callback is queued even when a check is running, and it gets that check's
			// result.
			if (ourCallback != null)
				_updateCallbacks.Add(ourCallback);
			// A cloud-save requirement sticks until the callbacks are run.
			_updateRequiresCloudSave |= updateRequiresCloudSave;
			if (_updating)
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted because it's already updating.");
				return;
			}
			_updating = true;

			// 0 keeps the previous interval; if there is none yet, 30 minutes is used.
			if (retryAfter != 0)
				_retryAfter = retryAfter;
			if (_retryAfter == 0)
				_retryAfter = 30 * 60 * 1000;

			CompletionCallback updateCheckCallback = (code, data) =>
			{
				if (_removed)
				{
					Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted because it was removed mid-update check.");
					_updating = false;
					RunUpdateCallbacks(0);
					return;
				}
				if (code != HttpStatusCode.OK)
				{
					Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted due to error in update check.");
					// Errors retry after the interval given to this call, not the stored one.
					_updateCheckTimer.Interval = retryAfter;
					_updateCheckTimer.Enabled = true;
					_updating = false;
					RunUpdateCallbacks(code);
					return;
				}

				UpdateCheckResponse response = (UpdateCheckResponse)data!;
				// Collaboration spheres never download; their content comes from the connection.
				if (BaseCloudVersion != response.Version && !CollaborationSphere)
				{
					Trace.WriteLine("Sphere ID " + Metadata.Id + " update check detected new version, downloading.");
					// The download waits for any save in flight, so it doesn't run alongside a
					// save of local changes.
					SphereDataOperations.RunWhenCanSave(Metadata.Id, () => SphereDataOperations.Download(Metadata.Id, DoUpdateCheck_DownloadComplete));
					return;
				}

				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check detected no new version.");
				_updateCheckTimer.Interval = _retryAfter;
				_updateCheckTimer.Enabled = true;
				_updating = false;
				RunUpdateCallbacks(code);
				// After a check with no new version, links are refreshed if the links version
				// moved.
				if (MetadataManager.GetInternal(Metadata.Id).LinkedSpheresVersion != response.LinksVersion)
				{
					MetadataManager.RetrieveMetadata(Metadata.Id, null, (metadataCode, metadataData) =>
					{
						if (_removed)
							return;
						if (metadataCode != HttpStatusCode.OK)
							return;
						UpdateLinks();
					}, false, true);
				}
			};

			if (!ConnectivityNotifier.Connected && !ConnectivityNotifier.CheckingConnection)
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted because we're offline'.");
				_updateCheckTimer.Interval = retryAfter;
				_updateCheckTimer.Enabled = true;
				_updating = false;
				RunUpdateCallbacks(0);
				return;
			}

			Trace.WriteLine("Sphere ID " + Metadata.Id + " update check making request.");
			_lastUpdateCheckRequest = DateTime.UtcNow;
			SphereDataOperations.UpdateCheck(Metadata.Id, updateCheckCallback);
		}

		private void DoUpdateCheck_DownloadComplete(HttpStatusCode downloadCode, object? downloadData)
		{
			if (_removed)
			{
				_updating = false;
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted- removed during new version download.");
				RunUpdateCallbacks(0);
				return;
			}
			if (downloadCode != HttpStatusCode.OK)
			{
				_updating = false;
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update check aborted- error during new version download.");
				_updateCheckTimer.Interval = _retryAfter;
				_updateCheckTimer.Enabled = true;
				UpdateError?.Invoke(this, new UpdateErrorEventArgs(downloadCode));
				RunUpdateCallbacks(downloadCode);
				return;
			}

			List<object> results = (List<object>)downloadData!;
			CachedSphereData downloadedSphereData = (CachedSphereData)results[0];
			Guid saveAttemptGuid = (Guid)results[1];
			// Result layout: 0 is the data, 1 the save-attempt guid, 3 the last-save guid, 4 the
			// save-attempt thoughts, 5 the save attempt's base thoughts, 6 the base sync time, 7
			// the save-attempt sync time.
			Guid lastSaveGuid = (Guid)results[3];
			ThoughtsReader? saveAttemptThoughts = (ThoughtsReader?)results[4];
			ThoughtsReader? baseThoughtsFromSaveAttempt = (ThoughtsReader?)results[5];
			long baseSyncTime = (long)results[6];
			long saveAttemptSyncTime = (long)results[7];

			// Use the completed save attempt as the merge base when it is the last save.
			ThoughtsReader? mergeBase;
			long lastSyncTime;
			if (saveAttemptGuid != Guid.Empty && saveAttemptGuid == lastSaveGuid)
			{
				mergeBase = saveAttemptThoughts;
				lastSyncTime = saveAttemptSyncTime;
			}
			else
			{
				mergeBase = _baseThoughts;
				lastSyncTime = baseSyncTime;
			}

			// With no base to diff against, the check is retried later.
			if (mergeBase == null)
			{
				_updating = false;
				_updateCheckTimer.Interval = _retryAfter;
				_updateCheckTimer.Enabled = true;
				DebugCode.DebugBreak.TryBreak();
				RunUpdateCallbacks(0);
				return;
			}

			// Snapshots are taken here, before the background diff, so later edits don't change
			// what is compared.
			ThoughtsReader currentThoughtsSnapshot = Thoughts!.Serialize(false, false);
			Thoughts baseThoughts = new Thoughts(mergeBase, false, false);
			ThoughtsReader convertedLocalThoughts = baseThoughts.Serialize(false, false);
			MetadataManager.MapThoughts(convertedLocalThoughts, Metadata.Id, false);

			// Compute the diffs on the MeltetixIo thread, then apply on the main thread.
			MeltetixIoTaskScheduler.TaskFactory.StartNew(() =>
			{
				try
				{
					int startTicks = Environment.TickCount;
					Console.WriteLine($"[UpdateCheck] computing diff (thread {Environment.CurrentManagedThreadId})...");
					// Private copies are used because the diff changes its inputs.
					TransactionLogEntry updateTle = Thoughts.GetDifference(PrivateDiffCopy(convertedLocalThoughts), PrivateDiffCopy(downloadedSphereData.Thoughts));

					// Diagnostics only.
					try
					{
						int categoryClears = 0;
						int categorySets = 0;
						foreach (TransactionLogEntryChange change in updateTle.ChangeSet)
						{
							if (change.Type == TransactionLogEntryType.MeltetixApplyCategory)
							{
								PropertyChangeData<Pair<Guid, Guid>, Guid> data = (PropertyChangeData<Pair<Guid, Guid>, Guid>)ChangeType.EntryChangeType[change.Type].Deserialize(change.Type, change.Data);
								if (data.Change.After == Guid.Empty)
									categoryClears++;
								else
									categorySets++;
							}
						}
						if (categoryClears > 0 || categorySets > 0)
							Trace.WriteLine("[cat-diag] UPDATE diff (base -> DOWNLOADED) carries " + categoryClears + " category CLEAR(s) and " + categorySets + " set(s)");
					}
					catch
					{
					}

					TransactionLogEntry? localChangesTle = null;
					bool conflict = false;
					bool canMerge = false;
					if (updateTle.ChangeSet.Count > 0)
					{
						Console.WriteLine($"[UpdateCheck] {updateTle.ChangeSet.Count} TLEs, computing local diff (background)...");
						localChangesTle = Thoughts.GetDifference(PrivateDiffCopy(convertedLocalThoughts), PrivateDiffCopy(currentThoughtsSnapshot));
						// Local changes count as a conflict only when the save attempt's base
						// thoughts exist.
						conflict = baseThoughtsFromSaveAttempt != null && localChangesTle.ChangeSet.Count > 0;
						// Without a conflict the merge always goes ahead; with one, CanMerge
						// decides.
						if (!conflict || CanMerge(updateTle, localChangesTle, lastSyncTime))
						{
							canMerge = true;
							// With the same links on both sides, link location changes are left out.
							if (downloadedSphereData.Thoughts.LinkLocations.Count == currentThoughtsSnapshot.LinkLocations.Count
								&& downloadedSphereData.Thoughts.LinkLocations.TrueForAll(a => currentThoughtsSnapshot.LinkLocations.Exists(b => a.Id == b.Id)))
							{
								// With the same set of links on both sides, network sphere changes
								// are dropped from both diffs.
								localChangesTle.RemoveMatching(tle => tle.Type == TransactionLogEntryType.NetworkSphereChanged);
								updateTle.RemoveMatching(tle => tle.Type == TransactionLogEntryType.NetworkSphereChanged);
							}
						}
					}

					int elapsed = Environment.TickCount - startTicks;
					Console.WriteLine($"[UpdateCheck] diff complete in {elapsed}ms (thread {Environment.CurrentManagedThreadId}), marshalling apply to main thread...");
					MetadataManager.InvokeDelegate(() => DoUpdateCheck_ApplyResults(downloadCode, downloadedSphereData, updateTle, localChangesTle, conflict, canMerge));
				}
				catch (Exception ex)
				{
					Console.WriteLine($"[UpdateCheck] BACKGROUND THREAD EXCEPTION: {ex}");
					MetadataManager.InvokeDelegate(() =>
					{
						_updating = false;
						RunUpdateCallbacks(0);
						_updateCheckTimer.Interval = _retryAfter;
						_updateCheckTimer.Enabled = true;
					});
				}
			});
		}

		private void DoUpdateCheck_ApplyResults(HttpStatusCode downloadCode, CachedSphereData downloadedSphereData, TransactionLogEntry updateTle, TransactionLogEntry? localChangesTle, bool conflict, bool canMerge)
		{
			if (_removed)
			{
				_updating = false;
				RunUpdateCallbacks(0);
				return;
			}

			bool matchesCloud = false;
			if (updateTle.ChangeSet.Count > 0)
			{
				Console.WriteLine($"[UpdateCheck] applying {updateTle.ChangeSet.Count} TLEs (thread {Environment.CurrentManagedThreadId})...");
				// Pending user edits are committed before the merge.
				EndTransaction();
				if (canMerge)
				{
					Trace.WriteLine("Sphere ID " + Metadata.Id + " update merge succeeded, no need to fork local version.");
					int startTicks = Environment.TickCount;
					MainChanges!.AutoChanges = true;
					// True when there were no local changes, so the result equals the cloud copy.
					_transactionLog!.ApplyMerge(updateTle, localChangesTle!.ChangeSet.Count == 0);
					EndTransactionInternal(true);
					MainChanges.AutoChanges = false;
					if (localChangesTle.ChangeSet.Count == 0)
						matchesCloud = true;
					Console.WriteLine($"[UpdateCheck] ApplyMerge done in {Environment.TickCount - startTicks}ms");

					// Check the merged thoughts are still valid, and trace the merge if not.
					try
					{
						Thoughts!.Serialize(false, false);
					}
					catch (BadThoughtsException)
					{
						Trace.WriteLine("BadThoughtsException while updating sphere, update items are:");
						TraceChangeItems(updateTle.ChangeSet);
						Trace.WriteLine("Local items are:");
						TraceChangeItems(localChangesTle.ChangeSet);
						// The trace is written first, then the exception propagates.
						throw;
					}
					if (conflict)
						_conflictSinceLastSave = true;
				}
				else
				{
					Trace.WriteLine("Sphere ID " + Metadata.Id + " update merge failed, splitting off unmerged version and resetting local version.");
					// Local work is kept in a new sphere named "Unmerged " plus the name with "/"
					// removed, before the local copy is reset to the cloud's.
					Copy("Unmerged " + Metadata.Name.Replace("/", ""), Metadata.Id, null, false);
					TransactionLogEntry resetTle = Thoughts.GetDifference(Thoughts!.Serialize(false, false), PrivateDiffCopy(downloadedSphereData.Thoughts));
					MainChanges!.AutoChanges = true;
					_transactionLog!.ApplyMerge(resetTle, true);
					EndTransactionInternal(true);
					MainChanges.AutoChanges = false;
					matchesCloud = true;
					StaticMessages.AddMessage(Metadata.Id, (string?)null, "Sphere Reset To Cloud Version", "Sphere was out of date with the cloud version and has reverted to it. Your local changes have been copied into a new sphere.", Priority.High);
				}
			}
			else
			{
				Trace.WriteLine("Sphere ID " + Metadata.Id + " update merge had no changes.");
			}

			// The base moves to the downloaded copy in every branch.
			_baseThoughts = downloadedSphereData.BaseThoughts;
			BaseCloudVersion = downloadedSphereData.BaseCloudVersion;
			_baseDiscardCounter = downloadedSphereData.BaseDiscardCounter;
			_baseThoughtsSyncTime = downloadedSphereData.BaseThoughtsSyncTime;
			_updating = false;

			// The update timer is re-armed here only when there are no edit rights.
			if (!MetadataManager.Get(Metadata.Id).CanEdit)
			{
				_updateCheckTimer.Interval = _retryAfter;
				_updateCheckTimer.Enabled = true;
			}

			if (matchesCloud)
			{
				MetadataManager.RemoveChangedSphere(Metadata.Id);
				MetadataManager.Save();
				MetadataManager.CacheManager.RecordSphereNotChanged(Metadata.Id);
				SphereMetadataOperations.RaiseSphereSync(Metadata.Id);
			}

			// When a cloud save is required, the callbacks wait for that save but receive the
			// download code.
			if (_updateRequiresCloudSave)
			{
				List<CompletionCallback> callbacks = new List<CompletionCallback>(_updateCallbacks);
				_updateCallbacks.Clear();
				SaveBestEffort(true, (code, ignored) =>
				{
					foreach (CompletionCallback callback in callbacks)
						callback(downloadCode, null);
				});
			}
			else
			{
				SaveBestEffort(false, null);
				List<CompletionCallback> callbacks = new List<CompletionCallback>(_updateCallbacks);
				_updateCallbacks.Clear();
				foreach (CompletionCallback callback in callbacks)
					callback(downloadCode, null);
			}
			_updateRequiresCloudSave = false;
		}

		private static void TraceChangeItems(IEnumerable<TransactionLogEntryChange> changes)
		{
			foreach (TransactionLogEntryChange change in changes)
			{
				if (change.Type == TransactionLogEntryType.MeltetixMove)
				{
					PropertyChangeData<Pair<Guid, Guid>, SerializableVector3> data;
					using (MemoryStream stream = new MemoryStream(change.Data))
					{
						data = ProtoMessageManager.Deserialize<PropertyChangeData<Pair<Guid, Guid>, SerializableVector3>>(stream);
					}
					Trace.WriteLine("- MeltetixMove (" + data.Change.Before.ToVector3().ToString() + "," + data.Change.After.ToVector3().ToString() + ")");
				}
				else
					Trace.WriteLine("- " + Enum.GetName(typeof(TransactionLogEntryType), change.Type));
			}
		}

		private void RunUpdateCallbacks(HttpStatusCode code)
		{
			List<CompletionCallback> callbacks = new List<CompletionCallback>(_updateCallbacks);
			_updateCallbacks.Clear();
			_updateRequiresCloudSave = false;
			foreach (CompletionCallback callback in callbacks)
				callback(code, null);
		}

		// Local changes older than two weeks since the last sync are not merged.
		private static bool CanMerge(TransactionLogEntry updateTle, TransactionLogEntry localChangesTle, long lastSyncTime)
		{
			// 0 means never synced, so the merge is allowed.
			if (lastSyncTime == 0)
				return true;
			// Local changes made up only of network sphere changes and link moves always merge.
			if (localChangesTle.ChangeSet.TrueForAll(change => change.Type == TransactionLogEntryType.NetworkSphereChanged || change.Type == TransactionLogEntryType.LinkMove))
				return true;
			if (localChangesTle.ChangeSet.Count == 0)
				return true;
			// More than 14 days (1 209 600 s) since the last sync refuses the merge. Example: last
			// sync at 1 000 000 and now 2 300 000 leaves 1 300 000 s, so the merge is refused.
			if ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds - lastSyncTime > 14 * 24 * 60 * 60)
				return false;
			return true;
		}

		private void HandleAutosaveTimer(object? sender, ElapsedEventArgs e)
		{
			MetadataManager.InvokeDelegate(() =>
			{
				// Autosave runs only for an editable, non-collaboration main-set sphere with
				// unsaved changes. When it is already saved, the one-shot timer is re-armed so
				// checks continue every 30 s.
				if (_removed || CollaborationSphere || RequestingCollaboration || !Metadata.CanEdit || Set != MainSet || MainChanges!.IsSaved)
				{
					if (!_removed && MainChanges!.IsSaved)
						_autosaveTimer.Enabled = true;
					return;
				}

				SaveBestEffort(false, (code, data) =>
				{
					// After the save, the timer is armed again whether the save succeeded or
					// failed.
					if (_removed || CollaborationSphere || RequestingCollaboration || !Metadata.CanEdit || Set != MainSet || !MainChanges!.IsSaved)
					{
						if (!_removed && MainChanges!.IsSaved)
							_autosaveTimer.Enabled = true;
						return;
					}
					if (code != HttpStatusCode.OK)
						_autosaveTimer.Enabled = true;
				});
			});
		}

		private void HandleCollaborationReplaceTime(object? sender, ElapsedEventArgs e)
		{
			MetadataManager.InvokeDelegate(() =>
			{
				if (!CollaborationSphere || _removed)
					return;

				Trace.WriteLine("DEBUG: HandleCollaborationReplaceTime - Attempting to load sphere from cloud after host disconnect");
				// The cloud reload is discarded once the local fallback has fired.
				LoadInternal(Metadata.Id, true, () => !_collaborationReplaceLocalTriggered, (statusCode, data) =>
				{
					Trace.WriteLine($"DEBUG: HandleCollaborationReplaceTime - Load completed with status {statusCode}, sphere loaded from cloud, now transitioning to host mode");
					if (statusCode == HttpStatusCode.OK)
					{
						// A successful cloud reload cancels the local fallback.
						_collaborationReplaceLocalTimer.Enabled = false;
						CollaborationSphere = false;
						MetadataManager.InvokeDelegate(() =>
						{
							Share();
							Trace.WriteLine("DEBUG: HandleCollaborationReplaceTime - Successfully transitioned from client to host");
						});
						return;
					}
					Trace.WriteLine($"DEBUG: HandleCollaborationReplaceTime - Cloud load failed with status {statusCode}, will wait for local timer");
				});
			});
		}

		private void HandleCollaborationReplaceLocalTime(object? sender, ElapsedEventArgs e)
		{
			if (!CollaborationSphere || _removed)
				return;

			Trace.WriteLine("DEBUG: HandleCollaborationReplaceLocalTime - Client taking over hosting after host disconnect");
			string? cloudVersion = MetadataManager.GetInternal(Metadata.Id)?.CloudSphere?.DataVersion;
			Trace.WriteLine("[collab-recovery] LOCAL fallback firing for sphere " + Metadata.Id + " - about to adopt the cached copy and host it. base="
				+ (string.IsNullOrEmpty(BaseCloudVersion) ? "<none>" : BaseCloudVersion)
				+ " cloudKnown=" + (string.IsNullOrEmpty(cloudVersion) ? "<none>" : cloudVersion)
				+ (!string.IsNullOrEmpty(cloudVersion) && cloudVersion != BaseCloudVersion ? "  *** BEHIND THE CLOUD - publishing this LOSES ACCEPTED WORK ***" : "  (matches the cloud version we know of)"));
			// Set before loading, so a cloud reload still in progress is discarded.
			_collaborationReplaceLocalTriggered = true;
			// Loads the locally cached copy without downloading.
			LoadInternal(Metadata.Id, false, null, (statusCode, data) =>
			{
				Trace.WriteLine($"DEBUG: HandleCollaborationReplaceLocalTime - Load completed with status {statusCode}, sphere loaded locally, now transitioning to host mode");
				if (statusCode == HttpStatusCode.OK)
				{
					_collaborationReplaceTimer.Enabled = false;
					CollaborationSphere = false;
					MetadataManager.InvokeDelegate(() =>
					{
						Share();
						Trace.WriteLine("DEBUG: HandleCollaborationReplaceLocalTime - Successfully transitioned from client to host");
					});
					return;
				}
				Trace.WriteLine($"DEBUG: HandleCollaborationReplaceLocalTime - Local load failed with status {statusCode}");
			});
		}

		private void HandleSphereRename(object? sender, RenameEventArgs e)
		{
			if (e.Id == Metadata.Id && _transactionLog != null)
			{
				ThoughtsChangeEventArgs args = new ThoughtsChangeEventArgs(Thoughts);
				args.Set(ThoughtsChangeType.SphereRename, MetadataManager.Get(e.Id), e.OldName);
				// A rename is passed on as a thoughts change event.
				HandleThoughtsChanged(this, args);
			}
		}

		// Tell collaborators when the hosting editor loses or regains its cloud connection.
		private void HandleConnectivityEvent(object? sender, ConnectivityEventArgs e)
		{
			if (e.Good)
			{
				// Only the host tells clients about its connectivity.
				if (IsServer)
					_conn!.WriteMessage(MessageType.ConnectivityFailureStop, null);
			}
			else if (_cloudEditingState != null && (_cloudEditingState.MainEditor || _cloudEditingState.StartingEditing))
			{
				if (IsServer)
					_conn!.WriteMessage(MessageType.ConnectivityFailureStart, null);
			}
		}

		private void HandleRetryCollaborationUpdate(object? sender, ElapsedEventArgs e)
		{
			MetadataManager.InvokeDelegate(() =>
			{
				if (!IsServer)
					return;

				List<string> v4Codes = _server!.GetConnectionCodes(false);
				List<string> v6Codes = _server.GetConnectionCodes(true);
				object ourNotificationAttempt = new object();
				if (v4Codes.Count > 0 || v6Codes.Count > 0)
					_lastConnCodeNotificationAttempt = ourNotificationAttempt;
				else
					_lastConnCodeNotificationAttempt = null;
				_cloudEditingState!.SetCollaborationInfo(v4Codes, v6Codes, (code, ignored) => RetryCollaborationUpdate(code, ourNotificationAttempt));
			});
		}

		private void RetryCollaborationUpdate(HttpStatusCode code, object? data)
		{
			if (_removed)
				return;

			// Only the reply to the latest notification marks the server ready, and only once.
			// Success stops the 10 s retry timer; failure re-arms it.
			if (code == HttpStatusCode.OK)
			{
				// The server is ready once the latest connection codes reached the cloud.
				if (data != null && data == _lastConnCodeNotificationAttempt && !_isServerReady)
				{
					_isServerReady = true;
					ServerReadyChange?.Invoke(this, EventArgs.Empty);
				}
				_collaborateTimer.Enabled = false;
				return;
			}
			_collaborateTimer.Enabled = true;
		}

		private void UpdateLinks()
		{
			AddMissingLinkLocations();
			RemoveLocationsForMissingLinks();
		}

		private void AddMissingLinkLocations()
		{
			if (_transactionLog == null)
				return;
			MetadataManager.SphereMetadata? metadata = Metadata as MetadataManager.SphereMetadata;
			if (metadata == null)
				return;

			bool transactionStarted = false;
			foreach (string linkedSphereId in metadata.LinkedSpheres)
			{
				// Link locations are added only to a sphere this user may edit outside
				// collaboration.
				if (Metadata.CanEdit && !RequestingCollaboration && !CollaborationSphere)
				{
					if (!transactionStarted)
					{
						EndTransaction();
						transactionStarted = true;
					}
					MainChanges!.AutoChanges = true;
					// Backward marks an unset direction; false keeps a direction already stored.
					Thoughts!.LinkLocationAdd(linkedSphereId, Thoughts.CurrentArrangement!.Guid, Vector3.Backward, false);
					MainChanges.AutoChanges = false;
				}
			}
			if (transactionStarted)
			{
				DescribeOperation("Add New Links", null);
				EndTransactionInternal(true);
			}
		}

		private void RemoveLocationsForMissingLinks()
		{
			if (_transactionLog == null)
				return;
			MetadataManager.SphereMetadata? metadata = Metadata as MetadataManager.SphereMetadata;
			if (metadata == null)
				return;

			bool transactionStarted = false;
			// Iterates backwards because entries are removed during the loop.
			for (int index = Thoughts!.LinkLocations.Count - 1; index >= 0; index--)
			{
				LinkLocation linkLocation = Thoughts.LinkLocations[index];
				// Network direction entries are not links and are kept.
				if (!linkLocation.IsNetworkDirection && !metadata.LinkedSpheres.Contains(linkLocation.Id) && Metadata.CanEdit && !RequestingCollaboration && !CollaborationSphere)
				{
					if (!transactionStarted)
					{
						EndTransaction();
						transactionStarted = true;
					}
					MainChanges!.AutoChanges = true;
					Thoughts.LinkLocationRemove(linkLocation);
					MainChanges.AutoChanges = false;
					if (NetworkSphere != null && Links.Exists(o => o.Other.Metadata.Id == linkLocation.Id))
						DeactivateLink(linkLocation.Id);
				}
			}
			if (transactionStarted)
			{
				DescribeOperation("Remove Removed Links", null);
				EndTransactionInternal(true);
			}
		}

		// Diffs modify their inputs, so they work on private copies.
		private static ThoughtsReader? PrivateDiffCopy(ThoughtsReader? reader)
		{
			if (reader == null)
				return null;
			using (MemoryStream stream = new MemoryStream())
			{
				// A round trip through the cloud serialiser gives an independent copy.
				CloudSerializationManager.Serialize(stream, reader);
				stream.Position = 0;
				return CloudSerializationManager.Deserialize<ThoughtsReader>(stream);
			}
		}

		private void CloudEditingStartResponseHandler(EditResponse editResponse)
		{
			Trace.WriteLine($"★★★ CloudEditingStartResponseHandler CALLED - ResponseType: {editResponse.ResponseType}, sphere: {Metadata?.Id} ★★★");
			if (_removed)
			{
				Trace.WriteLine("★★★ CloudEditingStartResponseHandler - sphere removed, returning ★★★");
				return;
			}

			// A response type of 0 makes this sphere host the collaboration server.
			if (editResponse.ResponseType == 0)
			{
				// We're the main editor - host the collaboration.
				Trace.WriteLine("★★★ CloudEditingStartResponseHandler - calling Share() for host user ★★★");
				Share();
				StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Started Editing", "Started editing the sphere.");
			}
			if (editResponse.ResponseType == ResponseType.Outdated)
			{
				// Our version is outdated - update, and let the replacing sphere start editing.
				EventHandler<SphereRemoveEventArgs>? removedHandler = null;
				// The handler removes itself on first use. The sphere that replaces this one after
				// the update then asks to edit.
				removedHandler = (sender, e) =>
				{
					Removed -= removedHandler;
					LoadedSphere? replacement = e.Replacement;
					if (replacement != null)
						replacement.WantToBeMainEditor = true;
				};
				Removed += removedHandler;
				DoUpdateCheck(_updateCheckTimer.Interval, null, false);
				return;
			}
			if (editResponse.ResponseType == ResponseType.Xlarge)
			{
				// Another user is editing - try to join their collaboration session.
				if ((editResponse.ConnectionCodesIPv4s.Count > 0 || editResponse.ConnectionCodesIPv6s.Count > 0) && editResponse.TlsCertificate != null)
				{
					// Joining needs connection codes and the host's certificate; without them only
					// a message is shown.
					Trace.WriteLine("Another user editing current sphere... attempting to collaborate.");
					StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Requesting Collaboration", "Another user is editing this sphere... requesting collaboration session.");
					EventHandler<ConnStatusEventArgs> statusChange = (sender, e) =>
					{
						Trace.WriteLine($"DEBUG: Share.statusChange - forwarding event to ConnStatusChanged: {e.Change}, Message: {e.Message}");
						ConnStatusChanged?.Invoke(this, e);
						switch (e.Change)
						{
							case ConnStatusChange.Disconnected:
								StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Collaboration Request Failed", "Unable to start collaboration session, because the other editor stopped editing while we were still preparing to collaborate. Please try to start editing again.");
								// A failed join drops this sphere's wish to edit, so no further
								// start is attempted.
								WantToBeMainEditor = false;
								break;
							case ConnStatusChange.Error:
								StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Collaboration Request Failed", "Unable to start collaboration session: " + e.Message);
								WantToBeMainEditor = false;
								break;
						}
					};
					System.Security.Cryptography.X509Certificates.X509Certificate certificate = new System.Security.Cryptography.X509Certificates.X509Certificate(editResponse.TlsCertificate);
					// The response's editing id is passed as the key for the join.
					LoadCollaboration(MainSet, Metadata.Id, editResponse.ConnectionCodesIPv4s, editResponse.ConnectionCodesIPv6s, editResponse.EditingID, certificate, statusChange);
					return;
				}

				Trace.WriteLine("Another user editing current sphere... no available collaboration information.");
				StaticMessages.AddMessage(Metadata.Id, (ClientInfo?)null, "Unable to Start Editing", "Another user is exclusively editing this sphere.");
			}
		}
	}
}
