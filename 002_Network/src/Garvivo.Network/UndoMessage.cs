/*
 * Protobuf contracts for an undo step, carrying transaction log entries from before and after it,
 * and for a UPnP address update.
 */
using System.Collections.Generic;
using Garvivo.Concepts;
using ProtoBuf;

namespace Garvivo.Network
{
	[ProtoContract]
	public class UndoMessage
	{
	    [ProtoMember(1)]
	    public long Source;

	    [ProtoMember(2)]
	    public int Branch;

        [ProtoMember(3)]
        public int NewPosition;

        [ProtoMember(4)] 
        public int RedoId;

        [ProtoMember(5)]
        public List<TransactionLogEntry> EntriesBefore;

        [ProtoMember(6)]
        public List<TransactionLogEntry> EntriesAfter;
    }

    [ProtoContract]
    public class UpnpUpdate
    {
		[ProtoMember(1)]
		public bool AddRemove;

		[ProtoMember(2)]
		public bool Udp;

	    [ProtoMember(3)] 
	    public List<string> Addresses;

	    public UpnpUpdate() { }
	    /// <summary>
	    /// Stores each address as its ToString text. addrs must not be null, since the loop would
	    /// throw.
	    /// </summary>
	    public UpnpUpdate(bool addRemove, bool udp, List<System.Net.IPAddress> addrs)
	    {
		    AddRemove = addRemove;
		    Udp = udp;

		    Addresses = new List<string>();
		    foreach (var ip in addrs)
		    {
			    Addresses.Add(ip.ToString());
		    }
	    }
    }
}
