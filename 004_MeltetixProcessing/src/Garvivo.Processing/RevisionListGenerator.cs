/*
 * Keeps one shared, newest-first list of revisions for each sphere and fills it through
 * asynchronous SphereHistoryOperations.GetRevisions calls. MoreResults pages backwards in blocks
 * below the oldest known revision. Refresh fetches revisions newer than the newest known one, but
 * only after the first page has arrived and at least 300 NetTime units have passed since the last
 * refresh. Callers get a generator from GetGenerator, read it with GetList and listen to
 * NewResults, which fires after each completed fetch.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Garvivo.CloudClient;

using Garvivo.Network;

namespace Garvivo.Processing
{
    public class RevisionListGenerator
    {
        /// <summary>
        /// Stays true until the first MoreResults response arrives, whether it succeeded or failed;
        /// while it is true, Refresh returns at once.
        /// </summary>
        public bool InitialSearch { get; private set; } = true;

        /// <summary>
        /// No shown code removes entries, so each sphere's generator and its revision list stay for
        /// the rest of the process.
        /// </summary>
        private static readonly Dictionary<string, RevisionListGenerator> Generators = new Dictionary<string, RevisionListGenerator>();
        private readonly string _sphereId;
        private double _lastRefreshTime;
        private bool _retrievingMoreResults;
        private bool _retrievingRefresh;
        /// <summary>
        /// Held in descending Index order: element 0 is the newest revision and the last element
        /// the oldest.
        /// </summary>
        private readonly List<RevisionListResponse.Revision> _revisions = new List<RevisionListResponse.Revision>();

        private RevisionListGenerator(string sphereId)
        {
            _sphereId = sphereId;
            _lastRefreshTime = NetTime.Now;
        }

        public static RevisionListGenerator GetGenerator(string sphereId)
        {
            if (!Generators.TryGetValue(sphereId, out RevisionListGenerator generator))
            {
                generator = new RevisionListGenerator(sphereId);
                Generators.Add(sphereId, generator);
            }
            // Every lookup, including the one that creates the generator, asks for a refresh; the
            // guards inside Refresh decide whether a request is actually sent.
            generator.Refresh();
            return generator;
        }

        public event EventHandler<EventArgs> NewResults;

        /// <summary>
        /// With more than limit revisions the first limit are returned; otherwise a copy of
        /// everything is returned, and a shortfall also starts a background page fetch whose
        /// results arrive later through NewResults.
        /// </summary>
        public List<RevisionListResponse.Revision> GetList(int limit)
        {
            if (_revisions.Count > limit)
                return _revisions.GetRange(0, limit);

            else
            {
                if (_revisions.Count < limit)
                    MoreResults();

                return new List<RevisionListResponse.Revision>(_revisions);
            }
        }

        private void Refresh()
        {
            // Besides the 300-unit throttle, this waits for the first page, so a refresh never
            // races the initial load.
            if (InitialSearch || NetTime.Now - _lastRefreshTime < 300) return;
            if (_retrievingRefresh) return;

            _retrievingRefresh = true;
            _lastRefreshTime = NetTime.Now;

            long? startIndex;
            if (_revisions.Count == 0) startIndex = null;
            else startIndex = (long)_revisions[0].Index + 1;

            SphereHistoryOperations.GetRevisions(_sphereId, startIndex, (code, data) =>
            {
                // Cleared before the status check so a failed request does not block later
                // refreshes.
                _retrievingRefresh = false;
                if (code != HttpStatusCode.OK) return;

                var revisionResponse = (RevisionListResponse)data;
                if (revisionResponse.Revisions.Count == 0) return;

                // The response is reversed into the list's descending order.
                revisionResponse.Revisions.Reverse();

                if (_revisions.Count > 0)
                {
                    var insertIndex = 0;
                    foreach (var revision in revisionResponse.Revisions)
                    {
                        // Each new revision is inserted just above the old newest entry until a
                        // revision older than that entry appears; for example, with the list head
                        // at 40 and a reversed response of 42, 41, the list starts 42, 41, 40.
                        if (revision.Index < _revisions[insertIndex].Index) break;
                        _revisions.Insert(insertIndex, revision);
                        insertIndex++;
                    }
                }
                else
                    _revisions.AddRange(revisionResponse.Revisions);

                NewResults?.Invoke(this, EventArgs.Empty);
            });
        }

        private void MoreResults()
        {
            // An empty list after the first search means the sphere has no history; a last Index
            // of 1 means the oldest revision is already loaded.
            if (!InitialSearch && _revisions.Count == 0) return;
            if (_revisions.Count > 0 && _revisions[_revisions.Count - 1].Index == 1) return;
            if (_retrievingMoreResults) return;

            _retrievingMoreResults = true;
            
            long? startIndex;
            if (_revisions.Count == 0) startIndex = null;
            else
            {
                // A 100-revision window below the oldest entry, clamped at 1; with the oldest at
                // 250 the request starts at 150, and with the oldest at 60 it starts at 1.
                startIndex = (long)_revisions[_revisions.Count - 1].Index - 100;
                if (startIndex < 1) startIndex = 1;
            }

            SphereHistoryOperations.GetRevisions(_sphereId, startIndex, (code, data) =>
            {
                // Cleared even on failure, and NewResults is still raised so listeners do not wait
                // forever.
                InitialSearch = false;

                if (code != HttpStatusCode.OK)
                {
                    _retrievingMoreResults = false;
                    NewResults?.Invoke(this, EventArgs.Empty);
                    return;
                }

                _retrievingMoreResults = false;

                var revisionResponse = (RevisionListResponse)data;
                if (revisionResponse.Revisions.Count != 0)
                {
                    revisionResponse.Revisions.Reverse();
                    // If the batch may reach the current oldest entry, only revisions strictly
                    // older than the running last element are appended, which drops duplicates.
                    if (_revisions.Count > 0 &&
                        _revisions[_revisions.Count - 1].Index < (ulong)((long)revisionResponse.Revisions[0].Index +
                                                                        revisionResponse.Revisions.Count))
                    {
                        foreach (var revision in revisionResponse.Revisions)
                        {
                            if (revision.Index < _revisions[_revisions.Count - 1].Index)
                                _revisions.Add(revision);
                        }
                    }
                    else
                        _revisions.AddRange(revisionResponse.Revisions);
                }

                NewResults?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
