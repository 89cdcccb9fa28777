namespace Garvivo.Processing;

/// <summary>
/// Holds unused spheres newest first; beyond Limit, the oldest unprotected ones are removed.
/// </summary>
public class UnusedSphereManager {
    public readonly int Limit;

    public UnusedSphereManager(int limit) {
        Limit = limit;
    }

    public int Count => _unusedSphereList.Count;

    private readonly LinkedList<LoadedSphere> _unusedSphereList = new();
    private readonly HashSet<LoadedSphere> _protected = [];

    /// <summary>
    ///     Add a sphere to the front of the list and make sure the count is within the limit
    /// </summary>
    /// <param name="sphere"></param>
    public void Add(LoadedSphere sphere) {
        sphere.Removed += HandleRemoved;
        // Updates are switched off while the sphere sits here; Remove turns them back on.
        sphere.AutomaticUpdates = false;
        _unusedSphereList.AddFirst(sphere);
        Trim();
    }

    public void Protect(IEnumerable<LoadedSphere> spheres) {
        foreach (var sphere in spheres) {
            _protected.Add(sphere);
        }
    }

    /// <summary>
    /// Protection is cleared all at once and a trim follows, since protected spheres may have held
    /// Count above Limit.
    /// </summary>
    public void Unprotect() {
        if (_protected.Count == 0) return;
        _protected.Clear();
        Trim();
    }

    // Make sure that the count of list items is within the limit
    // Unload unprotected items off the end of the list
    private void Trim() {
        // With Limit 0, every unprotected sphere is removed as soon as it is added.
        while (_unusedSphereList.Count > Limit) {
            // Look for the oldest unprotected sphere.
            var node = _unusedSphereList.Last;
            while (node != null && _protected.Contains(node.Value)) {
                // Sphere is protected. Try the previous one.
                node = node.Previous;
            }

            if (node == null) {
                // Nothing left that can be unloaded.
                return;
            }

            var sphere = node.Value;
            _unusedSphereList.Remove(node);
            // Unsubscribe first so sphere.Remove does not call HandleRemoved for a node already
            // taken out.
            sphere.Removed -= HandleRemoved;
            sphere.Remove();
        }
    }


    public void Remove(LoadedSphere sphere) {
        sphere.Removed -= HandleRemoved;
        sphere.AutomaticUpdates = true;
        _unusedSphereList.Remove(sphere);
    }

    private void HandleRemoved(object sender, SphereRemoveEventArgs e) {
        _unusedSphereList.Remove((LoadedSphere)sender);
    }
}
