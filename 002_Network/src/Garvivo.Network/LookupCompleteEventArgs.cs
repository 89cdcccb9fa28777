using System;

namespace Garvivo.Network
{
	/// <summary>
	///     Telemetry for a list server lookup that was answered.
	/// </summary>
	public class LookupCompleteEventArgs : EventArgs
	{
		public LookupCompleteEventArgs(bool ipv6, string listServerAddress, double elapsedSeconds)
		{
			Ipv6 = ipv6;
			ListServerAddress = listServerAddress;
			ElapsedSeconds = elapsedSeconds;
		}

		public bool Ipv6 { get; }

		public string ListServerAddress { get; }

		/// <summary>
		/// Duration of the answered lookup in seconds, as given by the caller; no range is enforced
		/// here.
		/// </summary>
		public double ElapsedSeconds { get; }
	}
}
