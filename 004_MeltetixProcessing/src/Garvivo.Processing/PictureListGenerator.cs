/*
 * Builds the "shared", "user" and "search" picture lists on top of BaseListGenerator, using the
 * metadata manager's cloud lists, overlays and ID mappings. RegenerateRemoteLists rebuilds each
 * remote list from the current cloud lists and the accumulated search results, and drops deleted
 * pictures from the search list. A new search seeds its results with the already-loaded cloud list
 * of its base type. When that base type's cloud cursor shows more pages, the first search page
 * replaces the seed, and later pages follow a continue cursor whenever the base class reports the
 * remote results depleted.
 */
using Garvivo.CloudClient;
using System;
using System.Collections.Generic;
using System.Net;

#pragma warning disable IDE0130
namespace Garvivo.Processing;
#pragma warning restore IDE0130

public class PictureListGenerator : BaseListGenerator
{
    public event EventHandler<EventArgs>? SearchChanged;
    public event EventHandler<EventArgs>? NewSearchResults;

    private List<string> _remoteSearchResultsIDs = []; // IDs of all results this far.
    private bool _initialSearchResultsRetrieval; // Req. for search task is pending or ongoing
    private string? _remoteSearchResultsCursor; // Cursor pointing to a local slice of the entire result set that may be larger than...
    private bool _retrievingMoreSearchResults; // ...Current _remoteSearchResults, but not by a very efficient amount at a time.

    /// <summary>
    /// Creates the three remote lists that RegenerateRemoteLists and SetSearch fill.
    /// </summary>
    public PictureListGenerator()
    {
        RemoteLists["shared"] = new List<string>();

        RemoteLists["user"] = new List<string>();

        RemoteLists["search"] = new List<string>();
    }

    // Gets picture ids viewable by a user
    private static List<string> GetLocalUserList()
    {
        // Starts from the created IDs. Then, for each renamed ID not already present, it adds the
        // ID obtained by mapping it to its cloud ID and back.
        var list = new List<string>();
        list.AddRange(MetadataManager.PictureCreateOverlay.Keys);
        foreach (string pictureId in MetadataManager.PictureRenameOverlay.Keys)
        {
            if (list.Contains(pictureId) == false)
            {
                string? pid = MetadataManager.GetPictureIdFromCloudPictureId(MetadataManager.GetCloudPictureIdFromPictureId(pictureId));
                list.Add(pid);
            }
        }
        // Orders the list by rename ChangeTime, newest first: comparing second against first puts
        // an item changed at 9 before one changed at 5.
        list.Sort((string first, string second) => { return MetadataManager.PictureRenameOverlay[second].ChangeTime.CompareTo(MetadataManager.PictureRenameOverlay[first].ChangeTime); });
        return list;
    }

    public void SetSharedSearch(string query)
    {
        SetSearch("shared", query);
    }

    public void SetUserSearch(string query)
    {
        SetSearch("user", query);
    }

    public IEnumerable<string> GetSharedList(int limit)
    {
        // The shared list has no local part, while the user and search lists merge in the local
        // user list.
        return GenerateList("shared", [], limit);
    }

    public IEnumerable<string> GetUserList(int limit)
    {
        return GenerateList("user", GetLocalUserList(), limit);
    }

    public IEnumerable<string> GetSearchList(int limit)
    {
        return GenerateList("search", GetLocalUserList(), limit);
    }

    internal void RegenerateRemoteLists()
    {
        // All three lists are rebuilt from scratch. Search results pass through ValidityCheck,
        // while shared and user entries are added as mapped.
        RemoteLists["shared"].Clear();
        RemoteLists["user"].Clear();
        RemoteLists["search"].Clear();

        foreach (var cloudPictureId in MetadataManager.CloudSharedPictureList)
        {
            string? pictureId = MetadataManager.GetPictureIdFromCloudPictureId(cloudPictureId);
            RemoteLists["shared"].Add(pictureId);
        }
        foreach (var cloudPictureId in MetadataManager.CloudUserPictureList)
        {
            string? pictureId = MetadataManager.GetPictureIdFromCloudPictureId(cloudPictureId);
            RemoteLists["user"].Add(pictureId);
        }

        foreach (string searchResultPictureId in _remoteSearchResultsIDs)
        {
            if (ValidityCheck("search", false, searchResultPictureId))
                RemoteLists["search"].Add(searchResultPictureId);
        }
    }

    protected override void SetSearch(string type, string query)
    {
        base.SetSearch(type, query);

        switch (type)
        {
            case "shared":
                // A non-null cloud cursor means the base list has more pages, so the first search
                // page will replace the seeded IDs. A "search" base expects no such retrieval.
                _initialSearchResultsRetrieval = MetadataManager.CloudSharedPictureCursor != null;
                break;
            case "user":
                _initialSearchResultsRetrieval = MetadataManager.CloudUserPictureCursor != null;
                break;
            default: // "search"
                _initialSearchResultsRetrieval = false;
                break;
        }
        _remoteSearchResultsCursor = null;
        _retrievingMoreSearchResults = false;
        _remoteSearchResultsIDs = [];
        // The seed is the already-loaded cloud list of the base type, and a "search" base seeds
        // nothing.
        switch (type)
        {
            case "shared":
                foreach (string cloudPictureId in MetadataManager.CloudSharedPictureList)
                {
                    _remoteSearchResultsIDs.Add(MetadataManager.GetPictureIdFromCloudPictureId(cloudPictureId));
                }
                break;
            case "user":
                foreach (string cloudPictureId in MetadataManager.CloudUserPictureList)
                {
                    _remoteSearchResultsIDs.Add(MetadataManager.GetPictureIdFromCloudPictureId(cloudPictureId));
                }
                break;
        }
        RegenerateRemoteLists();

        SearchChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When the shared or user list runs out, the cloud pictures are extended. When the search list
    /// runs out, the next page of results is requested.
    /// </summary>
    protected override void RemoteResultsDepleted(string type) // More remote results, with no search parameter
    {
        switch (type)
        {
            case "shared":
                MetadataManager.ExtendPictures(true);
                break;
            case "user":
                MetadataManager.ExtendPictures(false);
                break;
            case "search":
                MoreSearchResults();
                break;
        }
    }

    protected override bool Compare(string type, string a, string b)
    {
        return true;
    }

    protected override string GetItemName(string item)
    {
        return MetadataManager.GetPictureName(item);
    }

    // Allows filtering of tombstone entries
    protected override bool ValidityCheck(string type, bool local, string item)
    {
        // Pictures in the delete overlay are hidden before the base check runs.
        if (MetadataManager.PictureDeleteOverlay.ContainsKey(item))
            return false;
        return base.ValidityCheck(type, local, item);
    }

    private void MoreSearchResults()
    {
        // A request goes out only if an initial page is due or a cursor remains, and no request is
        // already running. The busy flag is set before the empty-query check, so an empty query
        // leaves it set until the next SetSearch clears it.
        if ((_initialSearchResultsRetrieval || string.IsNullOrEmpty(_remoteSearchResultsCursor) == false) && _retrievingMoreSearchResults == false)
        {
            _retrievingMoreSearchResults = true;
            if (string.IsNullOrEmpty(CurrentSearchQuery)) return;
            bool shared;
            // Only shared and user base types can be paged here, and a "search" base throws.
            switch (CurrentSearchBaseType)
            {
                case "shared":
                    shared = true;
                    break;
                case "user":
                    shared = false;
                    break;
                default: // "search"
                    throw new InvalidOperationException("Unknown search base type.");
            }
            // The GUID captured here lets the callback discard results that arrive after another
            // search has begun, and such a late callback leaves the busy flag as it is.
            Guid runningSearchGuid = CurrentSearchGuid;

            PictureOperations.SearchPictures(CurrentSearchQuery, shared, _remoteSearchResultsCursor, (code, data) =>
            {
                if (runningSearchGuid != CurrentSearchGuid)
                {
                    return; // If another search has overridden this one, just happens in worker thread
                }
                    
                _retrievingMoreSearchResults = false;
                if (code != HttpStatusCode.OK)
                    return;
                var queryResults = (PictureListResults)data!;
                if (_initialSearchResultsRetrieval) // If search change request later arrived at this update loop before a search results result
                {
                    _remoteSearchResultsIDs.Clear();
                    _initialSearchResultsRetrieval = false;
                }
                foreach (PictureListResult item in queryResults.PictureListItems)
                {
                    _remoteSearchResultsIDs.Add(item.PictureEntityID);
                }
                // A missing or empty continue cursor becomes null, so a cursor of "" ends paging
                // unless an initial page is still due.
                _remoteSearchResultsCursor = queryResults.ContinueCursor?.Length > 0 ? queryResults.ContinueCursor : null;
                RegenerateRemoteLists();
                NewSearchResults?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
