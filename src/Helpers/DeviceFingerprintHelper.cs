/*
 * Builds a per-machine identifier by hashing hardware values and the machine name. It also returns
 * the PC name, Windows user name and OS version string, using fixed placeholders when a value is
 * blank or reading it throws. The identifier is computed once per process and kept in a static
 * field.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace OBRENEX.Helpers
{
    public static partial class DeviceFingerprintHelper
    {
        private static string? _cached;

        public static string GetDeviceId()
        {
            if (!string.IsNullOrEmpty(_cached))
                return _cached;

            var parts = new[]
            {
                WmiValue("Win32_ComputerSystemProduct", "UUID"),
                WmiValue("Win32_BaseBoard", "SerialNumber"),
                WmiValue("Win32_Processor", "ProcessorId"),
                Environment.MachineName
            };

            // Blank parts are dropped before joining with |, so a missing serial shifts the string
            // instead of leaving an empty slot.
            var raw = string.Join("|", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
            if (string.IsNullOrWhiteSpace(raw))
            {
                // Reached only if the machine name is blank too. The random GUID makes the
                // identifier differ on every process start, though caching keeps it fixed within
                // one run.
                raw = Environment.MachineName + "|" + Guid.NewGuid().ToString();
            }

            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                // The 32 hash bytes become 64 lowercase hex characters once BitConverter's dashes
                // are removed.
                _cached = BitConverter.ToString(bytes).Replace("-", string.Empty).ToLowerInvariant();
            }

            return _cached;
        }
        public static string GetPcName()
        {
            try
            {
                var pcName = Environment.MachineName;
                if (!string.IsNullOrWhiteSpace(pcName))
                {
                    return pcName;
                }
            }
            catch { }

            return "Unknown-PC";
        }

        public static string GetWindowsUsername()
        {
            try
            {
                var userName = Environment.UserName;
                if (!string.IsNullOrWhiteSpace(userName))
                {
                    return userName;
                }
            }
            catch { }

            return "Unknown-User";
        }

        public static string GetOsVersion()
        {
            try
            {
                var osVersion = Environment.OSVersion?.VersionString;
                if (!string.IsNullOrWhiteSpace(osVersion))
                {
                    return osVersion;
                }
            }
            catch { }

            return "Unknown-OS";
        }
    }
}
