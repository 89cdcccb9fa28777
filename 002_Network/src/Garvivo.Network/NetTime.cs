using System.Diagnostics;

namespace Garvivo.Network
{
    // http://stackoverflow.com/questions/9763604/how-to-get-c-sharp-to-stop-interpolating-floating-point-as-decimal
    // Float math messes the timestamps! DataType.Single.
    public static class NetTime
    {
        /// <summary>
        /// Set on first use of the class, so Now counts from then.
        /// </summary>
        private static readonly long STimeInitialized = Stopwatch.GetTimestamp();
        /// <summary>
        /// Precomputed so each Now call multiplies instead of dividing.
        /// </summary>
        private static readonly double StopwatchInvFreq = (double) 1/Stopwatch.Frequency;

        /// Gets the current time in seconds since there was any call to "Now" or EnsureStarted.
        /// There will be a small fixed offset.
        /// You can use this to keep track of time with a good precision, since the actual time is offset by less than a millisecond.
        /// You can use this method to prevent the actual time from being too big of a number, which can lead to reduced precision.
        public static double Now
        {
            // The float literal 0.001f, widened to double, is not exactly 0.001. It keeps Now at
            // least about a millisecond above zero.
            get { return ((Stopwatch.GetTimestamp() - STimeInitialized) * StopwatchInvFreq) + 0.001f; }
        }

        /// Starts counting "Now" from 0. There will be a small fixed offset. Returns "Now".
        public static double EnsureStarted()
        {
            return Now; // STimeInitialized is initialized by default.
        }
    }
}
