/*
 * Client end of a collaboration connection, built on TsConn. InitializeConnection records the
 * start time, then Authenticate sends the connection key. The Authentication reply carries the
 * client list; after it, the starter connection sends the burst and any other connection accepts
 * one. OnBurstPoint binds the transaction log to the client at list index 1, and the HasBurst
 * setter replays messages queued while the burst was pending. HandleMessage keeps ClientList and
 * the shared TransactionLog in step with incoming messages and raises SharingEvent. WriteMessage
 * stamps outgoing log entries and undo messages with branch and redo data before sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Network;

/// <summary>
/// For ClientDisconnect, BeforeState holds the ClientInfo that was just removed from ClientList;
/// every other raise in ClientConn passes null.
/// </summary>
public class SharingEventArgs : EventArgs
{
    public readonly object BeforeState;
    public readonly Message Message;

    internal SharingEventArgs(Message message, object beforeState)
    {
        Message = message;
        BeforeState = beforeState;
    }
}

/// <summary>
/// ClientConn always passes Server as false; BurstTime is NetTime elapsed between
/// InitializeConnection and the moment HasBurst is set.
/// </summary>
public class BurstCompleteEventArgs : EventArgs
{
    public readonly double BurstTime;
    public readonly bool Server;
    public readonly bool Starter;

    internal BurstCompleteEventArgs(bool server, bool starter, double burstTime)
    {
        Server = server;
        Starter = starter;
        BurstTime = burstTime;
    }
}

public class ClientConn : TsConn, IConnEventSource
{
    private readonly string _connectionKey;
    private readonly List<Message> _waitingMessages = new();
    private bool _starter;
    /// <summary>
    /// Absolute log positions (InitialPosition plus index) that bound the range of entries the
    /// server holds; both start at the position reached at the burst point, and undo messages widen
    /// them.
    /// </summary>
    private int _serverLogEnd;
    private int _serverLogStart;
    /// <summary>
    /// Stays zero until InitializeConnection runs, which is how SetStarter detects a call made too
    /// late.
    /// </summary>
    private double _startTime;

    public bool Authenticated;
    public List<ClientInfo> ClientList;

    public ClientConn(TaskFactory ioTaskFactory, Action<Action> threadCallback, string connKey, X509Certificate tlsCertificate, bool isRelay, MapThoughtsCallback mapThoughtsCallback, MapTleCallback mapTleCallback, MapCatGuidCallback mapCatGuidCallback)
        : base(ioTaskFactory, threadCallback, false, tlsCertificate, true)
    {
        _connectionKey = connKey;
        IsRelay = isRelay;
        MapThoughtsCallback = mapThoughtsCallback;
        MapTleCallback = mapTleCallback;
        MapCatGuidCallback = mapCatGuidCallback;
    }

    internal bool IsRelay { get; private set; }

    /// <summary>
    /// Must be called before either InitializeConnection overload. Entries whose Source matches the
    /// log's current Id are renumbered to 0 and all others to -1, after which Id, Branch and RedoId
    /// restart at 0.
    /// </summary>
    public void SetStarter(string dataVersion, TransactionLog transactionLog)
    {
        if (_startTime != 0)
            throw new InvalidOperationException("Attempted to set a connection as the server's starter connection after initialising.");
        DataVersion = dataVersion;
        TransactionLog = transactionLog;
        _starter = true;
        foreach (TransactionLogEntry e in TransactionLog.Log)
            if (e.Source == TransactionLog.Id)
                e.Source = 0;
            else
                e.Source = -1;
        TransactionLog.Id = 0;
        TransactionLog.Branch = 0;
        TransactionLog.RedoId = 0;
    }
    
    /// <summary>
    /// The setter raises the static BurstComplete and, on non-starter connections, reports
    /// Connected; an exception from that status change is only traced. Because base.HasBurst is set
    /// first, the replayed queued messages pass their HasBurst checks and are handled instead of
    /// being queued again.
    /// </summary>
    public override bool HasBurst
    {
        get => base.HasBurst;
        protected set
        {
            base.HasBurst = value;
            BurstComplete?.Invoke(this, new BurstCompleteEventArgs(false, _starter, NetTime.Now - _startTime));
            
            if (!_starter)
            {
                Trace.WriteLine("DEBUG: ClientConn.HasBurst - Firing StatusChange Connected event for client burst completion");
                try
                {
                    Trace.WriteLine("DEBUG: ClientConn.HasBurst - About to fire Connected event via OnStatusChange");
                    OnStatusChange(ConnStatusChange.Connected, "Collaboration established");
                    Trace.WriteLine("DEBUG: ClientConn.HasBurst - Connected event fired successfully");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"DEBUG: ClientConn.HasBurst - Exception firing StatusChange: {ex.Message}");
                }
            }
            
            foreach (Message m in _waitingMessages)
                HandleMessage(m);
        }
    }

    public event EventHandler<SharingEventArgs> SharingEvent;
    /// <summary>
    /// Static, so a subscriber hears burst completion from every ClientConn instance.
    /// </summary>
    public static event EventHandler<BurstCompleteEventArgs> BurstComplete;

    /// <summary>
    /// The list is checked again here because index 1 supplies this client's log Id. Only
    /// non-starters copy the read-only flag from CanEdit, and both log bounds collapse to the
    /// current absolute position.
    /// </summary>
    protected override void OnBurstPoint()
    {
        if (ClientList == null || ClientList.Count < 2)
        {
            Close("Invalid message received from editor: Received an incomplete client list.");
            return;
        }
        base.OnBurstPoint();
        TransactionLog.Id = ClientList[1].Id;
        if (!_starter && TransactionLog.ReadOnly != !ClientList[1].CanEdit)
            TransactionLog.ReadOnly = !ClientList[1].CanEdit;
        _serverLogStart = TransactionLog.InitialPosition + TransactionLog.Position;
        _serverLogEnd = TransactionLog.InitialPosition + TransactionLog.Position;
    }

    public override void InitializeConnection(IPAddress addr, int port)
    {
        _startTime = NetTime.Now;
        base.InitializeConnection(addr, port);
    }

    public override void InitializeConnection(Stream stream)
    {
        if (stream is RelayStream)
            IsRelay = true;
        _startTime = NetTime.Now;
        base.InitializeConnection(stream);
    }

    /// <summary>
    /// Each message type is tested in turn. Types that need burst state are queued in
    /// _waitingMessages until HasBurst is set, while client-list changes are applied at once and
    /// only announce events after the burst.
    /// </summary>
    protected override void HandleMessage(Message msg)
    {
        if (msg.Type == MessageType.Authentication)
        {
            Authenticated = true;
            ClientList = msg.ListClientInfo;
            if (ClientList == null || ClientList.Count < 2)
            {
                Close("Invalid message received from editor: Received an incomplete client list.");
                return;
            }
            foreach (ClientInfo c in ClientList)
                c.CurrentCategorySet = MapCatGuidCallback(c.CurrentCategorySet, false);
            // For the starter, the first two list entries take the log's current category set, and
            // entry 1 is granted editing.
            if (_starter && TransactionLog.Thoughts.CurrentCategorySet != null)
            {
                ClientList[0].CurrentCategorySet = TransactionLog.Thoughts.CurrentCategorySet.Guid;
                ClientList[1].CurrentCategorySet = TransactionLog.Thoughts.CurrentCategorySet.Guid;
                ClientList[1].CanEdit = true;
            }
            // Here the connection that owns the log sends it; any other connection waits to
            // receive one.
            if (_starter)
                SendBurst();
            else
                AcceptBurst = true;
        }

        if (msg.Type == MessageType.ClientConnect)
        {
            msg.ClientInfo.CurrentCategorySet = MapCatGuidCallback(msg.ClientInfo.CurrentCategorySet, false);
            ClientList.Add(msg.ClientInfo);
            if (HasBurst)
                SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
        }

        if (msg.Type == MessageType.ClientDisconnect)
        {
            // The entry is captured before RemoveAll so it can travel as BeforeState.
            ClientInfo target = ClientList.Find(o => o.Id == msg.Int64);
            if (target == null)
            {
                Close("Invalid message received from editor: Received disconnect message for an unknown client.");
                return;
            }
            ClientList.RemoveAll(o => o.Id == msg.Int64);
            if (HasBurst)
                SharingEvent?.Invoke(this, new SharingEventArgs(msg, target));
        }

        if (msg.Type == MessageType.CategorySetChange)
        {
            if (!HasBurst)
            {
                _waitingMessages.Add(msg);
                return;
            }
            Pair<long, Guid> newInfo = msg.PInt64Guid;
            // A change reported for this client's own Id is ignored, so neither the list is
            // updated nor an event raised.
            if (newInfo.One != TransactionLog.Id)
            {
                ClientInfo target = ClientList.Find(o => o.Id == newInfo.One);
                if (target == null)
                {
                    Close("Invalid message received from editor: Received category set change for an unknown client.");
                    return;
                }
                target.CurrentCategorySet = MapCatGuidCallback(newInfo.Two, false);
                if (HasBurst)
                    SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
            }
        }

        if (msg.Type == MessageType.OperationChange)
        {
            if (!HasBurst)
            {
                _waitingMessages.Add(msg);
                return;
            }
            Pair<long, Pair<string, List<Pair<Guid, Guid>>>> newInfo = msg.PInt64PStringListPGuidGuid;
            if (newInfo.One != TransactionLog.Id)
            {
                ClientInfo target = ClientList.Find(o => o.Id == newInfo.One);
                if (target == null)
                {
                    Close("Invalid message received from editor: Received operation change for an unknown client.");
                    return;
                }
                target.CurrentOperation = newInfo.Two.One;
            }
            // Unlike category set changes, this event is raised even when the change concerns this
            // client itself.
            if (HasBurst)
                SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
        }

        if (msg.Type == MessageType.EditingPermissionOnOff)
        {
            Pair<long, bool> newPermission = msg.PInt64Boolean;
            ClientInfo by = ClientList.Find(o => o.Id == newPermission.One);
            if (by == null)
            {
                Close("Invalid message received from editor: Received editing permission change for an unknown client.");
                return;
            }
            by.CanEdit = newPermission.Two;
            // A permission change for this client only flips the log's read-only state; other
            // clients' changes raise an event. This type is not queued before the burst.
            if (by.Id == TransactionLog.Id)
                TransactionLog.ReadOnly = !by.CanEdit;
            else if (HasBurst)
                SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
        }

        // User messages that arrive before the burst are dropped, not queued.
        if (msg.Type == MessageType.UserMessage && HasBurst)
            SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));

        if (msg.Type == MessageType.PictureAdd)
        {
            if (!HasBurst)
            {
                _waitingMessages.Add(msg);
                return;
            }
            SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
        }


        if (msg.Type == MessageType.Transaction)
        {
            if (!HasBurst)
            {
                _waitingMessages.Add(msg);
                return;
            }

            TransactionLogEntry tle = msg.TransactionLogEntry;
            ClientInfo by = ClientList.Find(o => o.Id == tle.Source);
            if (by != null)
            {
                // The sender's email is attached to the entry; a transaction from another client
                // also clears that client's current operation.
                tle.SourceName = by.UserEmail;
                if (tle.Source != TransactionLog.Id)
                    by.CurrentOperation = "";
            }
            
            bool redoStackInvalidated = false;
            bool firstUndone = false;
            // The special handling applies only when this client has more than one unconfirmed
            // entry and the incoming entry is its own with BranchAt set. An empty change set marks
            // the first-undone case; otherwise every unconfirmed entry is moved onto the incoming
            // entry's branch.
            if (TransactionLog.UnconfirmedLog.Count > 1 && tle.Source == TransactionLog.Id && tle.BranchAt != -1)
                if (tle.ChangeSet.Count == 0)
                {
                    firstUndone = true;
                }
                else
                {
                    redoStackInvalidated = true;
                    for (int i = 0; i < TransactionLog.UnconfirmedLog.Count; i++)
                        TransactionLog.UnconfirmedLog[i].Branch = tle.Branch;
                }
            TransactionLog.Add(tle, false, false);
            
            // After Add, the entry at index 1 takes the incoming BranchAt and RedoId and is sent
            // to the server.
            if (firstUndone)
            {
                TransactionLog.UnconfirmedLog[1].BranchAt = tle.BranchAt;
                TransactionLog.UnconfirmedLog[1].RedoId = tle.RedoId;
                WriteMessage(MessageType.Transaction, TransactionLog.UnconfirmedLog[1], null);
            }
            // The unconfirmed list is swapped for an empty one before resending, because
            // WriteMessage appends each resent entry to the new list. Each resend still goes
            // through the hold check in WriteMessage.
            if (redoStackInvalidated)
            {
                List<TransactionLogEntry> oldUnconfirmed = TransactionLog.UnconfirmedLog;
                TransactionLog.UnconfirmedLog = new List<TransactionLogEntry>(oldUnconfirmed.Count);
                for (int i = 0; i < oldUnconfirmed.Count; i++)
                    WriteMessage(MessageType.Transaction, oldUnconfirmed[i], null);
            }
            
            
            // The end bound follows every applied transaction.
            _serverLogEnd = TransactionLog.InitialPosition + TransactionLog.Position;
        }
        if (msg.Type == MessageType.Saved || msg.Type == MessageType.ConnectivityFailureStart || msg.Type == MessageType.ConnectivityFailureStop)
        {
            if (!HasBurst)
            {
                _waitingMessages.Add(msg);
                return;
            }
            SharingEvent?.Invoke(this, new SharingEventArgs(msg, null));
        }
    }

    public void Authenticate()
    { 
        WriteMessage(MessageType.Authentication, _connectionKey, null);
    }

    /// <summary>
    /// Ordinary edits mark every undone entry in both logs as RedoBlocked; entries whose text is
    /// "Undo" or "Redo" skip this. Each entry is then stamped with the current Branch and RedoId
    /// and recorded as unconfirmed.
    /// </summary>
    public override void WriteMessage(MessageType type, object content = null, Action<bool> messageQueued = null)
    {
        if (content is TransactionLogEntry tle)
        {
            if (tle.DescriptiveText != "Undo" && tle.DescriptiveText != "Redo")
            {
                foreach (TransactionLogEntry e in TransactionLog.Log)
                    if (e.Undone)
                        e.RedoBlocked = true;
                foreach (TransactionLogEntry e in TransactionLog.UnconfirmedLog)
                    if (e.Undone)
                        e.RedoBlocked = true;
            }
            tle.Branch = TransactionLog.Branch;
            tle.RedoId = TransactionLog.RedoId;
            TransactionLog.UnconfirmedLog.Add(tle);
            // While the first unconfirmed entry has BranchAt set, later entries are only recorded
            // and not sent. HandleMessage resends them once the server answers.
            if (TransactionLog.UnconfirmedLog.Count > 1 && TransactionLog.UnconfirmedLog[0].BranchAt != -1)
                return;
        }

        if (content is UndoMessage u)
        {
            if (_starter)
            {
                // Only the starter extends the range. Example: InitialPosition 10, _serverLogStart
                // 15, NewPosition 13 adds Log[4] then Log[3] (absolute 14 and 13) to
                // EntriesBefore, newest first, and leaves the start at 13. EntriesAfter grows
                // forward from _serverLogEnd in the same way.
                while (u.NewPosition < _serverLogStart)
                {
                    if (u.EntriesBefore == null)
                        u.EntriesBefore = new List<TransactionLogEntry>();
                    u.EntriesBefore.Add(TransactionLog.Log[_serverLogStart - TransactionLog.InitialPosition - 1]);
                    _serverLogStart--;
                }
                while (u.NewPosition > _serverLogEnd)
                {
                    if (u.EntriesAfter == null)
                        u.EntriesAfter = new List<TransactionLogEntry>();
                    u.EntriesAfter.Add(TransactionLog.Log[_serverLogEnd - TransactionLog.InitialPosition]);
                    _serverLogEnd++;
                }
            }
            u.Branch = TransactionLog.Branch;
        }

        base.WriteMessage(type, content, messageQueued);
    }
}
