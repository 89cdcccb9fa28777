/*
 * Throttles exception alerts to at most five per process and at least sixty seconds apart, and
 * counts the alerts it drops. The check and the counter updates happen under a lock.
 */
using System;

namespace Garvivo.Concepts;

public static class ExceptionAlerter
{
	private const int MaxAlertsPerProcess = 5;
	private const int MinSecondsBetweenAlerts = 60;

	private static readonly object Gate = new();
	private static DateTime _lastAlertUtc = DateTime.MinValue;
	private static int _alertsSent;
	private static int _alertsSuppressed;

	/// <summary>Raised when a throttled alert should be dispatched.</summary>
	public static event EventHandler<EventArgs> ExceptionAlert;

	public static int AlertsSuppressed { get { lock (Gate) return _alertsSuppressed; } }

	public static void Send()
	{
		lock (Gate)
		{
			if (_alertsSent >= MaxAlertsPerProcess
				|| (DateTime.UtcNow - _lastAlertUtc).TotalSeconds < MinSecondsBetweenAlerts)
			{
				_alertsSuppressed++;
				return;
			}
			_alertsSent++;
			_lastAlertUtc = DateTime.UtcNow;
		}
		// Raised with a null sender outside the lock, so a slow handler does not hold up other
		// callers.
		ExceptionAlert?.Invoke(null, EventArgs.Empty);
	}
}
