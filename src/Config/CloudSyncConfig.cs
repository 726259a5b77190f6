/*
 * Holds the cloud sync registration and connection settings as one lazily loaded shared instance,
 * stored as indented JSON in an OBRENEX folder under the first non-empty data directory. On first
 * access, Instance reads the file, fills in a missing device id, and normalizes the base URL and
 * registration state. If the file is missing or unreadable, it builds a new config instead, takes
 * the base URL from AppUpdateConfig's update server URL (with a fallback passed to
 * ApiUrlResolver), and writes it out. Write failures are ignored, so the file can fall behind the
 * in-memory values. ResetCloudRegistration clears the registration fields on the shared instance
 * and saves.
 */
using System;
using System.IO;
using System.Text.Json;
using OBRENEX.Helpers;

namespace OBRENEX.Config
{
    public class CloudSyncConfig
    {
        private static CloudSyncConfig? _instance;
        private static readonly object Lock = new();

        private const string FileName = "cloud_sync_config.json";

        /// <summary>True once the device has been registered with the cloud.</summary>
        public bool IsRegistered { get; set; }

        /// <summary>
        /// The initializer also applies when the JSON has no Enabled key, because System.Text.Json
        /// leaves missing properties at their constructed values.
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>Cloud base URL.</summary>
        public string ApiBaseUrl { get; set; } = "";

        public string ApiKey { get; set; } = "";

        public string DeviceId { get; set; } = "";

        public string DeviceToken { get; set; } = "";

        public int UserId { get; set; }

        public string PharmacyName { get; set; } = "";

        public string OwnerName { get; set; } = "";

        public string Phone { get; set; } = "";

        public string City { get; set; } = "";

        public string LicenseKey { get; set; } = "";

        public DateTime? RegisteredAt { get; set; }

        public DateTime? LastSyncAt { get; set; }

        /// <summary>
        /// This class never clamps the value; a stored 0 or negative number is returned as is.
        /// </summary>
        public int SyncIntervalMinutes { get; set; } = 1;

        public static CloudSyncConfig Instance
        {
            get
            {
                // The outer check skips the lock once a config is cached. The inner check stops a
                // thread that waited on the lock from loading the file a second time.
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
        /// True when either half is missing. For example, IsRegistered true with DeviceToken ""
        /// gives true.
        /// </summary>
        public bool NeedsRegistration => !IsRegistered || string.IsNullOrEmpty(DeviceToken);

        /// <summary>
        /// Creates %APPDATA%\OBRENEX\cloud_sync_config.json on first launch (is_registered=false).
        /// </summary>
        public static void EnsureConfigFileExists()
        {
            // When the file already exists, reading Instance loads and normalizes it; nothing new
            // is written here.
            var path = ConfigPath();
            if (File.Exists(path))
            {
                _ = Instance;
                return;
            }

            var baseUrl = "";
            // Any failure reading the update config is swallowed, which leaves baseUrl empty so
            // the resolver's fallback is used.
            try
            {
                var updateConfig = AppUpdateConfig.Instance;
                if (!string.IsNullOrWhiteSpace(updateConfig?.UpdateServerBaseUrl))
                    baseUrl = updateConfig.UpdateServerBaseUrl.Trim().TrimEnd('/');
            }
            catch { }
            baseUrl = ApiUrlResolver.ResolveBaseUrl(baseUrl, "https://pos.example");

            var config = new CloudSyncConfig
            {
                DeviceId = DeviceFingerprintHelper.GetDeviceId(),
                ApiBaseUrl = baseUrl,
                Enabled = true,
                IsRegistered = false,
            };

            Save(config);
            // Replaces any cached instance, so Instance returns this config even if the write
            // above failed.
            _instance = config;
        }

        /// <summary>Config directory (%APPDATA%\OBRENEX).</summary>
        public static string ConfigDirectory()
        {
            // Each empty result moves on to the next source: roaming app data, local app data, the
            // app base directory, the current directory, then TEMP.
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
                throw new InvalidOperationException("Unable to determine a valid application data path for CloudSyncConfig.");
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
                throw new InvalidOperationException($"Failed to create or access config directory '{dir}'.", ex);
            }

            return dir;
        }

        /// <summary>
        /// Goes through ConfigDirectory on every call, so the folder is created again if it was
        /// deleted while running.
        /// </summary>
        private static string ConfigPath() => Path.Combine(ConfigDirectory(), FileName);

        private static CloudSyncConfig LoadOrCreate()
        {
            var path = ConfigPath();
            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // No JsonPropertyName attributes are used, so the JSON keys must match the C#
                    // property names.
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<CloudSyncConfig>(json);
                    if (loaded != null)
                    {
                        // The filled-in id and the normalizations below exist only in memory until
                        // the next Save.
                        if (string.IsNullOrWhiteSpace(loaded.DeviceId))
                            loaded.DeviceId = DeviceFingerprintHelper.GetDeviceId();
                        loaded.ApiBaseUrl = ApiUrlResolver.Normalize(loaded.ApiBaseUrl);
                        // A stored IsRegistered=true with a blank token comes back as
                        // unregistered, with UserId set to 0.
                        loaded.NormalizeRegistrationState();
                        return loaded;
                    }
                }
                catch
                {
                    /* default */
                }
            }

            // This point is reached when the file is missing, fails to parse, or deserializes to
            // null; in every case the new config overwrites the file.
            var baseUrl = "";
            try
            {
                var updateConfig = AppUpdateConfig.Instance;
                if (!string.IsNullOrWhiteSpace(updateConfig?.UpdateServerBaseUrl))
                    baseUrl = updateConfig.UpdateServerBaseUrl.Trim().TrimEnd('/');
            }
            catch { }
            baseUrl = ApiUrlResolver.ResolveBaseUrl(baseUrl, "https://pos.example");

            var created = new CloudSyncConfig
            {
                DeviceId = DeviceFingerprintHelper.GetDeviceId(),
                ApiBaseUrl = baseUrl,
                Enabled = true,
            };
            Save(created);
            return created;
        }

        public static void Save(CloudSyncConfig config)
        {
            try
            {
                // Normalize changes the caller's object even when the write that follows fails.
                config.ApiBaseUrl = ApiUrlResolver.Normalize(config.ApiBaseUrl);
                var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
                File.WriteAllText(ConfigPath(), System.Text.Json.JsonSerializer.Serialize(config, options));
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public void Save()
        {
            Save(this);
            // The saved object becomes the one Instance returns, even if it was a separate copy
            // and not the cached instance.
            _instance = this;
        }

        /// <summary>Clears the registration state when no device token is stored.</summary>
        public void NormalizeRegistrationState()
        {
            // A whitespace-only token counts as missing and is replaced with "".
            if (string.IsNullOrWhiteSpace(DeviceToken))
            {
                IsRegistered = false;
                DeviceToken = "";
                UserId = 0;
            }
        }

        /// <summary>Clears the stored cloud registration details.</summary>
        public static void ResetCloudRegistration()
        {
            // ApiBaseUrl, ApiKey, DeviceId and SyncIntervalMinutes are kept, so the device can
            // register again against the same server.
            var cfg = Instance;
            cfg.IsRegistered = false;
            cfg.DeviceToken = "";
            cfg.UserId = 0;
            cfg.PharmacyName = "";
            cfg.OwnerName = "";
            cfg.Phone = "";
            cfg.City = "";
            cfg.LicenseKey = "";
            cfg.RegisteredAt = null;
            cfg.LastSyncAt = null;
            cfg.Enabled = true;
            if (string.IsNullOrWhiteSpace(cfg.DeviceId))
                cfg.DeviceId = DeviceFingerprintHelper.GetDeviceId();
            cfg.Save();
        }

        /// <summary>
        /// This uses IsNullOrWhiteSpace while NeedsRegistration uses IsNullOrEmpty, so a
        /// whitespace-only token makes both properties false; a token loaded from the file is
        /// already cleared by NormalizeRegistrationState.
        /// </summary>
        public bool IsCloudRegistered => IsRegistered && !string.IsNullOrWhiteSpace(DeviceToken);
    }
}
