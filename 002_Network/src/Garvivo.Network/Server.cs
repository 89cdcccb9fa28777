/*
 * Hosts a peer session: it opens TCP and UDP listeners on ports the OS assigns, lists them with
 * the list servers through a ListingManager, and asks NetUpnp to forward ports. Each peer stream
 * becomes a ServerConn held in Clients, whether it was accepted over TCP, arrived through the UDP
 * listeners or a relay, or was dialled out for a NAT traversal request. Startup runs on
 * IoTaskFactory, and results, accept callbacks and UPnP callbacks are marshalled back through
 * InvokeDelegate, which the code treats as the single thread that touches Clients and the other
 * state. Termination can be requested before startup ends; the teardown is then deferred until
 * startup completes. Teardown releases the listing, UPnP rules, listeners, relay and clients, and
 * StatusChange reports the outcome once.
 */
namespace Garvivo.Network;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;

public class Server : IConnEventSource, IDisposable
{
   public event EventHandler<ConnStatusEventArgs> StatusChange;
   /// <summary>
   /// Subscribing here attaches to a static event on ServerConn, so a handler hears completed
   /// bursts from every ServerConn in the process, not only this server's, and stays attached until
   /// it is removed.
   /// </summary>
   public static event EventHandler<BurstCompleteEventArgs> BurstComplete
   {
      add { ServerConn.BurstComplete += value; }
      remove { ServerConn.BurstComplete -= value; }
   }
   public event EventHandler<SharingEventArgs> SharingEvent;

   public readonly string BurstPassword;

   /// <summary>
   /// Kept for use by other types in the assembly; the constructor only stores it.
   /// </summary>
   internal readonly string HostUserName;

   private bool _disposed;
   /// <summary>
   /// Set only inside InvokeDelegate, when startup succeeds or fails; Terminate and
   /// GetConnectionCodes read it under lock(this) to decide whether the listeners exist yet.
   /// </summary>
   private bool _finishedStartup;
   private bool _hasBurst;
   private ListConn _listConn;
   private ListingManager _listingManager;
   /// <summary>
   /// Relay request codes from the list server that wait for the relay listener to register; they
   /// are flushed by HandleRelayRegister and failed back by HandleRelayStatusChange.
   /// </summary>
   private readonly List<string> _listRelayRequestResponses = new();
   private string _relayCode;
   private RelayListener _relayListener;
   internal bool ConnectivityFault;
   internal ConnKeyCheckCallback ConnKeyCheckCallback;
   internal string DataVersion;
   internal string EditingId;
   internal Action<Action> InvokeDelegate;
   internal TaskFactory IoTaskFactory;
   internal OperationTracker Operations;

   internal long SphereId;

   public int TcpPort;
   internal int TcpPortV6;
   internal bool Terminated;
   public X509Certificate2 TlsCertificate;
   internal TransactionLog TransactionLog;
   internal UdpListener UdpListener;
   internal UdpListener UdpListenerUpnp;
   internal int UdpPort;
   internal int UdpPortUpnp;
   internal int UdpPortV6;

   internal Dictionary<int, int> BranchPoint = new();
   internal List<ServerConn> Clients = new();
   /// <summary>
   /// Defaults applied to clients: the constructor seeds CanEdit from its argument, and HasBurst
   /// later copies the current category set into it.
   /// </summary>
   internal ClientInfo Default = new();
   internal List<TcpServerListener> Listeners = new();
   internal long NextId = 2;

   public Server(
      TaskFactory ioTaskFactory,
      Action<Action>
         threadCallback,
      string hostUserName,
      ConnKeyCheckCallback passwordCheckCallback,
      X509Certificate2 tlsCertificate,
      long sphereId,
      string editingId,
      bool canEdit)
   {
      this.IoTaskFactory = ioTaskFactory;
      this.InvokeDelegate = threadCallback;
      this.HostUserName = hostUserName;
      this.ConnKeyCheckCallback = passwordCheckCallback;
      this.SphereId = sphereId;
      this.EditingId = editingId;
      this.TlsCertificate = tlsCertificate;
      this.Default.CanEdit = canEdit;
      this.Default.UserEmail = "Default";

      // The burst password is built from 128 bytes of cryptographic randomness, one appended piece
      // per byte.
      var randomBytes = new byte[128];
      using (var crypto = new RNGCryptoServiceProvider())
      {
         crypto.GetBytes(randomBytes);
      }

      var copyChars = new StringBuilder(128);
      foreach (var by in randomBytes)
      {
         // Shifting right by three keeps the top five bits, so val runs from 0 to 31; 26 values
         // take the first branch and the other 6 take the second. For example, byte 200 gives 200
         // >> 3 = 25, so the first branch appends 25 + 97 = 122.
         var val = (byte)(by >> 3);
         if (val < 26)
         {
            copyChars.Append(val + 97);
         }
         else
         {
            copyChars.Append(val - 26 + 48);
         }
      }

      this.BurstPassword = copyChars.ToString();
   }

   internal bool HasBurst
   {
      get
      {
         return this._hasBurst;
      }

      set
      {
         // Setting true requires TransactionLog to be assigned. It records the current category
         // set in Default before bursting, so clients that were waiting receive their burst the
         // moment data becomes available.
         if (value)
         {
            if (this.TransactionLog.Thoughts.CurrentCategorySet != null)
            {
               this.Default.CurrentCategorySet =
                  this.TransactionLog.Thoughts.CurrentCategorySet.Guid;
            }

            foreach (var sc in this.Clients)
            {
               if (sc.WaitingForBurst)
               {
                  sc.SendBurst();
                  sc.WaitingForBurst = false;
               }
            }
         }

         this._hasBurst = value;
      }
   }

   public void Dispose()
   {
      this.Dispose(true);
      GC.SuppressFinalize(this);
   }

   public void Start(
      List<Pair<string, string>> listServersV4,
      List<Pair<string, string>> listServersV6)
   {
      Trace.WriteLine("Starting server...");
      // All socket setup runs on the IO task factory so the calling thread is not held up while it
      // binds.
      this.IoTaskFactory.StartNew(() =>
      {
         try
         {
            // Create and start IPV4 TCP listener

            if (Socket.SupportsIPv4)
            {
               // Binding to port 0 lets the OS choose a free port, which is read back from
               // LocalEndPoint below; 3 is the pending-connection backlog.
               var listener = new TcpServerListener(NetConstants.BindAddressV4, 0);
               listener.Start(3);
               listener.BeginAcceptTcpClient(result =>
               {
                  // Accept completions run on the invoking thread, so AcceptTcpClient can touch
                  // Clients without locking.
                  this.InvokeDelegate(() => { this.AcceptTcpClient(result); });
               }, listener);

               this.Listeners.Add(listener);
               this.TcpPort = ((IPEndPoint)listener.Server.LocalEndPoint).Port;
            }

            // Create and start IPV6 TCP listener


            if (Socket.OSSupportsIPv6)
            {
               var listenerV6 = new TcpServerListener(NetConstants.BindAddressV6, 0);
               listenerV6.Start(3);
               listenerV6.BeginAcceptTcpClient(result =>
               {
                  this.InvokeDelegate(() => { this.AcceptTcpClient(result); });
               }, listenerV6);

               this.Listeners.Add(listenerV6);
               this.TcpPortV6 =
                  ((IPEndPoint)listenerV6.Server.LocalEndPoint).Port;
            }


            // Create and start normal UDP listeners (v4 and v6)

            this.UdpListener = new UdpListener(
               this.IoTaskFactory,
               false,
               this.AddClient,
               null,
               null);

            // A UDP start failure is absorbed: the listener is disposed and set to null, and the
            // server keeps running on TCP only. NatTraversalRequest then skips UDP traversal.
            try
            {
               this.UdpListener.StatusChange += this.HandleListenerStatusChange;
               this.UdpListener.Start(0, true, true, false);

               if (this.UdpListener.Client != null)
               {
                  this.UdpPort =
                     ((IPEndPoint)this.UdpListener.Client.LocalEndPoint).Port;
               }

               if (this.UdpListener.ClientV6 != null)
               {
                  this.UdpPortV6 =
                     ((IPEndPoint)this.UdpListener.ClientV6.LocalEndPoint)
                        .Port;
               }
            }
            catch
            {
               this.UdpListener.Dispose();
               this.UdpListener = null;
            }


            // Create and start UPNP listener (v4 and maybe v6)

            this.UdpListenerUpnp = new UdpListener(
               this.IoTaskFactory,
               false,
               this.AddClient,
               null,
               null);

            try
            {
               this.UdpListenerUpnp.StatusChange +=
                  this.HandleListenerStatusChange;
               // Unlike the first UDP listener, this one is started with the final flag set and
               // the third flag cleared, and only its IPv4 socket is read back as UdpPortUpnp.
               this.UdpListenerUpnp.Start(0, true, false, true);

               if (this.UdpListenerUpnp.Client != null)
               {
                  this.UdpPortUpnp =
                     ((IPEndPoint)this.UdpListenerUpnp.Client.LocalEndPoint)
                        .Port;
               }
            }
            catch
            {
               // If this fails, UdpPortUpnp stays 0, so no UDP port forwarding is requested here
               // and TerminateInternal deletes no UDP rule.
               this.UdpListenerUpnp.Dispose();
               this.UdpListenerUpnp = null;
            }


            // Create and start the hosting manager

            this._listingManager = new ListingManager(listServersV4, listServersV6, this);
            this._listingManager.StatusChange += this.HandleListingChange;
            this._listingManager.Start();


            // Trigger upnp operations now that the ports are fully set

            if (this.UdpPortUpnp != 0)
            {
               NetUpnp.GetUpnp()
                  .ForwardPort(
                     this.UdpPortUpnp,
                     true,
                     addrs =>
                     {
                        this.InvokeDelegate(() => { this.UpnpAddUdp(addrs); });
                     },
                     addrs =>
                     {
                        this.InvokeDelegate(
                           () => { this.UpnpRemoveUdp(addrs); });
                     });
            }

            if (this.TcpPort != 0)
            {
               NetUpnp.GetUpnp()
                  .ForwardPort(
                     this.TcpPort,
                     false,
                     addrs =>
                     {
                        this.InvokeDelegate(() => { this.UpnpAddTcp(addrs); });
                     },
                     addrs =>
                     {
                        this.InvokeDelegate(
                           () => { this.UpnpRemoveTcp(addrs); });
                     });
            }

            this.InvokeDelegate(() =>
            {
               this._finishedStartup = true;

               // Terminate may have run while startup was still in progress; it then only set
               // Terminated, so the deferred teardown happens here, and Connected is never raised.
               if (this.Terminated)
               {
                  this.TerminateInternal();
                  return;
               }

               this.StatusChange?.Invoke(
                  this,
                  new ConnStatusEventArgs(ConnStatusChange.Connected, null, null));
            });
         }
         catch (Exception ex)
         {
            // Any startup exception marks the server as finished and terminated, tears down
            // whatever was already created, and reports an Error status that carries the exception
            // message.
            this.InvokeDelegate(() =>
            {
               this._finishedStartup = true;
               this.Terminated = true;

               this.TerminateInternal();

               this.StatusChange?.Invoke(
                  this,
                  new ConnStatusEventArgs(
                     ConnStatusChange.Error,
                     null,
                     "Unable to start server: " + ex.Message));
            });
         }
      });
   }

   /// <summary>
   /// Returns an empty list until startup has finished or if no listing manager exists; after that
   /// it asks the listing manager for the IPv4 or IPv6 codes.
   /// </summary>
   public List<string> GetConnectionCodes(bool ipv6)
   {
      lock (this)
      {
         if (!this._finishedStartup)
         {
            return new List<string>();
         }
      }

      if (this._listingManager == null)
      {
         return new List<string>();
      }

      return this._listingManager.GetConnectionCodes(ipv6);
   }

   /// <summary>
   /// Idempotent: the Terminated check makes repeat calls no-ops. Before startup finishes it only
   /// sets the flag, and Start performs the teardown later. A non-empty message is reported as
   /// Error, an empty one as Disconnected. StatusChange is then cleared, so subscribers get a
   /// single final status and are released.
   /// </summary>
   internal void Terminate(string message)
   {
      if (!this.Terminated)
      {
         this.Terminated = true;
         bool finish;
         lock (this)
         {
            finish = this._finishedStartup;
         }

         if (finish)
         {
            this.TerminateInternal();
         }

         this.StatusChange?.Invoke(
            this,
            !string.IsNullOrEmpty(message)
               ? new ConnStatusEventArgs(ConnStatusChange.Error, null, message)
               : new ConnStatusEventArgs(ConnStatusChange.Disconnected, null, ""));

         this.StatusChange = null;
      }
   }

   /// <summary>
   /// Disposing means terminating with an empty message, which subscribers see as Disconnected.
   /// </summary>
   protected virtual void Dispose(bool disposing)
   {
      if (!this._disposed)
      {
         if (disposing)
         {
            this.Terminate("");
         }
      }

      this._disposed = true;
   }

   private void TerminateInternal()
   {
      // Teardown order: stop listing first, then remove UPnP forwarding for the ports that were
      // set, stop the TCP listeners, close the UDP and relay listeners, and finally close every
      // client.
      this._listingManager?.Dispose();

      if (this.UdpPortUpnp != 0)
      {
         NetUpnp.GetUpnp().DeleteForwardingRules(this.UdpPortUpnp, true);
      }

      if (this.TcpPort != 0)
      {
         NetUpnp.GetUpnp().DeleteForwardingRules(this.TcpPort, false);
      }

      foreach (var tl in this.Listeners)
      {
         if (tl.IsActive)
         {
            tl.Stop();
         }
      }

      this.Listeners.Clear();
      this.UdpListener?.Close("");
      this.UdpListenerUpnp?.Close("");
      this._relayListener?.Close("");

      // The loop walks a copy of Clients, so a change to the list while a client closes cannot
      // break the enumeration.
      foreach (var client in new List<ServerConn>(this.Clients))
      {
         client.Close("");
      }
   }

   /// <summary>
   /// Losing the last client or the client marked Starter ends the whole server. Any other
   /// authenticated departure is broadcast to the remaining clients by id, and unauthenticated ones
   /// leave silently.
   /// </summary>
   internal void Remove(ServerConn client)
   {
      this.Clients.Remove(client);

      if (client.Info.Id != 0 && this.Operations != null)
      {
         this.Operations.RemoveUser(client.Info.Id);
      }

      if ((this.Clients.Count == 0) ||
          (client.Info != null && client.Info.Starter))
      {
         this.Terminate("");
      }
      else if (client.Authenticated)
      {
         this.Broadcast(MessageType.ClientDisconnect, client.Info.Id);
      }
   }

   internal void Broadcast(MessageType type, object content)
   {
      // Only authenticated clients receive broadcasts. The list is copied so a client removed
      // during a write does not break the loop.
      foreach (var client in new List<ServerConn>(this.Clients))
      {
         if (client.Authenticated)
         {
            client.WriteMessage(type, content, null);
         }
      }
   }

   internal void RaiseSharingEvent(SharingEventArgs e)
   {
      this.SharingEvent?.Invoke(this, e);
   }

   /// <summary>
   /// Runs through InvokeDelegate for each completed accept. It sets 30-second read and write
   /// timeouts on the new stream, adds it as a client and then re-arms the accept. An unbound
   /// socket after the accept means the listener was closed, so it terminates without re-arming.
   /// </summary>
   private void AcceptTcpClient(IAsyncResult iar)
   {
      var listener = (TcpServerListener)iar.AsyncState;
      TcpClient client = null;
      IPEndPoint endPoint = null;
      NetworkStream stream = null;
      try
      {
         client = listener.EndAcceptTcpClient(iar);
         if (!listener.Server.IsBound)
         {
            // not bound, so another thread has closed it
            // don't try to BeginAcceptTcpClient on it again...

            client.Close();
            client = null;

            this.Terminate("Server listening socket not bound.");

            return;
         }

         endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
         stream = client.GetStream();

         stream.WriteTimeout = 30000;
         stream.ReadTimeout = 30000;
      }
      catch
      {
         // clean up client
         if (client != null)
         {
            client.Close();
            client = null;
         }

         // If the accept failed while the listener is still active, execution falls through and
         // re-arms the accept, so one bad connection does not stop the server from listening.
         if (!listener.IsActive)
         {
            this.Terminate("Server listening socket not active.");

            return;
         }
      }

      if (client != null)
      {
         this.AddClient(endPoint, stream);
      }

      // prepare for the next client
      this.BeginAcceptTcpClientAsync(listener);
   }

   /// <summary>
   /// Failing to re-arm the accept terminates the server, since no further TCP clients could
   /// arrive.
   /// </summary>
   private void BeginAcceptTcpClientAsync(TcpListener listener)
   {
      // this lets the stack jump, so the thread is free to return the UI
      // otherwise the thread just gets hung up here until the next client connects
      this.IoTaskFactory.StartNew(() =>
      {
         try
         {
            listener.BeginAcceptTcpClient(
               result =>
               {
                  this.InvokeDelegate(() => { this.AcceptTcpClient(result); });
               },
               listener);
         }
         catch (Exception ex)
         {
            this.InvokeDelegate(() =>
            {
               this.Terminate("Unable to accept client: " + ex.Message);
            });
         }
      });
   }



   /// <summary>
   /// The list connection is replaced on every call. The first call creates a relay listener on the
   /// first relay address and queues the request code until registration. Later calls answer at
   /// once if the relay is registered and queue the code otherwise.
   /// </summary>
   internal void EstablishRelay(
      ListConn newListConn,
      RelayServerInformation relayInfo)
   {
      this._listConn = newListConn;

      if (this._relayListener == null)
      {
         this._listRelayRequestResponses.Add(relayInfo.RequestCode);

         // create the relay listener and add event handlers
         this._relayListener = new RelayListener(
            relayInfo.Addresses[0],
            relayInfo.Port);
         this._relayListener.RelayConnect += this.HandleRelayPartnerConnect;
         this._relayListener.RelayRegister += this.HandleRelayRegister;
         this._relayListener.StatusChange += this.HandleRelayStatusChange;

         this._relayListener.Start(this.IoTaskFactory, this.InvokeDelegate);
      }
      else
      {
         if (this._relayListener.IsRegistered)
         {
            this.SendListRelayRequestResponse(relayInfo.RequestCode);
         }
         else
         {
            this._listRelayRequestResponses.Add(relayInfo.RequestCode);
         }
      }
   }

   /// <summary>
   /// The answer carries the relay code from registration together with the relay listener's
   /// address and port, so the requesting side can reach this server through the relay.
   /// </summary>
   private void SendListRelayRequestResponse(string requestCode)
   {
      var relayInfo = new RelayServerInformation
      {
         RequestCode = requestCode,
         RelayCode = this._relayCode,
         Port = this._relayListener.RelayPort
      };
      relayInfo.Addresses.Add(this._relayListener.RelayAddress.ToString());

      this._listConn.WriteMessage(MessageType.ListRequestRelay, relayInfo);
   }

   private void HandleRelayRegister(object sender, RelayRegisterEventArgs args)
   {
      // The relay code must be stored before the queue is flushed, because every queued response
      // carries it.
      this._relayCode = args.RelayCode;

      // return pending requests to the sync server
      foreach (var code in this._listRelayRequestResponses)
      {
         this.SendListRelayRequestResponse(code);
      }

      this._listRelayRequestResponses.Clear();
   }

   private void HandleRelayStatusChange(object sender, ConnStatusEventArgs args)
   {
      switch (args.Change)
      {
         // Once connected, the relay listener registers with this server's sphere and editing ids;
         // the RelayRegister event later supplies the relay code.
         case ConnStatusChange.Connected:
            ((RelayListener)sender).WriteMessage(MessageType.RelayRegister,
               new Pair<long, string>(this.SphereId, this.EditingId), null,
               true);
            break;
         case ConnStatusChange.Disconnected:
         case ConnStatusChange.Error:
            // Dropping the listener lets the next EstablishRelay create a fresh one. Each queued
            // code is answered with a bare request code, without relay code or address, which
            // tells the list server that the request failed.
            this._relayListener = null;

            // notify the sync server that these requests were not fulfilled
            foreach (var code in this._listRelayRequestResponses)
            {
               var relayInfo = new RelayServerInformation()
                  {RequestCode = code};
               this._listConn.WriteMessage(
                  MessageType.ListRequestRelay,
                  relayInfo);
            }

            this._listRelayRequestResponses.Clear();
            break;

         default:
            break;
      }
   }

   /// <summary>
   /// A partner that connects through the relay joins Clients like any directly connected peer.
   /// </summary>
   private void HandleRelayPartnerConnect(
      object sender,
      RelayConnectEventArgs args)
   {
      Trace.WriteLine("DEBUG: Server.HandleRelayPartnerConnect called with stream type: " + args.Stream?.GetType().Name);
      this.AddClient(args.Stream);
      Trace.WriteLine("DEBUG: Server.HandleRelayPartnerConnect - AddClient completed");
   }

   /// <summary>
   /// Only the stream is passed on; a relayed or UDP stream goes through the same path as a TCP
   /// one.
   /// </summary>
   internal void AddClient(IPEndPoint endPoint, Stream stream)
   {
      this.AddClient(stream);
   }

   internal void AddClient(Stream stream)
   {
      Trace.WriteLine("DEBUG: Server.AddClient called with stream type: " + stream?.GetType().Name);
      ServerConn conn = null;
      try
      {
         conn = new ServerConn(this);
         // The connection joins Clients before initialization so that a failure can be unwound
         // through Remove.
         this.Clients.Add(conn);
         Trace.WriteLine("DEBUG: Server.AddClient - created ServerConn, calling InitializeConnection");
         conn.InitializeConnection(stream);
         Trace.WriteLine("DEBUG: Server.AddClient - InitializeConnection completed");
      }
      catch (Exception)
      {
         // dispose the stream
         if (conn != null)
         {
            // The stream is closed on the IO task with errors swallowed, and conn.Stream is
            // cleared before Remove. If this was the only client, Clients drops from 1 to 0 and
            // Remove terminates the server.
            var closingStream = conn.Stream;

            this.IoTaskFactory.StartNew(() =>
            {
               try
               {
                  closingStream.Close();
               }
               catch
               {
               }
            });

            conn.Stream = null;

            this.Remove(conn);
         }
      }
   }


   /// <summary>
   /// Dials out in response to the list server. TCP connections go to the first listed address and
   /// to each UPnP TCP address with the same port; UPnP TCP addresses that fail to parse are
   /// skipped. UDP traversal then targets the first address on the port that matches its address
   /// family, plus every UPnP UDP address.
   /// </summary>
   internal void NatTraversalRequest(ListServerInformation info)
   {
      // NAT traversal request from a sync server

      var addr = IPAddress.Parse(info.Addresses[0]);

      if (info.TcpPort != 0)
      {
         // create a TCP connection to the machine
         var conn = new ServerConn(this);
         this.Clients.Add(conn);
         // Outgoing connections are added to Clients before they initialize, the same as accepted
         // ones, so their removal follows the same rules.
         conn.InitializeConnection(addr, info.TcpPort);

         // create a TCP connection to the machine via upnp address
         if (info.UpnpAddressesTcp != null)
         {
            foreach (var str in info.UpnpAddressesTcp)
            {
               try
               {
                  var upnp = IPAddress.Parse(str);
                  var upnpConn = new ServerConn(this);
                  this.Clients.Add(upnpConn);
                  upnpConn.InitializeConnection(upnp, info.TcpPort);
               }
               catch
               {
                  // nothing
               }
            }
         }
      }

      // this will fail if the listeners are running on different flavors of IP
      if (this.UdpListener == null)
      {
         return;
      }

      // Only one of the two ports is used, chosen by the first address's family; an IPv4 address
      // with only UdpPortV6 set starts no traversal on the first address.
      if ((info.UdpPort != 0) && (addr.AddressFamily == AddressFamily.InterNetwork))
      {
         // IPV4 UDP-based NAT Traversal
         var ep = new IPEndPoint(addr, info.UdpPort);
         this.UdpListener.StartNatTraversal(ep);
      }
      else if ((info.UdpPortV6 != 0) && (addr.AddressFamily == AddressFamily.InterNetworkV6))
      {
         // IPV6 UDP-based NAT Traversal
         var ep = new IPEndPoint(addr, info.UdpPortV6);
         this.UdpListener.StartNatTraversal(ep);
      }

      if (info.UdpPortUpnp != 0 && info.UpnpAddressesUdp != null)
      {
         // there could be several upnp addresses (if there are NAT/routers behind routers
         // and all have upnp enabled) - send NAT traversal requests to all of them
         foreach (var str in info.UpnpAddressesUdp)
         {
            var ep = new IPEndPoint(IPAddress.Parse(str), info.UdpPortUpnp);
            this.UdpListener.StartNatTraversal(ep);
         }
      }
   }

   /// <summary>
   /// Events that arrive after termination are dropped. Of the listing manager's events, only
   /// Listed and Delisted are passed on to this server's subscribers.
   /// </summary>
   private void HandleListingChange(object sender, ConnStatusEventArgs e)
   {
      if (this.Terminated)
      {
         return;
      }

      if (e.Change == ConnStatusChange.Listed ||
          e.Change == ConnStatusChange.Delisted)
      {
         Trace.WriteLine($"★★★ Server.HandleListingChange firing StatusChange: {e.Change} ★★★");
         this.StatusChange?.Invoke(this, e);
      }
   }

   private void HandleListenerStatusChange(object sender, ConnStatusEventArgs e)
   {
      // An error from either UDP listener ends the whole server and carries the listener's message
      // as the Error text.
      if (e.Change == ConnStatusChange.Error)
      {
         this.Terminate(e.Message);
      }
   }

   // these are called asynchronously by NetUpnp
   // note that the NetUpnp guys use invoke, so it doesn't freeze the app OR
   // they hold up the thread that calls it
   // make sure that the list is a new one each time (we want to clear old values)
   internal void UpnpAddUdp(List<IPAddress> addresses)
   {
      // The first UpnpUpdate flag separates add from remove and the second separates UDP from TCP;
      // for example, UpnpRemoveTcp sends (false, false, addresses).
      this._listingManager.SendUpnpUpdate(new UpnpUpdate(true, true, addresses));
   }

   internal void UpnpAddTcp(List<IPAddress> addresses)
   {
      this._listingManager.SendUpnpUpdate(new UpnpUpdate(true, false, addresses));
   }

   internal void UpnpRemoveUdp(List<IPAddress> addresses)
   {
      this._listingManager.SendUpnpUpdate(new UpnpUpdate(false, true, addresses));
   }

   internal void UpnpRemoveTcp(List<IPAddress> addresses)
   {
      this._listingManager.SendUpnpUpdate(new UpnpUpdate(false, false, addresses));
   }
}
