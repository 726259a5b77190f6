/*
 * Describes the machine for registration. The identifier is hashed from the machine name, the user
 * name and a network adapter's hardware address, and the object also holds host, user, OS,
 * processor, RAM and disk details plus the collection time. CollectSystemInfo fills every property
 * in one pass and returns null if any step throws. ObrenexSyncInfo also uses GenerateDeviceId as
 * its user-identifier fallback.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.NetworkInformation;

namespace OBRENEX.Models
{
    /// <summary>
    /// Collects device identity information
    /// Used for device registration and license verification
    /// </summary>
    public partial class PCSystemInfo
    {
        public string? DeviceId { get; set; }
        public string? PCName { get; set; }
        public string? WindowsUsername { get; set; }
        public string? OSVersion { get; set; }
        public string? Processor { get; set; }
        public string? RAM { get; set; }
        public string? DiskSerial { get; set; }
        public DateTime CollectedAt { get; set; }

        /// <summary>
        /// Generate device ID based on machine name, user name and MAC address
        /// </summary>
        public static string GenerateDeviceId()
        {
            try
            {
                // Changing the user name or the first matching adapter changes the identifier, so
                // it is per user and per machine rather than per machine alone.
                var machineName = Environment.MachineName;
                var username = Environment.UserName;
                var macAddress = GetMacAddress();

                // Combine for unique ID
                var combined = $"{machineName}_{username}_{macAddress}";
                
                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(combined));
                    // The 32 hash bytes encode to 44 Base64 characters ending in '=', and these
                    // may include + and /.
                    return Convert.ToBase64String(hash);
                }
            }
            catch (Exception)
            {
                // The tick count makes this fallback differ on every call, so it cannot match a
                // previously stored identifier.
                var fallback = $"{Environment.MachineName}_{DateTime.Now.Ticks}";

                using (var sha256 = SHA256.Create())
                {
                    byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                    return Convert.ToBase64String(hash).Substring(0, 128);
                }
            }
        }

        /// <summary>
        /// Get MAC address of primary network adapter
        /// </summary>
        private static string GetMacAddress()
        {
            try
            {
                var ni = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var n in ni)
                {
                    // The first Ethernet or Wi-Fi adapter in enumeration order wins, whether or
                    // not it is up. Loopback, tunnel and other adapter types are skipped.
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        // PhysicalAddress.ToString gives hex digits with no separators, for
                        // example 001A2B3C4D5E.
                        return n.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch { }
            // Reached when no adapter matches or enumeration throws; the identifier is then built
            // from the two names only.
            return "UNKNOWN";
        }

        /// <summary>
        /// Collect basic system information
        /// </summary>
        public static PCSystemInfo CollectSystemInfo()
        {
            try
            {
                return new PCSystemInfo
                {
                    DeviceId = GenerateDeviceId(),
                    PCName = Environment.MachineName,
                    WindowsUsername = Environment.UserName,
                    OSVersion = GetOSVersion(),
                    Processor = GetProcessorInfo(),
                    RAM = GetRamInfo(),
                    DiskSerial = GetDiskSerialInfo(),
                    CollectedAt = DateTime.Now
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetOSVersion()
        {
            try
            {
                var os = Environment.OSVersion;
                return $"Windows {os.VersionString}";
            }
            catch { return "Windows (Unknown)"; }
        }

        public override string ToString()
        {
            return $"Device: {DeviceId.Substring(0, 16)}... | PC: {PCName} | User: {WindowsUsername} | OS: {OSVersion}";
        }
    }
}
