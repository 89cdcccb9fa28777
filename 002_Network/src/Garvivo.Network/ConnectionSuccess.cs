using System.Diagnostics;

namespace Garvivo.Network;

// Simple static helper to communicate successful connection establishment
// Uses a static flag that can be checked by any thread
public static class ConnectionSuccess
{
    private static volatile bool _connectionSuccessful = false;
    private static readonly object _lock = new object();
    
    /// <summary>
    /// Called by sync code when a successful connection is established.
    /// Sets a static flag that can be checked by the UI thread.
    /// </summary>
    public static void SetConnectionSuccessful() 
    {
        // Repeated calls before a check merge into a single true, so the UI sees one event, not a
        // count.
        lock (_lock)
        {
            _connectionSuccessful = true;
            Trace.WriteLine("DEBUG: ConnectionSuccess.SetConnectionSuccessful - Flag set to TRUE");
        }
    }
    
    /// <summary>
    /// Called by UI to check if a successful connection was established.
    /// Clears the flag after checking to avoid duplicate processing.
    /// </summary>
    /// <returns>True if a connection was established since last check</returns>
    public static bool CheckAndClearConnectionSuccessful()
    {
        // The read and the clear happen under one lock, so two concurrent checkers cannot both get
        // true. A set that arrives during a check cannot be wiped without being reported.
        lock (_lock)
        {
            bool result = _connectionSuccessful;
            if (_connectionSuccessful)
            {
                _connectionSuccessful = false;
                Trace.WriteLine("DEBUG: ConnectionSuccess.CheckAndClearConnectionSuccessful - Flag was TRUE, clearing it");
            }
            return result;
        }
    }
}
