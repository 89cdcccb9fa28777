using System;
using System.Collections.Generic;
using Garvivo.CloudClient;
using Garvivo.Concepts;

namespace Garvivo.Processing
{
    /// <summary>
    /// One sphere's entry in the Newsfeed's "changes by sphere" overview — a sphere id paired with the recent changes
    /// matched to it from the feed.
    /// </summary>
    public class SphereChanges
    {
        public SphereChanges(string sphereId)
        {
            SphereId = sphereId;
            // Collection expressions like [] need C# 12 or later.
            Notifications = [];
        }

        public string SphereId { get; private set; }
        public List<Notification> Notifications { get; private set; }
        public long LatestDate
        {
            get
            {
                // Reads the first entry, which is the newest only because BySphere keeps feed
                // order. An empty group gives 0.
                if (Notifications.Count > 0)
                    return Notifications[0].Date;
                return 0;
            }
        }

        /// <summary>
        /// e.g. "3 changes" or "1 meltetix changed"; "" when there's nothing to summarise.
        /// </summary>
        public string CountText
        {
            get
            {
                int count = Notifications.Count;
                if(count == 0)
                    return "";
                // A single notification without a meltetix switches the whole group to the generic
                // wording. For example, three notifications with one such entry give "3 changes".
                foreach(Notification notification in Notifications)
                {
                    if(string.IsNullOrEmpty(notification.Meltetix))
                    {
                        if (count == 1)
                            return "1 change";
                        return (count).ToString() + " changes";
                    }
                }
                if (count == 1)
                    return "1 meltetix changed";
                return (count).ToString() + " thorts changed";
            }
        }
    }

    /// <summary>
    /// A person shown in a Newsfeed change row. Built from a <see cref="Notification"/> by resolving its editing user
    /// to something displayable — the editor's name when cloudping has one, their email otherwise, and "You" for the
    /// signed-in user — plus, where they can be identified, a profile picture to show in place of initials.
    /// </summary>
    public struct NewsfeedPerson
    {
        /// <summary>
        /// Distinguishes people: the editing user's email when there is one, else the editing user; "" for no
        /// notification at all.
        /// </summary>
        public string Identity;
        public string Name;
        public string Email;

        /// <summary>
        /// Name to display — the editor's name when cloudping has one, their email otherwise, and "You" for the 
        /// signed-in user.
        /// </summary>
        public string Label
        {
            get
            {
                // IsSelf overrides any name, so the signed-in user always shows as "You".
                if(!IsSelf)
                {
                    if (!string.IsNullOrEmpty(Name))
                        return Name;
                    return Email ?? "";
                }
                return "You";
            }
        }

        public string FacebookId;

        public string ProfilePictureId;

        public bool IsSelf;

        /// <summary>
        /// Up to two capital letters for the fallback avatar — first and last initial of the name; for a single name,
        /// its first letter; without a name, the first letter of the email before the "@".
        /// </summary>
        public string Initials
        {
            get
            {
                return InitialsFrom(Name, Email);
            }
        }

        /// <summary>
        /// Same logic as <see cref="Initials"/>, but for a person who is only known at the moment they're on screen —
        /// e.g. a commenter row — without needing to construct a whole <see cref="NewsfeedPerson"/> around it.
        /// </summary>
        public static string InitialsFrom(string name, string email)
        {
            name = (name ?? "").Trim();
            if (name.Length > 0)
            {
                // Splits only on spaces and tabs. RemoveEmptyEntries drops runs of separators, so
                // every part has a first character. "ada  mae lovelace" gives "AL".
                string[] parts = name.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return char.ToUpperInvariant(parts[0][0]).ToString() + char.ToUpperInvariant(parts[parts.Length - 1][0]).ToString();
                if (parts.Length == 1)
                    return char.ToUpperInvariant(parts[0][0]).ToString();
            }
            string fallback = (email ?? "").Trim();
            int at = fallback.IndexOf('@');
            if (at >= 0)
                fallback = fallback.Substring(0, at);
            if (fallback.Length <= 0)
                return "";
            return char.ToUpperInvariant(fallback[0]).ToString();
        }

        /// <summary>
        /// Fills in the name and profile picture from the people directory where this change didn't carry one.
        /// Returns this person unchanged when nothing matches.
        /// </summary>
        public NewsfeedPerson WithDirectory()
        {
            // Without an email there is nothing to look up, so a missing name stays missing.
            if (string.IsNullOrEmpty(Email))
                return this;
            // This is a struct copy, so the original value is never modified.
            NewsfeedPerson person = this;
            if (string.IsNullOrEmpty(person.Name))
                person.Name = PeopleDirectory.NameFor(person.Email);
            if (string.IsNullOrEmpty(person.ProfilePictureId))
                person.ProfilePictureId = PeopleDirectory.PictureIdFor(person.Email);
            return person;
        }

        /// <summary>
        /// Who made this change, as the notification tells it. Doesn't consult the people directory (see
        /// <see cref="WithDirectory"/> for that).
        /// </summary>
        public static NewsfeedPerson From(Notification notification, string currentUserEmail)
        {
            NewsfeedPerson person;
            person = new();
            // A null notification yields Identity "" with every other field at its default.
            if (notification == null)
            {
                person.Identity = "";
                return person;
            }
            string email = notification.EditingUserEmail ?? "";
            string editingUser = notification.EditingUser ?? "";
            string name = notification.EditingUserName ?? "";
            person.Email = email;
            // Empty ids become null so that later checks see a single "absent" value.
            person.FacebookId = string.IsNullOrEmpty(notification.EditingUserFacebookId) ? null : notification.EditingUserFacebookId;
            person.ProfilePictureId = string.IsNullOrEmpty(notification.EditingUserProfilePictureId) ? null : notification.EditingUserProfilePictureId;
            // "Collaborators" returns before IsSelf is set, so it never shows as "You". Email and
            // the picture ids are still kept.
            if (editingUser == "Collaborators")
            {
                person.Identity = "Collaborators";
                person.Name = "Collaborators";
                return person;
            }
            // Without an email, the raw editing user stands in as the identity.
            person.Identity = string.IsNullOrEmpty(email) ? editingUser : email;
            // The email must be non-empty and equal the current user's email exactly. The
            // comparison is case-sensitive.
            person.IsSelf = !string.IsNullOrEmpty(email) && email == currentUserEmail;

            //Prefer the editor's name; fall back to the editing user only when it isn't just the email again.
            if (!string.IsNullOrEmpty(name))
                person.Name = name;
            else if (!string.IsNullOrEmpty(editingUser) && editingUser != email)
                person.Name = editingUser;
            return person;
        }
    }

    /// <summary>
    /// Pure, app-agnostic logic for the Newsfeed screen: grouping the feed by sphere, and telling where one save's
    /// changes begin. Kept free of any UI code so it's unit-testable.
    /// </summary>
    public static class NewsfeedGrouping
    {
        /// <summary>
        /// Groups the given notifications (assumed newest-first, as the feed is ordered) into one
        /// <see cref="SphereChanges"/> per sphere — the "changes by sphere" overview. Duplicate changes (the same
        /// sphere and meltetix, or the same sphere and group, appearing twice) are collapsed into a single entry.
        /// </summary>
        public static List<SphereChanges> BySphere(IList<Notification> notifications)
        {
            List<SphereChanges> result = [];
            // A null list gives an empty result rather than an exception.
            if (notifications == null)
                return result;

            // bySphere is for lookup only. result keeps first-appearance order, so with
            // newest-first input the sphere with the latest change comes first.
            Dictionary<string, SphereChanges> bySphere = [];
            //The same sphere and meltetix (or group) only counts once.
            HashSet<string> seen = [];
            foreach (Notification notification in notifications)
            {
                if (notification == null)
                    continue;

                // A null SphereId is grouped together with "".
                string sphereId = notification.SphereId ?? "";
                // Later duplicates are skipped, so the newest copy is the one kept. Notifications
                // with neither a meltetix nor a group are never collapsed.
                if (!string.IsNullOrEmpty(notification.Meltetix) && !seen.Add(sphereId + "/" + notification.Meltetix))
                    continue;
                // The group key is used only when there is no meltetix.
                if (string.IsNullOrEmpty(notification.Meltetix) && !string.IsNullOrEmpty(notification.Group)
                        && !seen.Add(sphereId + "/group/" + notification.Group))
                    continue;

                if (!bySphere.TryGetValue(sphereId, out SphereChanges changes))
                {
                    changes = new SphereChanges(sphereId);
                    bySphere.Add(sphereId, changes);
                    result.Add(changes);
                }
                changes.Notifications.Add(notification);
            }

            return result;
        }

        /// <summary>
        /// The key a save is scoped to: the notification id with its last "_" suffix stripped, joined with the editing
        /// user, so a different user's save is a distinct key too. The null character separates the two parts.
        /// </summary>
        public static string SaveKey(Notification notification)
        {
            if (notification == null)
                return "";
            string id = notification.NotificationId ?? "";
            // Strips only the last suffix: "abc_12_3" becomes "abc_12". An underscore at index 0
            // is left alone because underscore > 0 is required.
            int underscore = id.LastIndexOf('_');
            if (underscore > 0)
                id = id.Substring(0, underscore);
            // A null EditingUser concatenates as "". A null notification's "" never equals a real
            // key, since every real key contains "\0".
            return id + "\0" + notification.EditingUser;
        }

        /// <summary>
        /// Whether the change at `index` opens a new save inside `sphereNotifications`: true for the first change or an
        /// index out of range, otherwise whether its <see cref="SaveKey"/> differs from the change before it.
        /// </summary>
        public static bool StartsSave(IList<Notification> sphereNotifications, int index)
        {
            // Index 0, a negative index, an index past the end, or a null list all count as the
            // start of a save.
            if (sphereNotifications == null || index <= 0 || index >= sphereNotifications.Count)
                return true;
            // Only the immediate neighbour is compared. The same key returning after a different
            // save counts as a new save.
            return SaveKey(sphereNotifications[index]) != SaveKey(sphereNotifications[index - 1]);
        }
    }

    /// <summary>
    /// How the Newsfeed's rows convert and format dates. Headings take the local time to judge "today"/"yesterday"
    /// against explicitly, so the logic stays pure; `utc` inputs are converted to local time first.
    /// </summary>
    public static class NewsfeedTime
    {
        /// <summary>
        /// Kind is Utc so that the values from ToUtc are marked UTC, and ToLocalTime converts them
        /// instead of leaving them unchanged.
        /// </summary>
        private static readonly DateTime Epoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Converts a cloudping timestamp (milliseconds since the Unix epoch) to a UTC DateTime.
        /// </summary>
        public static DateTime ToUtc(long milliseconds)
        {
            // For example, 86400000 gives 1970-01-02 00:00 UTC. Values outside DateTime's range
            // throw ArgumentOutOfRangeException.
            return Epoch.AddMilliseconds(milliseconds);
        }

        /// <summary>
        /// "Today" / "Yesterday" for recent dates, otherwise "yyyy-MM-dd" in the current culture — judged against the
        /// given local time, and shown in that same local time.
        /// </summary>
        public static string DayHeading(DateTime utc, DateTime localNow)
        {
            // Uses the machine's time zone, while "today" comes from localNow. Both sides are
            // truncated to midnight before comparing.
            DateTime day = utc.ToLocalTime().Date;
            DateTime today = localNow.Date;
            if (day == today)
                return "Today";
            if (day == today.AddDays(-1))
                return "Yesterday";
            // The culture's calendar applies to the year, so under a non-Gregorian culture the
            // year shown can differ.
            return day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture);
        }
    }
}
