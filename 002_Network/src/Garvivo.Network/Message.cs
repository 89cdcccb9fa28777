/*
 * Wraps one payload of any of several supported types together with a MessageType so it can be
 * sent with protobuf-net. The type travels as a fixed wire number looked up in a static map, and
 * the payload sits in a single object field that every typed content property reads and writes.
 * protobuf-net's Specified convention writes only the property whose type matches the current
 * payload, so a message carries one content field. On reading, whichever content property is set
 * replaces the payload. InitialValidate then checks that the payload is one of the primitive
 * kinds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;
using ProtoBuf;

namespace Garvivo.Network
{
	[ProtoContract]
	public class Message
	{
	    /// <summary>
	    /// Fixed wire numbers for each MessageType, grouped in tens by area. These numbers, not the
	    /// enum values, go on the wire, so a changed number no longer matches peers that use the
	    /// old one. Every MessageType that is sent needs an entry, and each number must be unique,
	    /// because the reverse lookup in ProtoType takes the first match.
	    /// </summary>
	    private static Dictionary<MessageType, int> _protoTypeMap = new Dictionary<MessageType, int>
	                                                                {
	                                                                    {MessageType.Unknown,0},
																		{MessageType.Capabilities,1},
																		{MessageType.Ping,2},
			                                                            {MessageType.Pong,3},
			                                                            {MessageType.Close,4},
			                                                            {MessageType.Authentication,5},
			                                                            {MessageType.Bursting,6},
			                                                            {MessageType.Burst,7},
	                                                                    //client server
			                                                            {MessageType.DefaultCategorySetChange,11},
			                                                            {MessageType.ClientConnect,21},
			                                                            {MessageType.ClientDisconnect,22},
			                                                            {MessageType.CategorySetChange,24},
			                                                            {MessageType.EditingPermissionOnOff,25},
			                                                            {MessageType.UserMessage,26},
			                                                            {MessageType.OperationChange,27},
	                                                                    {MessageType.Transaction,31},
	                                                                    {MessageType.PictureAdd,33},
	                                                                    //Master server
                                                                        {MessageType.ListServerList,41},
	                                                                    {MessageType.ListRegister,42},
                                                                        {MessageType.ListRequest,43},
	                                                                    {MessageType.ListUpnpUpdate,44},
	                                                                    {MessageType.ListRequestRelay,45},
	                                                                    //Event Notifications
	                                                                    {MessageType.Saved,51},
	                                                                    {MessageType.ConnectivityFailureStart,52},
	                                                                    {MessageType.ConnectivityFailureStop,53},
			                                                            //relay server
                                                                        {MessageType.RelayRegister,61},
                                                                        {MessageType.RelayedData,62},
		                                                                {MessageType.RelayConnect,63},
		                                                                {MessageType.RelayDisconnect,64}
	                                                                }; 
		
	    /// <summary>
	    /// Wire form of Type. Reading looks Type up in the map, so Ping gives 2, and throws
	    /// KeyNotFoundException if Type has no entry. Setting scans the map for the number, so 63
	    /// gives RelayConnect, and First throws InvalidOperationException when no entry has that
	    /// number.
	    /// </summary>
	    [ProtoMember(1)]
	    public int ProtoType
	    {
            get { return _protoTypeMap[Type];}
	        set { Type = _protoTypeMap.First(o => o.Value == value).Key;}
	    }
	    /// <summary>
	    /// Not a ProtoMember itself; it is carried only through ProtoType.
	    /// </summary>
	    public MessageType Type;

	    /// <summary>
	    /// The single payload shared by all content properties below. Setting any of them replaces
	    /// it, and each getter returns a value only when the stored object is of that property's
	    /// type.
	    /// </summary>
	    private object _content = null;

		/// <summary>
		/// Parameterless constructor that protobuf-net uses when creating a message to deserialize
		/// into. Type then comes from ProtoType and the payload from whichever content member is
		/// read.
		/// </summary>
		public Message()	{}
		/// <summary>
		/// The content is stored as given, with no type check. A payload of a type no property
		/// covers is not serialized, and null leaves every Specified flag false.
		/// </summary>
		public Message(MessageType type, Object content)
		{
			Type = type;
		    _content = content;
		}


        /// <summary>
        /// Each Specified flag tests the payload's runtime type, so an Int32 payload of 0 still
        /// counts as present. Tags run in hundreds: 1xx primitives, 2xx pairs, 3xx lists, 4xx
        /// domain objects, 5xx list-server data and 6xx relay data.
        /// </summary>
        public bool Int32Specified => _content is Int32;
        /// <summary>
        /// Reading gives 0 when the payload is not an Int32, because the as-cast to int? yields
        /// null. Setting boxes the value into the payload.
        /// </summary>
        [ProtoMember(100)]
        public Int32 Int32 { get { return (_content as Int32?)??default; } set { _content = value; } }

        public bool Int64Specified => _content is Int64;
        [ProtoMember(101)]
        public Int64 Int64 { get { return (_content as Int64?) ?? default; } set { _content = value; } }

        public bool ByteArraySpecified => _content is byte[];
        [ProtoMember(102)]
        public byte[] ByteArray { get { return _content as byte[]; } set { _content = value; } }

        public bool StringSpecified => _content is string;
        /// <summary>
        /// Returns an empty string rather than null when the payload is not a string, while the
        /// byte array, list and class-typed getters return null in that case.
        /// </summary>
        [ProtoMember(103)]
        public string String { get { return (_content as string) ?? ""; } set { _content = value; } }

        public bool GuidSpecified => _content is Guid;
        /// <summary>
        /// Guid.Empty when the payload holds no Guid.
        /// </summary>
        [ProtoMember(111)]
        public Guid Guid { get { return (_content as Guid?) ?? Guid.Empty; } set { _content = value; } }

        public bool PInt64StringSpecified => _content is Pair<Int64, string>;
        /// <summary>
        /// Pair is a value type here, since it is used as a Nullable argument. A mismatched payload
        /// yields default(Pair), whose members hold their own defaults.
        /// </summary>
        [ProtoMember(201)]
        public Pair<Int64, string> PInt64String { get { return (_content as Pair<Int64, string>?)??default; } set { _content = value; } }

        public bool PInt64BooleanSpecified => _content is Pair<Int64, bool>;
        [ProtoMember(202)]
        public Pair<Int64, bool> PInt64Boolean { get { return (_content as Pair<Int64, bool>?) ?? default; } set { _content = value; } }

        public bool PInt64GuidSpecified => _content is Pair<Int64, Guid>;
        [ProtoMember(203)]
        public Pair<Int64, Guid> PInt64Guid { get { return (_content as Pair<Int64, Guid>?) ?? default; } set { _content = value; } }

        public bool PStringStringSpecified => _content is Pair<string, string>;
        [ProtoMember(204)]
        public Pair<string, string> PStringString { get { return (_content as Pair<string, string>?) ?? default; } set { _content = value; } }

        public bool PGuidStringSpecified => _content is Pair<Guid, string>;
        [ProtoMember(205)]
        public Pair<Guid, string> PGuidString { get { return (_content as Pair<Guid, string>?) ?? default; } set { _content = value; } }

        public bool PInt64PGuidStringSpecified => _content is Pair<Int64, Pair<Guid, string>>;
        [ProtoMember(206)]
        public Pair<Int64, Pair<Guid, string>> PInt64PGuidString { get { return (_content as Pair<Int64, Pair<Guid, string>>?)??default; } set { _content = value; } }

        public bool PBooleanStringSpecified => _content is Pair<bool, string>;
        [ProtoMember(207)]
        public Pair<bool, string> PBooleanString { get { return (_content as Pair<bool, string>?) ?? default; } set { _content = value; } }

        public bool PInt64Int64Specified => _content is Pair<Int64, Int64>;
        [ProtoMember(208)]
        public Pair<Int64, Int64> PInt64Int64 { get { return (_content as Pair<Int64, Int64>?) ?? default; } set { _content = value; } }

        public bool ListStringSpecified => _content is List<string>;
        [ProtoMember(301)]
        public List<string> ListString { get { return _content as List<string>; } set { _content = value; } }

        public bool PStringListPGuidGuidSpecified => _content is Pair<string, List<Pair<Guid, Guid>>>;
        /// <summary>
        /// Same result as the as-cast form above: the type pattern gives the stored pair, or
        /// default when the payload is something else.
        /// </summary>
        [ProtoMember(302)]
        public Pair<string, List<Pair<Guid, Guid>>> PStringListPGuidGuid { get { return _content is Pair<string, List<Pair<Guid, Guid>>> v ? v : default; } set { _content = value; } }

        public bool PInt64PStringListPGuidGuidSpecified => _content is Pair<Int64, Pair<string, List<Pair<Guid, Guid>>>>;
        [ProtoMember(303)]
        public Pair<Int64, Pair<string, List<Pair<Guid, Guid>>>> PInt64PStringListPGuidGuid { get { return _content is Pair<Int64, Pair<string, List<Pair<Guid, Guid>>>> v ? v : default(Pair<Int64, Pair<string, List<Pair<Guid, Guid>>>>); } set { _content = value; } }

        public bool ClientInfoSpecified => _content is ClientInfo;
        [ProtoMember(401)]
        public ClientInfo ClientInfo { get { return _content as ClientInfo; } set { _content = value; } }

        public bool ListClientInfoSpecified => _content is List<ClientInfo>;
        [ProtoMember(402)]
        public List<ClientInfo> ListClientInfo { get { return _content as List<ClientInfo>; } set { _content = value; } }

        public bool TransactionLogEntrySpecified => _content is TransactionLogEntry;
        [ProtoMember(403)]
        public TransactionLogEntry TransactionLogEntry { get { return _content as TransactionLogEntry; } set { _content = value; } }

        public bool UndoMessageSpecified => _content is UndoMessage;
        [ProtoMember(404)]
        public UndoMessage UndoMessage { get { return _content as UndoMessage; } set { _content = value; } }

        public bool MeltetixPictureSpecified => _content is SerializablePicture;
        [ProtoMember(405)]
        public SerializablePicture MeltetixPicture { get { return _content as SerializablePicture; } set { _content = value; } }

        public bool ListServerListSpecified => _content is ListServerList;
        [ProtoMember(501)]
        public ListServerList ListServerList { get { return _content as ListServerList; } set { _content = value; } }

        public bool ListServerInformationSpecified => _content is ListServerInformation;
        [ProtoMember(502)]
        public ListServerInformation ListServerInformation { get { return _content as ListServerInformation; } set { _content = value; } }

        public bool ListServerRequestSpecified => _content is ListServerRequest;
        [ProtoMember(503)]
        public ListServerRequest ListServerRequest { get { return _content as ListServerRequest; } set { _content = value; } }

		public bool UpnpUpdateSpecified => _content is UpnpUpdate;
		[ProtoMember(504)]
		public UpnpUpdate UpnpUpdate { get { return _content as UpnpUpdate; } set { _content = value; } }

		public bool RelayServerInformationSpecified => _content is RelayServerInformation;
		[ProtoMember(505)]
		public RelayServerInformation RelayServerInformation { get { return _content as RelayServerInformation; } set { _content = value; } }

		public bool RelayEndPointSpecified => _content is RelayEndPoint;
		[ProtoMember(601)]
		public RelayEndPoint RelayEndPoint { get { return _content as RelayEndPoint; } set { _content = value; } }

		public bool PStringRelayEndPointSpecified => _content is Pair<string, RelayEndPoint>;
		[ProtoMember(602)]
		public Pair<string, RelayEndPoint> PStringRelayEndPoint { get { return (_content as Pair<string, RelayEndPoint>?) ?? default; } set { _content = value; } }

		public bool RelayedDataSpecified => _content is RelayedData;
		[ProtoMember(603)]
		public RelayedData RelayedData { get { return _content as RelayedData; } set { _content = value; } }


        /// <summary>
        /// Accepts only an Int32, Int64 or byte array payload. It throws BadThoughtsException for
        /// anything else, including a string, a pair, a domain object or a null payload.
        /// </summary>
        public void InitialValidate()
        {
            if (!(_content is Int32) &&
                !(_content is Int64) &&
                !(_content is byte[]))
            {
                throw new BadThoughtsException("Message has unknown content type.");
            }
        }


    }
}
