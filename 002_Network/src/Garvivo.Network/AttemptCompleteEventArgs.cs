using System;

namespace Garvivo.Network
{
	/// <summary>
	///     Telemetry for a finished connection attempt. The server address is never included.
	/// </summary>
	public class AttemptCompleteEventArgs : EventArgs
	{
		public AttemptCompleteEventArgs(string attemptPath, string failedAt, string reason, double elapsedSeconds, bool directAttempted, bool relayRequested)
		{
			AttemptPath = attemptPath;
			FailedAt = failedAt;
			Reason = reason;
			ElapsedSeconds = elapsedSeconds;
			DirectAttempted = directAttempted;
			RelayRequested = relayRequested;
		}

		/// <summary>"Direct", "Relay" or "Failed".</summary>
		public string AttemptPath { get; }

		/// <summary>"Complete", "Relay", "Direct" or "Lookup".</summary>
		public string FailedAt { get; }

		/// <summary>The failure class, or "None".</summary>
		public string Reason { get; }

		/// <summary>
		/// Seconds from Start to the end of the attempt, measured with NetTime.
		/// </summary>
		public double ElapsedSeconds { get; }

		/// <summary>
		/// Set only when an outgoing direct TCP connection was created. UDP and incoming
		/// connections don't set it.
		/// </summary>
		public bool DirectAttempted { get; }

		/// <summary>
		/// Stays true even if the relay later failed.
		/// </summary>
		public bool RelayRequested { get; }
	}
}
