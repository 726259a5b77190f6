/*
 * Holds the process-wide MySQL connection settings, created lazily on first access to Instance
 * from a JSON file in the first writable candidate folder. Loading deserializes the file, rebuilds
 * the connection string and keeps it only if it passes the validity check; otherwise defaults are
 * written to disk and used. ConnectionString changes only inside BuildConnectionString, so every
 * path that edits fields calls it before saving. TryResolveLanServer, used in LAN mode, probes the
 * stored host, then discovered servers, then loopback, and persists whichever answers.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace OBRENEX.Config
{
    public class MySQLConfig
    {
        /// <summary>
        /// Used as the LanDiscoveryPort value in the defaults written when no usable file exists.
        /// </summary>
        public const int DefaultDiscoveryPort = 40201;

        private const string DefaultHost = "db.example";
        private const string DefaultPort = "3306";
        private const string DefaultUsername = "pos_user";
        private const string DefaultPassword = "CHANGE_ME";
        private const string DefaultDatabase = "pos_db";
        /// <summary>
        /// Cached after the first load; _lock only guards that first creation.
        /// </summary>
        private static MySQLConfig? _instance;
        private static readonly object _lock = new object();
        private const string ConfigFileName = "mysql_config.json";

        public string Host { get; set; }
        public string Port { get; set; }
        public bool UseLanDiscovery { get; set; }
        public bool IsLanServerMode { get; set; }
        public int LanDiscoveryPort { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
        public bool EnableSync { get; set; }
        public int SyncIntervalMinutes { get; set; }

        /// <summary>
        /// Stays empty when required fields are missing, which makes IsConfigValid false.
        /// </summary>
        public string ConnectionString { get; private set; }

        public static MySQLConfig Instance
        {
            get
            {
                // The outer check skips the lock once loaded; the inner check stops a second
                // thread that waited on the lock from loading again.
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

        /// <summary>
        /// Any unreadable, unparsable or incomplete file is overwritten with defaults, so hand
        /// edits that leave Port, Username or Database empty, or Host without LAN discovery, are
        /// lost on the next start.
        /// </summary>
        private static MySQLConfig LoadOrCreateConfig()
        {
            string configPath = ResolveConfigPath();

            MySQLConfig? config = null;
            if (File.Exists(configPath))
            {
                try
                {
                    var json = File.ReadAllText(configPath);
                    config = JsonSerializer.Deserialize<MySQLConfig>(json);

                    if (config != null)
                    {
                        // Must run before IsConfigValid, which also requires a non-empty
                        // ConnectionString.
                        config.BuildConnectionString();
                        // The LAN branch accepts a file with an empty Host, because LAN mode
                        // builds a connection string without requiring Host.
                        if (config.IsConfigValid() ||
                            (config.UseLanDiscovery && !string.IsNullOrEmpty(config.ConnectionString)))
                        {
                            return config;
                        }
                    }
                }
                catch
                {
                    // Any read or JSON error falls through to the defaults below, overwriting the
                    // file.
                    config = null;
                }
            }

            // Create or recreate default config
            config = GetDefaultConfig();
            SaveConfig(config, configPath);
            config.BuildConnectionString();
            return config;
        }

        /// <summary>
        /// Uses the first candidate folder in which the OBRENEX directory can be created; falls back to C:\Temp.
        /// </summary>
        private static string ResolveConfigPath()
        {
            // Returns null when the folder is blank or the OBRENEX directory cannot be created, so
            // the loop tries the next candidate.
            static string? TryConfigPathIn(string? folder)
            {
                if (string.IsNullOrWhiteSpace(folder)) return null;
                try
                {
                    var dir = Path.Combine(folder, "OBRENEX");
                    Directory.CreateDirectory(dir);
                    return Path.Combine(dir, ConfigFileName);
                }
                catch
                {
                    return null;
                }
            }

            // Order sets precedence: roaming app data first, the user profile last; TEMP falls
            // back to C:\Temp only when the variable is unset.
            var candidates = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                AppDomain.CurrentDomain.BaseDirectory?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Environment.CurrentDirectory,
                Environment.GetEnvironmentVariable("TEMP") ?? @"C:\Temp",
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };

            foreach (var folder in candidates)
            {
                var p = TryConfigPathIn(folder);
                // CreateDirectory also succeeds when the directory already exists, so an existing
                // folder is reused.
                if (p != null) return p;
            }

// Ultimate fallback
            var forcedDir = Path.Combine(@"C:\Temp", "OBRENEX");
            // Not wrapped in try, so a failure here propagates out of Instance or Save.
            Directory.CreateDirectory(forcedDir);
            return Path.Combine(forcedDir, ConfigFileName);
        }

        private static MySQLConfig GetDefaultConfig()
        {
            return new MySQLConfig
            {
                Host = DefaultHost,
                Port = DefaultPort,
                UseLanDiscovery = false,    // no LAN — always public MySQL
                IsLanServerMode = true,
                LanDiscoveryPort = DefaultDiscoveryPort,
                Username = DefaultUsername,
                Password = DefaultPassword,
                Database = DefaultDatabase,
                EnableSync = true,
                SyncIntervalMinutes = 5
            };
        }

        /// <summary>
        /// Write failures are swallowed, so the caller keeps the in-memory values even when nothing
        /// reached disk.
        /// </summary>
        private static void SaveConfig(MySQLConfig config, string configPath)
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(config, options);
                File.WriteAllText(configPath, json);
            }
            catch (Exception)
            {
                // File access error
            }
        }

        public void BuildConnectionString()
        {
            // Both branches produce the same string; they differ only in whether an empty Host
            // blanks it.
            if (UseLanDiscovery)
            {
                // Check if all required fields are populated
                if (string.IsNullOrEmpty(Port) || 
                    string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Database))
                {
                    ConnectionString = "";
                    return;
                }
                // Each value goes through Pair, so a password such as a;b is written quoted as
                // Pwd="a;b" rather than splitting into a new key.
                ConnectionString = $"{Pair("Server", Host)};{Pair("Port", Port)};{Pair("Database", Database)};{Pair("Uid", Username)};{Pair("Pwd", Password)};Pooling=true;Minimum Pool Size=1;Maximum Pool Size=50;Connection Lifetime=300;Connection Timeout=5;Default Command Timeout=15;";
            }
            else
            {
                // Check if all required fields are populated
                if (string.IsNullOrEmpty(Host) || string.IsNullOrEmpty(Port) || 
                    string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Database))
                {
                    ConnectionString = "";
                    return;
                }
                ConnectionString = $"{Pair("Server", Host)};{Pair("Port", Port)};{Pair("Database", Database)};{Pair("Uid", Username)};{Pair("Pwd", Password)};Pooling=true;Minimum Pool Size=1;Maximum Pool Size=50;Connection Lifetime=300;Connection Timeout=5;Default Command Timeout=15;";
            }
        }

        private static string Pair(string key, string? value)
        {
            var sb = new StringBuilder();
            // AppendKeyValuePair adds quoting when the value contains separators or quotes; a null
            // value is written as an empty one, giving e.g. Pwd=.
            DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value ?? "");
            return sb.ToString();
        }

        /// <summary>
        /// Overwrites every field without validation; an empty Username yields an empty
        /// ConnectionString that is still saved.
        /// </summary>
        public void UpdateAndSave(string host, string port, bool useLanDiscovery, bool isLanServerMode, int lanDiscoveryPort, string username, string password, string database, bool enableSync, int syncInterval)
        {
            Host = host;
            Port = port;
            UseLanDiscovery = useLanDiscovery;
            IsLanServerMode = isLanServerMode;
            LanDiscoveryPort = lanDiscoveryPort;
            Username = username;
            Password = password;
            Database = database;
            EnableSync = enableSync;
            SyncIntervalMinutes = syncInterval;

            BuildConnectionString();
            Save();
        }

        public void Save()
        {
            // The path is resolved again on each save, so it can differ from the file that was
            // loaded if folder availability changed.
            string configPath = ResolveConfigPath();
            SaveConfig(this, configPath);
        }

        public bool IsConfigValid()
        {
            // Password is not checked, so an empty password still counts as valid.
            return !string.IsNullOrEmpty(Host) &&
                   !string.IsNullOrEmpty(Port) &&
                   !string.IsNullOrEmpty(Username) &&
                   !string.IsNullOrEmpty(Database) &&
                   !string.IsNullOrEmpty(ConnectionString);
        }

        /// <summary>
        /// If configured for LAN and the stored host is unreachable, scan for another OBRENEX LAN host and persist it.
        /// </summary>
        public bool TryResolveLanServer()
        {
            // Outside LAN mode nothing is probed and the stored settings are accepted as they are.
            if (!UseLanDiscovery) return true;
            try
            {
                // An unparsable Port, e.g. "abc", probes 3306 while the Port string itself is left
                // unchanged.
                var port = int.TryParse(Port, out var p) ? p : 3306;
                if (!string.IsNullOrWhiteSpace(Host) &&
                    Services.NetworkConnectivityService.Instance.CanReachMySQLServerAsync(Host, port, 2000).GetAwaiter().GetResult())
                {
                    BuildConnectionString();
                    return true;
                }

                // Blocks the calling thread on the asynchronous discovery call.
                var discovered = Services.LanDiscoveryService.Instance.DiscoverServersAsync(5000).GetAwaiter().GetResult();
                if (discovered != null && discovered.Count > 0)
                {
                    // Prefer servers on the standard MySQL port 3306.
                    var best = discovered
                        .OrderByDescending(s => s.Port == 3306)
                        .ThenBy(s => s.ServerName)
                        .First();
                    Host = best.Host;
                    Port = best.Port.ToString();
                    BuildConnectionString();
                    Save();
                    return true;
                }

                // The loopback probe reuses the parsed port, not one from discovery, and keeps the
                // current Port string.
                if (Services.NetworkConnectivityService.Instance.CanReachMySQLServerAsync("127.0.0.1", port, 2000).GetAwaiter().GetResult())
                {
                    Host = "127.0.0.1";
                    BuildConnectionString();
                    Save();
                    return true;
                }

                return false;
            }
            catch
            {
                // Any exception from probing or discovery is reported as failure rather than
                // thrown.
                return false;
            }
        }
    }
}
