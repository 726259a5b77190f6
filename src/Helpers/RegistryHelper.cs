using Microsoft.Win32;
using System;

namespace OBRENEX.Helpers
{
    /// <summary>
    /// Windows Registry helper for storing offline trial tracking data
    /// </summary>
    public static class RegistryHelper
    {
        /// <summary>
        /// Values are stored under the current user's hive, so each Windows user has separate
        /// values.
        /// </summary>
        private const string REGISTRY_PATH = @"Software\OBRENEX";

        /// <summary>
        /// Get a value from Windows Registry
        /// </summary>
        public static string? GetValue(string key)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH);
                // The key is missing until the first SetValue creates it; reads return null until
                // then.
                if (regKey == null) return null;

                return regKey.GetValue(key)?.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Get a DateTime value from Windows Registry
        /// </summary>
        public static DateTime GetDateTime(string key)
        {
            try
            {
                string? value = GetValue(key);
                // Parsing uses the current culture, so a value written under one regional format
                // may fail to parse under another.
                if (!string.IsNullOrEmpty(value) && DateTime.TryParse(value, out DateTime result))
                {
                    return result;
                }
                // MinValue stands for missing or unparsable, so callers must treat it as no stored
                // date.
                return DateTime.MinValue;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Set a value in Windows Registry
        /// </summary>
        public static void SetValue(string key, string value)
        {
            try
            {
                // CreateSubKey opens the key or creates it if it is missing.
                using var regKey = Registry.CurrentUser.CreateSubKey(REGISTRY_PATH);
                regKey.SetValue(key, value);
            }
            catch
            {
                // Silently fail for registry writes
            }
        }

        /// <summary>
        /// Delete a value from Windows Registry
        /// </summary>
        public static void DeleteValue(string key)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(REGISTRY_PATH, true);
                // The false argument means a missing value is not an error; a missing key is
                // skipped by the null check.
                regKey?.DeleteValue(key, false);
            }
            catch
            {
                // Silently fail
            }
        }
    }
}
