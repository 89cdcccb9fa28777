/*
 * Tracks which remote user is doing which shared operation, and keeps three reverse maps from the
 * affected Guid or Guid pair to that user's id. An OperationChange message replaces the sender's
 * previous entry: RemoveUser first undoes the old map entries, then the new ones are recorded. A
 * ClientDisconnect message clears a user's entry, and so does a new transaction log entry from
 * that user that is not a move. A connection error or disconnect clears every map at once. The
 * constructor wires up the handlers, so the maps change only as events arrive.
 */
using System.Collections.Generic;

using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Network
{
    public class OperationTracker
    {
        /// <summary>
        /// Keyed by user id. In the value, One is the operation name and Two is the list of Guid
        /// pairs it touches. A user has at most one entry, because the handler removes the old one
        /// before adding.
        /// </summary>
        private readonly Dictionary<long, Pair<string, List<Pair<System.Guid, System.Guid>>>>
            _userOperations =
                new Dictionary<long, Pair<string, List<Pair<System.Guid, System.Guid>>>>();

        public Dictionary<Pair<System.Guid, System.Guid>, long> EditingGroups =
            new Dictionary<Pair<System.Guid, System.Guid>, long>();

        /// <summary>
        /// Keyed only by the second Guid of each pair. Two pairs that share that Guid therefore map
        /// to one entry, and the later sender wins.
        /// </summary>
        public Dictionary<System.Guid, long> EditingThorts = new Dictionary<System.Guid, long>();

        public Dictionary<Pair<System.Guid, System.Guid>, long> MovingThorts =
            new Dictionary<Pair<System.Guid, System.Guid>, long>();

        public OperationTracker(IConnEventSource connEventSource, Concepts.TransactionLog log)
        {
            connEventSource.SharingEvent += HandleSharingEvent;
            connEventSource.StatusChange += HandleConnStatusChange;
            log.After += HandleLogOperationAfter;
        }

        internal IEnumerable<KeyValuePair<long, Pair<string, List<Pair<System.Guid, System.Guid>>>>>
            UserOperations
        {
            get { return _userOperations; }
        }

        /// <summary>
        /// Removes map entries only while they still point at this user, so an entry another user
        /// has since claimed survives. Example: user 5 moves pair P, then user 7 moves P; removing
        /// 5 leaves MovingThorts[P] = 7.
        /// </summary>
        internal void RemoveUser(long user)
        {
            if (_userOperations.ContainsKey(user))
            {
                var previousOp = _userOperations[user];

                if (previousOp.One == "Move Thorts" || previousOp.One == "Move Meltetix Group")
                {
                    foreach (var move in previousOp.Two)
                    {
                        if (MovingThorts.ContainsKey(move) && MovingThorts[move] == user)
                        {
                            MovingThorts.Remove(move);
                        }
                    }
                }

                if (previousOp.One == "Edit Meltetix Text")
                {
                    foreach (var edit in previousOp.Two)
                    {
                        if (EditingThorts.ContainsKey(edit.Two) && EditingThorts[edit.Two] == user)
                        {
                            EditingThorts.Remove(edit.Two);
                        }
                    }
                }

                if (previousOp.One == "Edit Group Text")
                {
                    foreach (var edit in previousOp.Two)
                    {
                        if (EditingGroups.ContainsKey(edit) && EditingGroups[edit] == user)
                        {
                            EditingGroups.Remove(edit);
                        }
                    }
                }

                _userOperations.Remove(user);
            }
        }

        private void HandleSharingEvent(object sender, SharingEventArgs e)
        {
            switch (e.Message.Type)
            {
                case MessageType.OperationChange:
                    var from = e.Message.PInt64PStringListPGuidGuid.One;
                    var op = e.Message.PInt64PStringListPGuidGuid.Two;

                    // Clearing the sender's previous operation first keeps the Add below from
                    // throwing on a duplicate user key.
                    RemoveUser(from);

                    _userOperations.Add(from, op);

                    if (op.One == "Move Thorts" || op.One == "Move Meltetix Group")
                    {
                        foreach (var move in op.Two)
                        {
                            // Remove followed by Add overwrites whoever held the key, so the
                            // latest sender wins a contested item.
                            MovingThorts.Remove(move);
                            MovingThorts.Add(move, from);
                        }
                    }

                    if (op.One == "Edit Meltetix Text")
                    {
                        foreach (var edit in op.Two)
                        {
                            EditingThorts.Remove(edit.Two);
                            EditingThorts.Add(edit.Two, from);
                        }
                    }

                    if (op.One == "Edit Group Text")
                    {
                        foreach (var edit in op.Two)
                        {
                            EditingGroups.Remove(edit);
                            EditingGroups.Add(edit, from);
                        }
                    }

                    break;
                    
                case MessageType.ClientDisconnect:
                    var stale = e.Message.Int64;

                    RemoveUser(stale);

                    break;
            }
        }

        private void HandleConnStatusChange(object sender, ConnStatusEventArgs e)
        {
            if (e.Change == ConnStatusChange.Error || e.Change == ConnStatusChange.Disconnected)
            {
                _userOperations.Clear();
                MovingThorts.Clear();
                EditingThorts.Clear();
                EditingGroups.Clear();
            }
        }

        private void HandleLogOperationAfter(object sender, Concepts.TransactionLogOperationEventArgs e)
        {
            // A new log entry that is not a move ends its source user's tracked operation.
            if (!e.Move && e.NewEntry != null)
            {
                RemoveUser(e.NewEntry.Source);
            }
        }
    }
}
