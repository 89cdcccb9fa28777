using System.Diagnostics;
using System.Net;

namespace Garvivo.CloudClient
{
    /// <summary>
    /// Anonymous usage counts of login and registration attempts, kept locally in the trace.
    /// </summary>
    internal static class AnonymousUsage
    {
        private static int _loginTries;

        private static int _registerTries;

        public static void Tried(bool isRegister)
        {
            // Pre-increment, so the first attempt logs 1. The counts live only in static fields
            // and start again from zero in each process.
            int tries = isRegister ? ++_registerTries : ++_loginTries;
            Trace.WriteLine("AnonymousUsage: " + (isRegister ? "register" : "login") + " tried, " + tries + " this session");
        }

        public static void Answered(bool isRegister, HttpStatusCode code)
        {
            Trace.WriteLine("AnonymousUsage: " + (isRegister ? "register" : "login") + " answered " + (int)code);
        }
    }
}
