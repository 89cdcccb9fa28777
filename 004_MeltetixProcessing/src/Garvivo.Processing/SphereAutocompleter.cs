/*
 * Turns a typed prefix into an ordered list of sphere ids whose names start with that prefix.
 * Results come either from a per-prefix cache or from an asynchronous UserHelper.AutoComplete
 * request, whose callback drops replies that newer typing has made stale. GenerateSpheres then
 * fetches metadata for each candidate and builds Spheres in the candidate order. Candidates whose
 * names do not match are pruned from the cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Garvivo.CloudClient;

namespace Garvivo.Processing
{
    public class SphereAutocompleter
    {
        public string Prefix { get; private set; } = "";
        public IEnumerable<string> Spheres => _spheres;

        private string _lastRequest;
        private List<string> _sphereIDs;
        private List<string> _spheres;

        /// <summary>
        /// Keyed by upper-cased prefix; a stored list is the same object as _sphereIDs, so pruning
        /// in GenerateSpheres also changes the cached entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _cache = new Dictionary<string, List<string>>();

        public void AutoComplete(string newPrefix)
        {
            // Upper-casing makes typing in different case hit the same cache keys.
            newPrefix = newPrefix.ToUpperInvariant();

            if (newPrefix == Prefix) return;
            if (string.IsNullOrEmpty(newPrefix))
            {
                _spheres = null;
                Prefix = "";
                _lastRequest = null;
                _sphereIDs = null;
                return;
            }

            // Searches from the full prefix down to a single character for the longest cached
            // prefix.
            for (var i = newPrefix.Length; i > 0; i--)
            {
                var subPrefix = newPrefix.Substring(0, i);
                if (_cache.TryGetValue(subPrefix, out var cachedValue))
                {
                    // A cached list for a shorter prefix is not reused if it holds exactly 10 ids;
                    // the search stops and a server request is sent.
                    if (i != newPrefix.Length && cachedValue.Count == 10) break;

                    Prefix = newPrefix;
                    _lastRequest = newPrefix;

                    if (i == newPrefix.Length)
                        _sphereIDs = cachedValue;
                    else
                    {
                        // The shorter prefix's list is copied before caching it under the new
                        // prefix, so pruning for the longer prefix leaves the shorter entry
                        // intact.
                        _sphereIDs = new List<string>(cachedValue);
                        _cache.Add(Prefix, _sphereIDs);
                    }
                    GenerateSpheres();
                    return;
                }
            }

            _lastRequest = newPrefix;
            UserHelper.AutoComplete(newPrefix, (code, data) =>
            {
                // Drops the reply if input was cleared, if the latest request no longer extends
                // this prefix, or if this prefix is already shown.
                if (_lastRequest is null || !_lastRequest.StartsWith(newPrefix, StringComparison.OrdinalIgnoreCase)) return;
                if (Prefix == newPrefix) return;
                // Also drops it if a longer prefix that still matches the latest request is
                // already shown.
                if (Prefix != null && Prefix.Length > newPrefix.Length &&
                    _lastRequest.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return;
                if (code != HttpStatusCode.OK) return;

                Prefix = newPrefix;
                var searchResults = (SearchResults)data;
                _sphereIDs = new List<string>();
                if (searchResults.Results != null)
                {
                    foreach (var result in searchResults.Results)
                        _sphereIDs.Add(MetadataManager.GetSphereIdFromCloudId(result));
                }

                // Removing first lets a fresh server result replace an older cached list without
                // Add throwing on a duplicate key.
                _cache.Remove(Prefix);
                _cache.Add(Prefix, _sphereIDs);

                GenerateSpheres();
            });
        }

        public void Clear()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Each metadata reply lands independently and in any order; _spheres starts empty and
        /// fills as matching replies arrive.
        /// </summary>
        private void GenerateSpheres()
        {
            _spheres = new List<string>();
            foreach (var sphereId in _sphereIDs)
            {
                MetadataManager.RetrieveMetadata(sphereId, null, (metadataCode, metadataData) =>
                {
                    // ReSharper disable once AccessToModifiedClosure
                    if (_spheres == null) return;
                    // Replies with a non-OK status add nothing, so that id never appears in
                    // Spheres.
                    if (metadataCode != HttpStatusCode.OK)
                    {
                        if (metadataCode == HttpStatusCode.Unauthorized)
                        {
                            // not likely we will ever be accessing these...
                            return;
                        }
                    }
                    else
                    {
                        var metadata = (MetadataManager.SphereMetadata)metadataData;
                        // A reply for an id no longer among the candidates, for example after a
                        // new prefix, is ignored.
                        if (!_sphereIDs.Contains(metadata.Id)) return;
                        // Non-matching names are removed from the candidates and from the cache
                        // entry that shares the list.
                        if (metadata.Name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            // The insert position is the number of earlier candidates already
                            // present; with candidates A, B, C and Spheres holding only C, B goes
                            // in at 0, giving B, C.
                            var insertIndex = 0;
                            for (var i = 0; i < _sphereIDs.Count; i++)
                            {
                                if (_sphereIDs[i] == metadata.Id)
                                {
                                    _spheres.Insert(insertIndex, metadata.Id);
                                    return;
                                }
                                if (_spheres.Count > insertIndex && _spheres[insertIndex] == _sphereIDs[i])
                                    insertIndex++;
                            }
                        }
                        else
                            _sphereIDs.Remove(metadata.Id);
                    }
                }, false, false);
            }
        }
    }
}
