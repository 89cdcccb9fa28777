/*
 * Frames a typed payload with a 10-byte header of stream id, message type and sequence number, two
 * bytes each, plus a four-byte payload length, all big-endian through NetBuffer. Encode appends a
 * frame at the buffer's Position. Decode reads one frame from it and copies the payload into its
 * own NetBuffer.
 */
namespace Garvivo.Network
{
    internal class NetMessage
    {
        public const int HeaderSize = 10;
        internal NetBuffer MData;
        internal ushort MStreamId;
        internal NetMessageType MType;
        internal int MSequenceNumber = -1;

        /// <summary>
        /// Only the low 16 bits of connectId are kept: 70000 becomes 4464.
        /// </summary>
        public NetMessage(ulong connectId, NetMessageType type)
        {
            MStreamId = (ushort) (connectId%65536);
            MType = type;
            MData = new NetBuffer();
        }

        public NetMessage(ulong connectId, NetMessageType type, NetBuffer buffer)
        {
            MStreamId = (ushort) (connectId%65536);
            MType = type;
            MData = buffer;
        }

        public static NetMessage Decode(NetBuffer fromBuffer)
        {
            // A header or payload that is cut short is not read. Position jumps to Length, so the
            // remaining bytes are dropped, and null is returned.
            if (fromBuffer.Length - fromBuffer.Position < HeaderSize)
            {
                fromBuffer.Position = fromBuffer.Length;
                return null;
            }

            // The three ushort fields are read in the order Encode writes them. A sequence number
            // written from -1 comes back as 65535.
            var decoded = new NetMessage(0, NetMessageType.None)
            {
                MStreamId = fromBuffer.ReadUInt16(),
                MType = (NetMessageType) fromBuffer.ReadUInt16(),
                MSequenceNumber = fromBuffer.ReadUInt16()
            };
            var len = fromBuffer.ReadUInt32();
            if (fromBuffer.Length - fromBuffer.Position < len)
            {
                fromBuffer.Position = fromBuffer.Length;
                return null;
            }

            var data = new byte[len];
            fromBuffer.Read(data, 0, (int) len);
            decoded.MData = new NetBuffer(data);
            return decoded;
        }

        public void Encode(NetBuffer intoBuffer)
        {
            intoBuffer.Write(MStreamId);
            intoBuffer.Write((ushort) MType);
            intoBuffer.Write((ushort) MSequenceNumber);
            intoBuffer.Write(MData.Length);
            intoBuffer.Write(MData.Data, 0, (int) MData.Length);
        }
    }

    internal class OutgoingNetMessage : NetMessage
    {
        /// <summary>
        /// Resend bookkeeping kept only in memory; Encode writes none of these fields.
        /// </summary>
        internal double MNextResend;
        internal int MNumSent;
        internal bool MPossiblyLost;

        public OutgoingNetMessage(ulong connectId, NetMessageType type) : base(connectId, type)
        {
        }

        public OutgoingNetMessage(ulong connectId, NetMessageType type, NetBuffer buffer) : base(connectId, type, buffer)
        {
        }
    }
}
