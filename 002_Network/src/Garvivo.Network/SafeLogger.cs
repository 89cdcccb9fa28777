using System;
using System.Diagnostics;
using System.Globalization;

namespace Garvivo.Network
{
	/// <summary>
	///     Diagnostic logging that never throws: a bad format string or argument must not break a connection attempt.
	/// </summary>
	internal static class SafeLogger
	{
		public static void LogInfo(string format, params object[] args)
		{
			// Invariant culture keeps numbers and dates alike on every machine.
			try {
				Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, format, args));
			} catch (Exception) {
				// Fallback for bad format strings or arguments; log the raw template instead.
				try {
					Trace.WriteLine(format);
				} catch (Exception) {
				}
			}
		}
	}
}
