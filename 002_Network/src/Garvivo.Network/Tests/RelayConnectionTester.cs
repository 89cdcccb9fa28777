/*
 * Runs an end-to-end test of a connection through a relay server using two RelayListeners. The
 * server-side listener is started first; once it reports Connected, it registers the sphere ID and
 * editing ID. The relay code it receives is then used by a second, client-side listener to send
 * RelayConnect. Each relayed stream gets a StreamTester, which writes a 4,000,000-byte pattern and
 * reads back what the other end wrote. The test passes only when both testers succeed. Any
 * failure, disconnect, error or extra connection fails it, and completion disposes every stream
 * and listener.
 */
using Garvivo.Concepts.GenericDataStructures;

namespace Garvivo.Network.Tests;

/// <summary>
/// Establishes a two-way stream based on a relay connection between two RelayListeners.
/// </summary>
public class RelayConnectionTester : ITest, IDisposable
{
    private readonly string _connectionKey;
    private readonly string _editingId;
    private readonly TaskFactory _ioTaskFactory;
    private readonly string _relayServerAddr;
    private readonly int _relayServerPort;
    private readonly RelayListener _serverListener;
    private readonly long _sphereId;
    private readonly Action<Action> _threadCallback;
    private bool _clientCompleted;
    private RelayListener _clientListener;
    private Stream _clientStream;
    private StreamTester _clientTester;
    private bool _complete;
    private bool _disposed;
    private bool _gotClientStream;
    private bool _gotServerStream;
    private string _relayCode;
    private bool _serverCompleted;
    private Stream _serverStream;
    private StreamTester _serverTester;
    
    /// <summary>
    /// Instantiates the tester with the specified cloud ID and editing ID to register with the relay server.
    /// </summary>
    public RelayConnectionTester(TaskFactory ioTaskFactory, Action<Action> threadCallback, long cloudId, string editingId, string connectionKey, string relayServerAddress, int relayServerPort)
    {
        _ioTaskFactory = ioTaskFactory;
        _threadCallback = threadCallback;
        _sphereId = cloudId;
        _editingId = editingId;
        _connectionKey = connectionKey;
        _relayServerAddr = relayServerAddress;
        _relayServerPort = relayServerPort;
        _serverListener = new RelayListener(relayServerAddress, relayServerPort);
        _serverListener.RelayConnect += HandleRelayConnect;
        _serverListener.RelayRegister += HandleServerRelayRegister;
        _serverListener.StatusChange += HandleStatusChange;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    public event EventHandler<TestCompleteEventArgs> TestComplete;

    public void Start()
    {
        // Only the server listener is started here; the client listener does not exist until
        // HandleServerRelayRegister creates it.
        _serverListener.Start(_ioTaskFactory, _threadCallback);
    }

    /// <summary>
    /// Each Close runs in its own try/catch, so a throwing stream or listener does not stop the
    /// rest from being closed.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed && disposing)
        {
            try
            {
                _clientStream?.Close();
            }
            catch
            {
            }

            try
            {
                _clientListener?.Close("");
            }
            catch
            {
            }

            try
            {
                _serverStream?.Close();
            }
            catch
            {
            }

            try
            {
                _serverListener?.Close("");
            }
            catch
            {
            }
        }

        _disposed = true;
    }

    private void HandleServerRelayRegister(object sender, RelayRegisterEventArgs e)
    {
        // The relay code must be stored before the client listener starts, because
        // HandleStatusChange reads it when the client reports Connected.
        _relayCode = e.RelayCode;
        _clientListener = new RelayListener(_relayServerAddr, _relayServerPort);
        _clientListener.RelayConnect += HandleRelayConnect;
        _clientListener.RelayRegister += HandleClientRelayRegister;
        _clientListener.StatusChange += HandleStatusChange;
        _clientListener.Start(_ioTaskFactory, _threadCallback);
    }

    private void HandleClientRelayRegister(object sender, RelayRegisterEventArgs e)
    {
        // The client side only ever sends RelayConnect, so a registration event from it means the
        // test went wrong.
        Complete(false,
            new InvalidOperationException("Client got registration completion event, but shouldn't have registered."));
    }

    private void HandleRelayConnect(object sender, RelayConnectEventArgs e)
    {
        if (_complete)
            try
            {
                e.Stream.Close();
            }
            catch
            {
            }

        StreamTester tester;
        // Only the first stream from each listener is accepted and given a tester. A second stream
        // from the same listener, or one from any other sender, is closed and fails the test.
        if (sender == _serverListener && !_gotServerStream)
        {
            tester = new StreamTester(e.Stream, _threadCallback);
            _serverTester = tester;
            _serverStream = e.Stream;
            _gotServerStream = true;
        }
        else if (sender == _clientListener && !_gotClientStream)
        {
            tester = new StreamTester(e.Stream, _threadCallback);
            _clientTester = tester;
            _clientStream = e.Stream;
            _gotClientStream = true;
        }
        else
        {
            e.Stream.Close();
            Complete(false, new InvalidOperationException("Got more than one connection."));
            return;
        }

        tester.TestComplete += HandleStreamTestComplete;
        tester.Start();
    }

    private void HandleStatusChange(object sender, ConnStatusEventArgs e)
    {
        switch (e.Change)
        {
            case ConnStatusChange.Connected:
                // The server registers a (sphere ID, editing ID) pair, while the client asks to
                // connect using its connection key and an endpoint carrying the relay code.
                if (sender == _serverListener)
                    _serverListener.WriteMessage(MessageType.RelayRegister,
                        new Pair<long, string>(_sphereId, _editingId));
                else if (sender == _clientListener)
                {
                    RelayEndPoint endPoint = new() { RelayCode = _relayCode };
                    _clientListener.WriteMessage(MessageType.RelayConnect,
                        new Pair<string, RelayEndPoint>(_connectionKey, endPoint));
                }

                break;
            case ConnStatusChange.Burst:
                break;
            case ConnStatusChange.Disconnected:
            case ConnStatusChange.Error:
                // A disconnect or error from either listener fails the whole test, and the event's
                // message becomes the IOException text.
                Complete(false, new IOException(e.Message));
                break;
            case ConnStatusChange.Listed:
            case ConnStatusChange.Delisted:
            case ConnStatusChange.LookupDone:
            default:
                break;
        }
    }

    private void HandleStreamTestComplete(object sender, TestCompleteEventArgs e)
    {
        // A failed tester ends the test at once. A success only sets that tester's flag, and the
        // test passes when both flags are set.
        if (!e.Success)
        {
            Complete(e.Success, e.FailureException);
            return;
        }

        if (sender == _serverTester)
            _serverCompleted = true;
        else if (sender == _clientTester) _clientCompleted = true;

        if (_serverCompleted && _clientCompleted) Complete(true, null);
    }

    private void Complete(bool success, Exception failureException)
    {
        // This guard ensures TestComplete is raised at most once, even when failures arrive from
        // several handlers. The first call wins and then disposes everything.
        if (_complete) return;

        _complete = true;
        TestComplete?.Invoke(this, new TestCompleteEventArgs(success, failureException));
        Dispose();
    }
}

/// <summary>
/// Writes test data to a stream and verifies matching data comes back from the other end.
/// </summary>
internal class StreamTester : ITest
{
    /// <summary>
    /// The test pattern is static and shared by all testers, so both ends write identical data and
    /// each can verify what it receives.
    /// </summary>
    private static readonly object LazyInitLock = new();
    private static byte[] _testData;
    private readonly Stream _stream;
    private readonly Action<Action> _threadCallback;
    private bool _complete;
    private byte[] _readBuffer;
    private int _readSoFar;

    /// <summary>
    /// Instantiates and sets up lazy init of the test pattern.
    /// </summary>
    public StreamTester(Stream stream, Action<Action> threadCallback)
    {
        // The lock ensures the pattern is built only once, even if both testers are constructed
        // concurrently.
        lock (LazyInitLock)
        {
            if (_testData == null) SetupTestData();
        }

        _stream = stream;
        _threadCallback = threadCallback;
    }

    public event EventHandler<TestCompleteEventArgs> TestComplete;

    public void Start()
    {
        try
        {
            // The read is started before the write and sized to the full pattern. What arrives is
            // the peer's copy of the pattern, not an echo of this tester's own write.
            _readBuffer = new byte[_testData.Length];
            _stream.BeginRead(_readBuffer, 0, _readBuffer.Length, EndRead, null);
            _stream.BeginWrite(_testData, 0, _testData.Length, null, null);
        }
        catch (Exception e)
        {
            Complete(false, e);
        }
    }

    private static void SetupTestData()
    {
        // The pattern holds 1,000,000 four-byte groups, each containing the counter i in
        // big-endian order. The shift amounts are 24, 16 and 8, and the byte cast keeps the low
        // eight bits. For example, i = 258 gives the bytes 0, 0, 1, 2 at offset 1032.
        _testData = new byte[4000000];
        for (var i = 0; i < _testData.Length / 4; i++)
        {
            _testData[i * 4] = (byte)(i >> 24 % 256);
            _testData[i * 4 + 1] = (byte)(i >> 16 % 256);
            _testData[i * 4 + 2] = (byte)(i >> 8 % 256);
            _testData[i * 4 + 3] = (byte)(i % 256);
        }
    }

    private void EndRead(IAsyncResult iar)
    {
        try
        {
            var bytesRead = _stream.EndRead(iar);
            // A read of zero bytes means the peer closed the stream before the full pattern
            // arrived.
            if (bytesRead == 0)
            {
                Complete(false, new EndOfStreamException("Stream closed before all test data was received."));
                return;
            }

            _readSoFar += bytesRead;
            // Partial reads resume at the current offset with the remaining length. For example,
            // after 1,000 bytes have been received, the next read targets offset 1,000 for
            // 3,999,000 bytes.
            if (_readSoFar == _testData.Length)
                Verify();
            else
                _stream.BeginRead(_readBuffer, _readSoFar, _readBuffer.Length - _readSoFar, EndRead, null);
        }
        catch (Exception e)
        {
            Complete(false, e);
        }
    }

    private void Verify()
    {
        // The comparison runs only once the buffer is completely filled, so a byte-for-byte match
        // is required.
        if (!_readBuffer.SequenceEqual(_testData))
        {
            Complete(false, new IOException("Buffer did not match test data."));
            return;
        }

        Complete(true, null);
    }

    private void Complete(bool success, Exception failureException)
    {
        // The completion is posted through the thread callback, and _complete is checked inside
        // that action. Only the first outcome is reported, on the callback's thread.
        _threadCallback(() =>
        {
            if (_complete) return;
            _complete = true;
            TestComplete?.Invoke(this, new TestCompleteEventArgs(success, failureException));
        });
    }
}

/// <summary>
/// Carries a test outcome. FailureException is null when Success is true, and every failure path in
/// this file sets it.
/// </summary>
public class TestCompleteEventArgs : EventArgs
{
    public Exception FailureException;

    public bool Success;

    public TestCompleteEventArgs(bool success, Exception failureException)
    {
        Success = success;
        FailureException = failureException;
    }
}
