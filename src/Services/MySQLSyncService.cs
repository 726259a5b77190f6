/*
 * Copies rows from the local MySQL database to a master MySQL server, one table at a time, using
 * upsert statements. SyncDataAsync opens a history record through SyncHistoryService and may first
 * replace the server host through LAN discovery. It compares the identities of the two databases
 * so that a database is never copied onto itself, then runs SyncTableAsync for each listed table.
 * Each table sends either all of its rows or only the rows above its last recorded Id, one row at
 * a time, and stops at the first failure. The highest Id in the part that was sent becomes the new
 * sync point, and a SyncResult collects the outcome for the history record.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace OBRENEX.Services
{
    public class MySQLSyncService
    {
        /// <summary>
        /// Tables are synced in this order. A table that throws is recorded as Failed, and the loop
        /// goes on to the next table.
        /// </summary>
        private readonly List<string> _tablesToSync = new List<string>()
        {
            "Users", "Products", "Suppliers", "Sales", "SaleItems", "Invoices", 
            "SalesReturns", "Purchases", "Prescriptions", "Expenses", "Payments", 
            "StockHistory", "DiscountTaxSettings"
        };

        private static MySQLSyncService _instance;
        private static readonly object _lock = new object();

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both passed the outer check from each creating an
        /// instance.
        /// </summary>
        public static MySQLSyncService Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new MySQLSyncService();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Test MySQL cloud connection
        /// </summary>
        public async Task<bool> TestMySQLConnectionAsync()
        {
            try
            {
                var mysqlConfig = OBRENEX.Config.MySQLConfig.Instance;
                // With LAN discovery on, the host and port are rewritten and saved before
                // ConnectionString is read, so the test reaches the discovered server.
                if (mysqlConfig.UseLanDiscovery)
                {
                    var found = await ResolveLanServerHostAsync();
                    if (!found)
                    {
                        return false;
                    }
                }

                if (string.IsNullOrEmpty(mysqlConfig.ConnectionString))
                {
                    return false;
                }

                using (var connection = new MySqlConnection(mysqlConfig.ConnectionString))
                {
                    // A failed open, such as an unreachable host or rejected credentials, throws
                    // into the catch below, so callers get false instead of an exception.
                    await connection.OpenAsync();
                    return connection.State == ConnectionState.Open;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sync all data to MySQL cloud
        /// </summary>
        public async Task<SyncResult> SyncDataAsync(string computerId, string computerName, int? userId = null, bool fullSync = false)
        {
            // EndTime stays null if the method returns early below, so Duration reports zero for
            // that result.
            var result = new SyncResult
            {
                StartTime = DateTime.Now,
                ComputerId = computerId,
                SyncType = fullSync ? "FullSync" : "IncrementalSync"
            };

            // Start sync record
            var syncHistoryId = SyncHistoryService.Instance.CreateSyncRecord(
                computerId, 
                computerName, 
                userId, 
                result.SyncType
            );

            // CreateSyncRecord returns -1 on failure. Nothing is synced in that case, and no
            // history update follows because there is no record to update.
            if (syncHistoryId == -1)
            {
                result.IsSuccess = false;
                result.ErrorMessage = "Failed to create sync history record";
                return result;
            }

            try
            {
                var mysqlConfig = OBRENEX.Config.MySQLConfig.Instance;
                if (mysqlConfig.UseLanDiscovery)
                {
                    var found = await ResolveLanServerHostAsync();
                    if (!found)
                    {
                        // Exceptions thrown here and below reach the outer catch, which marks the
                        // result as failed; the history record is then updated as Failed.
                        throw new Exception("Unable to discover MySQL server on the local LAN.");
                    }
                }

                if (!mysqlConfig.IsConfigValid())
                {
                    throw new Exception("MySQL configuration is not valid. Please configure MySQL settings.");
                }

                using (var mysqlConnection = new MySqlConnection(mysqlConfig.ConnectionString))
                {
                    await mysqlConnection.OpenAsync();
                    
                    int totalRecordsSynced = 0;

                    // A master that is this computer's own database (as after a restart once the LAN
                    // settings are saved) already holds every row: copying would duplicate them.
                    var sameDatabase = GetDatabaseIdentity(mysqlConnection) == GetLocalDatabaseIdentity();
                    // In this case IsSuccess stays true and RecordsSynced stays 0, and the note is
                    // written to the history record even though its status is Completed.
                    if (sameDatabase)
                    {
                        result.ErrorMessage = "The MySQL server holds this computer's own database: nothing to sync.";
                    }

                    // An empty list makes the loop body never run when both connections point at
                    // the same database.
                    foreach (var tableName in sameDatabase ? new List<string>() : _tablesToSync)
                    {
                        try
                        {
                            var recordsSynced = await SyncTableAsync(tableName, mysqlConnection, fullSync);
                            totalRecordsSynced += recordsSynced;
                            
                            result.TableSyncResults.Add(new TableSyncResult
                            {
                                TableName = tableName,
                                RecordsSynced = recordsSynced,
                                Status = "Success"
                            });
                        }
                        catch (Exception ex)
                        {
                            result.TableSyncResults.Add(new TableSyncResult
                            {
                                TableName = tableName,
                                Status = "Failed",
                                ErrorMessage = ex.Message
                            });
                        }
                    }

                    mysqlConnection.Close();

                    result.RecordsSynced = totalRecordsSynced;
                    // Set even when some tables failed, because per-table failures appear only in
                    // TableSyncResults.
                    result.IsSuccess = true;
                    result.EndTime = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                result.IsSuccess = false;
                result.ErrorMessage = ex.Message;
                result.EndTime = DateTime.Now;
            }

            // Update sync record
            SyncHistoryService.Instance.UpdateSyncRecord(
                syncHistoryId,
                result.IsSuccess ? "Completed" : "Failed",
                result.RecordsSynced,
                result.ErrorMessage
            );

            return result;
        }

        private async Task<bool> ResolveLanServerHostAsync()
        {
            try
            {
                var mysqlConfig = OBRENEX.Config.MySQLConfig.Instance;
                if (!mysqlConfig.UseLanDiscovery)
                {
                    return true;
                }

                // Returns false, and the caller stops, when no server answers within the timeout
                // passed here.
                var servers = await LanDiscoveryService.Instance.DiscoverServersAsync(5000);
                if (servers == null || servers.Count == 0)
                {
                    return false;
                }

                // The first server in the returned list is used as it is. The config is rebuilt
                // and saved, so later connections and later runs use this host and port.
                var selected = servers[0];
                mysqlConfig.Host = selected.Host;
                mysqlConfig.Port = selected.Port.ToString();
                mysqlConfig.BuildConnectionString();
                mysqlConfig.Save();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Server host, port and database of the local database
        /// </summary>
        private string GetLocalDatabaseIdentity()
        {
            // Opens its own short-lived connection to the local database on each call, separate
            // from the connection used to read table data.
            using (var localConnection = new MySqlConnection(Config.DatabaseConfig.ConnectionString))
            {
                localConnection.Open();
                return GetDatabaseIdentity(localConnection);
            }
        }

        /// <summary>
        /// Server host, port and database that a connection works on
        /// </summary>
        private string GetDatabaseIdentity(MySqlConnection connection)
        {
            // Produces a string of the form host:port/database, for example srv:3306/shop. Two
            // connections count as the same database only when all three parts match.
            using (var command = new MySqlCommand("SELECT CONCAT(@@hostname, ':', @@port, '/', DATABASE())", connection))
            {
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Sync a single table to MySQL
        /// </summary>
        private async Task<int> SyncTableAsync(string tableName, MySqlConnection mysqlConnection, bool fullSync)
        {
            // Get data from the local database
            using (var localConnection = new MySqlConnection(Config.DatabaseConfig.ConnectionString))
            {
                localConnection.Open();
                
                int recordsSynced = 0;

                // Get local data
                var localData = GetLocalTableData(localConnection, tableName, fullSync);
                
                // An empty table returns 0 and leaves the sync point unchanged. This includes a
                // table whose read failed, because GetLocalTableData then returns it as it stands.
                if (localData.Rows.Count > 0)
                {
                    // Sync to MySQL
                    recordsSynced = await SyncDataToMySQL(tableName, localData, mysqlConnection);

                    // Update last synced data, up to the last row before the first that failed
                    if (recordsSynced > 0)
                    {
                        var lastId = 0;
                        // A table without an Id column records no sync point, so an incremental
                        // run has no stored Id to start from for it.
                        if (localData.Columns.Contains("Id"))
                        {
                            // Rows are sent in DataTable order, so the first recordsSynced rows
                            // are exactly those that were written. For example, with Ids 11, 12,
                            // 13 and 14 and a failure at 13, recordsSynced is 2 and lastId is 12,
                            // so the next run selects Id > 12 and starts again at 13.
                            lastId = localData.AsEnumerable().Take(recordsSynced)
                                .Max(row => Convert.ToInt32(row["Id"]));

                            SyncHistoryService.Instance.UpdateLastSyncData(tableName, lastId);
                        }
                    }
                }

                localConnection.Close();
                return recordsSynced;
            }
        }

        /// <summary>
        /// Get table data from the local database
        /// </summary>
        private DataTable GetLocalTableData(MySqlConnection connection, string tableName, bool fullSync)
        {
            var dataTable = new DataTable(tableName);

            try
            {
                string query;
                
                // A full sync reads every row whatever the stored sync point is, and without an
                // ORDER BY.
                if (fullSync)
                {
                    query = $"SELECT * FROM {tableName}";
                }
                else
                {
                    // Get last synced ID
                    var lastId = SyncHistoryService.Instance.GetLastSyncedId(tableName);
                    // Incremental reads are ordered by Id ascending, so the sent part always holds
                    // the lowest pending Ids.
                    query = $"SELECT * FROM {tableName} WHERE Id > {lastId} ORDER BY Id";
                }

                using (var command = new MySqlCommand(query, connection))
                using (var adapter = new MySqlDataAdapter(command))
                {
                    // Fill builds the DataTable columns from the result set, and these columns
                    // then become the parameter names used in the upsert.
                    adapter.Fill(dataTable);
                }
            }
            catch (Exception)
            {
                // Return empty table on error
            }

            // Any error during the read is swallowed, and the table is returned as it is.
            return dataTable;
        }

        /// <summary>
        /// Sync data to MySQL using UPSERT
        /// </summary>
        private async Task<int> SyncDataToMySQL(string tableName, DataTable localData, MySqlConnection mysqlConnection)
        {
            int recordsSynced = 0;

            // The upsert writes SyncedAt and LocalId, which no initializer creates on the master.
            try { new MySqlCommand($"ALTER TABLE `{tableName}` ADD COLUMN SyncedAt DATETIME", mysqlConnection).ExecuteNonQuery(); } catch { }
            // These ALTER statements run before every table sync. When a column already exists the
            // statement throws, and the empty catch ignores that, so repeated runs carry on.
            try { new MySqlCommand($"ALTER TABLE `{tableName}` ADD COLUMN LocalId INTEGER", mysqlConnection).ExecuteNonQuery(); } catch { }

            foreach (DataRow row in localData.Rows)
            {
                try
                {
                    // Build UPSERT query
                    var upsertQuery = BuildUpsertQuery(tableName, row);

                    using (var command = new MySqlCommand(upsertQuery, mysqlConnection))
                    {
                        // Add parameters dynamically
                        foreach (DataColumn column in localData.Columns)
                        {
                            var value = row[column.ColumnName];
                            if (value == DBNull.Value)
                            {
                                // DBNull cells are passed as null parameters. The parameter names
                                // match the @column placeholders that BuildUpsertQuery writes.
                                command.Parameters.AddWithValue($"@{column.ColumnName}", null);
                            }
                            else
                            {
                                command.Parameters.AddWithValue($"@{column.ColumnName}", value);
                            }
                        }

                        // Add metadata
                        command.Parameters.AddWithValue("@syncedAt", DateTime.Now);
                        // LocalId stores the row's Id from the local database on the master row.
                        command.Parameters.AddWithValue("@localId", row["Id"]);

                        await command.ExecuteNonQueryAsync();
                        // Counted only after the statement has executed, so the count equals the
                        // number of leading rows written.
                        recordsSynced++;
                    }
                }
                catch (Exception)
                {
                    // Stop at the failed record: it and the records after it are sent again on
                    // the next sync.
                    break;
                }
            }

            return recordsSynced;
        }

        /// <summary>
        /// Build UPSERT query for MySQL
        /// </summary>
        private string BuildUpsertQuery(string tableName, DataRow row)
        {
            // Three parallel lists hold the inserted column names, their placeholders and their
            // update assignments.
            var columns = new List<string>();
            var values = new List<string>();
            var updates = new List<string>();

            foreach (DataColumn column in row.Table.Columns)
            {
                // Id is compared case-insensitively and left out of the inserted columns, and it
                // is set only in the update clause.
                if (column.ColumnName.ToLower() != "id")
                {
                    columns.Add($"`{column.ColumnName}`");
                    values.Add($"@{column.ColumnName}");
                    updates.Add($"`{column.ColumnName}`=@{column.ColumnName}");
                }
            }

            // Add metadata columns
            columns.Add("`SyncedAt`");
            // Every upsert also writes SyncedAt and LocalId, the columns that SyncDataToMySQL adds
            // to the master table.
            columns.Add("`LocalId`");
            values.Add("@syncedAt");
            values.Add("@localId");
            updates.Add("`SyncedAt`=@syncedAt");
            updates.Add("`LocalId`=@localId");

            var columnsStr = string.Join(",", columns);
            var valuesStr = string.Join(",", values);
            var updatesStr = string.Join(",", updates);

            // For example, a Products row with Id 42 and a Name column gives: INSERT INTO
            // `Products` (`Name`,`SyncedAt`,`LocalId`) VALUES (@Name,@syncedAt,@localId) ON
            // DUPLICATE KEY UPDATE `Name`=@Name,`SyncedAt`=@syncedAt,`LocalId`=@localId, `Id`=42.
            // The Id is written into the text as an integer literal.
            return $@"
                INSERT INTO `{tableName}` ({columnsStr})
                VALUES ({valuesStr})
                ON DUPLICATE KEY UPDATE
                {updatesStr},
                `Id`={Convert.ToInt32(row["Id"])}";
        }

        /// <summary>
        /// Get sync history
        /// </summary>
        public List<SyncHistoryService.SyncHistoryRecord> GetSyncHistory(int limit = 50)
        {
            // The limit is passed straight through to SyncHistoryService.
            return SyncHistoryService.Instance.GetSyncHistory(limit);
        }
    }

    /// <summary>
    /// Outcome of one SyncDataAsync call, which is also the source of the values written to the
    /// history record.
    /// </summary>
    public class SyncResult
    {
        public bool IsSuccess { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string ComputerId { get; set; }
        public string? SyncType { get; set; }
        public int RecordsSynced { get; set; }
        public string ErrorMessage { get; set; }
        public List<TableSyncResult> TableSyncResults { get; set; } = new List<TableSyncResult>();

        /// <summary>
        /// Zero until EndTime is set, for example when the history record could not be created.
        /// </summary>
        public TimeSpan Duration => EndTime.HasValue ? EndTime.Value - StartTime : TimeSpan.Zero;
    }

    /// <summary>
    /// One entry for each table attempted. On failure, RecordsSynced stays 0 and ErrorMessage holds
    /// the exception message.
    /// </summary>
    public class TableSyncResult
    {
        public string TableName { get; set; }
        public int RecordsSynced { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
