/*
 * Protobuf contracts for data sent through a relay: a payload with optional source and destination
 * endpoints, each endpoint described by two strings.
 */
using ProtoBuf;

namespace Garvivo.Network
{
	[ProtoContract]
	public class RelayedData
	{
		public bool DestinationSpecified => Destination != null;

		[ProtoMember(1)]
		public RelayEndPoint Destination;

		public bool SourceSpecified => Source != null;

		[ProtoMember(11)]
		public RelayEndPoint Source;

		[ProtoMember(21)]
		public byte[] Data;
	}

	[ProtoContract]
	public class RelayEndPoint
	{
		/// <summary>
		/// Empty or null strings count as absent and are not serialized.
		/// </summary>
		public bool RelayCodeSpecified => RelayCode?.Length > 0;
		[ProtoMember(1)]
		public string RelayCode = "";

		public bool RemoteEndPointSpecified => RemoteEndPoint?.Length > 0;
		[ProtoMember(2)]
		public string RemoteEndPoint = "";
	}
}
