/*
 * Growable byte buffer for big-endian encoding of unsigned integers and raw bytes, with one
 * Position cursor shared by reads and writes. Writes grow the array through EnsureBufferRoom and
 * set Length to the new Position, so Length marks the end of what was last written. Reads advance
 * the same cursor without checking it against Length, and callers switch from writing to reading
 * by moving Position, for example with Reset.
 */
using System;

namespace Garvivo.Network
{
    internal class NetBuffer
    {
        private const string CReadOverflowError = "Trying to read past the buffer size - likely caused by mismatching Write/Reads, different size or order.";
        /// <summary>
        /// After growth the array may be longer than Length; only the first Length bytes are
        /// content.
        /// </summary>
        internal byte[] Data;

        public NetBuffer()
        {
            Data = new byte[0];
        }

        /// <summary>
        /// Pre-sizes the array but leaves Length at 0, because nothing has been written yet.
        /// </summary>
        public NetBuffer(int initialSize)
        {
            Data = new byte[initialSize];
        }

        /// <summary>
        /// Wraps the given array without copying and treats all of it as content, so Length is its
        /// full size.
        /// </summary>
        public NetBuffer(byte[] data)
        {
            Data = data;
            Length = (uint) Data.Length;
        }

        public uint Position { get; set; }

        public uint Length { get; private set; }

        /// <summary>
        /// Only rewinds the cursor; Length and the data stay, so what was written can be read back
        /// from the start.
        /// </summary>
        public void Reset()
        {
            Position = 0;
        }


        public void Read(byte[] buffer, int offset, int count)
        {
            Array.Copy(Data, Position, buffer, offset, count);
            Position += (uint) count;
        }

        public ushort ReadUInt16()
        {
            // Most significant byte first: bytes 0x01 0x02 give 258.
            var v = (Data[Position] << 8) + Data[Position + 1];
            Position += 2;
            return (ushort) v;
        }

        public uint ReadUInt32()
        {
            // The int sum turns negative when the first byte is 0x80 or more, but the cast to uint
            // keeps the same bits.
            var v = (Data[Position] << 24) + (Data[Position + 1] << 16) + (Data[Position + 2] << 8) + Data[Position + 3];
            Position += 4;
            return (uint) v;
        }

        public ulong ReadUInt64()
        {
            var v = ((ulong) Data[Position] << 56) | ((ulong) Data[Position + 1] << 48) | ((ulong) Data[Position + 2] << 40) | ((ulong) Data[Position + 3] << 32) |
                    ((ulong) Data[Position + 4] << 24) | ((ulong) Data[Position + 5] << 16) | ((ulong) Data[Position + 6] << 8) | Data[Position + 7];
            Position += 8;
            return v;
        }

        /// <summary>
        /// Makes Data hold at least Position + toBeAdded bytes. Below 2000 bytes it doubles,
        /// otherwise it grows by half, and never to less than needed. For example, 100 bytes
        /// needing 150 grows to 200, 4000 needing 4001 grows to 6000, and an empty array needing 2
        /// goes straight to 2.
        /// </summary>
        private void EnsureBufferRoom(int toBeAdded)
        {
            var needed = (int) Position + toBeAdded;
            if (Data == null)
            {
                Data = new byte[needed];
                return;
            }
            if (Data.Length < needed)
            {
                // Resize the buffer
                // grow in big steps.
                var newLength = (Data.Length*3)/2;
                if (Data.Length < 2000)
                {
                    newLength = Data.Length*2;
                }
                if (newLength < needed)
                {
                    newLength = needed;
                }
                Array.Resize(ref Data, newLength);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            EnsureBufferRoom(count);
            Array.Copy(buffer, offset, Data, Position, count);
            Position += (uint) count;
            // Length follows Position, so writing after moving Position back shortens Length to
            // the new end.
            Length = Position;
        }

        public void Write(ushort value)
        {
            EnsureBufferRoom(2);
            Data[Position] = (byte) (value >> 8);
            Data[Position + 1] = (byte) (value >> 0);
            Position += 2;
            Length = Position;
        }

        public void Write(uint value)
        {
            EnsureBufferRoom(4);
            Data[Position] = (byte) (value >> 24);
            Data[Position + 1] = (byte) (value >> 16);
            Data[Position + 2] = (byte) (value >> 8);
            Data[Position + 3] = (byte) (value >> 0);
            Position += 4;
            Length = Position;
        }

        public void Write(ulong value)
        {
            EnsureBufferRoom(8);
            Data[Position] = (byte) (value >> 56);
            Data[Position + 1] = (byte) (value >> 48);
            Data[Position + 2] = (byte) (value >> 40);
            Data[Position + 3] = (byte) (value >> 32);
            Data[Position + 4] = (byte) (value >> 24);
            Data[Position + 5] = (byte) (value >> 16);
            Data[Position + 6] = (byte) (value >> 8);
            Data[Position + 7] = (byte) (value >> 0);
            Position += 8;
            Length = Position;
        }
    }
}
