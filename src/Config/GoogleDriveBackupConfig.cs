/*
 * Lazily loaded shared settings for Google Drive backups and local auto-backups, together with the
 * outcome of the last backup, stored as indented JSON in the OBRENEX data folder. PharmacyDataPath
 * resolves and creates that folder on every read, and the credentials path, token folder and
 * config file path are all built from it. The update methods clamp their inputs and write the
 * whole file at once, and write errors are ignored. IsReadyForBackup combines the enable flag with
 * the presence of the credentials file and the token folder.
 */
using System;
using System.IO;
using System.Text.Json;
using OBRENEX.Helpers;

namespace OBRENEX.Config
{
    /// <summary>
    /// Settings for both Google Drive backups and local auto-backups, kept in one JSON file under
    /// the OBRENEX data folder.
    /// </summary>
    public class GoogleDriveBackupConfig
    {
        private static GoogleDriveBackupConfig? _instance;
        private static readonly object _lock = new object();

        private const string ConfigFileName = "google_drive_backup_config.json";

        public bool EnableBackup { get; set; }
        /// <summary>
        /// Loading never clamps this value; only UpdateAndSave raises it to at least 5.
        /// </summary>
        public int BackupIntervalMinutes { get; set; }
        public string DriveFolderName { get; set; }
        public bool LocalAutoBackupEnabled { get; set; }
        public int LocalBackupIntervalMinutes { get; set; }
        /// <summary>
        /// This value is separate from MaxBackupsToKeep and is clamped to at least 1 by
        /// UpdateLocalBackupSettings.
        /// </summary>
        public int LocalBackupMaxBackupsToKeep { get; set; }
        public string LocalBackupFolderPath { get; set; }
        /// <summary>Application data directory (%APPDATA%\OBRENEX). Google Drive / token settings use this folder too.</summary>
        public static string PharmacyDataPath
        {
            get
            {
                // The fallback chain and directory creation run on every read, and so on every
                // derived path and every save.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                if (string.IsNullOrEmpty(appData))
                {
                    appData = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar);
                }
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.CurrentDirectory;
                }
                if (string.IsNullOrEmpty(appData))
                {
                    appData = Environment.GetEnvironmentVariable("TEMP") ?? "C:\\Temp";
                }

                if (string.IsNullOrEmpty(appData))
                {
                    throw new InvalidOperationException("Unable to determine a valid application data path for GoogleDriveBackupConfig.");
                }

                var dir = Path.Combine(appData, "OBRENEX");
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create or access pharmacy data directory '{dir}'.", ex);
                }

                return dir;
            }
        }
        public static string CredentialsPath
        {
            get => Path.Combine(PharmacyDataPath, "google_credentials.json");
        }

        public static string TokenStorePath
        {
            // IsReadyForBackup checks only that this folder exists, not what is inside it.
            get => Path.Combine(PharmacyDataPath, "GoogleDriveTokens");
        }

        public static string LocalBackupPath
        {
            get
            {
                // Uses the stored folder, or the default Backups folder when it is blank, and
                // creates it. It throws InvalidOperationException if the folder cannot be created.
                var config = Instance;
                var folderPath = !string.IsNullOrWhiteSpace(config.LocalBackupFolderPath)
                    ? config.LocalBackupFolderPath
                    : Path.Combine(PharmacyDataPath, "Backups");

                if (string.IsNullOrWhiteSpace(folderPath))
                {
                    folderPath = Path.Combine(PharmacyDataPath, "Backups");
                }

                // The resolved path is stored in memory only and reaches the file on the next
                // save.
                config.LocalBackupFolderPath = folderPath;

                try
                {
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException($"Failed to create or access local backup directory '{folderPath}'.", ex);
                }

                return folderPath;
            }
            set
            {
                var config = Instance;
                // Blank input falls back to the default folder and other input is trimmed. The
                // setter saves at once but, unlike the getter, does not create the folder.
                var normalizedPath = string.IsNullOrWhiteSpace(value)
                    ? Path.Combine(PharmacyDataPath, "Backups")
                    : value.Trim();

                config.LocalBackupFolderPath = normalizedPath;

                var configPath = Path.Combine(PharmacyDataPath, ConfigFileName);
                SaveConfig(config, configPath);
            }
        }
        /// <summary>
        /// Set through UpdateAndSave with a minimum of 10; this is separate from
        /// LocalBackupMaxBackupsToKeep.
        /// </summary>
        public int MaxBackupsToKeep { get; set; }

        public DateTime? LastBackupTime { get; set; }
        public string LastBackupStatus { get; set; }
        public string LastBackupError { get; set; }

        public static GoogleDriveBackupConfig Instance
        {
            get
            {
                // The outer check avoids locking once a config is cached. The inner check stops a
                // waiting thread from loading a second time.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = LoadOrCreateConfig();
                        }
                    }
                }

                return _instance;
            }
        }

        private static GoogleDriveBackupConfig LoadOrCreateConfig()
        {
            var configPath = Path.Combine(PharmacyDataPath, ConfigFileName);

            GoogleDriveBackupConfig config;
            // The type has no property initializers, so keys missing from an existing file load as
            // false, 0 or null, not as the values from GetDefaultConfig. For example, a file
            // without LocalBackupIntervalMinutes yields 0.
            if (File.Exists(configPath))
            {
                try
                {
                    var json = File.ReadAllText(configPath);
                    config = JsonSerializer.Deserialize<GoogleDriveBackupConfig>(json);
                }
                catch
                {
                    // A corrupt file is replaced by defaults in memory only; the file on disk
                    // stays as it is until the next save.
                    config = GetDefaultConfig();
                }
            }
            else
            {
                config = GetDefaultConfig();
                SaveConfig(config, configPath);
            }

            // Deserialize returns null for JSON "null"; the defaults used in that case are not
            // written.
            return config ?? GetDefaultConfig();
        }

        private static GoogleDriveBackupConfig GetDefaultConfig()
        {
            return new GoogleDriveBackupConfig
            {
                EnableBackup = true,
                BackupIntervalMinutes = 5,
                DriveFolderName = "OBRENEX_Backups",
                LocalAutoBackupEnabled = true,
                LocalBackupIntervalMinutes = 5,
                LocalBackupMaxBackupsToKeep = 10,
                LocalBackupFolderPath = Path.Combine(PharmacyDataPath, "Backups"),
                MaxBackupsToKeep = 100,
                LastBackupStatus = "Not started"
            };
        }

        /// <summary>
        /// The whole object is written, including the last-backup status fields, so every update
        /// method also saves the values set by the others.
        /// </summary>
        private static void SaveConfig(GoogleDriveBackupConfig config, string configPath)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(configPath, json);
            }
            catch (Exception)
            {
                // Ignore save errors
            }
        }

        /// <summary>
        /// Clamps as it stores: an interval of 2 becomes 5 and a count of 3 becomes 10. A blank
        /// driveFolderName becomes "OBRENEX_Backups" and a blank localBackupFolderPath becomes the
        /// default Backups folder.
        /// </summary>
        public void UpdateAndSave(bool enableBackup, int backupIntervalMinutes, string driveFolderName, int maxBackupsToKeep, string localBackupFolderPath = null)
        {
            EnableBackup = enableBackup;
            BackupIntervalMinutes = backupIntervalMinutes < 5 ? 5 : backupIntervalMinutes;
            DriveFolderName = string.IsNullOrWhiteSpace(driveFolderName) ? "OBRENEX_Backups" : driveFolderName.Trim();
            LocalBackupFolderPath = string.IsNullOrWhiteSpace(localBackupFolderPath)
                ? Path.Combine(PharmacyDataPath, "Backups")
                : localBackupFolderPath.Trim();
            MaxBackupsToKeep = maxBackupsToKeep < 10 ? 10 : maxBackupsToKeep;

            var configPath = Path.Combine(PharmacyDataPath, ConfigFileName);
            SaveConfig(this, configPath);
        }

        public void UpdateLocalBackupSettings(bool enabled, int intervalMinutes, string folderPath, int maxBackupsToKeep)
        {
            LocalAutoBackupEnabled = enabled;
            // Both values are raised to at least 1, so 0 minutes becomes 1. The folder path
            // follows the same blank-to-default rule as UpdateAndSave.
            LocalBackupIntervalMinutes = intervalMinutes < 1 ? 1 : intervalMinutes;
            LocalBackupFolderPath = string.IsNullOrWhiteSpace(folderPath)
                ? Path.Combine(PharmacyDataPath, "Backups")
                : folderPath.Trim();
            LocalBackupMaxBackupsToKeep = maxBackupsToKeep < 1 ? 1 : maxBackupsToKeep;

            var configPath = Path.Combine(PharmacyDataPath, ConfigFileName);
            SaveConfig(this, configPath);
        }

        public void UpdateLastBackupStatus(bool success, string message)
        {
            // Records local time. On success the error is cleared to "", and on failure it holds
            // the message.
            LastBackupTime = DateTime.Now;
            LastBackupStatus = success ? "Success" : "Failed";
            LastBackupError = success ? "" : message;

            var configPath = Path.Combine(PharmacyDataPath, ConfigFileName);
            SaveConfig(this, configPath);
        }

        public bool HasCredentialsFile()
        {
            return File.Exists(CredentialsPath);
        }

        public bool IsReadyForBackup()
        {
            // All three conditions must hold; the token folder is only checked for existence.
            return EnableBackup && HasCredentialsFile() && Directory.Exists(TokenStorePath);
        }
    }
}
