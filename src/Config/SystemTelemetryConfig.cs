/*
 * Holds device telemetry upload settings as a lazily created shared instance backed by a JSON file
 * in the OBRENEX folder. Loading normalizes the API base URL and puts a placeholder in an empty
 * key; if the file is missing or unreadable, the URL is taken from CloudSyncConfig, then
 * AppUpdateConfig, then a built-in default, and the result is written back. Both save paths
 * re-normalize before writing, and the instance Save also makes that object the shared instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace OBRENEX.Config
{
    /// <summary>
    /// Device telemetry upload settings (system_telemetry_config.json in OBRENEX app data).
    /// </summary>
    public class SystemTelemetryConfig
    {
        /// <summary>
        /// Process-wide telemetry settings, created once from system_telemetry_config.json in the
        /// OBRENEX folder.
        /// </summary>
        private static SystemTelemetryConfig? _instance;
        private static readonly object Lock = new();
        private const string FileName = "system_telemetry_config.json";

        public bool Enabled { get; set; } = true;
        public string ApiBaseUrl { get; set; } = "";
        public string ApiKey { get; set; } = "";
        /// <summary>
        /// Defaults to 1 for new objects and for files that omit the field.
        /// </summary>
        public int SyncIntervalMinutes { get; set; } = 1;

        public static SystemTelemetryConfig Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (Lock)
                    {
                        if (_instance == null)
                            _instance = LoadOrCreate();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Picks the first non-empty base folder without testing writability, and throws
        /// InvalidOperationException if the directory cannot be created, so Instance can throw.
        /// </summary>
        public static string ConfigDirectory()
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar);
            }
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = Environment.CurrentDirectory;
            }
            if (string.IsNullOrEmpty(basePath))
            {
                basePath = Environment.GetEnvironmentVariable("TEMP") ?? @"C:\Temp";
            }
            // Reached only if TEMP is present but empty.
            if (string.IsNullOrEmpty(basePath))
            {
                throw new InvalidOperationException("Unable to determine a valid application data path for SystemTelemetryConfig.");
            }

            string dir = Path.Combine(basePath, "OBRENEX");
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to create or access config directory '{dir}' for SystemTelemetryConfig.", ex);
            }

            return dir;
        }

        /// <summary>
        /// Recomputed on each call, so the directory is re-checked and created as needed.
        /// </summary>
        private static string ConfigPath() => Path.Combine(ConfigDirectory(), FileName);

        private static SystemTelemetryConfig LoadOrCreate()
        {
            var path = ConfigPath();
            if (File.Exists(path))
            {
                try
                {
                    var loaded = JsonSerializer.Deserialize<SystemTelemetryConfig>(File.ReadAllText(path));
                    if (loaded != null)
                    {
                        // The URL is normalized on load and again on every save, so stored values
                        // converge on the normalized form.
                        loaded.ApiBaseUrl = Helpers.ApiUrlResolver.Normalize(loaded.ApiBaseUrl);
                        if (string.IsNullOrWhiteSpace(loaded.ApiKey))
                            loaded.ApiKey = "CHANGE_ME_DEVICE_API_KEY";
                        return loaded;
                    }
                }
                catch
                {
                    // recreate
                }
            }

            string url = "https://api.example";
            try
            {
                // Read inside the try so a failure creating the other configs keeps the default
                // URL instead of aborting creation.
                if (!string.IsNullOrWhiteSpace(CloudSyncConfig.Instance.ApiBaseUrl))
                {
                    url = Helpers.ApiUrlResolver.Normalize(CloudSyncConfig.Instance.ApiBaseUrl);
                }
                else
                {
                    var updateConfig = AppUpdateConfig.Instance;
                    if (!string.IsNullOrWhiteSpace(updateConfig?.UpdateServerBaseUrl))
                        url = Helpers.ApiUrlResolver.Normalize(updateConfig.UpdateServerBaseUrl);
                }
            }
            catch
            {
                // keep default url
            }

            var def = new SystemTelemetryConfig
            {
                Enabled = true,
                ApiBaseUrl = Helpers.ApiUrlResolver.Normalize(url)
            };
            // Set after the initializer, so Save's empty-key check has nothing to replace here.
            def.ApiKey = "CHANGE_ME_DEVICE_API_KEY";
            Save(def);
            return def;
        }

        public static void Save(SystemTelemetryConfig config)
        {
            try
            {
                config.ApiBaseUrl = Helpers.ApiUrlResolver.Normalize(config.ApiBaseUrl);
                if (string.IsNullOrWhiteSpace(config.ApiKey))
                    config.ApiKey = "CHANGE_ME_DEVICE_API_KEY";
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                // ConfigPath can throw, but the catch turns that into a silent no-op.
                File.WriteAllText(ConfigPath(), json);
            }
            catch
            {
                // ignore
            }
        }

        public void Save()
        {
            Save(this);
            // Only this overload replaces the shared instance; the static Save writes the file but
            // leaves Instance pointing at the old object.
            _instance = this;
        }
    }
}
