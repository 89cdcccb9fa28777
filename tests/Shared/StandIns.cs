using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

namespace Garvivo.Tests;

// Stand-ins and programs as processes of their own on 127.0.0.1, built by the test project's references.
public static class StandIns
{
    /// <summary>
    /// DLL paths come from the test assembly's metadata, keyed by name; First throws when the key
    /// is missing.
    /// </summary>
    public static string Dll(string key) => typeof(StandIns).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;

    // A stand-in web server on a free port; answers the process and its URL ("http://127.0.0.1:port/").
    public static (Process server, string url) Web(string dllKey)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return (Start(port, null, Dll(dllKey), "--urls", "http://127.0.0.1:" + port), "http://127.0.0.1:" + port + "/");
    }

    // "dotnet args", its output read (into log when given), once it listens on the port.
    public static Process Start(int port, ConcurrentQueue<string> log, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        var server = Process.Start(psi);
        server.OutputDataReceived += (_, e) => { if (e.Data != null) log?.Enqueue(e.Data); };
        server.BeginOutputReadLine();
        // Stderr is read too, so a full pipe never blocks the process; its lines are dropped.
        server.BeginErrorReadLine();
        for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
        {
            // The connection succeeds once the server listens, and the probe closes straight away.
            try { using var probe = new TcpClient("127.0.0.1", port); return server; }
            catch (SocketException) when (DateTime.UtcNow < until && !server.HasExited) { }
        }
    }

    public static void End(this Process process)
    {
        // The whole tree is killed because dotnet may start child processes; errors such as an
        // already-exited process are ignored.
        try { process.Kill(entireProcessTree: true); process.WaitForExit(10000); } catch { }
    }
}
