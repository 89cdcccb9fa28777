/*
 * Tracks whether the cloud is reachable from two flags that callers set, and treats the connection
 * as good only when both are true. A change in that combined state raises ConnectivityEvent and
 * runs a repeating 60-second timer while connected. RetryNow, called by the timer or directly,
 * raises ConnectionRetryTime through Auth.InvokeDelegate, but only while still connected. Auth
 * requests call RaiseConnectionCheckNeeded after repeated failures or a 404.
 */
using System;
using System.Timers;

namespace Garvivo.CloudClient
{
    public static class ConnectivityNotifier
    {
        private const int ConnectionRetrySeconds = 60;

        public static event EventHandler<EventArgs> ConnectionRetryTime;

        public static event EventHandler<ConnectivityEventArgs> ConnectivityEvent;

        public static event EventHandler<EventArgs> ConnectionCheckNeeded;

        public static bool CheckingConnection { get; set; } = true;

        private static bool _connected;

        private static readonly Timer ConnectionRetryTimer = new Timer(ConnectionRetrySeconds * 1000);

        public static bool Connected
        {
            get { return _connected; }
            // Only a real change does anything: the timer restarts from a full interval and runs
            // only while connected, and becoming connected also raises ConnectionRetryTime at once
            // instead of after 60 seconds.
            private set
            {
                if (_connected != value)
                {
                    _connected = value;
                    ConnectionRetryTimer.Interval = ConnectionRetrySeconds * 1000; // new Connection so new Retry
                    ConnectionRetryTimer.Enabled = _connected;
                    var connectivityEvent = ConnectivityEvent;
                    if (connectivityEvent != null)
                        connectivityEvent(null, new ConnectivityEventArgs(Connected));
                    if (_connected)
                    {
                        var connectionRetryTime = ConnectionRetryTime;
                        if (connectionRetryTime != null)
                            connectionRetryTime(null, EventArgs.Empty);
                    }
                }
            }
        }

        private static bool _connectionEditingGood = true;
        public static bool ConnectionEditingGood
        {
            get { return _connectionEditingGood; }
            set
            {
                _connectionEditingGood = value;
                Connected = _connectionEditingGood && _connectionUpdateGood;
            }
        }

        /// <summary>
        /// Starts false, so Connected stays false until this flag is set true, even though the
        /// other flag starts true.
        /// </summary>
        private static bool _connectionUpdateGood;
        public static bool ConnectionUpdateGood
        {
            get { return _connectionUpdateGood; }
            set
            {
                _connectionUpdateGood = value;
                Connected = _connectionEditingGood && _connectionUpdateGood;
            }
        }

        /// <summary>
        /// Called from Auth.Initialize; the timer repeats, but it stays disabled until Connected
        /// becomes true.
        /// </summary>
        internal static void Initialize()
        {
            ConnectionRetryTimer.Elapsed += HandleConnectionRetryTimer;
            ConnectionRetryTimer.AutoReset = true;
        }

        internal static void RaiseConnectionCheckNeeded()
        {
            var connectionCheckNeeded = ConnectionCheckNeeded;
            if (connectionCheckNeeded != null)
                connectionCheckNeeded(null, EventArgs.Empty);
            // CheckingConnection is set only after the handlers have run.
            CheckingConnection = true;
        }

        private static void HandleConnectionRetryTimer(object sender, ElapsedEventArgs e)
        {
            RetryNow();
        }

        public static void RetryNow()
        {
            Auth.InvokeDelegate(
                delegate
                {
                    if (!Connected)
                        return;
                    var connectionRetryTime = ConnectionRetryTime;
                    if (connectionRetryTime != null)
                        connectionRetryTime(null, EventArgs.Empty);
                });
        }
    }
}
