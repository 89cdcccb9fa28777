/*
 * Exercises sphere loading, saving and metadata against the static MetadataManager. Started sets
 * everything up once for the whole class: the protobuf models, one background pump thread that
 * acts as the main thread, and MetadataManager on a temporary cache folder. Each test runs its
 * calls on the pump through OnPump, or through Await for operations that report by completion
 * callback. Errors from the pump land in _crash.
 */
using System.Collections.Concurrent;
using System.Net;
using Garvivo.CloudClient;
using Garvivo.Concepts;
using Garvivo.Processing;
using Xunit;

namespace Garvivo.Processing.Tests;

// MetadataManager is static: the tests share one pump thread and one cache folder, as the program does.
public class ProcessingTests
{
    private static readonly BlockingCollection<Action> Pump = new();
    private static readonly string CacheDir = Path.Combine(Path.GetTempPath(), "garvivo-processing-tests-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
    private static readonly string MetaDir = Path.Combine(CacheDir, "meta", "default");
    /// <summary>
    /// Holds the last exception from a pump action or from MetadataManager's error callback; the
    /// sphere round-trip test asserts that it is still null.
    /// </summary>
    private static Exception _crash;

    /// <summary>
    /// Lazy runs this once, however many instances are built; xUnit creates one per test, and the
    /// constructor touches Value.
    /// </summary>
    private static readonly Lazy<bool> Started = new(() =>
    {
        // As HeadlessEngine: protobuf models, a main-thread pump, MetadataManager on the cache folder, then the user's metadata.
        ProtoMessageManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
        CloudSerializationManager.SetTypeModel(ProtoBuf.Meta.RuntimeTypeModel.Default);
        new Thread(() => { foreach (var a in Pump.GetConsumingEnumerable()) { try { a(); } catch (Exception e) { _crash = e; } } }) { IsBackground = true }.Start();
        Directory.CreateDirectory(MetaDir);
        MetadataManager.Initialize(a => Pump.Add(a), ex => _crash = ex, CacheDir);
        MetadataManager.InitializeWasmDefaults();
        // The switch to MetaDir runs on the pump, as every MetadataManager call here does.
        OnPump(() => MetadataManager.SwitchMetadataPath("app", "default", MetaDir));
        return true;
    });

    public ProcessingTests() => _ = Started.Value;

    private static T OnPump<T>(Func<T> f)
    {
        var tcs = new TaskCompletionSource<T>();
        Pump.Add(() => { try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); } });
        // Waits up to 30 seconds; an exception thrown by f comes back out of Result wrapped in an
        // AggregateException.
        return tcs.Task.Wait(30000) ? tcs.Task.Result : throw new TimeoutException();
    }

    private static void OnPump(Action a) => OnPump<object>(() => { a(); return null; });

    // Runs a callback-style operation on the pump and waits for its completion callback.
    private static (HttpStatusCode code, object data) Await(Action<CompletionCallback> start)
    {
        var tcs = new TaskCompletionSource<(HttpStatusCode, object)>();
        // Only the start of the operation happens on the pump; the callback may fire later, and
        // TrySetResult makes a second call harmless.
        OnPump(() => start((code, data) => tcs.TrySetResult((code, data))));
        return tcs.Task.Wait(30000) ? tcs.Task.Result : throw new TimeoutException();
    }

    [Fact]
    public void LocalSphere_WithMeltetix_SavesToCacheAndLoadsBack()
    {
        // Creates the metadata entry of a local sphere named "Plans" and answers its id.
        string id = OnPump(() => SphereMetadataOperations.Create("Plans", false, 0, null));
        var (code, data) = Await(cb => LoadedSphere.LoadOrGet(id, null, true, cb));
        Assert.Equal(HttpStatusCode.OK, code);
        var sphere = (LoadedSphere)data;

        Guid meltetixId = OnPump(() =>
        {
            var meltetix = Meltetix.Create(new MeltetixGroup(sphere.Thoughts.CurrentArrangement));
            meltetix.Text = "Buy seeds";
            // The edit is closed with EndTransaction before Save is called.
            sphere.EndTransaction();
            return meltetix.Guid;
        });
        var (saveCode, _) = Await(cb => sphere.Save(cb));
        Assert.Equal(HttpStatusCode.OK, saveCode);

        // Removing the loaded sphere makes the next LoadOrGet read it back from the cache instead
        // of answering the same object, which NotSame checks.
        OnPump(() => sphere.Remove());
        var (reloadCode, reloaded) = Await(cb => LoadedSphere.LoadOrGet(id, null, true, cb));
        Assert.Equal(HttpStatusCode.OK, reloadCode);
        Assert.NotSame(sphere, reloaded);
        string text = OnPump(() => ((LoadedSphere)reloaded).Thoughts.Thorts.Find(t => t.Guid == meltetixId)?.Text);
        Assert.Equal("Buy seeds", text);
        Assert.Null(_crash);
    }

    [Fact]
    public void Copy_OfASphereThatCannotLoad_AnswersItsCode()
    {
        // A random id has no sphere behind it, so the copy answers a non-OK code and no data.
        var (code, data) = Await(cb => LoadedSphere.Copy("Copy", Guid.NewGuid().ToString(), cb));
        Assert.NotEqual(HttpStatusCode.OK, code);
        Assert.Null(data);
    }

    [Fact]
    public void LocalSphereNames_SurviveMetadataReload()
    {
        string first = OnPump(() => SphereMetadataOperations.Create("First", false, 0, null));
        string second = OnPump(() => SphereMetadataOperations.Create("Second", false, 0, null));

        // Saves the metadata file and loads it back from the cache folder.
        OnPump(() => MetadataManager.SwitchMetadataPath("app", "default", MetaDir));

        Assert.Equal("First", OnPump(() => MetadataManager.Get(first).Name));
        Assert.Equal("Second", OnPump(() => MetadataManager.Get(second).Name));
        // "default" is the user id that was passed to SwitchMetadataPath.
        Assert.Equal("default", OnPump(() => MetadataManager.UserInfo.Id));
    }

    [Fact]
    public void MetadataState_SavedAndReloaded_KeepsSphereOrderNamesAndOverlays()
    {
        // This state is serialized and read back directly, without the pump or the cache folder.
        var state = new MetadataState("user", true);
        state.Spheres.Add(7, new Sphere { Id = 7, Name = "Seven" });
        state.Spheres.Add(3, new Sphere { Id = 3, Name = "Three" });
        // The order stays as given, 7 before 3, and is not sorted by id.
        state.SphereOrderIDs.AddRange(new long[] { 7, 3 });
        state.NameOverlay.Add("local", new NameChange { NewName = "Renamed", ChangeTime = 5 });
        state.LinkAddOverlay.Add("local", new ListString(new[] { "a", "b" }));
        state.ArchiveOverlay.Add("local", new KeyValuePair<bool, long>(true, 9));

        var stream = new MemoryStream();
        CloudSerializationManager.Serialize(stream, state);
        stream.Position = 0;
        var loaded = CloudSerializationManager.Deserialize<MetadataState>(stream);
        // LockThread is called on the loaded copy before any of it is read.
        loaded.LockThread();

        Assert.Equal(new long[] { 7, 3 }, loaded.SphereOrderIDs);
        Assert.Equal(new[] { "Seven", "Three" }, loaded.SphereOrderIDs.Select(o => loaded.Spheres[o].Name));
        Assert.Equal("user", loaded.Info.Id);
        Assert.Equal("Renamed", loaded.NameOverlay["local"].NewName);
        Assert.Equal(new[] { "a", "b" }, loaded.LinkAddOverlay["local"]);
        Assert.Equal(new KeyValuePair<bool, long>(true, 9), loaded.ArchiveOverlay["local"]);
    }
}
