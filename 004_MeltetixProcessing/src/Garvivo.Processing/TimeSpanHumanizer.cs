/*
 * Turns a TimeSpan into a coarse English phrase by finding the first unit band the total seconds
 * fall under and truncating to a whole count, with singular wording for exactly one.
 */
using System;
using System.Globalization;

namespace Garvivo.Processing
{
    /// <summary>
    /// Provides human-readable equivalents for TimeSpans.
    /// </summary>
    public static class TimeSpanHumanizer
    {
        public static string Humanize(TimeSpan interval)
        {
            var secs = interval.TotalSeconds;

            // Negative spans also land here, since any value below 60 matches.
            if (secs < 60)
            {
                return "under a minute";
            }

            if (secs < (60 * 60)) //Less than 60 minutes, display in minutes
            {
                // The cast and integer division truncate, so 119 seconds gives "1 minute".
                int inMinutes = (int)secs / 60;
                if (inMinutes == 1)
                {
                    return "1 minute";
                }
                return inMinutes.ToString(CultureInfo.InvariantCulture) + " minutes";
            }

            if (secs < (60 * 60 * 24)) //Less than 24 hours, display in hours
            {
                int inHours = (int)secs / 3600;
                if (inHours == 1)
                {
                    return "1 hour";
                }
                return inHours.ToString(CultureInfo.InvariantCulture) + " hours";
            }

            //Less than 14 days, display in days
            if (secs < (60 * 60 * 24 * 14))
            {
                // Truncation means 13.9 days reads as "13 days".
                int inDays = (int)secs / 86400;
                if (inDays == 1)
                {
                    return "1 day";
                }
                return inDays.ToString(CultureInfo.InvariantCulture) + " days";
            }

            //Less than one year, display in weeks
            if (secs < (60 * 60 * 24 * 365))
            {
                // This band begins at 14 days, so it never yields "1 week"; 364 days gives 52
                // weeks.
                int inWeeks = (int)secs / 604800;
                if (inWeeks == 1)
                {
                    return "1 week";
                }
                return inWeeks.ToString(CultureInfo.InvariantCulture) + " weeks";
            }

            if (secs < 3.1536e9)
            {
                // Dividing as a double before casting matters here, because seconds near 3.1536e9
                // (100 years of 365 days) exceed the int range.
                int inYears = (int)(secs / 31536000);
                if (inYears == 1)
                {
                    return "1 year";
                }
                return inYears.ToString(CultureInfo.InvariantCulture) + " years";
            }

            return "over 100 years";
        }
    }
}
