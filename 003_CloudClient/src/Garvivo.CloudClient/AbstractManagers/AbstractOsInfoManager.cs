using System.Collections.Generic;
using Garvivo.CloudClient.Platform;

namespace Garvivo.CloudClient.AbstractManagers
{
    /// <summary>
    /// Abstract class for platform-specific OS/device info collection. Singleton.
    /// </summary>
    public abstract class AbstractOsInfoManager
    {
        /// <summary>
        /// Created once, when this type is first used, and always the OsInfoManager subclass;
        /// callers never construct their own.
        /// </summary>
        public static AbstractOsInfoManager Instance { get; } = new OsInfoManager();

        /// <summary>
        /// Generates a list of strings representing details about the device.
        /// </summary>
        /// <param name="productVersion">The product version (from Garvivo.Concepts)</param>
        /// <returns>List of logging strings</returns>
        public abstract List<string> GetOsInfo(string productVersion);
        /// <summary>
        /// Gets the platform string
        /// </summary>
        /// <returns>The platform</returns>
        public abstract string Platform { get; }
    }
}
