/*
 * Keeps in-memory message logs, one global and one per registered sphere, each stored newest first
 * and capped at 50 entries. A sphere must be registered with InitializeForSphere before messages
 * for it are added; registration also subscribes to its sharing and edit-conflict events, which
 * the handlers turn into log messages. RemoveSphere undoes the registration. Every added message
 * raises MessageAdded with any entry evicted by the cap, and high-priority messages also go to the
 * popup. GetMergedList interleaves a sphere's log with the global log by timestamp.
 */
using System;
using Garvivo.Network;
using Garvivo.CloudClient;
using Garvivo.Concepts.GenericDataStructures;
using System.Collections.Generic;

namespace Garvivo.Processing
{
    public class SphereMessageLogger : IMessageLogger
    {
        public event EventHandler<SphereMessageEventArgs> MessageAdded;

        private IMessageTextDisplayable _messagePopup;
        /// <summary>
        /// Keyed by sphere metadata Id; an entry exists only between InitializeForSphere and
        /// RemoveSphere.
        /// </summary>
        private readonly Dictionary<string, LinkedList<SphereMessage>> _sphereLogs;

        public SphereMessageLogger()
        {
            GlobalLog = new LinkedList<SphereMessage>();
            _sphereLogs = new Dictionary<string, LinkedList<SphereMessage>>();
        }

        public LinkedList<SphereMessage> GlobalLog { get; }

        public void AddMessage(string sphereId, string source, string title, string detail, Priority priority)
        {
            // Messages added through this overload carry a source id of 0.
            AddMessageInternal(sphereId, source, 0, title, detail, priority);
        }

        public void SetMessagePopup(IMessageTextDisplayable newPopup)
        {
            _messagePopup = newPopup;
        }

        public void InitializeForSphere(LoadedSphere sphere)
        {
            sphere.SharingEvent += HandleSharingEvent;
            sphere.EditConflict += HandleEditConflict;

            // Re-registering keeps any existing log for that sphere rather than replacing it.
            if (!_sphereLogs.ContainsKey(sphere.Metadata.Id))
            {
                _sphereLogs.Add(sphere.Metadata.Id, new LinkedList<SphereMessage>());
            }
        }

        public void RemoveSphere(LoadedSphere sphere)
        {
            sphere.SharingEvent -= HandleSharingEvent;
            sphere.EditConflict -= HandleEditConflict;

            // Once the log is removed, adding a message for this id throws
            // InvalidOperationException.
            _sphereLogs.Remove(sphere.Metadata.Id);
        }

        public bool HasSphere(string sphereId)
        {
            // Dictionary lookups throw on a null key, so null is answered here with false.
            if (sphereId == null)
                return false;

            return _sphereLogs.ContainsKey(sphereId);
        }

        public void AddMessage(string sphereId, ClientInfo source, string title, string detail)
        {
            // A user name is shown only for a source with a non-zero Id; a null source gives id 0
            // and a blank name.
            string name = (source != null && source.Id != 0) ? source.UserEmail : "";
            long id = source != null ? source.Id : 0;
            AddMessageInternal(sphereId, name, id, title, detail, Priority.Low);
        }
		
        public void AddMessage(string sphereId, ClientInfo source, string title, string detail, bool isUs)
        {
            // With isUs set, the name is left blank, but the source id is still recorded.
            string name = (source != null && !isUs) ? source.UserEmail : "";
            long id = source != null ? source.Id : 0;
            AddMessageInternal(sphereId, name, id, title, detail, Priority.Low);
        }

        private void AddMessageInternal(string sphereId, string sourceUserName, long sourceId, string title, string detail, Priority priority)
        {
            SphereMessage message = new SphereMessage()
            {
                Title = title,
                Detail = detail,
                SourceUserName = sourceUserName,
                Source = sourceId,
                Priority = priority
            };

            SphereMessage removedMessage = null;

            if (priority == Priority.High)
            {
                _messagePopup?.SetMessageText(title, detail);
            }

            LinkedList<SphereMessage> log;
            // A null sphereId writes to the global log; an unregistered id throws instead of
            // creating a log.
            if (sphereId == null)
            {
                log = GlobalLog;
            }
            else if (_sphereLogs.ContainsKey(sphereId))
            {
                log = _sphereLogs[sphereId];
            }
            else
            {
                throw new InvalidOperationException("Sphere has not been initialised in logger or has been removed.");
            }

            // At 50 entries the oldest entry, at the tail, is evicted before the new one goes to
            // the head, so a log never exceeds 50. The evicted entry is reported through the
            // event, or null when nothing was evicted.
            if (log.Count >= 50)
            {
                removedMessage = log.Last.Value;
                log.RemoveLast();
            }
            log.AddFirst(message);

            MessageAdded?.Invoke(this, new SphereMessageEventArgs(message, removedMessage));
        }

        public IEnumerator<SphereMessage> GetEnumerator(string sphereId)
        {
            return GetMergedList(sphereId).GetEnumerator();
        }

        public LinkedList<SphereMessage> GetMergedList(string sphereId)
        {
            LinkedList<SphereMessage> mergedList = new LinkedList<SphereMessage>();

            // For null, the global log instance itself is returned rather than a merged copy.
            if (sphereId == null)
                return GlobalLog;

            LinkedList<SphereMessage> sphereLog;
            if (_sphereLogs.ContainsKey(sphereId))
            {
                sphereLog = _sphereLogs[sphereId];
            }
            else
            {
                throw new InvalidOperationException("Sphere has not been initialised in logger or has been removed.");
            }

            IEnumerator<SphereMessage> sphereEnumerator = sphereLog.GetEnumerator();
            sphereEnumerator.MoveNext();
            bool empty0 = (sphereLog.Count == 0);
            try
            {
                // A log counts as empty when it has no entries or its first entry is null.
                empty0 = empty0 || (sphereEnumerator.Current == null);
            }
            catch
            {
                empty0 = true;
            }

            IEnumerator<SphereMessage> globalEnumerator = GlobalLog.GetEnumerator();
            globalEnumerator.MoveNext();
            bool empty1 = GlobalLog.Count == 0;
            try
            {
                empty1 = empty1 || (globalEnumerator.Current == null);
            }
            catch
            {
                empty1 = true;
            }

            while (!empty0)
            {
                if (empty1)
                {
                    mergedList.AddLast(sphereEnumerator.Current);
                    if (!sphereEnumerator.MoveNext())
                        empty0 = true;
                }
                else if (sphereEnumerator.Current.Timestamp.CompareTo(globalEnumerator.Current.Timestamp) > 0)
                {
                    mergedList.AddLast(sphereEnumerator.Current);
                    if (!sphereEnumerator.MoveNext())
                        empty0 = true;
                }
                else
                {
                    mergedList.AddLast(globalEnumerator.Current);
                    if (!globalEnumerator.MoveNext())
                        empty1 = true;
                }
            }

            // Global entries left over after the sphere log is used up are appended in order.
            while (!empty1)
            {
                mergedList.AddLast(globalEnumerator.Current);
                if (!globalEnumerator.MoveNext())
                    empty1 = true;
            }

            return mergedList;
        }

        public void ClearUserIds(string sphereId, long me)
        {
            // Throws KeyNotFoundException for an unregistered sphere. Messages from me become 0;
            // any other non-zero source becomes -1. For example, with me = 7, sources 7, 9 and 0
            // become 0, -1 and 0.
            foreach (SphereMessage message in _sphereLogs[sphereId])
            {
                if (message.Source == me)
                    message.Source = 0;
                if (message.Source != 0)
                    message.Source = -1;
            }
        }

        private void HandleSharingEvent(object sender, SharingEventArgs e)
        {
            LoadedSphere sphere = (LoadedSphere)sender;
            
            string id = sphere.Metadata.Id;

            // Examine the inbound message
            //
            if (e.Message.Type == MessageType.ClientConnect)
            {
                this.AddMessage(id, e.Message.ClientInfo, "Joined shared sphere", "");
            }
            else if (e.Message.Type == MessageType.ClientDisconnect)
            {
                // For a disconnect, the departing client is taken from the event's BeforeState.
                ClientInfo info = (ClientInfo)e.BeforeState;
                this.AddMessage(id, info, "Left shared sphere", "");
            }
            else if (e.Message.Type == MessageType.OperationChange)
            {
                // Throws if the operation's client id matches no user in the sphere.
                ClientInfo info = sphere.Users.Find(o => o.Id == e.Message.PInt64PStringListPGuidGuid.One);
                if (info == null) throw new InvalidOperationException("Operation change of unknown client.");

                Pair<string, List<Pair<Guid, Guid>>> userOp = e.Message.PInt64PStringListPGuidGuid.Two;
                // Length is checked before Substring so that short names don't throw; the text
                // after the prefix becomes the detail. Operation names matching none of these
                // produce no message.
                if (userOp.One.Length >= 19 && userOp.One.Substring(0, 19) == "Group By Category: ")
                {
                    this.AddMessage(id, info, "Grouped thoughts by category", "Thoughts grouped using category set: " + userOp.One.Substring(19));
                }
                else if (userOp.One.Length >= 15 && userOp.One.Substring(0, 15) == "Apply Context: ")
                {
                    this.AddMessage(id, info, "Applied context", "Context \"" + userOp.One.Substring(15) + "\" applied to sphere.");
                }
                else if (userOp.One == "Distribute Groups")
                {
                    this.AddMessage(id, info, "Distributed groups", "Groups distributed around the sphere.");
                }
                else if (userOp.One == "Distribute Linked Spheres")
                {
                    this.AddMessage(id, info, "Distributed linked spheres", "Linked spheres distributed around the sphere.");
                }
            }
            else if (e.Message.Type == MessageType.UserMessage)
            {
                ClientInfo info = sphere.Users.Find(o => o.Id == e.Message.PInt64String.One);
                if (info == null) throw new InvalidOperationException("User message from unknown client.");

                this.AddMessage(id, info, "Says:", e.Message.PInt64String.Two);
            }
            else if (e.Message.Type == MessageType.Saved && !sphere.IsServer)
            {
                // Events on a sphere acting as server are ignored. A true flag credits Users[2]
                // with a manual save; false logs an automatic save under Users[1].
                if (e.Message.PBooleanString.One == true)
                {
                    this.AddMessage(id, sphere.Users[2], "Sphere Saved", sphere.Users[2].UserEmail + " saved the sphere.");
                }
                else
                {
                    this.AddMessage(id, sphere.Users[1], "Sphere Automatically Saved", "The sphere has been automatically saved.");
                }
            }
        }

        private void HandleEditConflict(object sender, EventArgs e)
        {
            LoadedSphere sphere = (LoadedSphere)sender;
            
            string id = sphere.Metadata.Id;

            // Conflicts are always logged under Users[1].
            this.AddMessage(id, sphere.Users[1], "Your Change Clashed With A Collaborator", "Someone else started changing the same thing as you at the same time, causing your change to be cancelled. You can both continue editing the sphere collaboratively.");
        }
    }

    public class SphereMessage
    {
        /// <summary>
        /// Set when the message is built; GetMergedList orders entries by this value.
        /// </summary>
        public readonly DateTime Timestamp = DateTime.Now;
        public string Title;
        public string Detail;
        public Priority Priority;

        /// <summary>
        /// Holds the sender's client id, which ClearUserIds may rewrite to 0 or -1.
        /// </summary>
        internal long Source;
        public string SourceUserName;
    }

    public class SphereMessageEventArgs : EventArgs
    {
        public SphereMessageEventArgs(SphereMessage message, SphereMessage removed)
        {
            Message = message;
            RemovedMessage = removed;
        }

        public SphereMessage Message { get; private set; }
        /// <summary>
        /// Null unless adding the message evicted an entry because the log was at its 50-entry cap.
        /// </summary>
        public SphereMessage RemovedMessage { get; private set; }
    }
}
