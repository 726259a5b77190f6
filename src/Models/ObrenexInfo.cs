/*
 * Gathers the instance's identity, contact, version, installation and license details into one
 * object. Most values are read from HKEY_CURRENT_USER\Software\OBRENEX through RegistryHelper,
 * with defaults substituted when a value is absent. CollectObrenexInfo calls one private getter
 * per property. Each getter catches its own errors, and RegistryHelper returns null instead of
 * throwing, so a missing key or a registry failure yields the default. The device identifier comes
 * from DeviceFingerprintHelper, while the user identifier falls back to the separate hash from
 * PCSystemInfo. RegistryHelper can also write values, creating the key when needed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Reflection;
using System.Security.Principal;

namespace OBRENEX.Models
{
    /// <summary>
    /// Retrieves OBRENEX instance and device identity information from Windows Registry
    /// Registry Path: HKEY_CURRENT_USER\Software\OBRENEX\
    /// </summary>
    public class ObrenexSyncInfo
    {
        public string? DeviceUUID { get; set; }
        public string? ObrenexName { get; set; }
        public string? OwnerName { get; set; }
        public string? Phone { get; set; }
        public string? City { get; set; }
        public string? SoftwareVersion { get; set; }
        public string? AppBuildVersion { get; set; }
        public DateTime? InstalledDate { get; set; }
        public string? LicenseStatus { get; set; }
        public string? BackupStatus { get; set; }
        public string? UserUuid { get; set; }
        public string? LicenseKey { get; set; }
        public string? LicenseType { get; set; }
        public string? LicenseExpiry { get; set; }
        public string? Status { get; set; }
        public string? ProductCode { get; set; }

        /// <summary>
        /// Get all OBRENEX instance and device information from Registry
        /// </summary>
        public static ObrenexSyncInfo CollectObrenexInfo()
        {
            try
            {
                // If anything in the initializer throws, the method returns null. Since the
                // registry getters catch their own errors, this mostly concerns the fingerprint
                // call.
                return new ObrenexSyncInfo
                {
                    // Primary Identifiers - From Device Fingerprint
                    DeviceUUID = OBRENEX.Helpers.DeviceFingerprintHelper.GetDeviceId(),
                    ObrenexName = GetObrenexName(),
                    OwnerName = GetObrenexOwner(),
                    Phone = GetObrenexPhone(),
                    City = GetObrenexCity(),

                    // Software Information
                    SoftwareVersion = GetSoftwareVersion(),
                    AppBuildVersion = GetAppBuildVersion(),

                    // Installation
                    InstalledDate = GetInstallationDate(),

                    // License
                    LicenseStatus = GetLicenseStatus(),

                    // Security
                    BackupStatus = GetBackupStatus(),

                    // User Identity - From Registry
                    UserUuid = GetObrenexUserUuid(),

                    // License Details
                    LicenseKey = GetLicenseKey(),
                    LicenseType = GetLicenseType(),
                    LicenseExpiry = GetLicenseExpiry(),
                    Status = GetStatus(),
                    ProductCode = GetProductCode()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string GetObrenexName()
        {
            try
            {
                var name = RegistryHelper.GetValue("ObrenexName");
                // An empty stored value is treated like a missing one and replaced by the default.
                return !string.IsNullOrEmpty(name) ? name : "OBRENEX";
            }
            catch { return "OBRENEX"; }
        }

        private static string GetObrenexOwner()
        {
            try
            {
                var owner = RegistryHelper.GetValue("ObrenexOwner");
                // Falls back to the logged-in Windows user name when no owner is stored.
                return !string.IsNullOrEmpty(owner) ? owner : Environment.UserName;
            }
            catch { return Environment.UserName; }
        }

        private static string GetObrenexPhone()
        {
            try
            {
                // Null becomes an empty string, so callers never see null for phone or city.
                return RegistryHelper.GetValue("ObrenexPhone") ?? "";
            }
            catch { return ""; }
        }

        private static string GetObrenexCity()
        {
            try
            {
                return RegistryHelper.GetValue("ObrenexCity") ?? "";
            }
            catch { return ""; }
        }

        private static string GetSoftwareVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString(3) ?? "1.0.0";
            }
            catch { return "1.0.0"; }
        }

        private static string GetAppBuildVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null)
                {
                    // The date part comes from the current clock, not from the assembly, so this
                    // value changes from day to day. Only the revision comes from the version,
                    // zero-padded to three digits; for example revision 7 gives 007.
                    return $"Build {DateTime.Now.Year}.{DateTime.Now.Month:D2}.{DateTime.Now.Day:D2}.{version.Revision:D3}";
                }
                // This fixed string is used when the version is null or when formatting throws.
                return "Build 2026.05.19.001";
            }
            catch { return "Build 2026.05.19.001"; }
        }

        private static DateTime? GetInstallationDate()
        {
            try
            {
                // GetDateTime reports a missing or unparseable value as DateTime.MinValue, which
                // serves here as the not-found marker.
                var date = RegistryHelper.GetDateTime("InstallationDate");
                if (date != DateTime.MinValue)
                    return date;

                var assembly = Assembly.GetExecutingAssembly();
                var file = assembly.Location;
                // Otherwise the creation time of the executing assembly's file stands in; an empty
                // Location yields null.
                return !string.IsNullOrEmpty(file) ? File.GetCreationTime(file) : null;
            }
            catch { return null; }
        }

        private static string GetLicenseStatus()
        {
            try
            {
                var status = RegistryHelper.GetValue("LicenseStatus");
                // Without a stored status, the presence of any license key counts as active. For
                // example, no status plus a key gives active, and neither gives inactive.
                return !string.IsNullOrEmpty(status) ? status : 
                       (!string.IsNullOrEmpty(RegistryHelper.GetValue("LicenseKey")) ? "active" : "inactive");
            }
            catch { return "inactive"; }
        }

        private static string GetBackupStatus()
        {
            try
            {
                var status = RegistryHelper.GetValue("BackupStatus");
                return !string.IsNullOrEmpty(status) ? status : "pending";
            }
            catch { return "pending"; }
        }

        private static string GetObrenexUserUuid()
        {
            try
            {
                var uuid = RegistryHelper.GetValue("UserUuid");
                // The fallback is the Base64 hash from PCSystemInfo, not the hex fingerprint used
                // for DeviceUUID. Nothing is written back, so it is recomputed on every call.
                return !string.IsNullOrEmpty(uuid) ? uuid : PCSystemInfo.GenerateDeviceId();
            }
            catch { return PCSystemInfo.GenerateDeviceId(); }
        }

        private static string GetLicenseKey()
        {
            try
            {
                return RegistryHelper.GetValue("LicenseKey") ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string GetLicenseType()
        {
            try
            {
                return RegistryHelper.GetValue("LicenseType") ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string GetLicenseExpiry()
        {
            try
            {
                return RegistryHelper.GetValue("LicenseExpiry") ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        private static string GetStatus()
        {
            try
            {
                // Uses ?? instead of an emptiness check, so a stored empty string is returned as
                // empty rather than as active.
                return RegistryHelper.GetValue("Status") ?? "active";
            }
            catch { return "active"; }
        }

        private static string GetProductCode()
        {
            try
            {
                var code = RegistryHelper.GetValue("ProductCode");
                return !string.IsNullOrEmpty(code) ? code : "obrenex";
            }
            catch { return "obrenex"; }
        }

        public override string ToString()
        {
            return $"OBRENEX: {ObrenexName} | Owner: {OwnerName} | City: {City} | Version: {SoftwareVersion} | License: {LicenseStatus}";
        }
    }

    /// <summary>
    /// Helper class to read/write registry values under HKEY_CURRENT_USER\Software\OBRENEX\
    /// </summary>
    internal static class RegistryHelper
    {
        /// <summary>
        /// The path is relative to HKEY_CURRENT_USER, so each Windows user keeps separate values.
        /// </summary>
        private const string REGISTRY_PATH = @"Software\OBRENEX";

        public static string GetValue(string key)
        {
            try
            {
                // The key is opened read-only on each call and closed after reading; a missing key
                // gives null.
                var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(REGISTRY_PATH);
                if (regKey == null) return null;
                
                var value = regKey.GetValue(key);
                regKey.Close();
                // Non-string registry values come back through ToString; for example a DWORD of 5
                // becomes "5".
                return value?.ToString();
            }
            catch { return null; }
        }

        public static DateTime GetDateTime(string key)
        {
            try
            {
                var value = GetValue(key);
                // Parsing uses the current culture, so a date stored in another culture's format
                // may fail and fall back to MinValue.
                if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, out var date))
                    return date;
                return DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        public static void SetValue(string key, string value)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it first if absent. Any
                // exception is swallowed, so callers get no signal that a write failed.
                var regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(REGISTRY_PATH);
                if (regKey != null)
                {
                    regKey.SetValue(key, value);
                    regKey.Close();
                }
            }
            catch { }
        }
    }
}
