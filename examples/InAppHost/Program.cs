using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Headless;
using Garvivo.Processing;

namespace Garvivo.InAppHost;

/// <summary>
/// The host's part of embedding <see cref="InAppEngine"/>, and no more: an update loop that runs
/// queued work, the processing layer started on it, one local sphere opened, and the engine
/// constructed with the current-sphere getter and that dispatcher (every optional hook left null).
/// </summary>
public sealed class Host
{
    private readonly ConcurrentQueue<Action> _queue = new();
    private volatile LoadedSphere _current;

    public InAppEngine Engine { get; }

    public Host(string cacheDir)
    {
        // The update loop: each frame runs the work queued for this thread.
        new Thread(() =>
        {
            while (true)
            {
                while (_queue.TryDequeue(out var work))
                {
                    try { work(); }
                    catch (Exception e) { Console.Error.WriteLine("update: " + e); }
                }
                Thread.Sleep(16);
            }
        }) { IsBackground = true, Name = "update" }.Start();

        // The processing layer, as HeadlessEngine starts it.
        ProtoMessageManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
        CloudSerializationManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
        MetadataManager.Initialize(Invoke, e => Console.Error.WriteLine("CRASH: " + e), cacheDir);
        MetadataManager.InitializeWasmDefaults();
        var metaDir = Path.Combine(cacheDir, "meta", "default");
        Directory.CreateDirectory(metaDir);

        // Create a local sphere and open it, on the update thread.
        var opened = new TaskCompletionSource<LoadedSphere>();
        Invoke(() =>
        {
            MetadataManager.SwitchMetadataPath("app", "default", metaDir);
            var id = SphereMetadataOperations.Create("InAppHost example", false, 0, null);
            LoadedSphere.LoadOrGet(id, null, true, (code, data) =>
            {
                if (code == HttpStatusCode.OK && data is LoadedSphere sphere) opened.TrySetResult(sphere);
                else opened.TrySetException(new InvalidOperationException("open failed: " + code));
            });
        });
        _current = opened.Task.Result;

        Engine = new InAppEngine(() => _current, Invoke);
    }

    private void Invoke(Action work) => _queue.Enqueue(work);
}

public static class Program
{
    public static async Task Main()
    {
        var cache = Path.Combine(Path.GetTempPath(), "garvivo-inapphost-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        var host = new Host(cache);
        GarvivoBridge.Instance.Init(host.Engine);

        async Task<JsonElement> Call(string cmd, object args = null)
        {
            var reply = await GarvivoBridge.Instance.Call(cmd, args);
            Console.WriteLine(cmd + " -> " + reply);
            return JsonDocument.Parse(reply).RootElement;
        }

        var a = (await Call("add_meltetix", new { text = "Water the seedlings" })).GetProperty("result").GetProperty("meltetixId").GetString();
        var b = (await Call("add_meltetix", new { text = "Plant out in May" })).GetProperty("result").GetProperty("meltetixId").GetString();
        await Call("connect", new { fromId = a, toId = b, relationship = "leads to" });
        await Call("navigate_to", new { nodeId = a });

        var snapshot = (await GarvivoBridge.Instance.Call("snapshot")).ToString();
        Console.WriteLine("snapshot:");
        Console.WriteLine(JsonSerializer.Serialize(JsonDocument.Parse(snapshot).RootElement.GetProperty("result"), new JsonSerializerOptions { WriteIndented = true }));
        host.Engine.Dispose();
    }
}
