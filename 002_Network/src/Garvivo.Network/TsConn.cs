/*
 * Implements a framed, length-prefixed message connection over a stream. The stream is either a
 * TCP connection opened here or one supplied by the caller, and is wrapped in TLS when a
 * certificate is given. Reading fills a pooled buffer; ProcessReadBuffer splits it into blocks and
 * ParseMessage decodes each block. ParseMessage handles handshake, ping, burst and close messages
 * itself and passes every other message to HandleMessage on the control thread through
 * InvokeDelegate, while the IO thread waits. Writing lets one BeginWrite run at a time and
 * collects later frames in _writeBuffer or _delayedWriteQueue, which EndSend drains. A
 * capabilities exchange must complete before other messages flow, and two one-shot timers (ping
 * and overall success) end stalled connections through Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Net.Security;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using ProtoBuf;
using Garvivo.Concepts;
using Garvivo.Concepts.GenericDataStructures;
using static Garvivo.Concepts.ProtoMessageManager;
using System.Timers;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace Garvivo.Network
{
	public abstract class TsConn : IDisposable
	{
		/// <summary>
		/// The capabilities this side offers in its outgoing Capabilities message, and the filter
		/// the incoming side intersects the peer's offer with. Protocol-buffer encoding must end up
		/// negotiated for any later message to be serialized.
		/// </summary>
		private static readonly List<string> SupportedCapabilities = new List<string>{ "Encoding::ProtocolBuffers" };
		/// <summary>
		/// Read once when the type initializes. It gates the hex dumps and per-message tracing in
		/// ProcessReadBuffer and ParseMessage.
		/// </summary>
		private static readonly bool WireTrace = ReadWireTraceSwitch();
		/// <summary>
		/// Any exception while reading the environment, such as a permission failure, leaves wire
		/// tracing off instead of failing type initialization.
		/// </summary>
		private static bool ReadWireTraceSwitch()
		{
			try
			{
				return Environment.GetEnvironmentVariable("GARVIVO_RTC_WIRE_TRACE") == "1" || Environment.GetEnvironmentVariable("GARVIVO_VERBOSE_SYNC") == "1";
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Byte size of every Burst chunk array. The last chunk is also allocated at this size, so
		/// its tail is zero bytes past the burst data.
		/// </summary>
		private const int MaxBurstMessageSize = 5514;
		/// <summary>
		/// Once a write is in flight and _writeBuffer holds at least this many bytes, messages that
		/// carry a queued callback are parked in _delayedWriteQueue. Messages without a callback
		/// are always appended to the buffer.
		/// </summary>
		private const int MaxWriteBufferBeforeDelay = 10240;
		/// <summary>
		/// Millisecond intervals for the ping timer. The short interval applies before the
		/// capability handshake completes and the long one after Connected[0] becomes true.
		/// </summary>
		private const int ShortTimeOut = 30000;
		private const int LongTimeOut = 90000;

		/// <summary>
		/// Runs an action on the control thread. Every Close triggered from an IO callback is
		/// routed through it, and ParseMessage and ParseBurst block the IO thread until the actions
		/// they post have finished.
		/// </summary>
		internal Action<Action> InvokeDelegate;
		private readonly bool _incoming;
		/// <summary>
		/// Framed message bytes paired with their queued callback. EndSend moves them into
		/// _writeBuffer and calls the callback with false; Close drains the queue and calls each
		/// callback with true.
		/// </summary>
		private readonly Queue<Pair<byte[], Action<bool>>> _delayedWriteQueue = new Queue<Pair<byte[], Action<bool>>>();
		/// <summary>
		/// The negotiated capability set. It is replaced wholesale with Interlocked.Exchange rather
		/// than mutated, and whether it contains the protocol-buffer encoding decides whether
		/// messages can be serialized or parsed at all.
		/// </summary>
		private List<string> _capabilities = new List<string>();
		/// <summary>
		/// A one-element list rather than a bool, so the handshake can publish the connected state
		/// by swapping the whole reference. Every reader looks at index 0.
		/// </summary>
		internal List<bool> Connected = new List<bool> { false };
		private bool _hasBurst;
		private NetBuffer _burstBufferIncoming;
		private NetBuffer _burstBufferOutgoing;
		/// <summary>
		/// Shared by both burst directions: SendBurst sets it from the serialized length, and an
		/// incoming Bursting message sets it from the announced length.
		/// </summary>
		private long _burstSize;
		private bool _closed;
		private TcpClient _tcpClient;
		/// <summary>
		/// Subclasses set this to allow one incoming burst. ParseMessage clears it as soon as a
		/// Bursting announcement is accepted, so each permission covers a single burst.
		/// </summary>
		protected bool AcceptBurst;
		private bool _disposed;
		/// <summary>
		/// True while the ping timer serves as a deadline (connect, TLS, or an outstanding Ping).
		/// When ProcessReadBuffer runs out of complete blocks it clears this, so any received data
		/// counts as a response.
		/// </summary>
		private bool _expectingPingResponse;
		private Timer _pingTimer = new Timer();
		private bool _pingTimeout;
		private readonly byte[] _readBuffer;
		/// <summary>
		/// Length of the block currently being decoded, built up from the varint prefix. Zero means
		/// a new prefix is expected.
		/// </summary>
		private long _readBlockSize;
		/// <summary>
		/// Number of valid bytes at the front of _readBuffer. BeginRead appends after it, and
		/// parsing shifts consumed bytes out.
		/// </summary>
		private int _readBufferPosition;
		/// <summary>
		/// Number of prefix bytes already consumed when a prefix is split across reads. Non-zero
		/// means the next bytes continue the same prefix.
		/// </summary>
		private int _readSizeSoFar;
		private bool _receivingBurst;
		protected readonly TaskFactory IoTaskFactory;
		private readonly X509Certificate _tlsCertificate;
		/// <summary>
		/// Writes requested from the control thread run through this factory, which is built on an
		/// OrderedTaskScheduler over the IO factory.
		/// </summary>
		private readonly TaskFactory _writeTaskFactory;
		private NetBuffer _writeBuffer = new NetBuffer();
		private bool _sendingBurst;
		/// <summary>
		/// Set to null when the connection is torn down. EndReceive, EndSend and Close use a null
		/// value as the sign that the connection is gone.
		/// </summary>
		public Stream Stream;
		private bool _successTimeout;
		/// <summary>
		/// Set when a Close frame is framed for sending. After that, EndSend closes the stream once
		/// the buffer is empty, and InitialiseConnectionInternal closes a stream whose TLS
		/// handshake finishes late.
		/// </summary>
		private bool _sentCloseMessage;
		/// <summary>
		/// One-shot deadline of 60000 ms from InitializeConnection. A completed burst in either
		/// direction, or DisableSuccessTimeLimit, stops it; if it fires first, OnSuccessTimeout
		/// closes the connection.
		/// </summary>
		private Timer _successTimer = new Timer(60000);
		/// <summary>
		/// Held only during the TLS handshake, so Dispose can close a handshake that is still in
		/// progress.
		/// </summary>
		private SslStream _connectingSslStream;
		protected MapThoughtsCallback MapThoughtsCallback;
		protected MapTleCallback MapTleCallback;
		protected MapCatGuidCallback MapCatGuidCallback;
		public virtual TransactionLog TransactionLog { get; set; }
		/// <summary>
		/// True while a BeginWrite is outstanding, and guarded by the _writeBuffer lock. Only the
		/// caller that flips it from false starts a write; EndSend clears it when nothing is left
		/// to send.
		/// </summary>
		private bool _writing;

		/// <summary>
		/// Protocol-buffer list type used as the capabilities payload. Capabilities are serialized
		/// as a bare ListString rather than wrapped in a Message, because no encoding has been
		/// agreed yet.
		/// </summary>
		[ProtoContract]
		public class ListString : List<string>
		{
			public ListString(IEnumerable<string> existing) : base(existing) { }
			public ListString(int capacity) : base(capacity) { }
			public ListString() { }
		}

		/// <summary>
		/// Called on the control thread for each message that is not Ping, Capabilities, Bursting,
		/// Burst or Close, after any transaction log entry has been mapped. The IO thread waits for
		/// it to return, and an exception closes the connection.
		/// </summary>
		protected abstract void HandleMessage(Message message);

		/// <summary>
		/// Only wires up state; no IO starts here. Both timers are one-shot, so each expiry has to
		/// be re-armed, which ExpectPingResponse and ProcessReadBuffer do.
		/// </summary>
		protected TsConn(TaskFactory ioTaskFactory, Action<Action> threadCallback, bool incoming = false, X509Certificate tlsCertificate = null, bool bigBuffer = false)
		{
			IoTaskFactory = ioTaskFactory;
			InvokeDelegate = threadCallback;
			_incoming = incoming;
			_tlsCertificate = tlsCertificate;
			_writeTaskFactory = new TaskFactory(new OrderedTaskScheduler(ioTaskFactory));

			_pingTimer.Elapsed += OnTimeout;
			_pingTimer.AutoReset = false;
			_successTimer.Elapsed += OnSuccessTimeout;
			_successTimer.AutoReset = false;

			// Borrowed from a pool, with bigBuffer selecting the size. Dispose gives it back,
			// including from the finalizer path.
			_readBuffer = ReadBufferPool.GetReadBuffer(bigBuffer);
		}



		public bool Closed
		{
			get
			{
				lock (this)
					return _closed;
			}
			private set
			{
				lock (this)
					_closed = value;
			}
		}

		public virtual string DataVersion { get; set; }
		/// <summary>
		/// Every assignment raises a Burst status change, even when the value does not change.
		/// </summary>
		public virtual bool HasBurst
		{
			get { return _hasBurst; }
			protected set
			{
				_hasBurst = value;
				StatusChange?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.Burst, this, ""));
			}
		}

		public bool Bursting => _sendingBurst || _receivingBurst;

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public event EventHandler<ConnStatusEventArgs> StatusChange;

		protected virtual void OnStatusChange(ConnStatusChange change, string message = "")
		{
			Trace.WriteLine($"DEBUG: TSConn.OnStatusChange - Firing {change} event from {GetType().Name}: {message}");
			StatusChange?.Invoke(this, new ConnStatusEventArgs(change, this, message));
		}

		/// <summary>
		/// Arms the success timer, then connects on the IO factory. ExpectPingResponse makes the
		/// ping timer a connect deadline at ShortTimeOut, because Connected[0] is still false;
		/// EndConnect disables it and InitializeSsl arms it again.
		/// </summary>
		public virtual void InitializeConnection(IPAddress address, int tcpPort)
		{
			lock (this)
			{
				_successTimer.Enabled = true;
			}
			IoTaskFactory.StartNew(() =>
			{
				try
				{
					_tcpClient = new TcpClient(address.AddressFamily);
					_tcpClient.BeginConnect(address, tcpPort, EndConnect, _tcpClient);
					ExpectPingResponse();
				}
				catch (Exception ex)
				{
					InvokeDelegate(() => Close(ex.Message));
				}
			});
		}

		/// <summary>
		/// For a stream that is already open: skips TCP and goes straight to TLS, or to plain setup
		/// when no certificate was given.
		/// </summary>
		public virtual void InitializeConnection(Stream stream)
		{
			lock (this)
			{
				_successTimer.Enabled = true;
			}
			IoTaskFactory.StartNew(() => InitializeSsl(stream));
		}

		/// <summary>
		/// With a certificate, the incoming side authenticates as a TLS server presenting it, and
		/// the outgoing side authenticates as a client that accepts the server certificate only if
		/// it equals that same certificate. Without a certificate, the stream is used unencrypted.
		/// </summary>
		internal virtual void InitializeSsl(Stream stream)
		{
			Trace.WriteLine($"DEBUG: TSConn.InitializeSsl called with stream type: {stream?.GetType().Name}, has TLS cert: {_tlsCertificate != null}, incoming: {_incoming}");

			Trace.WriteLine($"DEBUG: TSConn.InitializeSsl - proceeding with TLS for {stream?.GetType().Name}");
			{
				if (_tlsCertificate != null)
				{
					if (_incoming)
					{
						Trace.WriteLine($"DEBUG: TSConn.InitializeSsl - starting server TLS authentication for {stream.GetType().Name}");
						lock (this)
						{
							_connectingSslStream = new SslStream(stream);
						}
						try
						{
							Trace.WriteLine("DEBUG: TSConn.InitializeSsl - calling BeginAuthenticateAsServer");
							_connectingSslStream.BeginAuthenticateAsServer(_tlsCertificate, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, false, EndTlsAuthentication, _connectingSslStream);
						}
						catch (Exception ex)
						{
							Trace.WriteLine($"TLS Server Authentication Setup Failed: {ex.GetType().Name}: {ex.Message}");
							if (ex.InnerException != null)
							{
								Trace.WriteLine($"TLS Server Setup Inner Exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
							}
							InvokeDelegate(() => Close($"TLS Server Setup Failed: {ex.Message}"));
						}
					}
					else
					{
						Trace.WriteLine($"DEBUG: TSConn.InitializeSsl - starting client TLS authentication for {stream.GetType().Name}");
						lock (this)
						{
							_connectingSslStream = new SslStream(stream, false, (sender, cert, chain, sslPolicyErrors) =>
							{
								// Relay streams get the same equality decision as the path below;
								// only the logging differs.
								if (stream is RelayStream)
								{
									Trace.WriteLine($"DEBUG: Certificate validation for RelayStream - cert: {cert?.Subject}, errors: {sslPolicyErrors}");
									return cert != null && cert.Equals(_tlsCertificate);
								}

								bool result = cert != null && cert.Equals(_tlsCertificate);
								if (!result)
								{
									Trace.WriteLine($"Certificate validation failed - Expected: {_tlsCertificate?.Subject ?? "null"}, Received: {cert?.Subject ?? "null"}");
									if (sslPolicyErrors != System.Net.Security.SslPolicyErrors.None)
									{
										Trace.WriteLine($"SSL Policy Errors: {sslPolicyErrors}");
									}
								}
								return result;
							});
						}
						try
						{
							// The random GUID target host never matches a certificate name. The
							// handshake still succeeds because the validation callback above
							// decides on certificate equality alone and ignores sslPolicyErrors.
							_connectingSslStream.BeginAuthenticateAsClient(Guid.NewGuid().ToString(), null, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13, false, EndTlsAuthentication, _connectingSslStream);
						}
						catch (Exception ex)
						{
							Trace.WriteLine($"TLS Client Authentication Setup Failed: {ex.GetType().Name}: {ex.Message}");
							if (ex.InnerException != null)
							{
								Trace.WriteLine($"TLS Client Setup Inner Exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
							}
							InvokeDelegate(() => Close($"TLS Client Setup Failed: {ex.Message}"));
						}
					}
					// Arms the ping timer as the deadline for the TLS handshake, which
					// EndTlsAuthentication finishes asynchronously.
					ExpectPingResponse();
				}
				else
				{
					// No TLS certificate provided, proceed without TLS
					Trace.WriteLine("DEBUG: TSConn.InitializeSsl - no TLS certificate, calling InitialiseConnectionInternal directly");
					InitialiseConnectionInternal(stream);
				}
			}
		}

		/// <summary>
		/// Takes the _writeBuffer lock, the same lock writers use. A Close that framed its message
		/// before TLS finished therefore makes this method discard the new stream instead of
		/// installing it.
		/// </summary>
		internal virtual void InitialiseConnectionInternal(Stream stream)
		{
			lock (_writeBuffer)
			{
				// If we were waiting for TLS authentication to finish, we were closed in the meantime, we close the new stream
				if (_sentCloseMessage)
				{
					try
					{
						stream?.Close();
					}
					catch { }
				}
				else
				{
					Stream = stream;
				}
			}

			// The outgoing side opens the handshake by sending Capabilities. WriteMessage allows
			// that type before Connected is set, and passing onUiThread false writes it
			// synchronously. The incoming side instead waits up to ShortTimeOut for the peer's
			// offer.
			if (_incoming == false)
			{
				WriteMessage(MessageType.Capabilities, new ListString(SupportedCapabilities), null, false);
				ExpectPingResponse();
			}
			else
			{
				lock (this)
				{
					try
					{
						_pingTimer.Interval = ShortTimeOut;
						_pingTimer.Enabled = true;
					}
					catch (Exception ex)
					{
						InvokeDelegate(() => Close(ex.Message));
						return;
					}
				}
			}

			try
			{
				// Check for buffered data in RelayStream before starting BeginRead
				if (Stream is RelayStream relayStream && relayStream.DataAvailable)
				{
					Trace.WriteLine($"DEBUG: TSConn.InitialiseConnectionInternal - RelayStream has buffered data ({relayStream.DataAvailable}), processing immediately");
					ProcessReadBuffer();
				}
				else
				{
					Trace.WriteLine($"DEBUG: TSConn.InitialiseConnectionInternal - Stream type: {Stream?.GetType().Name}, DataAvailable: {(Stream as RelayStream)?.DataAvailable.ToString() ?? "N/A"}, calling BeginRead");
					BeginRead();
				}
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close(ex.Message));
			}
		}

		/// <summary>
		/// Before queuing a transaction log entry, it is round-tripped through length-prefixed
		/// protocol-buffer serialization, which produces a separate object. MapTleCallback (true =
		/// to network form) then rewrites that copy rather than the caller's entry. A failed
		/// mapping closes the connection and sends nothing.
		/// </summary>
		public virtual void WriteMessage(MessageType type, object content = null, Action<bool> messageQueued = null)
		{
			// Data received over the wire doesn't have a change set associated with it, so it needs
			// to be created. Unfortunately, the controller has no way of knowing about that, thus
			// this procedure exists.
			if (content is TransactionLogEntry entry && MapTleCallback != null)
			{
				using (var ms = new MemoryStream())
				{
					SerializeWithLengthPrefix(ms, entry, PrefixStyle.Base128, 1);
					ms.Position = 0;
					content = DeserializeWithLengthPrefix<TransactionLogEntry>(ms, null, PrefixStyle.Base128, 1);
					if (MapTleCallback.Invoke((TransactionLogEntry)content, true) == false)
					{
						Close("Unable to convert transaction log entry to network format (see MapTle failed above; change types: " + String.Join(",", ((TransactionLogEntry)content).ChangeSet.ConvertAll(c => c.Type.ToString())) + ").");
						return;
					}
				}
			}

			WriteMessage(type, content, messageQueued, true);
		}

		/// <summary>
		/// With onUiThread true, the write runs later on _writeTaskFactory and the method returns
		/// false; messageQueued is later called with false once the message is accepted. With
		/// onUiThread false, the write runs inline and the return value is true when the message
		/// started a write or was buffered with a callback. In those cases the callback is not
		/// invoked; when false is returned, any callback fires later from EndSend or Close. A
		/// callback argument of true means the connection is closing.
		/// </summary>
		internal bool WriteMessage(MessageType type, object content, Action<bool> messageQueued, bool onUiThread)
		{
			bool queuedSynchronously = false;
			Action write = () =>
			{
				var message = new Message(type, content);
				byte[] messageBytes = null;
				using (var ms = new MemoryStream())
				{
					// Any other type with protocol buffers not negotiated leaves ms empty, so
					// messageBytes stays null and the exception path below closes the connection.
					if (type == MessageType.Capabilities)
					{
						Serialize(ms, (ListString)content);
					}
					else if (_capabilities.Contains("Encoding::ProtocolBuffers"))
					{
						Serialize(ms, message);
					}
					if (ms.Length > 0)
					{
						// Write message size (variable encoding)
						int blockSizeLength = 0;
						// Counts the 7-bit groups needed for the length. For 300 bytes: 300>>0 and
						// 300>>7 (=2) are non-zero and 300>>14 is 0, so there are 2 prefix bytes.
						// They become 0xAC (44 with the continuation bit) and 0x02 after the last
						// byte's bit is cleared, matching ProcessReadBuffer's decoding.
						for (; ms.Length >> blockSizeLength * 7 != 0; blockSizeLength++) ;
						messageBytes = new byte[ms.Length + blockSizeLength];
						for (int i = 0; i < blockSizeLength; i++)
							messageBytes[i] = (byte)((int)(ms.Length >> i * 7) & 0x7F | 0x80);
						messageBytes[blockSizeLength - 1] &= 0x7F; // Unset last bit

						// Write message itself
						Array.Copy(ms.GetBuffer(), 0, messageBytes, blockSizeLength, ms.Length);
					}
				}

				bool written = false;
				bool beginWrite = false;
				bool queuedAlreadyCalled = false;
				lock (_writeBuffer)
				{
					try
					{
						if (_sentCloseMessage)
						{
							written = true;
							queuedAlreadyCalled = true;
						}
						// The flag is set before the frame is buffered, so EndSend closes the
						// stream only after this Close frame has been flushed.
						if (type == MessageType.Close)
						{
							_sentCloseMessage = true;
						}
						// Empty message means serialization failed, which we don't want to continue with
						if ((!Connected[0] && type != MessageType.Capabilities) || messageBytes == null)
							throw new InvalidOperationException("Cannot send messages until capability negotiation is complete.");
						if (Connected[0] && !_capabilities.Contains("Encoding::ProtocolBuffers"))
							throw new IOException("These Garvivo instances are incompatible and cannot communicate with each other.");

						// The first writer starts BeginWrite itself, outside the lock. Later
						// writers append to _writeBuffer, which EndSend swaps out and sends as a
						// single write.
						if (!_writing)
						{
							_writing = true;
							beginWrite = true;
							if (onUiThread)
								queuedAlreadyCalled = true;
							else
								queuedSynchronously = true;
						}
						else
						{
							bool delayed = false;
							// Only callers that pass a callback get flow control. For example, a
							// burst chunk arriving while 10240 or more bytes are already pending
							// is parked, which stops WriteBurstMessage's loop until EndSend moves
							// the chunk and calls back.
							if (messageQueued != null && _writeBuffer.Length >= MaxWriteBufferBeforeDelay)
							{
								_delayedWriteQueue.Enqueue(new Pair<byte[], Action<bool>>(messageBytes, messageQueued));
								delayed = true;
							}
							else
							{
								_writeBuffer.Write(messageBytes, 0, messageBytes.Length);
							}
							if (delayed == false && messageQueued != null)
							{
								if (onUiThread)
									queuedAlreadyCalled = true;
								else
									queuedSynchronously = true;
							}
						}
					}
					catch (Exception ex)
					{
						// Any failure tears the stream down here and reports the callback with
						// true, so the caller stops producing.
						Stream stream = Stream;
						try
						{
							stream.Close();
						}
						catch
						{
						}
						lock (this)
						{
							Stream = null;
						}
						InvokeDelegate(() => Close(ex.Message));
						written = true;
						queuedAlreadyCalled = true;
					}
				}
				// Started after leaving the lock, so EndSend, which takes the same lock, can never
				// be blocked by this caller.
				if (beginWrite)
					BeginWrite(messageBytes, messageBytes.Length);
				if (queuedAlreadyCalled)
					messageQueued?.Invoke(written);
			};
			if (onUiThread)
			{
				_writeTaskFactory.StartNew(write);
				return false;
			}
			else
			{
				write();
				return queuedSynchronously;
			}
		}

		public void DisableSuccessTimeLimit()
		{
			lock (this)
			{
				if (_successTimer != null)
					_successTimer.Enabled = false;
			}
		}

		/// <summary>
		/// Closes only one resource, picked in order: a pending TcpClient, then a handshaking
		/// SslStream, then the live Stream, which matches how far connecting has got. The closes
		/// happen outside the lock. The read buffer goes back to the pool on both the disposing and
		/// finalizer paths, guarded by _disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed == false)
			{
				if (disposing)
				{
					TcpClient connecting = null;
					SslStream sslStreamToClose = null;
					Stream stream = null;
					lock (this)
					{
						if (_tcpClient != null)
						{
							connecting = _tcpClient;
							_tcpClient = null;
						}
						else if (_connectingSslStream != null)
						{
							sslStreamToClose = _connectingSslStream;
							_connectingSslStream = null;
						}
						else if (Stream != null)
						{
							stream = Stream;
							Stream = null;
						}

						if (_pingTimer != null)
						{
							_pingTimer.Enabled = false;
							_pingTimer.Elapsed -= OnTimeout;
							_pingTimer.Dispose();
							_pingTimer = null;
						}
						if (_successTimer != null)
						{
							_successTimer.Enabled = false;
							_successTimer.Elapsed -= OnSuccessTimeout;
							_successTimer.Dispose();
							_successTimer = null;
						}
					}
					if (stream != null)
					{
						try
						{
							stream.Close();
						}
						catch
						{
						}
					}

					if (sslStreamToClose != null)
					{
						try
						{
							sslStreamToClose.Close();
						}
						catch
						{
						}
					}

					if (connecting != null)
					{
						try
						{
							connecting.Close();
						}
						catch
						{
						}
					}
				}

				if (_readBuffer != null)
					ReadBufferPool.ReturnReadBuffer(_readBuffer);
			}
			_disposed = true;
		}

		/// <summary>
		/// Runs once, guarded by Closed. A timed-out timer replaces the caller's message with its
		/// own reason. If a stream exists, a Close frame carrying the reason is queued, and EndSend
		/// closes the stream after flushing it. StatusChange fires once and is then cleared, so
		/// later status changes reach no handler, and Dispose is called here only when there was no
		/// stream.
		/// </summary>
		public virtual void Close(string errorMessage)
		{
			if (Closed == false)
			{
				bool hadStream;
				lock (this)
				{
					if (_successTimer != null)
					{
						_successTimer.Enabled = false;
						_successTimer.Elapsed -= OnSuccessTimeout;
						_successTimer.Dispose();
						_successTimer = null;
					}
					if (_successTimeout)
					{
						errorMessage = "Connection too slow or hanging; maximum time to succeed exceeded.";
					}
					if (_pingTimer != null)
					{
						_pingTimer.Enabled = false;
						_pingTimer.Elapsed -= OnTimeout;
						_pingTimer.Dispose();
						_pingTimer = null;
					}
					if (_pingTimeout)
					{
						errorMessage = "Connection timed out.";
					}
					hadStream = Stream != null;
				}

				Closed = true;
				if (hadStream)
					WriteMessage(MessageType.Close, errorMessage, null);
				if (StatusChange != null)
				{
					// An empty reason is reported as a plain disconnect; any other reason is
					// reported as an error carrying that text.
					StatusChange.Invoke(this, string.IsNullOrEmpty(errorMessage) ? new ConnStatusEventArgs(ConnStatusChange.Disconnected, this, "") : new ConnStatusEventArgs(ConnStatusChange.Error, this, errorMessage));
					StatusChange = null;
				}
				// Calling each parked callback with true stops a waiting WriteBurstMessage loop.
				while (_delayedWriteQueue.Count > 0)
					_delayedWriteQueue.Dequeue().Two.Invoke(true);

				if (!hadStream)
					Dispose();
			}
		}

		/// <summary>
		/// Takes a consistent snapshot of the transaction log inside RunCleanRead and maps it to
		/// network form. If that mapping fails, the error is reported only after serializing on the
		/// IO thread. The receiver stores the sent position as its InitialPosition, so the sum
		/// InitialPosition + Position is sent as one absolute value.
		/// </summary>
		internal void SendBurst()
		{
			ThoughtsReader myThoughts = null;
			ThoughtsReader deleted = null;
			int position = TransactionLog.InitialPosition + TransactionLog.Position;
			int branch = TransactionLog.Branch;
			int redoId = TransactionLog.RedoId;
			string dataVersion = DataVersion;
			TransactionLog.RunCleanRead(e =>
			{
				myThoughts = TransactionLog.Thoughts.Serialize(true, false);
				deleted = TransactionLog.Deleted.Serialize(true, true);
			});

			bool succeededInConversion = true;
			if (MapThoughtsCallback != null)
			{
				succeededInConversion &= MapThoughtsCallback.Invoke(myThoughts, true);
				succeededInConversion &= MapThoughtsCallback.Invoke(deleted, true);
			}

			OnBurstPoint();
			_sendingBurst = true;

			// Serialize burst into an array
			IoTaskFactory.StartNew(() =>
			{
				using (MemoryStream ms = new MemoryStream())
				{
					bool error = false;
					if (_capabilities.Contains("Encoding::ProtocolBuffers"))
					{
						// The field numbers 0, 1, 11, 12, 13 and 21, and their order, must match
						// the reads in ParseBurst.
						SerializeWithLengthPrefix(ms, myThoughts, PrefixStyle.Base128, 0);
						SerializeWithLengthPrefix(ms, deleted, PrefixStyle.Base128, 1);
						SerializeWithLengthPrefix(ms, position, PrefixStyle.Base128, 11);
						SerializeWithLengthPrefix(ms, branch, PrefixStyle.Base128, 12);
						SerializeWithLengthPrefix(ms, redoId, PrefixStyle.Base128, 13);
						SerializeWithLengthPrefix(ms, dataVersion, PrefixStyle.Base128, 21);
					}
					else
					{
						error = true;
					}

					if (error)
					{
						InvokeDelegate(() => Close("Unable to send burst: Not compatible with the receiver."));
						return;
					}
					if (!succeededInConversion)
					{
						InvokeDelegate(() => Close("Unable to send burst: Sphere could not be converted to network format."));
						return;
					}

					// The length is taken from ms.Length because GetBuffer may return a longer
					// array; WriteBurstMessage reads only _burstSize bytes of it.
					_burstSize = ms.Length;
					_burstBufferOutgoing = new NetBuffer(ms.GetBuffer());

				}
				// Announces the total length first; the receiver refuses anything over 10 MB
				// before any chunk arrives.
				WriteMessage(MessageType.Bursting, _burstSize, null, false);
				WriteBurstMessage(false);
			});
		}

		protected virtual void OnBurstPoint()
		{

		}

		/// <summary>
		/// Sends chunks for as long as WriteMessage accepts them synchronously. When one is parked,
		/// the loop stops, and EndSend later calls this method again with false, or Close calls it
		/// with true to stop. For example, a 12000-byte burst goes out as 5514, 5514 and 972 bytes,
		/// the last one padded to 5514.
		/// </summary>
		private void WriteBurstMessage(bool closed)
		{
			if (closed)
				return;

			bool finishedWriting = false;
			while (!finishedWriting)
			{
				// Read message from buffer
				var messageLength = MaxBurstMessageSize;
				byte[] message = new byte[messageLength];
				long remainingBufferLength = _burstSize - _burstBufferOutgoing.Position;
				if (remainingBufferLength > MaxBurstMessageSize)
				{
					remainingBufferLength = MaxBurstMessageSize;
				}

				_burstBufferOutgoing.Read(message, 0, (int)remainingBufferLength);
				if (_burstBufferOutgoing.Position >= _burstSize)
				{
					finishedWriting = true;
					// Scheduled when the last chunk has been read, before it is written. It clears
					// the outgoing burst state and, unless the connection has closed, marks
					// HasBurst and stops the success timer.
					InvokeDelegate(() =>
					{
						_sendingBurst = false;
						_burstBufferOutgoing = null;
						_burstSize = 0;
						if (Closed)
							return;
						HasBurst = true;
						lock (this)
						{
							if (Closed)
								return;
							if (_successTimer != null)
							{
								_successTimer.Enabled = false;
							}
						}
					});
				}
				bool queuedSynchronously = WriteMessage(MessageType.Burst, message, finishedWriting ? null : new Action<bool>(WriteBurstMessage), false);
				// If the message was not queued synchronously, writing continues from its queued callback
				if (!queuedSynchronously)
					break;
			}
		}

		#region Network callbacks

		/// <summary>
		/// Reads _tcpClient under the lock; a null value means Dispose took the client while the
		/// connect was pending. After the connect succeeds, _tcpClient is cleared, so a later
		/// Dispose closes Stream instead (see its else-if chain). The ping deadline is also cleared
		/// until InitializeSsl arms a new one.
		/// </summary>
		private void EndConnect(IAsyncResult iar)
		{
			NetworkStream networkStream;
			TcpClient closingClient = null;
			try
			{
				lock (this)
					closingClient = _tcpClient;
				if (closingClient == null)
				{
					// Connection was closed while we were waiting for connect
					Trace.WriteLine("EndConnect: _tcpClient is null, connection already closed");
					return;
				}
				closingClient.EndConnect(iar);

				networkStream = closingClient.GetStream();
				networkStream.WriteTimeout = ShortTimeOut;
				networkStream.ReadTimeout = ShortTimeOut;
				lock (this)
				{
					if (ReferenceEquals(_tcpClient, closingClient))
						_tcpClient = null;
					if (_pingTimer != null)
					{
						_pingTimer.Enabled = false;
						_expectingPingResponse = false;
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"EndConnect failed: {ex.GetType().Name}: {ex.Message}");
				if (ex.InnerException != null)
				{
					Trace.WriteLine($"Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
				}
				InvokeDelegate?.Invoke(() => Close(ex.Message));
				return;
			}

			InitializeSsl(networkStream);
		}

		/// <summary>
		/// The handshake reference is cleared first, whatever the outcome. On failure, the
		/// SslStream is assigned to Stream before Close when the connection is still open, so Close
		/// sees a stream and sends a Close frame. If the connection has already closed, the
		/// SslStream is just closed.
		/// </summary>
		private void EndTlsAuthentication(IAsyncResult iar)
		{
			lock (this)
				_connectingSslStream = null;
			SslStream sslStream = (SslStream)iar.AsyncState;
			Trace.WriteLine($"DEBUG: TSConn.EndTlsAuthentication called, incoming: {_incoming}");
			try
			{
				if (_incoming)
				{
					Trace.WriteLine("DEBUG: TSConn.EndTlsAuthentication - calling EndAuthenticateAsServer");
					sslStream.EndAuthenticateAsServer(iar);
				}
				else
				{
					Trace.WriteLine("DEBUG: TSConn.EndTlsAuthentication - calling EndAuthenticateAsClient");
					sslStream.EndAuthenticateAsClient(iar);
				}
				Trace.WriteLine("DEBUG: TSConn.EndTlsAuthentication - TLS authentication successful, calling InitialiseConnectionInternal");
				InitialiseConnectionInternal(sslStream);
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"DEBUG: TSConn.EndTlsAuthentication - TLS authentication FAILED: {ex.GetType().Name}: {ex.Message}");
				Trace.WriteLine($"TLS Authentication Failed: {ex.GetType().Name}: {ex.Message}");
				if (ex.InnerException != null)
				{
					Trace.WriteLine($"TLS Inner Exception: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
				}
				InvokeDelegate(() =>
					{
						if (Closed)
						{
							try
							{
								sslStream.Close();
							}
							catch
							{
							}
							return;
						}
						Stream = sslStream;
						Close($"TLS Authentication Failed: {ex.Message}");
					}
				);
			}
		}

		/// <summary>
		/// BeginRead passes the stream as async state, so the read can be completed with EndRead
		/// even after Stream has been set to null. A read of 0 bytes means the peer closed the
		/// connection.
		/// </summary>
		private void EndReceive(IAsyncResult iar)
		{
			try
			{
				// If the stream is null we've been disposed and can quit silently
				if (Stream == null)
				{
					try
					{
						// If the thread is in use after the disassociation, it may cause a crash
						// We don't want that
						((Stream)iar.AsyncState).EndRead(iar);
					}
					catch
					{
					}
					InvokeDelegate(() => Close("Connection closed."));
					return;
				}
				if (Stream.CanRead == false)
				{
					try
					{
						((Stream)iar.AsyncState).EndRead(iar);
					}
					catch
					{
					}
					InvokeDelegate(() => Close("Connection closed."));
					return;
				}
				int read = Stream.EndRead(iar);
				if (read == 0)
				{
					InvokeDelegate(() => Close("Connection closed."));
					return;
				}
				_readBufferPosition += read;
				ProcessReadBuffer();
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close(ex.Message));
			}
		}

		/// <summary>
		/// Under the _writeBuffer lock, it refills from the delayed queue, then either swaps out
		/// the pending buffer for the next write or marks writing idle. When idle after a Close
		/// frame, the stream is closed because the frame has been flushed.
		/// </summary>
		private void EndSend(IAsyncResult iar)
		{
			Action<bool> queueMessageCallbacks = null;
			NetBuffer nextWrite = null;

			lock (_writeBuffer)
			{
				try
				{
					if (Stream == null)
					{
						// If the thread is in use after the disassociation, it may cause a crash
						// We don't want that
						try
						{
							((Stream)iar.AsyncState).EndWrite(iar);
						}
						catch
						{
						}
						InvokeDelegate(() => Close(""));
						return;
					}
					if (Stream.CanWrite == false)
					{
						Stream stream = Stream;
						try
						{
							((Stream)iar.AsyncState).EndWrite(iar);
						}
						catch
						{
						}
						try
						{
							stream.Close();
						}
						catch
						{
						}
						lock (this)
						{
							Stream = null;
						}
						InvokeDelegate(() => Close(""));
						return;
					}

					// Refills while the length is at most the limit, so the last message moved in
					// can push the buffer past 10240 bytes.
					while (_delayedWriteQueue.Count > 0 && _writeBuffer.Length <= MaxWriteBufferBeforeDelay)
					{
						var pair = _delayedWriteQueue.Dequeue();
						queueMessageCallbacks += pair.Two;
						_writeBuffer.Write(pair.One, 0, pair.One.Length);
					}
					if (_writeBuffer.Length > 0)
					{
						nextWrite = _writeBuffer;
						_writeBuffer = new NetBuffer();
					}
					else
					{
						_writing = false;
						if (_sentCloseMessage)
						{
							Stream stream = Stream;
							try
							{
								stream.Close();
							}
							catch
							{
							}
							lock (this)
							{
								Stream = null;
							}
							try
							{
								((Stream)iar.AsyncState).EndWrite(iar);
							}
							catch
							{
							}
							return;
						}
					}
				}
				catch (Exception ex)
				{
					try
					{
						((Stream)iar.AsyncState).EndWrite(iar);
					}
					catch
					{
					}
					Stream stream = Stream;
					try
					{
						if (stream != null)
							stream.Close();
					}
					catch
					{
					}
					lock (this)
					{
						Stream = null;
					}
					InvokeDelegate(() => Close(ex.Message));
					return;
				}
			}

			// After this locked point we may block waiting for the control thread. The important part was resetting
			// _writing above, as this reflects if we're waiting for the end result of EndWrite, and not trying to
			// prevent two threads from using _writeBuffer at the same time.

			if (queueMessageCallbacks != null)
				queueMessageCallbacks.Invoke(false);

			try
			{
				Stream.EndWrite(iar);
				if (nextWrite != null)
					BeginWrite(nextWrite.Data, (int)nextWrite.Length);
			}
			catch (Exception ex)
			{
				Stream stream = Stream;
				try
				{
					stream.Close();
				}
				catch
				{
				}
				lock (this)
				{
					Stream = null;
				}
				InvokeDelegate(() => Close(ex.Message));
			}
		}
		#endregion

		#region Network methods
		private void BeginRead()
		{
			// Reads into the free tail of the buffer, after the _readBufferPosition bytes already
			// held, and continues in EndReceive.
			Stream stream = Stream;
			if (stream == null)
			{
				Console.WriteLine($"BeginRead called with null stream - ThreadId: {Thread.CurrentThread.ManagedThreadId}");
				return;
			}
			try
			{
				stream.BeginRead(_readBuffer, _readBufferPosition, _readBuffer.Length - _readBufferPosition, EndReceive, stream);
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close(ex.Message));
			}
		}

		private void BeginWrite(byte[] data, int length)
		{
			try
			{
				Stream.BeginWrite(data, 0, length, EndSend, null);
			}
			catch (Exception ex)
			{
				Stream stream = Stream;
				try
				{
					stream.Close();
				}
				catch
				{
				}
				lock (this)
				{
					Stream = null;
				}
				InvokeDelegate(() => Close(ex.Message));
			}
		}
		#endregion

		#region Message methods
		/// <summary>
		/// Alternates between decoding a base-128 length prefix and extracting a block of that
		/// length, shifting consumed bytes to the front each time. For a prefix of 0xAC 0x02: 44 +
		/// (2&lt;&lt;7) = 300, two bytes are shifted out, and then 300 bytes are awaited.
		/// ParseMessage returning true stops reading altogether. A prefix that decodes to 0 leaves
		/// _readBlockSize at 0, so the next byte is read as a new prefix.
		/// </summary>
		private void ProcessReadBuffer()
		{
			if (WireTrace)
			{
				Trace.WriteLine($"DEBUG: TSConn.ProcessReadBuffer called, Stream type: {Stream?.GetType().Name}");
				Trace.WriteLine($"DEBUG: TSConn.ProcessReadBuffer - _readBufferPosition: {_readBufferPosition}, _readBlockSize: {_readBlockSize}, _readSizeSoFar: {_readSizeSoFar}");
			}
			// DEBUG: Log all data received in read buffer (covers TcpClient, SslStream, RelayStream)
			if (WireTrace && _readBufferPosition > 0)
			{
				var debugBytes = new byte[Math.Min(_readBufferPosition, 50)];
				Array.Copy(_readBuffer, 0, debugBytes, 0, debugBytes.Length);
				var debugHex = BitConverter.ToString(debugBytes).Replace("-", " ");
				Trace.WriteLine($"DEBUG: TSConn.ProcessReadBuffer - read buffer ({_readBufferPosition} bytes): {debugHex}{(_readBufferPosition > 50 ? "..." : "")}");
			}
			try
			{
				while (true)
				{
					// Not enough data to parse
					if (_readBufferPosition == 0)
						goto WaitForMoreData;
					// Still working on getting the size of a block; we can go as far as available, and then need to wait until more data arrives
					if (_readBlockSize == 0 || _readSizeSoFar != 0)
					{
						int readPosition = 0;
						while (_readBufferPosition > readPosition)
						{
							// Write into size
							_readBlockSize += (long)(_readBuffer[readPosition] & 0x7F) << (_readSizeSoFar * 7);
							readPosition++;
							_readSizeSoFar++;

							// Finished?
							if ((_readBuffer[readPosition - 1] & 0x80) == 0)
							{
								_readSizeSoFar = 0;
								if (WireTrace)
									Trace.WriteLine($"DEBUG: TSConn.ProcessReadBuffer - parsed block size: {_readBlockSize}, used {readPosition} bytes for size prefix");
								break;
							}
						}
						// If the prefix ran out mid-way, readPosition equals all the buffered
						// bytes and everything is shifted out, with _readSizeSoFar keeping the
						// count for the next read.
						Array.Copy(_readBuffer, readPosition, _readBuffer, 0, _readBufferPosition - readPosition);
						_readBufferPosition -= readPosition;
					}
					else if (_readBufferPosition >= _readBlockSize)
					{
						// We have enough data, let's parse it!
						byte[] msgBuffer = new byte[_readBlockSize];
						Array.Copy(_readBuffer, 0, msgBuffer, 0, _readBlockSize);
						if (WireTrace)
							Trace.WriteLine($"DEBUG: TSConn.ProcessReadBuffer - extracted block of {_readBlockSize} bytes for parsing");
						Array.Copy(_readBuffer, _readBlockSize, _readBuffer, 0, _readBufferPosition - _readBlockSize);
						_readBufferPosition -= (int)_readBlockSize;
						_readBlockSize = 0;
						if (ParseMessage(msgBuffer))
							break;
					}
					else
					{
						goto WaitForMoreData;
					}
				}
				return;
			WaitForMoreData:
				// Buffer is full, so something's wrong
				if (_readBuffer.Length == _readBufferPosition)
				{
					InvokeDelegate(() => Close("Read buffer overflow."));
					return;
				}
				lock (this)
				{
					try
					{
						// Setting Interval on a running timer restarts its countdown, so each
						// batch of received data pushes the ping deadline back and counts as the
						// awaited response.
						_pingTimer.Interval = (Connected[0]) ? LongTimeOut : ShortTimeOut;
						_expectingPingResponse = false;
					}
					catch
					{
					}
				}

				// For RelayStream, check if we still have buffered data before going async
				if (Stream is RelayStream relayStream && relayStream.DataAvailable)
				{
					Trace.WriteLine("DEBUG: TSConn.ProcessReadBuffer - RelayStream has buffered data, processing immediately");
					ProcessReadBuffer();
				}
				else
				{
					BeginRead(); // Go back to listening
				}
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close(ex.Message));
			}
		}

		/// <summary>
		/// Returns true when reading should stop, because the connection is closing. Before
		/// negotiation, only a bare, non-empty ListString is accepted and treated as Capabilities.
		/// A peer that is connected without protocol buffers is rejected.
		/// </summary>
		private bool ParseMessage(byte[] msgBuffer)
		{
			try
			{
				Message msg;
				if (WireTrace)
					Trace.WriteLine($"ParseMessage - Buffer length: {msgBuffer.Length}, Connected: {Connected[0]}, HasProtocolBuffers: {_capabilities.Contains("Encoding::ProtocolBuffers")}, Incoming: {_incoming}");
				using (var ms = new MemoryStream(msgBuffer))
				{
					if (_capabilities.Contains("Encoding::ProtocolBuffers"))
					{
						if (WireTrace)
							Trace.WriteLine("ParseMessage - Using ProtocolBuffers encoding");
						msg = Deserialize<Message>(ms);
					}
					else if (!Connected[0])
					{
						Trace.WriteLine("ParseMessage - Not connected, parsing as capabilities message");
						// Only the first capabilities message is accepted while not connected
						try
						{
							string hexString = BitConverter.ToString(msgBuffer).Replace("-", " ");
							Trace.WriteLine($"ParseMessage - Raw buffer ({msgBuffer.Length} bytes): {hexString}");
							Console.WriteLine($"DEBUG: ParseMessage - Raw buffer ({msgBuffer.Length} bytes): {hexString}");

							ListString lsmsg = Deserialize<ListString>(ms);
							if (lsmsg.Count > 0)
							{
								msg = new Message(MessageType.Capabilities, lsmsg);
							}
							else
							{
								throw new InvalidOperationException($"Invalid message received - empty capabilities list. Buffer length: {msgBuffer.Length}, Connected: {Connected[0]}, Incoming: {_incoming}");
							}
						}
						catch (Exception ex)
						{
							string hexString = BitConverter.ToString(msgBuffer).Replace("-", " ");
							Trace.WriteLine($"ParseMessage - Exception parsing capabilities: {ex.Message}");
							Trace.WriteLine($"ParseMessage - Failed buffer ({msgBuffer.Length} bytes): {hexString}");
							Console.WriteLine($"DEBUG: ParseMessage - Exception parsing capabilities: {ex.Message}");
							Console.WriteLine($"DEBUG: ParseMessage - Failed buffer ({msgBuffer.Length} bytes): {hexString}");
							throw new InvalidOperationException($"Invalid message received during capability parsing. Buffer length: {msgBuffer.Length}, Connected: {Connected[0]}, Incoming: {_incoming}, Exception: {ex.Message}");
						}
					}
					else
					{
						throw new IOException("These versions of Garvivo are not compatible and cannot connect to each other.");
					}
				}
				if (WireTrace || (msg.Type != MessageType.Ping && msg.Type != MessageType.Pong))
					Trace.WriteLine($"ParseMessage - Successfully parsed message type: {msg.Type}");


				// Answered directly on the IO thread without going through the control thread; any
				// received data already reset the ping state in ProcessReadBuffer.
				if (msg.Type == MessageType.Ping)
				{
					WriteMessage(MessageType.Pong, null, null, false);
					return false;
				}
				if (msg.Type == MessageType.Capabilities)
				{
					if (Connected[0])
					{
						InvokeDelegate(() =>
						{
							if (Closed) return;
							Close("Invalid message received: Capability message received after already being connected.");
						});
						return true;
					}
					// The incoming side keeps the offered capabilities it also supports, with at
					// most one entry starting with "Encoding::". It stores that set and sends it
					// back; this reply is allowed because Capabilities can be written before
					// Connected is set.
					if (_incoming)
					{
						bool hadProtoBufs = false;
						ListString mutualCaps = new ListString();
						foreach (string cap in SupportedCapabilities)
						{
							if (msg.ListString.Contains(cap))
							{
								if (cap.Length > 10 && cap.Substring(0, 10) == "Encoding::")
								{
									if (hadProtoBufs)
										continue;
									hadProtoBufs = true;
								}
								mutualCaps.Add(cap);
							}
						}
						Interlocked.Exchange(ref _capabilities, mutualCaps);
						WriteMessage(MessageType.Capabilities, mutualCaps, null, false);
					}
					else
					{
						foreach (string cap in _capabilities)
						{
							if (!SupportedCapabilities.Contains(cap))
							{
								InvokeDelegate(() => Close("Invalid message received: Unknown capability selected."));
								return true;
							}
						}
						// The outgoing side adopts the set the incoming side chose.
						Interlocked.Exchange(ref _capabilities, msg.ListString);
					}
					if (!_capabilities.Contains("Encoding::ProtocolBuffers"))
					{
						InvokeDelegate(() =>
						{
							if (Closed) return;
							Close("These versions of Garvivo are not compatible and cannot connect to each other.");
						});
						return true;
					}
					// From here on, other message types can be sent, and the ping timer uses
					// LongTimeOut when it is next armed.
					Interlocked.Exchange(ref Connected, new List<bool> { true });
					InvokeDelegate(() =>
					{
						if (Closed) return;
						try
						{
							StatusChange?.Invoke(this, new ConnStatusEventArgs(ConnStatusChange.Connected, this, ""));
						}
						catch
						{
							Close("Error handling received message.");
						}
					});
					return false;
				}

				if (msg.Type == MessageType.Bursting)
				{

					// This checks if we're starting a burst when one is already occurring
					// We also check outgoing, since otherwise both sides will detect & close when they both start burst,
					// then will forcefully end their incoming burst, and will not listen for them, even if they succeed in sending
					if (AcceptBurst== false)
					{
						InvokeDelegate(() =>
						{
							if (Closed) return;
							Close("Invalid message received: Unexpectedly asked to receive burst.");
						});
						return true;
					}

					// The limit is 10 * 1024 * 1024 = 10485760 bytes, checked against the
					// announced size before any buffer is allocated.
					if (msg.Int64 > 10 * 1024 * 1024 /* 10MB or about 500k thoughts */)
					{
						InvokeDelegate(() =>
						{
							if (Closed) return;
							Close("Receiving burst too large. The sphere on the other end of the connection may be too large.");
						});
						return true;
					}
					_burstBufferIncoming = new NetBuffer();
					_burstSize = msg.Int64;
					_receivingBurst = true;
					AcceptBurst = false;
					return false;
				}

				if (msg.Type == MessageType.Burst)
				{
					if (_receivingBurst == false)
					{
						InvokeDelegate(() =>
						{
							if (Closed) return;
							Close("Invalid message received: Unexpectedly received burst data.");
						});
						return true;
					}
					_burstBufferIncoming.Write(msg.ByteArray, 0, msg.ByteArray.Length);
					// Chunks are appended until the announced size is reached. The padding from
					// the last chunk is included, and ParseBurst ignores it because it reads only
					// length-prefixed fields.
					if (_burstBufferIncoming.Length >= _burstSize)
					{

						ParseBurst(_burstBufferIncoming);
						_burstBufferIncoming = null;
					}
					return false;
				}


				bool closed = false;
				if (msg.Type == MessageType.Close)
				{
					Stream stream = Stream;
					// Stream is set to null on the control thread before Close, so Close sees no
					// stream, sends no Close frame back and disposes. The stream itself is closed
					// here on the IO thread.
					InvokeDelegate(() =>
					{
						try
						{
							Stream = null;
						}
						catch (Exception)
						{
						}
						string message = msg.String;
						if (String.IsNullOrEmpty(message))
							Close("Peer terminated cleanly.");
						else
							Close("Peer closed our connection: " + message);
					});
					try
					{
						stream.Close();
					}
					catch
					{
					}
					closed = true;
				}

				// This continue to read on the IO thread, which keeps us from stack overflowing
				// but unlike using BeginRead which calls the next async later, it still allows us to wait until the message has been handled on the UI thread.
				if (msg.Type != MessageType.Close)
				{
					// The IO thread blocks until the control thread has handled the message, so
					// messages are handled one at a time and in order. The lambda sets closed,
					// which is read after the wait.
					ManualResetEvent parsingWait = new ManualResetEvent(false);
					InvokeDelegate(() =>
					{
						try
						{
							if (Closed)
							{
								closed = true;
								return;
							}

							if (msg.TransactionLogEntrySpecified)
								MapTleCallback?.Invoke(msg.TransactionLogEntry, false);

							HandleMessage(msg);
						}
						catch
						{
							if (Debugger.IsAttached)
								Debugger.Break();
							closed = true;
							Close("Error handling received message.");
						}
						finally
						{
							parsingWait.Set();
						}
					});
					parsingWait.WaitOne();
					parsingWait.Dispose();
				}
				return closed;
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close("Error handling received message: " + ex.ToString()));
				return true;
			}
		}

		/// <summary>
		/// Decodes fields in the same order and with the same numbers as SendBurst. On the control
		/// thread, it maps them back from network form, builds a new TransactionLog with its
		/// changesets cleared, and then marks the burst received. The IO thread waits, so no
		/// further message is parsed before the log exists.
		/// </summary>
		private void ParseBurst(NetBuffer burstBuffer)
		{
			try
			{
				ThoughtsReader mainReader, delReader;
				int initialPosition, branch, redoId;
				string dataVersion;
				if (!_capabilities.Contains("Encoding::ProtocolBuffers"))
				{
					throw new IOException("Unable to parse burst: Not compatible with the sender.");
				}
				using (MemoryStream ms = new MemoryStream(burstBuffer.Data, 0, (int)burstBuffer.Length))
				{
					mainReader = DeserializeWithLengthPrefix<ThoughtsReader>(ms, null, PrefixStyle.Base128, 0);
					delReader = DeserializeWithLengthPrefix<ThoughtsReader>(ms, null, PrefixStyle.Base128, 1);
					initialPosition = DeserializeWithLengthPrefix<int>(ms, 0, PrefixStyle.Base128, 11);
					branch = DeserializeWithLengthPrefix<int>(ms, 0, PrefixStyle.Base128, 12);
					redoId = DeserializeWithLengthPrefix<int>(ms, 0, PrefixStyle.Base128, 13);
					dataVersion = DeserializeWithLengthPrefix<string>(ms, null, PrefixStyle.Base128, 21);
				}

				ManualResetEvent parsingWait = new ManualResetEvent(false);
				InvokeDelegate(() =>
				{
					try
					{
						if (Closed)
							return;
						if (MapThoughtsCallback != null)
						{
							MapThoughtsCallback.Invoke(mainReader, false);
							MapThoughtsCallback.Invoke(delReader, false);
						}
						Thoughts spec = new Thoughts(mainReader, true, false);
						Thoughts deleted = new Thoughts(delReader, true, true);
						TransactionLog = new TransactionLog(spec, deleted);
						TransactionLog.MainChanges.ClearChangesets();
						TransactionLog.DeletedChanges.ClearChangesets();
						TransactionLog.InitialPosition = initialPosition;
						TransactionLog.Branch = branch;
						TransactionLog.RedoId = redoId;
						DataVersion = dataVersion;
						lock (this)
						{
							if (Closed || _disposed)
								return;
							if (_successTimer != null)
							{
								_successTimer.Enabled = false;
							}
						}
						_receivingBurst = false;
						OnBurstPoint();
						HasBurst = true;
					}
					finally
					{
						parsingWait.Set();
					}
				});
				parsingWait.WaitOne();
				parsingWait.Dispose();
			}
			catch (Exception ex)
			{
				InvokeDelegate(() => Close(ex.Message));
			}
		}
		#endregion

		#region Timer methods
		/// <summary>
		/// Runs on a timer thread and marshals to the control thread. A burst that has already
		/// happened leaves the reason empty, which Close reports as a plain disconnect rather than
		/// a timeout error.
		/// </summary>
		private void OnSuccessTimeout(object o, ElapsedEventArgs e)
		{
			InvokeDelegate(() =>
			{
				lock (this)
				{
					if (HasBurst == false)
						_successTimeout = true;
				}
				Close("");
			});
		}

		/// <summary>
		/// If nothing is outstanding and the handshake is done, it sends a Ping and starts waiting
		/// for a response. Otherwise, either a response is overdue or the connect, TLS or handshake
		/// deadline has passed, and the connection closes with the ping-timeout reason.
		/// </summary>
		private void OnTimeout(object o, ElapsedEventArgs e)
		{
			bool performingPingTest;
			lock (this)
			{
				performingPingTest = _expectingPingResponse || !Connected[0];
			}
			if (!performingPingTest)
			{
				ExpectPingResponse();
				WriteMessage(MessageType.Ping, null, null, false);
			}
			else
			{
				lock (this)
				{
					_pingTimeout = true;
				}
				Close("Connection ping timeout");
			}
		}
		#endregion

		/// <summary>
		/// Arms the one-shot timer as a response deadline, short before the handshake completes and
		/// long after. The catch covers a timer that Close or Dispose has already disposed and set
		/// to null.
		/// </summary>
		private void ExpectPingResponse()
		{
			lock (this)
			{
				_expectingPingResponse = true;
				try
				{
					_pingTimer.Interval = (Connected[0]) ? LongTimeOut : ShortTimeOut;
					_pingTimer.Enabled = true;
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// With disposing false, Dispose only returns the read buffer to the pool.
		/// </summary>
		~TsConn()
		{
			Dispose(false);
		}
	}
}
