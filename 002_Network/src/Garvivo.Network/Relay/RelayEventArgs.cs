/*
 * Event payloads raised by RelayListener: the stream created for a new relayed peer, and the code
 * received on registration.
 */
using System;
using System.IO;

namespace Garvivo.Network
{
    internal class RelayConnectEventArgs : EventArgs
    {
        internal readonly Stream Stream;

        internal RelayConnectEventArgs(Stream stream)
        {
            Stream = stream;
        }
    }

    internal class RelayRegisterEventArgs : EventArgs
    {
        internal readonly string RelayCode;

        internal RelayRegisterEventArgs(string relayCode)
        {
            RelayCode = relayCode;
        }
    }
}
