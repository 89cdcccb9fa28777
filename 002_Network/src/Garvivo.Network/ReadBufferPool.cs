using System.Buffers;

namespace Garvivo.Network
{
	/// <summary>
	/// Pool of per-connection read buffers. A whole frame must fit in the buffer, so peer connections, which carry whole
	/// transaction log entries, get a big one; list and relay connections a small one.
	/// </summary>
	internal static class ReadBufferPool
	{
		/// <summary>
		/// 64 * 1024 = 65,536 bytes for list and relay connections.
		/// </summary>
		private const int SmallReadBufferSize = 64 * 1024;
		private const int BigReadBufferSize = 16 * 1024 * 1024;

		public static byte[] GetReadBuffer(bool bigBuffer)
		{
			// Rent may hand back a larger array than asked for, never a smaller one.
			return ArrayPool<byte>.Shared.Rent(bigBuffer ? BigReadBufferSize : SmallReadBufferSize);
		}

		/// <summary>
		/// The pool does not clear the array, so the next renter sees this connection's old bytes.
		/// </summary>
		public static void ReturnReadBuffer(byte[] buffer)
		{
			ArrayPool<byte>.Shared.Return(buffer);
		}
	}
}
