/*
 * TcpListener whose IsActive exposes the base class's protected Active flag inside the assembly.
 */
using System.Net;
using System.Net.Sockets;

namespace Garvivo.Network;

internal class TcpServerListener 
  : TcpListener
{
  internal TcpServerListener
  (
    IPAddress addr, 
    int       port
  ) :
    base(addr,
         port)
  {
  }

  internal bool IsActive => Active;
}
