/*
 * Holds loaded spheres keyed by metadata ID and keeps a static registry, Sets, listing every set
 * that currently has at least one sphere. Add registers the set on its first sphere, while Remove
 * and Clear unregister it when it becomes empty. FreeId finds an ID string not yet used as a key.
 */
using System.Collections;
using System.Globalization;
using Garvivo.CloudClient;

namespace Garvivo.Processing;

public class SphereSet : IEnumerable<KeyValuePair<string, LoadedSphere>> {
    private readonly Dictionary<string, LoadedSphere> _set = new();
    internal Dictionary<string, CompletionCallback> SphereLoadCallbacks = new();

    private static readonly List<SphereSet> SetList = [];
    public static IEnumerable<SphereSet> Sets => SetList;

    /// <summary>
    /// The indexer throws KeyNotFoundException for an unknown ID, so check ContainsKey first.
    /// </summary>
    public LoadedSphere this[string id] => _set[id];
    public int Count => _set.Count;

    public IEnumerator<KeyValuePair<string, LoadedSphere>> GetEnumerator() {
        return _set.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
        return _set.GetEnumerator();
    }

    public void Add(LoadedSphere sphere) {
        // Registration happens before the insert. A duplicate ID makes Dictionary.Add throw, but
        // it cannot occur while the set is empty.
        if (_set.Count == 0) {
            SetList.Add(this);
        }

        _set.Add(sphere.Metadata.Id, sphere);
    }

    public void Remove(string id) {
        _set.Remove(id);
        if (_set.Count == 0) {
            SetList.Remove(this);
        }
    }

    public void Clear() {
        // The count is saved before clearing so an already empty set is not removed from the
        // registry again.
        var count = _set.Count;
        _set.Clear();
        if (count != 0) {
            SetList.Remove(this);
        }
    }

    public bool ContainsKey(string id) {
        return _set.ContainsKey(id);
    }

    /// <summary>
    ///     Returns a random ID not in this set
    /// </summary>
    /// <returns></returns>
    public string FreeId() {
        var rng = new Random();
        long id = 0;

        // "0" is tried first and returned if it is free. After that, each attempt is a random
        // signed 64-bit value, which may be negative, such as "-4821".
        while (ContainsKey(id.ToString(CultureInfo.InvariantCulture))) {
            var buffer = new byte[8];
            rng.NextBytes(buffer);
            id = BitConverter.ToInt64(buffer, 0);
        }

        return id.ToString(CultureInfo.InvariantCulture);
    }
}
