using System;

namespace Garvivo.Network
{
    /// <summary>
    /// Event args that are passed to the StatusChange event handler.
    /// </summary>
    public class ConnStatusEventArgs
        : EventArgs
    {
        public ConnStatusChange Change;
        /// <summary>
        /// Null when a ConnectionAttempt reports on the whole attempt rather than on one
        /// connection.
        /// </summary>
        public TsConn Conn;
        public string Message;

        public ConnStatusEventArgs(ConnStatusChange change, TsConn conn, string message = "")
        {
            Change = change;
            Conn = conn;
            Message = message;
        }
    }
}
