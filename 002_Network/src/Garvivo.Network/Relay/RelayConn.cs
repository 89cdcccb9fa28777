/*
 * Connection to the relay server whose only job is to turn relay control and data messages into
 * calls on the owning RelayListener. Registration yields a code or closes the connection. Connect
 * requests open a stream keyed by relay code or by remote address. Disconnects close the matching
 * streams. Relayed data is handed to the listener under its source key.
 */
using System;
using System.Threading.Tasks;

namespace Garvivo.Network
{
    internal class RelayConn : TsConn
    {
        private readonly RelayListener _parent;

        internal RelayConn(TaskFactory ioTaskFactory, Action<Action> threadCallback,
            RelayListener parent)
            : base(ioTaskFactory, threadCallback, false, null, false)
        {
            _parent = parent;
        }

        /// <summary>
        /// For connect and data messages, a relay code takes precedence over a remote address when
        /// both are set; a disconnect closes streams under both keys.
        /// </summary>
        protected override void HandleMessage(Message msg)
        {
            if (msg.Type == MessageType.RelayRegister)
            {
                var code = msg.String;
                // A null or empty code means registration failed; the connection is closed and the
                // listener is never told.
                if (string.IsNullOrEmpty(code))
                {
                    Close("Failed to succesfully register with RelayServer.");
                }
                else
                {
                    DisableSuccessTimeLimit();
                    _parent.Registered(code);
                }
            }
            if (msg.Type == MessageType.RelayConnect)
            {
                DisableSuccessTimeLimit();
                var relayEndPoint = msg.RelayEndPoint;
                var destCode = relayEndPoint.RelayCode;
                var destAddress = relayEndPoint.RemoteEndPoint;
                if (!string.IsNullOrEmpty(destCode))
                {
                    _parent.Connect(destCode, true);
                }
                else if (!string.IsNullOrEmpty(destAddress))
                {
                    _parent.Connect(destAddress, false);
                }
                else
                {
                    // With neither a code nor an address there is no key for a stream, so the
                    // whole relay connection is closed.
                    Close("Unable to connect.");
                }
            }
                // ReSharper disable once RedundantIfElseBlock
            else if (msg.Type == MessageType.RelayDisconnect)
            {
                var relayEndPoint = msg.RelayEndPoint;
                var destCode = relayEndPoint.RelayCode;
                var destAddress = relayEndPoint.RemoteEndPoint;
                if (!string.IsNullOrEmpty(destCode))
                {
                    _parent.CloseStream(destCode);
                }
                if (!string.IsNullOrEmpty(destAddress))
                {
                    _parent.CloseStream(destAddress);
                }
            }
                // ReSharper disable once RedundantIfElseBlock
            else if (msg.Type == MessageType.RelayedData)
            {
                var source = msg.RelayedData.Source;
                var srcCode = source.RelayCode;
                var srcAddress = source.RemoteEndPoint;
                var data = msg.RelayedData.Data;
                // Data that carries neither a source code nor a source address is dropped without
                // notice.
                if (!string.IsNullOrEmpty(srcCode))
                {
                    _parent.HandleMessage(srcCode, data);
                }
                else if (!string.IsNullOrEmpty(srcAddress))
                {
                    _parent.HandleMessage(srcAddress, data);
                }
            }
        }
    }
}
