/*
 * Reads processor name, installed memory and disk serial through WMI, each through one helper that
 * returns an empty string off Windows or on any failure.
 */
using System;
using System.Globalization;
using System.Management;

namespace OBRENEX.Helpers
{
    /// <summary>
    /// Hardware values read through WMI; empty where WMI is not there (not Windows, or a query fails).
    /// </summary>
    public static partial class DeviceFingerprintHelper
    {
        public static string GetProcessor() => WmiValue("Win32_Processor", "Name");

        public static string GetRam()
        {
            var bytes = WmiValue("Win32_ComputerSystem", "TotalPhysicalMemory");
            // TotalPhysicalMemory is a byte count turned into binary gigabytes with at most one
            // decimal, so 17179869184 bytes gives "16 GB"; empty or unparsable input gives an
            // empty string.
            return ulong.TryParse(bytes, out var total)
                ? (total / 1024d / 1024d / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
                : string.Empty;
        }

        public static string GetDiskSerial() => WmiValue("Win32_DiskDrive", "SerialNumber");

        private static string WmiValue(string wmiClass, string property)
        {
            if (!OperatingSystem.IsWindows())
                return string.Empty;

            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
                {
                    // With several instances, such as more than one disk, the first non-blank
                    // trimmed value wins.
                    foreach (var item in searcher.Get())
                    {
                        var value = item[property]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(value))
                            return value;
                    }
                }
            }
            catch { }

            return string.Empty;
        }
    }
}
