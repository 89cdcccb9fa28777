/*
 * Keeps a growing cache of notifications fetched page by page from cloudping, either from the
 * public feed or from a feed filtered by spheres, users and the other-user flag. GetList serves
 * from the cache and, when it is short, starts a single asynchronous page request, returning what
 * it already holds. NewResults fires when that request succeeds or fails, so callers ask again.
 * Each response's continue cursor drives the next request, and an empty cursor after the first
 * response ends paging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Garvivo.CloudClient;
using Garvivo.Concepts;

namespace Garvivo.Processing
{

    /// <summary>
    /// Paged view over cloudping's notification feed — either the public feed, or one filtered by spheres and users.
    /// </summary>
    public class NotificationListGenerator
    {
        public static NotificationListGenerator Public(bool setSeen = false)
        {
            return new NotificationListGenerator(setSeen);
        }

        private readonly List<Notification> _notifications = [];
        private readonly bool _publicFeed;

        /// <summary>
        /// Null while no filter was given (a single bool can't express that for a private feed, where false already
        /// means "my edits").
        /// </summary>
        private readonly bool? _otherUser;
        private readonly bool _setSeen;
        private readonly List<string> _sphereIds;
        private readonly List<string> _userIds;

        /// <summary>
        /// True until the first successful response comes in.
        /// </summary>
        public bool InitialSearch { get; private set; } = true;
        private string _remoteResultsCursor;
        private bool _retrievingMoreResults;

        private NotificationListGenerator(bool setSeen)
        {
            _publicFeed = true;
            _setSeen = setSeen;
        }

        public NotificationListGenerator(List<string> sphereIds, List<string> userIds, bool? otherUser, bool setSeen)
        {
            // Setting seen status is rejected only when both filters are given and the user list
            // is non-empty; e.g. sphereIds ["a"], userIds ["u"] and setSeen true throws.
            if (sphereIds != null && userIds != null && userIds.Count > 0 && setSeen)
            {
                throw new ArgumentException("Cannot update the seen status while viewing sphere IDs and user IDs.");
            }
            if (sphereIds != null)
                _sphereIds = new List<string>(sphereIds);
            if (userIds != null)
                _userIds = new List<string>(userIds);
            _otherUser = otherUser;
            _setSeen = setSeen;
        }

        /// <summary>
        /// Never waits for the network: with exactly limit items cached it returns them all without
        /// fetching, and with fewer it starts a fetch and returns the current, possibly empty,
        /// copy.
        /// </summary>
        public List<Notification> GetList(int limit)
        {
            if (_notifications.Count > limit)
            {
                return _notifications.GetRange(0, limit);
            }
            if (_notifications.Count < limit)
            {
                MoreResults();
            }
            return new List<Notification>(_notifications);
        }

        public event EventHandler<EventArgs> NewResults;

        private void MoreResults(CompletionCallback callback = null)
        {
            // Once a response has arrived, an empty cache means the feed had nothing, so no
            // request is made and the callback gets status 0 with no data.
            if (!InitialSearch && _notifications.Count == 0)
            {
                callback?.Invoke(0, null);
                return;
            }
            if (!InitialSearch && string.IsNullOrEmpty(_remoteResultsCursor))
            {
                callback?.Invoke(0, null);
                return;
            }
            // While a request is in flight, further calls do nothing and their callback is never
            // invoked.
            if (!_retrievingMoreResults)
            {
                _retrievingMoreResults = true;
                CompletionCallback onCompletion = (code, data) =>
                {
                    if (code != HttpStatusCode.OK)
                    {
                        // InitialSearch and the cursor are left as they were, so the next call
                        // retries the same page.
                        _retrievingMoreResults = false;
                        callback?.Invoke(code, null);
                        NewResults?.Invoke(this, EventArgs.Empty);
                        return;
                    }
                    // The cursor is stored and the flag cleared before callback and NewResults
                    // run, so a handler calling GetList can start the following page.
                    _retrievingMoreResults = false;
                    Notifications notifications = (Notifications)data;
                    InitialSearch = false;
                    _notifications.AddRange(notifications.Results);
                    _remoteResultsCursor = notifications.ContinueCursor;
                    callback?.Invoke(code, notifications);
                    NewResults?.Invoke(this, EventArgs.Empty);
                    return;
                };
                if (_publicFeed)
                {
                    // The public feed sends no sphere, user or other-user filter.
                    SphereMetadataOperations.GetPublicNotifications(_remoteResultsCursor, _setSeen, onCompletion);
                    return;
                }
                SphereMetadataOperations.GetNotifications(_sphereIds, _userIds, _otherUser, _remoteResultsCursor, _setSeen, onCompletion);
            }
        }
    }
}
