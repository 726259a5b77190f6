using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using OBRENEX.Helpers;

namespace OBRENEX.Config
{
    /// <summary>
    /// Stored in %APPDATA%\OBRENEX\app_update_config.json. Values are read at runtime (singleton) and may be edited while the app runs; call <see cref="Save()"/> after changes.
    /// </summary>
    public class AppUpdateConfig
    {
        /// <summary>
        /// Lazily created by Instance with double-checked locking, so the file is loaded once per
        /// process.
        /// </summary>
        private static AppUpdateConfig? _instance;
        private static readonly object _lock = new();

        private const string ConfigFileName = "app_update_config.json";

        /// <summary>Whether update checks are enabled.</summary>
        public bool Enabled { get; set; }

        /// <summary>Base URL of the update server.</summary>
        public string UpdateServerBaseUrl { get; set; }

        /// <summary>User chose “Skip” for this remote version; do not show until a newer version appears.</summary>
        public string? LastSkippedRemoteVersion { get; set; }

        public static AppUpdateConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = LoadOrCreate();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Tries ApplicationData, then LocalApplicationData, the app base directory, the current
        /// directory and TEMP, using the first that is not empty. Creates the OBRENEX folder under it
        /// and throws if that fails.
        /// </summary>
        private static string ConfigPath()
        {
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
                throw new InvalidOperationException("Unable to determine a valid application data path for AppUpdateConfig.");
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
                throw new InvalidOperationException($"Failed to create or access config directory '{dir}' for AppUpdateConfig.", ex);
            }

            return Path.Combine(dir, ConfigFileName);
        }

        private static AppUpdateConfig LoadOrCreate()
        {
            var path = ConfigPath();
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // A JSON "null" deserializes to null and falls through to the defaults below,
                    // like unreadable or malformed files.
                    var loaded = JsonSerializer.Deserialize<AppUpdateConfig>(json);
                    if (loaded != null)
                    {
                        return loaded;
                    }
                }
                catch
                {
                    /* default */
                }
            }

            // Defaults keep update checks off until a server URL is set. The file is written at
            // once so it can be edited by hand.
            var created = new AppUpdateConfig
            {
                Enabled = false,
                UpdateServerBaseUrl = "",
                LastSkippedRemoteVersion = ""
            };
            Save(created);
            return created;
        }

        /// <summary>Write values to %APPDATA%\OBRENEX\app_update_config.json.</summary>
        public static void Save(AppUpdateConfig config)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(ConfigPath(), JsonSerializer.Serialize(config, options));
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>Persist this instance and make it the cached singleton.</summary>
        public void Save()
        {
            Save(this);
            // Replaces the cached singleton, so a separately built instance becomes the one
            // Instance returns afterwards.
            _instance = this;
        }

    }
}
