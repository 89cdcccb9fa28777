/*
 * Gathers a description of the Windows machine and formats it as a list of "SystemInfo <tag> ..."
 * text lines. The data comes from WMI queries for the operating system, processor, video
 * controllers and computer system, plus registry keys for installed .NET and XNA versions and the
 * primary screen size. The main body runs inside one try block, so a failure in any required query
 * produces an empty list rather than partial output. Optional queries have their own catch blocks
 * and fall back to placeholder values. GetModel caches its result, and the Platform string reuses
 * that cache.
 */
using System;
using Garvivo.CloudClient.AbstractManagers;
using System.Management;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Garvivo.CloudClient.Platform
{
    /// <summary>
    /// Concrete Windows implementation that AbstractOsInfoManager.Instance creates.
    /// </summary>
    internal class OsInfoManager : AbstractOsInfoManager
    {
        /// <summary>
        /// Holds the combined manufacturer, vendor and model text once GetModel has built it. It is
        /// never empty after the first call.
        /// </summary>
        private string _modelString;

        /// <summary>
        /// Prefix for the Platform string. The model text is appended after a space.
        /// </summary>
        private const string _basePlatform = "WindowsMG";

        /// <summary>
        /// Returns one line per category, and one GPUInfo line for each video controller found. An
        /// empty list means a required query or cast failed.
        /// </summary>
        public override List<string> GetOsInfo(string productVersion)
        {
            List<string> myResults;
            try
            {
                uint osProductType = 0;
                string osVersion;
                uint osLanguage;
                string osArchitecture;
                object osSKU;
                ulong osFreePhysicalMemory = 0;
                ulong osTotalVisibleMemorySize = 0;
                string dotNetVersion;
                string xnaVersion;
                int cpuCount;
                uint cpuNumberOfCores;
                uint cpuNumberOfLogicalProcessors;
                uint cpuMaxClockSpeed;
                string cpuManufacturer;
                string cpuName;
                List<string> gpuCaptions;
                string csProductVendor;
                string csProductName;

                // Only the first row of Win32_OperatingSystem is read. The unboxing casts below
                // must match the WMI property types exactly, or they throw and the outer catch
                // empties the result.
                using (ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    var osEnumerator = os.Get().GetEnumerator();
                    osEnumerator.MoveNext();
                    var osInfo = (ManagementObject)osEnumerator.Current;
                    osProductType = (uint)osInfo.GetPropertyValue("ProductType");
                    osVersion = (string)osInfo.GetPropertyValue("Version");
                    osLanguage = (uint)osInfo.GetPropertyValue("OSLanguage");
                    // GetPropertyValue throws when the property does not exist on this system. The
                    // catch turns that into null, which the next line replaces with a placeholder.
                    try { osArchitecture = (string)osInfo.GetPropertyValue("OSArchitecture"); }
                    catch { osArchitecture = null; }
                    if (osArchitecture == null) osArchitecture = "ArchitectureNotProvided";
                    // The SKU stays an object so it can hold either a placeholder string or the
                    // numeric SKU after conversion to an invariant-culture string.
                    try { osSKU = osInfo.GetPropertyValue("OperatingSystemSKU"); }
                    catch { osSKU = null; }
                    if (osSKU == null) osSKU = "SKUNotProvided";
                    else
                    {
                        var skuUint = (uint)osSKU;
                        osSKU = skuUint.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    // These WMI memory figures are reported in kilobytes and are written out
                    // unchanged in the MemoryInfo line.
                    osFreePhysicalMemory = (ulong)osInfo.GetPropertyValue("FreePhysicalMemory");
                    osTotalVisibleMemorySize = (ulong)osInfo.GetPropertyValue("TotalVisibleMemorySize");
                }

                // The NDP subkeys are listed, and the last name in the returned array is used as
                // the version. A missing key gives "Unknown".
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP"))
                {
                    if (rk != null)
                    {
                        string[] subKeyV4 = rk.GetSubKeyNames();
                        // Remove(0, 1) drops the first character of the subkey name, so a subkey
                        // named v4 yields "4".
                        dotNetVersion = subKeyV4[subKeyV4.Length - 1].Remove(0, 1);
                    }
                    else
                    {
                        dotNetVersion = "Unknown";
                    }
                }

                // Uses the same last-subkey, drop-first-character rule as the .NET lookup. A
                // missing key gives "Unknown/None".
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\XNA\Framework"))
                {
                    if (rk != null)
                    {
                        string[] subKeyV4 = rk.GetSubKeyNames();
                        xnaVersion = subKeyV4[subKeyV4.Length - 1].Remove(0, 1);
                    }
                    else
                    {
                        xnaVersion = "Unknown/None";
                    }
                }
                // Only the first processor's properties are read, but cpuCount takes the number of
                // Win32_Processor rows. For example, two sockets give 2 even though the core
                // counts describe just one of them.
                using (ManagementObjectSearcher devs = new ManagementObjectSearcher("SELECT * FROM Win32_Processor"))
                {
                    var devCollection = devs.Get();
                    var devEnumerator = devCollection.GetEnumerator();
                    devEnumerator.MoveNext();
                    var dev = (ManagementObject)devEnumerator.Current;
                    cpuCount = devCollection.Count;
                    cpuNumberOfCores = (uint)dev.GetPropertyValue("NumberOfCores");
                    cpuNumberOfLogicalProcessors = (uint)dev.GetPropertyValue("NumberOfLogicalProcessors");
                    cpuMaxClockSpeed = (uint)dev.GetPropertyValue("MaxClockSpeed");
                    cpuManufacturer = (string)dev.GetPropertyValue("Manufacturer");
                    cpuName = (string)dev.GetPropertyValue("Name");
                    // Spaces become underscores so the processor name stays one space-separated
                    // token at the end of the CPUInfo line.
                    cpuName = cpuName.Replace(' ', '_');
                }

                // get GPU info
                gpuCaptions = new List<string>();
                // GPU failures are swallowed, so any captions collected before an error are kept
                // and the rest of the report still proceeds.
                try
                {
                    using (ManagementObjectSearcher devs = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController"))
                    {
                        var devEnumerator = devs.Get().GetEnumerator();
                        while (devEnumerator.MoveNext())
                        {
                            var dev = (ManagementObject)devEnumerator.Current;
                            gpuCaptions.Add((string)dev.GetPropertyValue("Caption"));
                        }
                    }
                }
                catch { }

                // Both values start as "-" so that a failed or empty query still leaves a
                // placeholder field.
                csProductVendor = "-";
                csProductName = "-";
                try
                {
                    using (ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct"))
                    {
                        var osEnumerator = os.Get().GetEnumerator();
                        osEnumerator.MoveNext();
                        var osInfo = (ManagementObject)osEnumerator.Current;
                        // The IdentifyingNumber property goes into csProductVendor. A null value
                        // makes ToString throw, and the catch then leaves the placeholder in
                        // place. If this read succeeds and the Name read fails, this value is kept
                        // and the name stays "-".
                        csProductVendor = osInfo.GetPropertyValue("IdentifyingNumber").ToString();
                        if (string.IsNullOrEmpty(csProductVendor))
                        {
                            csProductVendor = "-";
                        }
                        csProductName = osInfo.GetPropertyValue("Name").ToString();
                        if (string.IsNullOrEmpty(csProductName))
                        {
                            csProductName = "-";
                        }
                    }
                }
                catch (Exception)
                {
                }

                myResults = new List<string>();

                // Every line starts with "SystemInfo" followed by a tag, and the fields are
                // separated by single spaces. Reading Platform here triggers GetModel, which fills
                // the cache that the ModelInfo line reuses.
                myResults.Add("SystemInfo " + "GarvivoVersion" + " " + Platform + " " + productVersion);
                // Field order is product type, version, architecture, SKU, then language code. The
                // numbers are formatted with invariant culture.
                myResults.Add("SystemInfo " + "OSInfo" + " " + "Windows" + " " + osProductType.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + osVersion + " " + osArchitecture + " " + osSKU + " " + osLanguage.ToString(System.Globalization.CultureInfo.InvariantCulture));
                myResults.Add("SystemInfo " + "DotNetInfo" + " " + dotNetVersion + " " + xnaVersion);
                myResults.Add("SystemInfo " + "ModelInfo" + " " + GetModel());
                myResults.Add("SystemInfo " + "CSProductInfo" + " " + csProductVendor + " " + csProductName);
                // Field order is processor count, cores, logical processors, maximum clock speed
                // in MHz, manufacturer, then name.
                myResults.Add("SystemInfo " + "CPUInfo" + " " + cpuCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + cpuNumberOfCores.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + cpuNumberOfLogicalProcessors.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + cpuMaxClockSpeed.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + cpuManufacturer + " " + cpuName);

                // Free memory comes before total visible memory, both in kilobytes.
                myResults.Add("SystemInfo " + "MemoryInfo" + " " + osFreePhysicalMemory.ToString()
                    + " " + osTotalVisibleMemorySize.ToString());

                // Written as width x height of the primary screen's bounds, for example
                // "1920x1080".
                myResults.Add("SystemInfo " + "PrimaryScreenInfo" + " " + Screen.PrimaryScreen.Bounds.Width.ToString()
                    + "x" + Screen.PrimaryScreen.Bounds.Height.ToString());

                foreach (string gpuCaption in gpuCaptions)
                {
                    myResults.Add("SystemInfo " + "GPUInfo" + " " + gpuCaption);
                }
            }
            catch
            {
                // Any exception from the required queries, casts or screen access discards all
                // lines gathered so far.
                myResults = new List<string>(); // Not Windows or error getting info...
            }

            return myResults;
        }

        /// <summary>
        /// Builds "manufacturer vendor model" from Win32_ComputerSystem once and caches it. If the
        /// query fails on the first call, "- - -" is cached and returned from then on.
        /// </summary>
        private string GetModel()
        {
            // The cache check works because the built string always contains at least two spaces
            // and is never empty.
            if (!string.IsNullOrEmpty(_modelString))
                return _modelString;

            var modelName = "-";
            var manufacturer = "-";
            var vendor = "-";

            try
            {
                using (ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                {
                    var osEnumerator = os.Get().GetEnumerator();
                    osEnumerator.MoveNext();
                    var osInfo = (ManagementObject)osEnumerator.Current;
                    // A null property makes ToString throw. The catch then keeps "-" for this
                    // field and every later field, while fields read earlier keep their values.
                    modelName = osInfo.GetPropertyValue("Model").ToString();
                    if (string.IsNullOrEmpty(modelName))
                    {
                        modelName = "-";
                    }
                    manufacturer = osInfo.GetPropertyValue("Manufacturer").ToString();
                    if (string.IsNullOrEmpty(manufacturer))
                    {
                        manufacturer = "-";
                    }
                    vendor = osInfo.GetPropertyValue("Vendor").ToString();
                    if (string.IsNullOrEmpty(vendor))
                    {
                        vendor = "-";
                    }
                }
            }
            catch (Exception)
            {
            }

            _modelString = manufacturer + " " + vendor + " " + modelName;

            return _modelString;
        }

        public override string Platform
        {
            get
            {
                // For example, with a failed model query this returns "WindowsMG - - -".
                return _basePlatform + " " + GetModel();
            }

        }
    }
}
