using System;
using System.Collections.Generic;
using System.Net;
using Garvivo.CloudClient;
using Garvivo.Network;

namespace Garvivo.Processing
{
    /// <summary>
    /// Email → profile picture and name mapping, built up from the people list and the user's own profile, so the
    /// Newsfeed can show someone's picture for a change where cloudping's notification doesn't carry it. Cached for a
    /// few minutes; refreshing notifies subscribers so they can redraw any rows whose picture has since become known.
    /// </summary>
    public static class PeopleDirectory
    {
        /// <summary>
        /// How long a fetched mapping is considered fresh before the next <see cref="Refresh"/> bothers going back
        /// to the network again.
        /// </summary>
        private const double LifetimeSeconds = 600;

        /// <summary>
        /// Email → profile picture file name (null once known to have none). Only what cloudping's own records said.
        /// </summary>
        private static readonly Dictionary<string, string> PictureIdByEmail = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Email → display name, under the same rules as PictureIdByEmail. Keys are
        /// case-insensitive, so differently cased addresses share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> NameByEmail = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both maps and the fetch flags. Changed is always raised outside it.
        /// </summary>
        private static readonly object Lock = new();
        /// <summary>
        /// Negative infinity makes the first Refresh always fetch; Clear puts it back so the next
        /// Refresh fetches again.
        /// </summary>
        private static double _fetchedAt = double.NegativeInfinity;
        /// <summary>
        /// Set by Refresh and cleared only in the people request's callback. While it is set,
        /// Refresh returns even when forced.
        /// </summary>
        private static bool _fetching;
        /// <summary>
        /// Keeps the picture-changed handler attached only once.
        /// </summary>
        private static bool _subscribed;

        /// <summary>
        /// Raised when a refresh learned something new about someone, and when the mapping is cleared.
        /// </summary>
        public static event EventHandler<EventArgs> Changed;

        /// <summary>
        /// The given email's profile picture file name, or null if nothing's been seen attached to that email
        /// anywhere yet.
        /// </summary>
        public static string PictureIdFor(string email)
        {
            return Lookup(PictureIdByEmail, email);
        }

        public static string NameFor(string email)
        {
            return Lookup(NameByEmail, email);
        }

        private static string Lookup(Dictionary<string, string> map, string email)
        {
            if (string.IsNullOrEmpty(email))
                return null;
            lock (Lock)
            {
                // A stored blank (known to have none) is reported as null, the same as an unknown
                // email.
                return map.TryGetValue(email, out string value) && !string.IsNullOrEmpty(value) ? value : null;
            }
        }

        /// <summary>
        /// Rebuilds the mapping from the people list (and the signed-in user's own profile) if the cached mapping is
        /// older than <see cref="LifetimeSeconds"/> — cheap during a burst of calls, and never concurrent with itself.
        /// <paramref name="force"/> skips the age check, for when something's known to have changed.
        /// </summary>
        public static void Refresh(bool force)
        {
            lock (Lock)
            {
                // A forced refresh that arrives during a fetch is dropped, not queued.
                if (_fetching)
                    return;
                if (!force && NetTime.Now - _fetchedAt < LifetimeSeconds)
                    return;
                _fetching = true;
                //Stamped now rather than once the request completes: a request that fails keeps what it had and
                //retries once the lifetime is up again, not on every call until it succeeds.
                _fetchedAt = NetTime.Now;
                if (!_subscribed)
                {
                    PictureOperations.ProfilePictureChanged += HandleOwnPictureChanged;
                    _subscribed = true;
                }
            }
            // Started after the lock is released, because the callbacks take Lock themselves
            // through Record.
            FetchPeople();
            FetchOwn();
        }

        public static void Clear()
        {
            lock (Lock)
            {
                PictureIdByEmail.Clear();
                NameByEmail.Clear();
                _fetchedAt = double.NegativeInfinity;
            }
            // Raised even when the maps were already empty.
            Changed?.Invoke(null, EventArgs.Empty);
        }

        private static void HandleOwnPictureChanged(object sender, EventArgs e)
        {
            Refresh(force: true);
        }

        private static void FetchPeople()
        {
            Auth.Request(System.Net.Http.HttpMethod.Get, "/user/people",
                null, 1, (code, data, attemptCount) =>
            {
                bool changed = false;
                // On a non-OK response, existing entries are kept and only the fetching flag is
                // reset.
                if (code == HttpStatusCode.OK)
                {
                    try
                    {
                        PeopleList list = CloudSerializationManager.Deserialize<PeopleList>(data);
                        foreach (PeopleList.Person person in list.Persons)
                        {
                            // |= rather than ||= so both the picture and the name are recorded for
                            // every person.
                            changed |= Record(PictureIdByEmail, person.Email, person.ProfilePictureId);
                            changed |= Record(NameByEmail, person.Email, person.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("Error reading the people list for profile pictures: " + ex);
                    }
                }
                // Reset whether the request failed or parsing threw, so a later Refresh is not
                // blocked forever.
                lock (Lock)
                {
                    _fetching = false;
                }
                if (changed)
                    Changed?.Invoke(null, EventArgs.Empty);
            }, true);
        }

        private static void FetchOwn()
        {
            // Without a signed-in email there is no key to store the user's own picture under.
            string email = MetadataManager.UserInfo?.Email;
            if (string.IsNullOrEmpty(email))
                return;
            PictureOperations.GetProfilePicture((code, data) =>
            {
                if (code != HttpStatusCode.OK)
                    return;
                if (Record(PictureIdByEmail, email, data as string))
                    Changed?.Invoke(null, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Stores the value (null when blank) for the email and returns whether anything changed. Blank emails are
        /// ignored.
        /// </summary>
        private static bool Record(Dictionary<string, string> map, string email, string newValue)
        {
            if (string.IsNullOrEmpty(email))
                return false;
            string normalized = string.IsNullOrEmpty(newValue) ? null : newValue;
            lock (Lock)
            {
                // Storing a value equal to the current one reports no change, so Changed fires
                // only on real updates. null equals null, so "known to have none" is recorded
                // once.
                if (map.TryGetValue(email, out string current) && current == normalized)
                    return false;
                map[email] = normalized;
                return true;
            }
        }
    }
}
