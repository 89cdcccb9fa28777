using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Network;

namespace Garvivo.Processing
{
    /// <summary>
    /// Wraps editing-related activities for a given cloud sphere.
    /// </summary>
    internal class CloudEditingState
    {
        /// <summary>
        /// Maximum number of times in a 30-second period that the processing engine will attempt to start editing a sphere
        /// </summary>
        private const int MaxStartAttempts = 3;
        /// <summary>
        /// Length in time of the start-attempt-counting sliding window
        /// </summary>
        private const int StartAttemptDropTimeSeconds = 30;
        /// <summary>
        /// Amount of time of no one needing to edit before stopping.
        /// </summary>
        private const int StopDelaySeconds = 600;

        /// <summary>
        /// Times (NetTime.Now, in seconds) of recent start attempts, oldest at the front, so
        /// pruning only has to look at the head. A replacing instance shares this same queue
        /// object.
        /// </summary>
        private readonly Queue<double> _startAttemptTimes = new Queue<double>();

        private readonly MetadataManager.SphereMetadata _metadata;
        private readonly Action<EditResponse> _startResponseHandler;
        /// <summary>
        /// One-shot: AutoReset is turned off in the constructor, and every arming sets Interval
        /// first.
        /// </summary>
        private readonly System.Timers.Timer _stopTimer = new System.Timers.Timer(StopDelaySeconds * 1000);

        private string _baseCloudVersion;
        private bool _wantToBeMainEditor;
        private bool _blocked;
        private bool _stoppingEditing;
        private bool _startingEditing;
        private bool _removed;
        private string _editingId;
        private bool _countedAsEditing;
        private bool _delayStart;
        private bool _stoppingAfterCountdown;
        internal bool HostingCollaboration;

        /// <summary>
        /// Raised when this class is told to start editing (putting it into <see cref="MainEditor"/> state).
        /// </summary>
        public event EventHandler<EventArgs> Started;
        /// <summary>
        /// Raised when this class is told to stop editing (putting it out of <see cref="MainEditor"/> state).
        /// </summary>
        public event EventHandler<EventArgs> Stopped;
        /// <summary>
        /// Raised if this class encounters some editing-related failure.
        /// </summary>
        public event EventHandler<EditErrorEventArgs> Error;

        /// <summary>
        /// Subscribes to the static SphereEditingOperations.EditingError; only Remove takes that
        /// subscription off again.
        /// </summary>
        public CloudEditingState(string sphereId, string baseCloudVersion, Action<EditResponse> startResponseHandler, CloudEditingState replacing)
        {
            _metadata = MetadataManager.GetInternal(sphereId);
            _baseCloudVersion = baseCloudVersion;
            _startResponseHandler = startResponseHandler;
            SphereEditingOperations.EditingError += HandleEditError;
            _stopTimer.Elapsed += HandleStopTimer;
            _stopTimer.AutoReset = false;

            if (replacing != null)
            {
                // The replaced state's queue object itself is reused, so reloading a sphere cannot
                // reset the limit of three start attempts per thirty seconds.
                _startAttemptTimes = replacing._startAttemptTimes;
            }
        }

        /// <summary>
        /// Sets whether this class wants to be put into the main editing state (<see cref="MainEditor"/>).
        /// </summary>
        public bool WantToBeMainEditor
        {
            get { return _wantToBeMainEditor; }
            set
            {
                // Setting the current value does nothing, so repeated sets neither restart a
                // countdown nor issue another start.
                if (_wantToBeMainEditor != value)
                {
                    _wantToBeMainEditor = value;
                    if (value)
                    {
                        //If we wanted to be the main editor but have just been told to cancel our stop countdown.
                        if (MainEditor)
                        {
                            CancelStopTimer();
                        }
                        //If we just now want to be the main editor, try to start editing
                        else
                        {
                            CheckStartEditing();
                        }
                    }
                    //If we no longer need to be the main editor and are the main editor.
                    else
                    {
                        if (MainEditor)
                        {
                            // While hosting other users the countdown is three hours instead of
                            // ten minutes.
                            StopEditingAfterTimer(!HostingCollaboration);
                        }
                    }
                    // Whether this instance reacts to connectivity retry ticks depends on
                    // WantToBeMainEditor, so it is re-evaluated on every change.
                    UpdateAttachConnectionRetryTime();
                }
            }
        }

        /// <summary>
        /// Sets whether this class is blocked from editing [such as by connectivity issues].
        /// </summary>
        public bool Blocked
        {
            get { return _blocked; }
            set
            {
                if (value != _blocked)
                {
                    _blocked = value;
                    if (value)
                    {
                        // Blocking stops at once, with no countdown. Unblocking restarts only when
                        // editing is still wanted.
                        Stop(null);
                    }
                    else
                    {
                        CheckStartEditing();
                    }
                }
            }
        }

        /// <summary>
        /// Sets whether to delay starting the main editor state because the processing manager has requested an edit by a different class but hasn't yet connected up the edit request with this class.
        /// </summary>
        public bool DelayStart
        {
            get { return _delayStart; }
            set
            {
                if (value != _delayStart)
                {
                    _delayStart = value;
                    if (!value)
                    {
                        CheckStartEditing();
                    }
                }
            }
        }

        /// <summary>
        /// Gets whether this class is the main editor of the sphere.
        /// </summary>
        public bool MainEditor
        {
            // False while Blocked even if an editing id is still held, so this is not a test for
            // "holds an editing id".
            get { return EditingId != null && !Blocked; }
        }

        /// <summary>
        /// Gets whether this class is in the process of trying to start editing the sphere.
        /// </summary>
        public bool StartingEditing
        {
            get { return _startingEditing; }
            private set
            {
                _startingEditing = value;
                UpdateEditingCount();
            }
        }

        /// <summary>
        /// Gets the time at which this class began a countdown for termination, or 0 if not counting down to termination.
        /// </summary>
        public double TimeStopCountdownStarted { get; private set; }

        /// <summary>
        /// Gets the IPv4 list servers, if any, returned when editing started.
        /// </summary>
        public List<ListServer> ListServersV4 { get; private set; }

        /// <summary>
        /// Gets the IPv6 list servers, if any, returned when editing started.
        /// </summary>
        public List<ListServer> ListServersV6 { get; private set; }

        /// <summary>
        /// Sets the ID being used for editing.
        /// </summary>
        private string EditingId
        {
            get { return _editingId; }
            set
            {
                // The count is updated before Started or Stopped fire, so handlers see the new
                // count. There is no equality check: assigning null while already null raises
                // Stopped again.
                _editingId = value;
                UpdateEditingCount();

                if (value != null)
                {
                    Started?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    Stopped?.Invoke(this, EventArgs.Empty);
                }
                UpdateAttachConnectionRetryTime();
            }
        }

        /// <summary>
        /// Updates the base cloud version to be used when the next editing operations need to start.
        /// </summary>
        /// <param name="newBaseCloudVersion"></param>
        public void UpdateBaseCloudVersion(string newBaseCloudVersion)
        {
            _baseCloudVersion = newBaseCloudVersion;
        }

        /// <summary>
        /// Creates a collaboration server to use in hosting a collaboration session.
        /// </summary>
        public Network.Server CreateAttachedCollaborationServer()
        {
            return new Network.Server(MeltetixIoTaskScheduler.TaskFactory, MetadataManager.InvokeDelegate, MetadataManager.UserInfo.Email,
                ConnectionKeyCheck, TlsCertificateProvider.TryGetCertificate(), MetadataManager.GetCloudIdFromSphereId(_metadata.Id), EditingId, true);
        }

        /// <summary>
        /// Applies supplied collaboration codes to the sphere.
        /// </summary>
        /// <param name="v4Codes"></param>
        /// <param name="v6Codes"></param>
        public void SetCollaborationInfo(List<string> v4Codes, List<string> v6Codes, CompletionCallback callback)
        {
            SphereEditingOperations.SetCollaborationInfo(_metadata.Id, EditingId, v4Codes, v6Codes, callback);
        }

        /// <summary>
        /// Saves the supplied thoughts and then stops editing the sphere.
        /// </summary>
        /// <param name="thoughts"></param>
        /// <param name="collaboratedSinceLastSave"></param>
        /// <param name="conflictSinceLastSave"></param>
        /// <param name="baseThoughts"></param>
        public void SaveAndStop(ThoughtsReader thoughts, bool collaboratedSinceLastSave, bool conflictSinceLastSave, ThoughtsReader baseThoughts, long baseThoughtsSyncTime, long baseDiscardCounter, bool requireCloudSave,
            bool updateEditTime, CompletionCallback callback)
        {
            // The countdown is cancelled even when a stop is already in flight and this call
            // returns early.
            CancelStopTimer();

            // A second call while stopping reports code 0 and saves nothing. Its thoughts are not
            // queued.
            if (_stoppingEditing)
            {
                callback?.Invoke(0, null);
                return;
            }

            _stoppingEditing = true;

            SphereDataOperations.Save(_metadata.Id, thoughts, collaboratedSinceLastSave, conflictSinceLastSave, baseThoughts, _baseCloudVersion,
                baseThoughtsSyncTime, baseDiscardCounter, EditingId, requireCloudSave, updateEditTime, (code, data) =>
                {
                    // The editing id is cleared only on OK. On failure the id is kept and the flag
                    // released, so a later stop can try again. The caller gets the save result
                    // either way.
                    if (_stoppingEditing)
                    {
                        _stoppingEditing = false;
                        if (code == HttpStatusCode.OK)
                        {
                            EditingId = null;
                            var os = LoadedSphere.StaticMessages;
                            os.AddMessage(_metadata.Id, null, "Stopped Editing", "Stopped editing the sphere.");
                        }
                    }
                    callback?.Invoke(code, data);
                });
        }

        /// <summary>
        /// Stops editing the sphere.
        /// </summary>
        public void Stop(CompletionCallback parentCallback)
        {
            // A stop while another is in flight reports 0 at once instead of waiting for the
            // first.
            if (_stoppingEditing)
            {
                parentCallback?.Invoke(0, null);
                return;
            }

            CancelStopTimer();

            // The sphere's metadata is gone, so this is reported as a fatal editing error with
            // NotFound. The editing id is left as it is.
            if (!MetadataManager.Has(_metadata.Id))
            {
                SphereEditingOperations.FatalEditingError(MetadataManager.GetCloudIdFromSphereId(_metadata.Id), null, HttpStatusCode.NotFound);
                parentCallback?.Invoke(HttpStatusCode.NotFound, this);
                return;
            }

            if (EditingId == null)
            {
                parentCallback?.Invoke(HttpStatusCode.OK, this);
                return;
            }

            CompletionCallback callback = (code, data) =>
            {
                _stoppingEditing = false;
                // On failure EditingId stays set, so MainEditor can still be true afterwards.
                if (code != HttpStatusCode.OK)
                {
                    parentCallback?.Invoke(code, this);
                    return;
                }
                EditingId = null;
                var os = LoadedSphere.StaticMessages;
                os.AddMessage(_metadata.Id, null, "Stopped Editing", "Stopped editing the sphere.");
                parentCallback?.Invoke(code, this);
            };

            _stoppingEditing = true;
            SphereEditingOperations.StopEditing(_metadata.Id, EditingId, callback);
        }

        /// <summary>
        /// Stops everything related to this class.
        /// </summary>
        public void Remove()
        {
            if (_removed)
            {
                return;
            }
            _removed = true;

            // Cleared here directly because CancelStopTimer returns early once _removed is set.
            _stoppingAfterCountdown = false;
            TimeStopCountdownStarted = 0;
            // From here on, CancelStopTimer and StopEditingAfterTimer return early, so the
            // disposed timer is not touched again.
            _stopTimer.Dispose();
            // Sends the stop request if an editing id is held. The id is then cleared locally
            // without waiting for the answer. This raises Stopped even when nothing was being
            // edited.
            Stop(null);
            StartingEditing = false;
            EditingId = null;
            SphereEditingOperations.EditingError -= HandleEditError;
        }

        /// <summary>
        /// Starts editing the sphere.
        /// </summary>
        private void Start()
        {
            CancelStopTimer();
            // Returns quietly when already editing or already starting; the other refusals are
            // traced. A cloud id of 0 means there is no cloud copy to edit.
            if (MainEditor || StartingEditing || _stoppingEditing || !_metadata.CanEdit || _metadata.CloudId == 0L)
            {
                if (_stoppingEditing)
                {
                    Trace.WriteLine($"Start: Precluded from editing sphere because already stopping editing.");
                }
                else if (!_metadata.CanEdit)
                {
                    Trace.WriteLine($"Start: Precluded from editing sphere because don't have editing permissions.");
                }
                else if (_metadata.CloudId == 0)
                {
                    Trace.WriteLine($"Start: Precluded from editing sphere because it doesn't have a cloud ID.");
                }
                return;
            }

            Trace.WriteLine($"Start: Attempting to start editing sphere...");

            // This is a 30 s sliding window. Example: with attempts at 100, 110 and 125, a call at
            // 131 drops the one at 100, leaving two, so a third may go. A call at 126 keeps all
            // three and the start is skipped.
            while (_startAttemptTimes.Count > 0 && _startAttemptTimes.Peek() < NetTime.Now - StartAttemptDropTimeSeconds)
            {
                _startAttemptTimes.Dequeue();
            }

            // A skipped start is not rescheduled here. The next CheckStartEditing, such as a
            // connectivity retry tick, tries again.
            if (_startAttemptTimes.Count >= MaxStartAttempts)
            {
                return;
            }

            // Recorded before the request goes out, so failed attempts count against the limit
            // too.
            _startAttemptTimes.Enqueue(NetTime.Now);

            CompletionCallback startCallback = (code, data) =>
            {
                // Cleared first, so every outcome, failure included, releases the editing count.
                StartingEditing = false;
                if (code != HttpStatusCode.OK)
                {
                    Trace.WriteLine($"Start: StartEditing call failed: {code}");
                    if (!_removed && (int)code >= 400) // a refusal, not a network failure that a later attempt may get past
                        Error?.Invoke(this, new EditErrorEventArgs(_metadata.Id, null, code));
                    return;
                }

                Trace.WriteLine($"Start: StartEditing call succeeded.");

                EditResponse response = (EditResponse)data;

                //If by chance we're removed, but the response is to start editing, just immediately stop.
                if (_removed)
                {
                    // A start granted after Remove is still taken so that it can be released,
                    // because Stop sends a request only when EditingId is set. This raises Started
                    // and, once the stop succeeds, Stopped.
                    if (response.ResponseType == ResponseType.Start)
                    {
                        EditingId = response.EditingID;
                        ListServersV4 = response.ListServersIPv4s;
                        ListServersV6 = response.ListServersIPv6s;
                        Stop(null);
                    }
                    return;
                }
                if (response.ResponseType == ResponseType.Start)
                {
                    EditingId = response.EditingID;
                    ListServersV4 = response.ListServersIPv4s;
                    ListServersV6 = response.ListServersIPv6s;
                }
                // The handler receives every OK response, not only Start. For Start, the id and
                // list servers are stored first, so the handler already sees MainEditor.
                _startResponseHandler?.Invoke(response);
            };

            // Set before the certificate fetch, so a second Start during the fetch is refused by
            // the guard above.
            StartingEditing = true;
            Trace.WriteLine($"Start: Retrieving TLS certificate...");
            TlsCertificateProvider.RetrieveCertificate(cert =>
            {
                // The start request is issued from the InvokeDelegate context, whatever context
                // the certificate callback runs on.
                MetadataManager.InvokeDelegate(() =>
                {
                    Trace.WriteLine($"Start: TLS certificate retrieved, making StartEditing call.");

                    SphereEditingOperations.StartEditing(_metadata.Id, _baseCloudVersion, cert, startCallback);
                });
            });
        }

        /// <summary>
        /// Checks a new connection to this class's editing operation.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="callback"></param>
        private void ConnectionKeyCheck(string key, ConnKeyCheckResultCallback callback)
        {
            // Only OK counts as an accepted key; the data is passed on as a string and may be
            // null.
            CompletionCallback cbWrapper = (statusCode, data) =>
            {
                callback((statusCode == HttpStatusCode.OK), (string)data);
            };
            SphereEditingOperations.ConnectKeyCheck(_metadata.Id, EditingId, key, cbWrapper);
        }

        /// <summary>
        /// Uses the value of <see cref="StartingEditing"/> and <see cref="EditingId"/> to update <see cref="LoadedSphere.EditingCount"/>.
        /// </summary>
        private void UpdateEditingCount()
        {
            // Counted while a start is pending or an editing id is held. The flag makes the
            // decrement and increment happen once per transition, so the shared count stays
            // balanced.
            bool newCount = EditingId != null || StartingEditing;
            if (_countedAsEditing != newCount)
            {
                if (_countedAsEditing)
                {
                    LoadedSphere.EditingCount--;
                }
                _countedAsEditing = newCount;
                if (_countedAsEditing)
                {
                    LoadedSphere.EditingCount++;
                }
            }
        }

        /// <summary>
        /// Updates the processing manager so that it knows whether to react to retry time events of <see cref="ConnectivityNotifier.ConnectionRetryTime"/>.
        /// </summary>
        private void UpdateAttachConnectionRetryTime()
        {
            // Always removed first, so the handler is never attached twice. A removed instance
            // never re-attaches.
            ConnectivityNotifier.ConnectionRetryTime -= HandleConnectionRetryTime;
            if (!_removed && (this.WantToBeMainEditor || this.EditingId != null))
            {
                ConnectivityNotifier.ConnectionRetryTime += HandleConnectionRetryTime;
            }
        }

        /// <summary>
        /// Checks whether it's appropriate to attempt starting editing the sphere and, if so, starts editing.
        /// </summary>
        private void CheckStartEditing()
        {
            if (WantToBeMainEditor && !Blocked && !_delayStart)
            {
                Start();
            }
        }

        /// <summary>
        /// Stops editing the sphere after a countdown.
        /// </summary>
        /// <param name="quickStop">Whether to use a short or long countdown.</param>
        private void StopEditingAfterTimer(bool quickStop)
        {
            if (_removed)
            {
                return;
            }
            // Read by HandleStopTimer and the retry handler to tell a planned stop apart from an
            // idle state.
            _stoppingAfterCountdown = true;

            TimeStopCountdownStarted = NetTime.Now;
            // quickStop gives 600 000 ms (10 min); otherwise 10 800 000 ms (3 h).
            _stopTimer.Interval = quickStop ? StopDelaySeconds * 1000 : (1000 * 60 * 60 * 3);
            _stopTimer.Enabled = true;
        }

        /// <summary>
        /// Cancels a stopping countdown started with <see cref="StopEditingAfterTimer(bool)"/>.
        /// </summary>
        private void CancelStopTimer()
        {
            if (_removed)
            {
                return;
            }
            _stoppingAfterCountdown = false;
            TimeStopCountdownStarted = 0;
            _stopTimer.Enabled = false;
        }

        /// <summary>
        /// Handler for processing manager editing errors.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleEditError(object sender, EditErrorEventArgs e)
        {
            if (e.SphereId != _metadata.Id)
            {
                return;
            }
            // An error tagged with another editing id belongs to an earlier session. An error
            // without an id applies to any session.
            if (e.EditingId != null && e.EditingId != EditingId)
            {
                return;
            }
            if (EditingId != null)
            {
                EditingId = null;
                _stoppingAfterCountdown = false;
                TimeStopCountdownStarted = 0;
                // After Remove the timer is disposed and Error is not raised, but the id is still
                // cleared.
                if (_removed)
                {
                    return;
                }
                _stopTimer.Enabled = false;
                Error?.Invoke(this, e);
            }
        }

        /// <summary>
        /// Handler for the events that our class should try to reconnect its editing process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleConnectionRetryTime(object sender, EventArgs e)
        {
            // Tries to start first. It then stops if blocked, or if editing is no longer wanted
            // and no countdown is running. A running countdown is left to the timer.
            CheckStartEditing();
            if (Blocked || (!WantToBeMainEditor && !_stoppingAfterCountdown))
            {
                Stop(null);
            }
        }

        /// <summary>
        /// Handler for the programmed stop timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleStopTimer(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the stop is
            // marshalled. The flag is read again there because the countdown may have been
            // cancelled after the timer fired.
            MetadataManager.InvokeDelegate(() =>
            {
                if (_stoppingAfterCountdown)
                {
                    Stop(null);
                }
            });
        }
    }

}
