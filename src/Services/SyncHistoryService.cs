/*
 * Records each client sync run, and the per-table progress of incremental sync, in three MySQL
 * tables that it creates on construction. A caller opens a run with CreateSyncRecord, which stores
 * an InProgress row and returns its id, and later closes it by passing that id to
 * UpdateSyncRecord. GetSyncHistory lists runs newest first. UpdateLastSyncData and GetLastSyncedId
 * keep one row per table name holding the last synced id. Each method opens its own connection
 * from DatabaseConfig and swallows exceptions, returning -1, 0, an empty or partial list, or
 * nothing instead.
 */
using System;
using System.Collections.Generic;
using OBRENEX.Config;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    /// <summary>
    /// Sync History Service
    /// Tracks all sync operations between client and server
    /// </summary>
    public class SyncHistoryService
    {
        // MySQL database for client-side sync tracking
        private static SyncHistoryService? _instance;
        /// <summary>
        /// Guards the first creation of the instance in Instance.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Double-checked locking: the unlocked null test skips the lock once the instance exists,
        /// and the second test inside the lock stops two threads that both saw null from each
        /// creating an instance.
        /// </summary>
        public static SyncHistoryService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new SyncHistoryService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Public, so instances can also be created directly. Each construction reruns the table
        /// creation, which leaves existing tables alone because every statement uses IF NOT EXISTS.
        /// </summary>
        public SyncHistoryService()
        {
            InitializeSyncTables();
        }

        /// <summary>
        /// Statements run in order and ExecuteCommand does not catch, so the first failure skips
        /// the remaining tables. SyncedTables has to follow SyncHistory because of its foreign key.
        /// </summary>
        private void InitializeSyncTables()
        {
            try
            {
                // Start, end and last-sync times are kept as TEXT in the yyyy-MM-dd HH:mm:ss form
                // that the methods below write; CreatedAt and UpdatedAt are DATETIME columns with
                // database defaults.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Create SyncHistory table
                    ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS SyncHistory (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            ComputerId VARCHAR(255) NOT NULL,
                            ComputerName TEXT,
                            UserId INTEGER,
                            SyncStartTime TEXT NOT NULL,
                            SyncEndTime TEXT,
                            Status TEXT NOT NULL,
                            RecordsSynced INTEGER DEFAULT 0,
                            ErrorMessage TEXT,
                            SyncType TEXT,
                            CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                        )");

                    // Create SyncedTables table
                    ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS SyncedTables (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            SyncHistoryId INTEGER NOT NULL,
                            TableName TEXT,
                            RecordCount INTEGER,
                            SyncedSuccessfully INTEGER,
                            SyncedFailed INTEGER,
                            LastSyncedAt TEXT,
                            FOREIGN KEY (SyncHistoryId) REFERENCES SyncHistory(Id)
                        )");

                    // Create LastSyncData table
                    ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS LastSyncData (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            TableName VARCHAR(255) UNIQUE NOT NULL,
                            LastSyncedId INTEGER DEFAULT 0,
                            LastSyncTime TEXT,
                            UpdatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                        )");

                    connection.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Create a new sync history record
        /// </summary>
        public int CreateSyncRecord(string computerId, string? computerName, int? userId, string syncType)
        {
            // Any failure, including a failed connection, returns -1. Passing -1 on to
            // UpdateSyncRecord matches no row and updates nothing.
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Both statements run in one command on the same connection. ExecuteScalar
                    // returns the first column of the first result, which here is
                    // LAST_INSERT_ID(), the id just generated on this connection.
                    using (var cmd = new MySqlCommand(@"
                        INSERT INTO SyncHistory (ComputerId, ComputerName, UserId, SyncStartTime, Status, SyncType)
                        VALUES (@computerId, @computerName, @userId, @syncStartTime, @status, @syncType);
                        SELECT LAST_INSERT_ID();", connection))
                    {
                        cmd.Parameters.AddWithValue("@computerId", computerId);
                        // A null computer name is stored as an empty string, while a null user id
                        // is stored as SQL NULL.
                        cmd.Parameters.AddWithValue("@computerName", computerName ?? "");
                        cmd.Parameters.AddWithValue("@userId", userId ?? (object)DBNull.Value);
                        // The start time is local time as text. Its fixed-width layout sorts as
                        // text in chronological order, which GetSyncHistory relies on.
                        cmd.Parameters.AddWithValue("@syncStartTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        // Every new run starts as InProgress until UpdateSyncRecord sets its final
                        // status.
                        cmd.Parameters.AddWithValue("@status", "InProgress");
                        // A null sync type falls back to Manual.
                        cmd.Parameters.AddWithValue("@syncType", syncType ?? "Manual");

                        return Convert.ToInt32(cmd.ExecuteScalar());
                    }
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Update sync record with results
        /// </summary>
        public void UpdateSyncRecord(int syncHistoryId, string status, int recordsSynced, string? errorMessage = null)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Overwrites status, record count, end time and error message. A null error is
                    // stored as an empty string, so it reads back as "" rather than NULL.
                    using (var cmd = new MySqlCommand(@"
                        UPDATE SyncHistory 
                        SET Status = @status, RecordsSynced = @recordsSynced, SyncEndTime = @syncEndTime, ErrorMessage = @errorMessage
                        WHERE Id = @id", connection))
                    {
                        cmd.Parameters.AddWithValue("@status", status);
                        cmd.Parameters.AddWithValue("@recordsSynced", recordsSynced);
                        cmd.Parameters.AddWithValue("@syncEndTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@errorMessage", errorMessage ?? "");
                        // An id that matches nothing, such as -1 from a failed CreateSyncRecord,
                        // updates zero rows without an error.
                        cmd.Parameters.AddWithValue("@id", syncHistoryId);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get sync history for computer
        /// </summary>
        public List<SyncHistoryRecord> GetSyncHistory(int limit = 50)
        {
            // The list is created outside the try, so any rows read before an exception are still
            // returned.
            var records = new List<SyncHistoryRecord>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // There is no ComputerId filter, so this returns the newest runs from every
                    // computer in the table. Ordering by the TEXT start time works because
                    // fixed-layout values such as 09:05:00 and 10:00:00 compare character by
                    // character in time order.
                    using (var cmd = new MySqlCommand(@"
                        SELECT Id, ComputerId, ComputerName, UserId, SyncStartTime, SyncEndTime, Status, RecordsSynced, ErrorMessage, SyncType
                        FROM SyncHistory
                        ORDER BY SyncStartTime DESC
                        LIMIT @limit", connection))
                    {
                        // limit caps the number of rows returned; the default is 50.
                        cmd.Parameters.AddWithValue("@limit", limit);

                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // UserId and SyncEndTime map SQL NULL to null. The other text
                                // columns go through ToString, which turns NULL into an empty
                                // string, and the times are parsed back from the stored local-time
                                // text.
                                records.Add(new SyncHistoryRecord
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    ComputerId = reader["ComputerId"].ToString()!,
                                    ComputerName = reader["ComputerName"].ToString()!,
                                    UserId = reader["UserId"] != DBNull.Value ? Convert.ToInt32(reader["UserId"]) : null,
                                    SyncStartTime = DateTime.Parse(reader["SyncStartTime"].ToString()!),
                                    SyncEndTime = reader["SyncEndTime"] != DBNull.Value ? DateTime.Parse(reader["SyncEndTime"].ToString()!) : null,
                                    Status = reader["Status"].ToString()!,
                                    RecordsSynced = Convert.ToInt32(reader["RecordsSynced"]),
                                    ErrorMessage = reader["ErrorMessage"].ToString()!,
                                    SyncType = reader["SyncType"].ToString()!
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return records;
        }

        /// <summary>
        /// Update last synced ID for a table (for incremental sync)
        /// </summary>
        public void UpdateLastSyncData(string tableName, int lastSyncedId)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Check if record exists
                    string checkQuery = "SELECT COUNT(*) FROM LastSyncData WHERE TableName = @tableName";
                    // The count decides between insert and update; TableName is UNIQUE, so the
                    // count is only ever 0 or 1.
                    int count = 0;

                    using (var checkCmd = new MySqlCommand(checkQuery, connection))
                    {
                        checkCmd.Parameters.AddWithValue("@tableName", tableName);
                        count = Convert.ToInt32(checkCmd.ExecuteScalar());
                    }

                    string query;
                    if (count > 0)
                    {
                        // Update existing
                        query = @"UPDATE LastSyncData SET LastSyncedId = @lastSyncedId, LastSyncTime = @lastSyncTime, UpdatedAt = @updatedAt WHERE TableName = @tableName";
                    }
                    else
                    {
                        // Insert new
                        query = @"INSERT INTO LastSyncData (TableName, LastSyncedId, LastSyncTime, UpdatedAt) VALUES (@tableName, @lastSyncedId, @lastSyncTime, @updatedAt)";
                    }

                    // Both branches use the same four parameter names, so one parameter block
                    // serves either query.
                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", tableName);
                        cmd.Parameters.AddWithValue("@lastSyncedId", lastSyncedId);
                        // LastSyncTime and UpdatedAt are both given the current local time as
                        // text.
                        cmd.Parameters.AddWithValue("@lastSyncTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@updatedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get last synced ID for a table
        /// </summary>
        public int GetLastSyncedId(string tableName)
        {
            // Returns 0 when no row exists, when the stored value is NULL (Convert.ToInt32 of
            // DBNull throws into the catch) or when the query fails, so a caller cannot tell these
            // cases apart.
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var cmd = new MySqlCommand(
                        "SELECT LastSyncedId FROM LastSyncData WHERE TableName = @tableName",
                        connection))
                    {
                        cmd.Parameters.AddWithValue("@tableName", tableName);
                        object result = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches the table name.
                        return result != null ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Runs a statement that returns no rows; exceptions are not caught here and reach the
        /// caller.
        /// </summary>
        private void ExecuteCommand(MySqlConnection connection, string commandText)
        {
            using (var cmd = new MySqlCommand(commandText, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Sync History Record
        /// </summary>
        public class SyncHistoryRecord
        {
            public int Id { get; set; }
            public string ComputerId { get; set; } = "";
            public string ComputerName { get; set; } = "";
            public int? UserId { get; set; }
            /// <summary>
            /// Parsed from the TEXT column as local time.
            /// </summary>
            public DateTime SyncStartTime { get; set; }
            /// <summary>
            /// Null while UpdateSyncRecord has not yet closed the run.
            /// </summary>
            public DateTime? SyncEndTime { get; set; }
            public string Status { get; set; }
            public int RecordsSynced { get; set; }
            /// <summary>
            /// An empty string, not null, when no error was recorded.
            /// </summary>
            public string ErrorMessage { get; set; }
            public string SyncType { get; set; }
        }
    }
}
