/*
 * Server-side handler for one client connection. It rejects every message except keep-alive and
 * capability traffic until the client authenticates, queues picture and transaction messages until
 * the burst (the shared initial state) has arrived, and relays edits, category-set choices,
 * permissions and chat to other clients through the parent server. A client is authenticated
 * either by the burst password, which makes it the starter that supplies the initial state, or by
 * the server's key-check callback, which finishes setup later. The data version and transaction
 * log belong to the parent, so all connections share them.
 */
using System;
using System.Collections.Generic;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Network;

internal class ServerConn : TsConn
{
  private double _startTime;

  internal bool Authenticated;

  internal bool Authenticating;

  internal ClientInfo Info = new();

  internal Server Parent;

  /// <summary>
  /// Messages received before the burst; the HasBurst setter replays them in arrival order.
  /// </summary>
  private readonly List<Message> _waitingMessages = [];

  /// <summary>
  /// Set when a non-starter is authenticated before the server has any state to send it.
  /// </summary>
  internal bool WaitingForBurst;

  internal ServerConn
  (
    Server parent
  )
  : base(parent.IoTaskFactory, parent.InvokeDelegate, true, parent.TlsCertificate, true)
  {
    Parent = parent;
  }

  /// <summary>
  /// Delegates to the parent so every connection reads and writes one shared version.
  /// </summary>
  public override string DataVersion
  {
    get => Parent.DataVersion;
    set => Parent.DataVersion = value;
  }

  public override TransactionLog TransactionLog
  {
    get => Parent.TransactionLog;
    set => Parent.TransactionLog = value;
  }

  public override bool HasBurst
  {
    get => base.HasBurst;
    // When the starter's burst completes, the server is marked as having state and gets a new
    // operation tracker over the shared log. The base flag is set before the queued messages are
    // replayed, so HandleMessage's HasBurst check lets them through instead of queuing them again.
    protected set
    {
      if (Info.Starter && value)
      {
        Parent.HasBurst = true;
        Parent.Operations = new OperationTracker(Parent, Parent.TransactionLog);
        Info.CurrentCategorySet = TransactionLog.Thoughts.CurrentCategorySet.Guid;
      }

      base.HasBurst = value;

      foreach (var waitingMessage in _waitingMessages)
      {
        HandleMessage(waitingMessage);
      }

      // Reports the time elapsed since _startTime was stamped in InitializeConnection.
      BurstComplete?.Invoke(Parent,
                            new BurstCompleteEventArgs(true, Info.Starter, NetTime.Now - _startTime));
    }
  }

  /// <summary>
  /// Static, so one subscriber hears about bursts on every connection; the sender is the parent
  /// server.
  /// </summary>
  public static event EventHandler<BurstCompleteEventArgs> BurstComplete;

  public override void InitializeConnection(System.Net.IPAddress addr, int port)
  {
    _startTime = NetTime.Now;
    base.InitializeConnection(addr, port);
  }

  public override void InitializeConnection(System.IO.Stream stream)
  {
    _startTime = NetTime.Now;
    base.InitializeConnection(stream);
  }

  /// <summary>
  /// Authentication is handled first. Each later type check is a separate if rather than an
  /// else-if, but each type matches at most one block. Most blocks drop messages they reject
  /// without a reply, but a misplaced or restricted command closes the connection.
  /// </summary>
  protected override void HandleMessage
  (
    Message msg
  )
  {
    if (msg.Type == MessageType.Authentication)
    {
      // A second Authentication message closes the connection, whether authentication is still
      // pending or already complete.
      if (Authenticating)
      {
        Close("Invalid message received: Authentication message received while already in process of authenticating.");
        return;
      }

      if (Authenticated)
      {
        Close("Invalid message received: Authentication message received while already authenticated.");
        return;
      }

      var nickname = msg.String;
      
      // Info is rebuilt from the server's default template and given the next id from the parent's
      // counter.
      Info = Parent.Default.New();
      Info.Id = Parent.NextId;
      Parent.NextId++;

      // Picks the lowest positive color not held by any client; with clients using 1, 2 and 4 the
      // result is 3.
      var id = 1;
      while (Parent.Clients.Find(o => o.Info.ColorId == id) != null)
      {
        id++;
      }
      Info.ColorId = id;

      // The password path works only while the server has no state; this client becomes the
      // starter with edit rights and may upload the burst.
      if (!Parent.HasBurst && nickname == Parent.BurstPassword)
      {
        Info.UserEmail = Parent.HostUserName;
        Info.Starter = true;
        Info.CanEdit = true;

        Parent.Broadcast(MessageType.ClientConnect, Info.Clone());

        Authenticated = true;
        AcceptBurst = true;

        // The reply list holds the default template first, then this client, then every other
        // authenticated client.
        var nicknames = new List<ClientInfo>();
        nicknames.Add(Parent.Default.Clone());
        nicknames.Add(Info.Clone());

        foreach (var client in Parent.Clients)
        {
          if (client != this && client.Authenticated)
          {
            nicknames.Add(client.Info.Clone());
          }
        }

        WriteMessage(MessageType.Authentication,
                     nicknames);
      }
      else
      {
        // Runs when the key check answers. It does nothing if the connection closed meanwhile, and
        // a failed check and a null name close with different messages.
        void callback(bool success,
                      string nickname)
        {
          if (Closed) return;

          Authenticating = false;

          if (!success)
          {
            Close("Error verifying authorization to collaborate on sphere.");
            return;
          }

          if (nickname == null)
          {
            Close("Authorization failed when connecting to collaboration.");
            return;
          }

          Info.UserEmail = nickname;
          Info.Starter = false;

          Parent.Broadcast(MessageType.ClientConnect, Info.Clone());

          Authenticated = true;

          var nicknames = new List<ClientInfo>();
          nicknames.Add(Parent.Default.Clone());
          nicknames.Add(Info.Clone());

          foreach (var client in Parent.Clients)
          {
            if (client != this && client.Authenticated)
            {
              nicknames.Add(client.Info.Clone());
            }
          }
          
          WriteMessage(MessageType.Authentication,
                       nicknames);
          
          if (Parent.ConnectivityFault)
          {
            WriteMessage(MessageType.ConnectivityFailureStart);
          }
          
          // If the server already has state, the client gets the burst and then every user's
          // current operation; otherwise it waits for the starter's burst.
          if (Parent.HasBurst)
          {
            SendBurst();

            foreach (var info in Parent.Operations.UserOperations)
            {
              WriteMessage(MessageType.OperationChange,
                           new Pair<long, Pair<string, List<Pair<Guid, Guid>>>>(info.Key,
                                                                                info.Value));
            }
          }
          else
          {
            WaitingForBurst = true;
          }
        }
        
        // Set before the check starts, so a repeated Authentication message during the check
        // closes the connection.
        Authenticating = true;

        Parent.ConnKeyCheckCallback.Invoke(nickname,
                                           callback);
      }
    }
    else if(!Authenticated
           && msg.Type != MessageType.Ping
           && msg.Type != MessageType.Pong
           && msg.Type != MessageType.Capabilities
           && msg.Type != MessageType.Close)
    {
      Close("Invalid command before authentication.");
      return;
    }

    // Only the starter may change the default category set. It is broadcast with id 0, which
    // stands for the default template.
    if (msg.Type == MessageType.DefaultCategorySetChange)
    {
      if (!Info.Starter)
      {
        Close("Command restricted to editor.");
        return;
      }

      Parent.Default.CurrentCategorySet = msg.Guid;
      var pair = new Pair<long, Guid>(0, Parent.Default.CurrentCategorySet);
      Parent.Broadcast(MessageType.CategorySetChange, pair);
    }

    if (msg.Type == MessageType.CategorySetChange)
    {
      Info.CurrentCategorySet = msg.Guid;
      var pair = new Pair<long, Guid>(Info.Id, Info.CurrentCategorySet);
      Parent.Broadcast(MessageType.CategorySetChange, pair);
    }

    // Non-editors are ignored. The server raises its sharing event before the change, tagged with
    // the sender's id, is broadcast.
    if (msg.Type == MessageType.OperationChange)
    {
      if (!Info.CanEdit) return;
            
      Info.CurrentOperation = msg.PStringListPGuidGuid.One;
      
      var obj = new Pair<long, Pair<string, List<Pair<Guid, Guid>>>>(Info.Id,
                                                                     msg.PStringListPGuidGuid);
      
      Parent.RaiseSharingEvent(new SharingEventArgs(new Message(msg.Type, obj), null));

      Parent.Broadcast(MessageType.OperationChange, obj);
    }

    // Starter only. One is the target client id (0 means the default template) and Two is the new
    // permission. An unknown id changes nothing. An operation the target had in progress is
    // cleared and broadcast as an empty operation.
    if (msg.Type == MessageType.EditingPermissionOnOff
        && Info.Starter)
    {
      var newPermission = msg.PInt64Boolean;

      ClientInfo connection = null;

      if (newPermission.One != 0)
      {
        var conn = Parent.Clients.Find(o => o.Info.Id == newPermission.One);
        if (conn != null)
        {
          connection = conn.Info;
        }
      }
      else
      {
        connection = Parent.Default;
      }

      if (connection != null)
      {
        connection.CanEdit = newPermission.Two;

        Parent.Broadcast(MessageType.EditingPermissionOnOff,
                         newPermission);
        
        if (!string.IsNullOrEmpty(connection.CurrentOperation))
        {
          connection.CurrentOperation = "";

          var obj = new Pair<long, Pair<string, List<Pair<Guid, Guid>>>>(newPermission.One,
                                                                         new ("", []));
          
          Parent.Broadcast(MessageType.OperationChange,
                           obj);
        }
      }
    }

    if (msg.Type == MessageType.UserMessage)
    {
      if (!Info.CanEdit) return;

      Parent.Broadcast(MessageType.UserMessage,
                       new Pair<long, string>(Info.Id,
                                              msg.String));
    }

    if (msg.Type == MessageType.PictureAdd)
    {
      if (!HasBurst)
      {
        _waitingMessages.Add(msg);
        return;
      }

      if (!Info.CanEdit) return;
      
      // Iterates a copy so the loop is unaffected if the client list changes during writes; the
      // sender is skipped.
      foreach (var conn in new List<ServerConn>(Parent.Clients))
      {
        if (conn.Authenticated && (conn.Bursting || conn.HasBurst))
        {
          if (conn != this)
          {
            conn.WriteMessage(msg.Type,
                              msg.MeltetixPicture);
          }
        }
      }
    }

    if (msg.Type == MessageType.Transaction)
    {
      if (!HasBurst)
      {
        _waitingMessages.Add(msg);
        return;
      }
      
      var entry = msg.TransactionLogEntry;

      // Source is kept only when it is the negated sender id, or -1 from the starter; otherwise it
      // becomes the sender's id, so for id 5, -5 stays and 3 becomes 5.
      if (entry.Source != -Info.Id
          && (!Info.Starter || entry.Source != -1))
      {
        entry.Source = Info.Id;
      }

      // An entry on another branch is dropped if it does not branch or branches past that branch's
      // recorded point. If it branches exactly at that point and its branch is the one just before
      // the current branch, it is moved onto the current branch as a non-branching entry.
      if (entry.Branch != Parent.TransactionLog.Branch)
      {
        if (entry.BranchAt == -1) return;
        
        if (entry.BranchAt > Parent.BranchPoint[entry.Branch]) return;
        
        if (entry.BranchAt == Parent.BranchPoint[entry.Branch])
        {
          if (entry.Branch != Parent.TransactionLog.Branch - 1) return;
          
          entry.BranchAt = -1;
          entry.Branch = TransactionLog.Branch;
        }
      }

      if (entry.BranchAt != -1)
      {
        // A branching entry is accepted only against the log's current redo id.
        if (entry.RedoId != Parent.TransactionLog.RedoId) return;
      }
      
      if (Info.CanEdit)
      {
        if (entry.BranchAt != -1)
        {
          // A branching entry starts the next branch. The previous branch's point is then recorded
          // as the absolute index of the newly added entry, InitialPosition + Position - 1.
          entry.Branch++;
        }
        
        entry.SourceName = Info.UserEmail;
        
        Parent.TransactionLog.Add(entry, false, true);
        if (entry.BranchAt != -1
            && entry.ChangeSet.Count != 0)
        {
          Parent.BranchPoint[entry.Branch - 1] = Parent.TransactionLog.InitialPosition
                                                 + Parent.TransactionLog.Position
                                                 - 1;
        }

        // don't send TransactionLogEntries with empty ChangeSet since these mean nothing
        // but clear ChangeSet from other clients since those may be undo/redo requests without
        // enough memory for the entire set of changes
        if (entry.ChangeSet.Count == 0)
        {
          WriteMessage(MessageType.Transaction, entry);
        }
        else
        {
          // Entries with changes are echoed to all clients taking part, the sender included.
          foreach (var client in new List<ServerConn>(Parent.Clients))
          {
            if (client.Authenticated && (client.Bursting || client.HasBurst))
            {
              client.WriteMessage(MessageType.Transaction, entry);
            }
          }
        }
      }
      else
      {
        // A non-editor's entry is stripped of its changes and returned only to the sender.
        entry.ChangeSet.Clear();
        WriteMessage(MessageType.Transaction, entry);
      }
    }

    if (msg.Type == MessageType.Saved)
    {
      if (!Info.Starter) return;
      
      // Starter only; the string half of the pair becomes the shared data version.
      Parent.DataVersion = msg.PBooleanString.Two;
      Parent.Broadcast(msg.Type,
                       msg.PBooleanString);
    }

    if (msg.Type == MessageType.ConnectivityFailureStart
        || msg.Type == MessageType.ConnectivityFailureStop)
    {
      if (!Info.Starter) return;

      // The flag is kept so clients that authenticate later are told of an ongoing failure.
      Parent.ConnectivityFault = msg.Type == MessageType.ConnectivityFailureStart;
      Parent.Broadcast(msg.Type,
                       msg.String);
    }
  }

  public override void Close(string errorMessage)
  {
    // The parent drops this connection only on the first close; the base close runs every time.
    if (!Closed)
    {
      Parent.Remove(this);
    }

    base.Close(errorMessage);
  }
}
