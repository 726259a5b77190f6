/*
 * Resolves the local data folder and the OBRENEX.db path once, renaming a legacy PharmacyDB.db
 * when no OBRENEX.db exists yet. It then requires a valid MySQLConfig and copies its connection
 * string. Every check in the static constructor throws on failure, so the first use of
 * DatabaseConfig fails with a TypeInitializationException and the type stays unusable for the rest
 * of the process. RefreshConnectionString can be called later to pick up changed MySQL settings.
 */
using System;
using System.IO;
using OBRENEX.Helpers;

namespace OBRENEX.Config
{
    /// <summary>
    /// Database configuration - MySQL/MariaDB only.
    /// Loads MySQL connection settings from mysql_config.json.
    /// </summary>
    public static class DatabaseConfig
    {
        /// <summary>
        /// Path to OBRENEX.db file (for reference only, not used with MySQL)
        /// </summary>
        public static string DatabasePath { get; private set; }

        /// <summary>
        /// MySQL connection string built from mysql_config.json
        /// </summary>
        public static string ConnectionString { get; private set; }

        /// <summary>
        /// Runs once, on the first access to any member, before anything else in the class is read.
        /// </summary>
        static DatabaseConfig()
        {
            // Use %APPDATA%\OBRENEX as default for persistence
            var pharmacyPath = PathHelper.GetSafeAppDataPath("OBRENEX");
            
            if (string.IsNullOrWhiteSpace(pharmacyPath))
            {
                PathHelper.AppendTempLog("[CONFIG] ERROR: pharmacyPath is null/empty after fallback attempts!");
                throw new InvalidOperationException("Unable to determine a valid pharmacy data path. Application cannot start.");
            }

            var oldDatabasePath = PathHelper.SafeCombine(pharmacyPath, "PharmacyDB.db");
            var newDatabasePath = PathHelper.SafeCombine(pharmacyPath, "OBRENEX.db");

            if (string.IsNullOrWhiteSpace(newDatabasePath))
            {
                throw new InvalidOperationException("Unable to construct a valid database file path.");
            }

            // A relative result is anchored to the app base directory. For example,
            // "data\OBRENEX.db" becomes BaseDirectory\data\OBRENEX.db.
            if (!Path.IsPathRooted(newDatabasePath))
            {
                var appBase = AppDomain.CurrentDomain.BaseDirectory ?? Environment.CurrentDirectory;
                PathHelper.AppendTempLog($"[CONFIG] newDatabasePath is not rooted: {newDatabasePath}; AppBase={appBase}; CurrentDir={Environment.CurrentDirectory}");
                if (string.IsNullOrWhiteSpace(appBase))
                {
                    throw new InvalidOperationException("Unable to resolve a rooted path for the database file because the current base directory is unavailable.");
                }

                newDatabasePath = Path.GetFullPath(Path.Combine(appBase, newDatabasePath));
            }

            var databaseDirectory = Path.GetDirectoryName(newDatabasePath);
            if (string.IsNullOrWhiteSpace(databaseDirectory))
            {
                PathHelper.AppendTempLog($"[CONFIG] Unable to determine database directory for path: {newDatabasePath}");
                throw new InvalidOperationException("Unable to determine the database directory for the configured database path.");
            }

            // This call does nothing if the directory exists. It is not wrapped in try, so an
            // access failure escapes as a type initialization error.
            Directory.CreateDirectory(databaseDirectory);

            // Migrate old database if needed
            if (File.Exists(oldDatabasePath) && !File.Exists(newDatabasePath))
            {
                // The rename runs only when the new file is absent, so an existing OBRENEX.db is
                // never overwritten. The old path is not passed through the rooting step above.
                File.Move(oldDatabasePath, newDatabasePath);
            }

            // DatabasePath is set before the MySQL check, but a failure below still makes the
            // whole type unusable.
            DatabasePath = Path.GetFullPath(newDatabasePath);

            // Load MySQL configuration - MySQL is mandatory
            var mysqlConfig = MySQLConfig.Instance;
            // Reading Instance may load the MySQL settings from disk; a null or invalid config
            // stops startup here.
            if (mysqlConfig == null || !mysqlConfig.IsConfigValid())
            {
                throw new InvalidOperationException(
                    "MySQL configuration is invalid. Please configure MySQL connection settings.");
            }

            RefreshConnectionString();
        }

        /// <summary>
        /// Refreshes the connection string from MySQL configuration.
        /// </summary>
        public static void RefreshConnectionString()
        {
            var mysqlConfig = MySQLConfig.Instance;
            if (mysqlConfig == null || !mysqlConfig.IsConfigValid())
            {
                throw new InvalidOperationException("MySQL configuration is invalid. Please configure MySQL connection settings.");
            }

            // Copied once per call, so later edits to MySQLConfig have no effect here until this
            // method runs again.
            ConnectionString = mysqlConfig.ConnectionString;
        }

        private static bool TryEnsureDirectory(string path, out string resolvedPath)
        {
            resolvedPath = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                Directory.CreateDirectory(path);
                resolvedPath = Path.GetFullPath(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
