/*
 * Builds ordered sphere ID lists for six kinds (main, archived, favorited, public, extended and
 * search) by pairing the local sphere cache with per-kind remote ID lists kept in RemoteLists.
 * RegenerateRemoteLists rebuilds those remote lists from MetadataManager.SphereOrderIDs and from
 * two cached cloud ID lists, one for the extended list and one for search results. SetSearch and
 * SetExtended reset paging state before regenerating. When RemoteResultsDepleted reports the
 * extended or search list used up, MoreExtendedResults or MoreSearchResults requests the next
 * page, fetches any missing metadata and raises an event. A Guid captured per request makes
 * callbacks from a replaced list or search do nothing.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Garvivo.Concepts;
using Garvivo.CloudClient;

namespace Garvivo.Processing
{
    public class SphereListGenerator : BaseListGenerator
    {
        public SphereListGenerator()
        {
            // All six keys must exist here, because RegenerateRemoteLists indexes every one of
            // them and would throw KeyNotFoundException for a missing key.
            RemoteLists["main"] = new List<string>();
            RemoteLists["archived"] = new List<string>();
            RemoteLists["favorited"] = new List<string>();
            RemoteLists["public"] = new List<string>();
            RemoteLists["extended"] = new List<string>();
            RemoteLists["search"] = new List<string>();
        }

        public bool CanExtend
        {
            get
            {
                // True while the metadata manager still holds a non-empty cursor for further
                // sphere order IDs.
                return !string.IsNullOrEmpty(MetadataManager.SphereOrderIDsCursor);
            }
        }

        public bool RetrievingMoreExtendedResults
        {
            get
            {
                // Stays true while a page request is in flight or any metadata fetch for either
                // list is still outstanding.
                return _retrievingMoreExtendedResults ||
                    _retrievingMoreSearchResults ||
                    _retrievingExtendedListMetadataOps != 0 ||
                    _retrievingSearchResultMetadataOps != 0;
            }
        }

        /// <summary>
        /// Each of these events is raised once when a page arrives, and again when the last
        /// metadata fetch started for that page completes.
        /// </summary>
        public event EventHandler<EventArgs> NewSearchResults;
        public event EventHandler<EventArgs> NewExtendedResults;

        // operations
        //
        public void SetMainSearch(string query)
        {
            SetSearch("main", query);
        }

        public void SetArchivedSearch(string query)
        {
            SetSearch("archived", query);
        }

        public void SetFavoriteSearch(string query)
        {
            SetSearch("favorited", query);
        }

        public void SetPublicSearch(string query)
        {
            SetSearch("public", query);
        }

        public void ExtendMainList()
        {
            SetExtended("main");
        }

        public void ExtendArchivedList()
        {
            SetExtended("archived");
        }

        public void ExtendFavoritedList()
        {
            SetExtended("favorited");
        }

        public void ExtendPublicList()
        {
            SetExtended("public");
        }

        // getters
        //
        public IEnumerable<string> GetMainList()
        {
            // The main, archived and favorited lists combine the local sphere cache with their
            // remote lists, capped at 40 entries.
            return GenerateList("main", MetadataManager.CacheManager.GetLocalSphereList(), 40);
        }

        public IEnumerable<string> GetArchivedList()
        {
            return GenerateList("archived", MetadataManager.CacheManager.GetLocalSphereList(), 40);
        }

        public IEnumerable<string> GetPublicList()
        {
            // The empty local list means public entries come only from RemoteLists["public"].
            return GenerateList("public", new string[0], 40);
        }

        public IEnumerable<string> GetFavoritedList()
        {
            return GenerateList("favorited", MetadataManager.CacheManager.GetLocalSphereList(), 40);
        }

        public IEnumerable<string> GetExtendedList(int limit)
        {
            // An extended public list has no local part; every other base type also draws on the
            // local cache.
            return GenerateList("extended",
                _extendedBaseType == "public" ?
                    new string[0] :
                    MetadataManager.CacheManager.GetLocalSphereList(),
                limit);
        }

        public IEnumerable<string> GetSearchResults(int limit)
        {
            return GenerateList("search",
                CurrentSearchBaseType == "public" ?
                    new string[0] :
                    MetadataManager.CacheManager.GetLocalSphereList(),
                limit);
        }

        internal void RegenerateRemoteLists()
        {
            // All six lists are emptied first, so each entry that follows comes from the current
            // IDs and overlays.
            RemoteLists["main"].Clear();
            RemoteLists["archived"].Clear();
            RemoteLists["favorited"].Clear();
            RemoteLists["public"].Clear();
            RemoteLists["extended"].Clear();
            RemoteLists["search"].Clear();

            foreach (long cloudId in MetadataManager.SphereOrderIDs)
            {
                string id = MetadataManager.GetSphereIdFromCloudId(cloudId);
                
                // IDs with no cloud record, or marked in the delete overlay, are left out of every
                // list.
                if (MetadataManager.GetInternal(id).CloudSphere == null || MetadataManager.DeleteOverlay.ContainsKey(id))
                    continue;

                // Archived spheres go only to the archived list; every other sphere goes to main,
                // and favorites are added to favorited as well.
                if (MetadataManager.Get(id).Archived)
                    RemoteLists["archived"].Add(id);
                else
                {
                    RemoteLists["main"].Add(id);

                    if (MetadataManager.Get(id).Favorite)
                        RemoteLists["favorited"].Add(id);
                }
            }

            
            foreach (long cloudId in _remoteExtendedListCloudIDs)
            {
                string id = MetadataManager.GetSphereIdFromCloudId(cloudId);
               
                // Unlike the loop over order IDs, this loop also applies ValidityCheck with local
                // set to false, so entries must have metadata and match the extended base type.
                if (MetadataManager.GetInternal(id).CloudSphere == null ||
                    MetadataManager.DeleteOverlay.ContainsKey(id) ||
                    !ValidityCheck("extended", false, id))
                {
                    continue;
                }

                RemoteLists["extended"].Add(id);
            }
            
            foreach (long cloudId in _remoteSearchResultsCloudIDs)
            {
                string id = MetadataManager.GetSphereIdFromCloudId(cloudId);
                
                if (MetadataManager.GetInternal(id).CloudSphere == null ||
                    MetadataManager.DeleteOverlay.ContainsKey(id) ||
                    !ValidityCheck("search", false, id))
                {
                    continue;
                }

                RemoteLists["search"].Add(id);
            }
        }

        // Internal implementations
        // 

        private string _extendedBaseType;
        /// <summary>
        /// True from SetSearch until the first server response. While it is set, the search ID list
        /// holds the seeded local order IDs, and that response replaces them.
        /// </summary>
        private bool _initialSearchResultsRetrieval;
        /// <summary>
        /// True when the manager had no cursor at search start, meaning every order ID was already
        /// local; this lets the first request ask for full-text results.
        /// </summary>
        private bool _searchCompletedLocally;

        // cache of extended list cloud ids
        //
        private Guid _currentExtendedListGuid = Guid.NewGuid();
        /// <summary>
        /// A new Guid replaces this one on each base-type change, so callbacks from an earlier
        /// extension see a mismatch and return early.
        /// </summary>
        private List<long> _remoteExtendedListCloudIDs = new List<long>();
        private string _remoteExtendedListCursor;

        // cache of search result cloud ids
        //
        private List<long> _remoteSearchResultsCloudIDs = new List<long>();       
        private string _remoteSearchResultsCursor;
        /// <summary>
        /// Starts true but is cleared by each SetSearch. Once a full-text response arrives, or a
        /// public search runs out of cursor, paging stops when no cursor is left.
        /// </summary>
        private bool _retrievedFullTextSearchResults = true;

        private bool _retrievingMoreExtendedResults;
        private bool _retrievingMoreSearchResults;

        /// <summary>
        /// These counters track metadata fetches still pending; while either is non-zero, the
        /// matching More* method returns without making a request.
        /// </summary>
        private int _retrievingExtendedListMetadataOps;
        private int _retrievingSearchResultMetadataOps;

        protected override void SetSearch(string type, string query)
        {
            // Resets every piece of search paging state, so nothing from an earlier query carries
            // over.
            base.SetSearch(type, query);

            _initialSearchResultsRetrieval = true;
            _retrievedFullTextSearchResults = false;
            _remoteSearchResultsCursor = null;
            _retrievingMoreSearchResults = false;
            _retrievingSearchResultMetadataOps = 0;

            // For non-public searches the local order IDs seed the results, so matches can show
            // before the server replies; a public search starts empty.
            if (type != "public")
                _remoteSearchResultsCloudIDs = new List<long>(MetadataManager.SphereOrderIDs);
            else
                _remoteSearchResultsCloudIDs = new List<long>();

            _searchCompletedLocally = (MetadataManager.SphereOrderIDsCursor == null);

            RegenerateRemoteLists();
        }

        private void SetExtended(string type)
        {
            // Asking again for the same base type is a no-op, which keeps the pages already
            // gathered.
            if (_extendedBaseType == type)
                return;

            _currentExtendedListGuid = Guid.NewGuid();
            _extendedBaseType = type;

            if (_extendedBaseType != "public")
            {
                // Copies the manager's order IDs and cursor, so paging continues from where the
                // manager's own list stopped.
                _remoteExtendedListCloudIDs = new List<long>(MetadataManager.SphereOrderIDs);
                _remoteExtendedListCursor = MetadataManager.SphereOrderIDsCursor;
            }
            else
            {
                // A public extension starts empty with no cursor. Clearing the flag lets
                // MoreExtendedResults make one first request without a cursor.
                _remoteExtendedListCloudIDs = new List<long>();
                _remoteExtendedListCursor = null;
                _retrievedInitialPublicResults = false;
            }

            _retrievingMoreExtendedResults = false;
            _retrievingExtendedListMetadataOps = 0;

            RegenerateRemoteLists();
        }

        protected override bool ValidityCheck(string type, bool local, string item)
        {
            // Items without metadata always fail. Items with SharedWithUs == 1 fail for main,
            // archived and favorited, and for search while the initial retrieval is pending or the
            // check is local. The public and extended types skip this shared-item test here.
            if (!MetadataManager.Has(item) ||
                (MetadataManager.Get(item).SharedWithUs == 1 &&
                type != "public" &&
                type != "extended" &&
                (type != "search" || _initialSearchResultsRetrieval || local)))
            {
                return false;
            }

            switch (type)
            {
                case "main":
                    if (MetadataManager.Get(item).Archived)
                        return false;
                    break;
                case "archived":
                    if (!MetadataManager.Get(item).Archived)
                        return false;
                    break;
                case "favorited":
                    if (!MetadataManager.Get(item).Favorite)
                        return false;
                    break;
                case "public":
                    if (!MetadataManager.Get(item).Public)
                        return false;
                    break;
                case "extended":
                    // Delegates to the base type, which applies the shared-item filter again. For
                    // example, with a main base type, an item with SharedWithUs == 1 fails on the
                    // recursive call.
                    return ValidityCheck(_extendedBaseType, local, item);
                case "search":
                    if (!_initialSearchResultsRetrieval && !local)
                        return ValidityCheck(CurrentSearchBaseType, local, item);
                    break;
            }

            return base.ValidityCheck(type, local, item);
        }

        /// <summary>
        /// Set after the first public page arrives, so an exhausted public cursor stops further
        /// requests.
        /// </summary>
        private bool _retrievedInitialPublicResults;
        private void MoreExtendedResults()
        {
            // No new page is requested while metadata fetches from the previous page are still
            // pending.
            if (_retrievingExtendedListMetadataOps != 0)
                return;

            if (string.IsNullOrEmpty(_remoteExtendedListCursor))
            {
                // With no cursor left, paging ends, except for the single cursorless first request
                // of a public extension.
                if (_retrievedInitialPublicResults || _extendedBaseType != "public")
                    return;
            }

            if (!_retrievingMoreExtendedResults)
            {
                _retrievingMoreExtendedResults = true;
                Guid runningExtendedListGuid = _currentExtendedListGuid;

                CompletionCallback cb =
                    (code, data) =>
                    {
                        // A stale callback returns before touching any state; SetExtended has
                        // already reset the in-flight flag for the new list.
                        if (runningExtendedListGuid != _currentExtendedListGuid)
                            return;

                        _retrievingMoreExtendedResults = false;

                        // On failure the in-flight flag is already cleared, so the next depletion
                        // can retry with the same cursor.
                        if (code != HttpStatusCode.OK)
                            return;

                        if (_extendedBaseType != "public")
                        {
                            SphereListExtension extension = (SphereListExtension)data;

                            if (extension.Results != null)
                                _remoteExtendedListCloudIDs.AddRange(extension.Results);

                            // An empty continue cursor is stored as null, which the checks at the
                            // top treat as no further pages.
                            _remoteExtendedListCursor = !string.IsNullOrEmpty(extension.ContinueCursor) ? extension.ContinueCursor : null;
                        }
                        else
                        {
                            SearchResults results = (SearchResults)data;

                            if (results.Results != null)
                                _remoteExtendedListCloudIDs.AddRange(results.Results);

                            _remoteExtendedListCursor = !string.IsNullOrEmpty(results.ContinueCursor) ? results.ContinueCursor : null;

                            _retrievedInitialPublicResults = true;
                        }

                        RegenerateRemoteLists();

                        foreach (long cloudId in _remoteExtendedListCloudIDs)
                        {
                            string id = MetadataManager.GetSphereIdFromCloudId(cloudId);

                            // Metadata is fetched only for IDs that are neither already listed nor
                            // known to the manager; each fetch bumps the counter.
                            if (RemoteLists["extended"].Contains(id) || MetadataManager.Has(id))
                                continue;

                            _retrievingExtendedListMetadataOps++;
                            MetadataManager.RetrieveMetadata(id, null, (code2, data2) =>
                            {
                                if (runningExtendedListGuid != _currentExtendedListGuid)
                                    return;

                                _retrievingExtendedListMetadataOps--;

                                // Only the last outstanding fetch regenerates and notifies, so a
                                // page of N missing items triggers one update rather than N.
                                if (_retrievingExtendedListMetadataOps == 0)
                                {
                                    RegenerateRemoteLists();
                                    NewExtendedResults?.Invoke(this, EventArgs.Empty);
                                }
                            }, false, false);
                        }

                        NewExtendedResults?.Invoke(this, EventArgs.Empty);
                    };

                // Private lists page through MetadataManager.Extend, while public spheres are
                // requested from UserHelper.PublicSpheres with an empty query.
                if (_extendedBaseType != "public")
                    MetadataManager.Extend(_remoteExtendedListCursor, cb);
                else
                    UserHelper.PublicSpheres("", _remoteExtendedListCursor, cb);
            }
        }

        private void MoreSearchResults()
        {
            if (_retrievingSearchResultMetadataOps != 0)
                return;

            // The cursor and full-text checks apply only after the initial retrieval; the first
            // request always goes out.
            if (!_initialSearchResultsRetrieval)
            {
                if (String.IsNullOrEmpty(_remoteSearchResultsCursor))
                {
                    if (_retrievedFullTextSearchResults)
                        return;
                }
            }

            if (!_retrievingMoreSearchResults)
            {
                _retrievingMoreSearchResults = true;

                // Full text is requested when no cursor remains and either the initial retrieval
                // is over or all IDs were local at search start. For example, a fresh search with
                // a null manager cursor asks for full text at once, while a fresh search with
                // cloud pages pending does not.
                bool retrieveFullText = ((!_initialSearchResultsRetrieval || _searchCompletedLocally) &&
                    string.IsNullOrEmpty(_remoteSearchResultsCursor));

                Guid runningSearchGuid = CurrentSearchGuid;
                CompletionCallback cb =
                    (code, data) =>
                    {
                        if (runningSearchGuid != CurrentSearchGuid)
                            return;

                        _retrievingMoreSearchResults = false;

                        if (code != HttpStatusCode.OK)
                            return;

                        SearchResults results = (SearchResults)data;

                        if (_initialSearchResultsRetrieval)
                        {
                            // The first response discards the seeded local IDs, so server results
                            // replace them.
                            _remoteSearchResultsCloudIDs.Clear();
                            _initialSearchResultsRetrieval = false;
                        }

                        if (retrieveFullText)
                            _retrievedFullTextSearchResults = true;

                        if (results.Results != null)
                            _remoteSearchResultsCloudIDs.AddRange(results.Results);

                        _remoteSearchResultsCursor = !string.IsNullOrEmpty(results.ContinueCursor) ? results.ContinueCursor : null;

                        // A public search has no separate full-text phase, so an exhausted cursor
                        // ends its paging.
                        if (_remoteSearchResultsCursor == null && CurrentSearchBaseType == "public")
                            _retrievedFullTextSearchResults = true;

                        RegenerateRemoteLists();
                        foreach (long cloudId in _remoteSearchResultsCloudIDs)
                        {
                            string id = MetadataManager.GetSphereIdFromCloudId(cloudId);

                            // Unlike the extended path, only the manager's metadata is checked
                            // here, not the current search list.
                            if (MetadataManager.Has(id))
                                continue;

                            _retrievingSearchResultMetadataOps++;
                            MetadataManager.RetrieveMetadata(id, null, (code2, data2) =>
                            {
                                if (runningSearchGuid != CurrentSearchGuid)
                                    return;

                                _retrievingSearchResultMetadataOps--;

                                if (_retrievingSearchResultMetadataOps == 0)
                                {
                                    RegenerateRemoteLists();
                                    NewSearchResults?.Invoke(this, EventArgs.Empty);
                                }
                            }, false, false);
                        }

                        NewSearchResults?.Invoke(this, EventArgs.Empty);
                    };

                if (CurrentSearchBaseType != "public")
                    UserHelper.Search(CurrentSearchQuery, _remoteSearchResultsCursor, retrieveFullText, cb);
                else
                    UserHelper.PublicSpheres(CurrentSearchQuery, _remoteSearchResultsCursor, cb);
            }
        }

        protected override bool Compare(string type, string a, string b)
        {
            // For search, if b fails the base class's local validity check, the result is true
            // without comparing timestamps.
            if (type == "search")
            {
                if (!base.ValidityCheck(type, true, b))
                    return true;
            }

            string idA = a;
            ulong visitedA = MetadataManager.Get(idA).TimeLastVisited;
            ulong savedA = MetadataManager.Get(idA).TimeLastSaved;
            // Each item's timestamp is the later of its visit and save times. For example, a
            // visited at 100 and saved at 150 gives 150, and b visited at 120 and saved at 90
            // gives 120, so the result is true. Ties also return true.
            ulong timestampA = visitedA > savedA ? visitedA : savedA;

            string idB = b;
            ulong visitedB = MetadataManager.Get(idB).TimeLastVisited;
            ulong savedB = MetadataManager.Get(idB).TimeLastSaved;
            ulong timestampB = visitedB > savedB ? visitedB : savedB;

            return timestampA >= timestampB;
        }

        protected override string GetItemName(string item)
        {
            return MetadataManager.Get(item).Name;
        }

        protected override void RemoteResultsDepleted(string type)
        {
            // List types other than extended and search have no remote paging and are ignored.
            switch(type)
            {
                case "extended":
                    MoreExtendedResults();
                    break;
                case "search":
                    MoreSearchResults();
                    break;
            }
        }
    }
}
