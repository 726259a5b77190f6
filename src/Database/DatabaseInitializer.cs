/*
 * Creates or upgrades the MySQL schema at startup. InitializeDatabase checks the configuration,
 * opens one connection (retrying on lock errors), and passes it to CreateTables, then to the admin
 * cleanup and the Sales column probe. CreateTables repeats one pattern per table: a CREATE TABLE
 * IF NOT EXISTS with the full current schema, then ALTER TABLE ADD COLUMN statements wrapped in
 * empty catches, so older databases gain missing columns and repeated runs change nothing. Tables
 * that still hold legacy columns are rebuilt by copying into a *_new table, using SHOW COLUMNS
 * helpers to decide what to copy. Tables are created in an order that lets foreign keys resolve
 * against Users, Sales, Products and Purchases.
 */
using System;
using System.IO;
using MySql.Data.MySqlClient;
using OBRENEX.Config;

namespace OBRENEX.Database
{
    /// <summary>
    /// Stateless and static: every method works only on the MySqlConnection passed in and on the
    /// values read from DatabaseConfig.
    /// </summary>
    public static class DatabaseInitializer
    {
        /// <summary>
        /// Entry point for the startup sequence. Any failure, whether from validation, opening the
        /// connection or an unguarded schema statement, is rethrown as one Exception whose message
        /// starts with "Database initialization failed:" and which keeps the original as its inner
        /// exception.
        /// </summary>
        public static void InitializeDatabase()
        {
            // The using declaration below ties the connection's lifetime to this try block, so it
            // is disposed even when a step throws and the catch rewraps the error.
            try
            {
                // Validate DatabaseConfig properties
                if (string.IsNullOrEmpty(OBRENEX.Config.DatabaseConfig.DatabasePath))
                    throw new System.InvalidOperationException("DatabaseConfig.DatabasePath is null or empty");

                // Checked here and again in OpenConnectionWithRetry. This earlier check uses
                // IsNullOrEmpty, so a whitespace-only string passes it and is rejected later by
                // the IsNullOrWhiteSpace test there.
                if (string.IsNullOrEmpty(OBRENEX.Config.DatabaseConfig.ConnectionString))
                    throw new System.InvalidOperationException("DatabaseConfig.ConnectionString is null or empty");

                // The tables must exist before RemoveDefaultAdminAndMigrateSales, which deletes from
                // Users and alters Sales.
                using var connection = OpenConnectionWithRetry();

                // Most statements in here swallow their own errors. Only the bare ExecuteCommand
                // calls (the CREATE TABLE statements) and EnsureCategoriesTable let an error
                // escape to the catch below.
                CreateTables(connection);
                // Must come after CreateTables because it deletes from Users and may alter Sales,
                // and both tables have to exist first.
                RemoveDefaultAdminAndMigrateSales(connection);

                // Explicit close on the success path; the using declaration still disposes the
                // connection afterwards.
                connection.Close();
            }
            catch (Exception ex)
            {
                // Only ex.Message is added to the new message. Callers that need the MySQL error
                // number must read InnerException.
                throw new Exception("Database initialization failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Rebuilds Products without its legacy columns. It checks which columns exist, creates
        /// Products_new with the current layout, copies rows across (filling missing columns with
        /// defaults), then swaps the tables. Any error is written to the console and not rethrown,
        /// so a failed migration leaves startup running.
        /// </summary>
        private static void MigrateProductsTable(MySqlConnection connection)
        {
            try
            {
                // Best-effort file copy made before the rebuild. Any I/O error is ignored, and the
                // migration goes ahead with or without a copy.
                try
                {
                    string dbPath = OBRENEX.Config.DatabaseConfig.DatabasePath;
                    string backupPath = dbPath + ".bak";
                    // Copies only when no .bak exists yet, so the first copy taken is never
                    // overwritten by later runs.
                    if (System.IO.File.Exists(dbPath) && !System.IO.File.Exists(backupPath))
                    {
                        System.IO.File.Copy(dbPath, backupPath);
                    }
                }
                catch { }
                
                // Column names as MySQL reports them in the Field column of SHOW COLUMNS. The
                // Contains checks below compare them case-sensitively against the two arrays.
                var existingColumns = new System.Collections.Generic.List<string>();
                using (var cmd = new MySqlCommand("SHOW COLUMNS FROM Products;", connection))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read()) existingColumns.Add(reader["Field"].ToString());
                }

                // Column list of the rebuilt table, in the order used by both the INSERT column
                // list and the SELECT list. Its order must match the Products_new definition below
                // for the copy to line up.
                var requiredColumns = new string[] { 
                    "Id", "user_id", "user_uuid", "ProductName", "Category", "Brand", "Barcode", "Size", "UnitSize", "QuantityInStock", 
                    "PurchasePrice", "SalePrice", "WholesalePrice", "ProductCode", "ProductImage", "Status", "Manufacturer", 
                    "PackageType", "CostPrice", "SellingPrice", "ReorderLevel", "AddedDate", "IsActive", "CreatedDate", "Supplier"
                };

                // If even one of these legacy columns is present, the table is rebuilt. The
                // rebuild drops every column that is not in requiredColumns, not only the ones
                // listed here.
                var columnsToRemove = new string[] { 
                    "Strength", "BatchNumber", "RegistrationNumber", "RequiresPrescription", 
                    "UnitType", "Description", "SizeUnit", "PurchaseUnit", "SaleUnit", "PiecesPerPack", 
                    "GenericName", "TradeName", "ManufactureDate", "ExpiryDate" 
                };
                
                bool needsMigration = false;
                foreach (var col in columnsToRemove)
                {
                    // Example: a Products table that still has ExpiryDate sets needsMigration at
                    // that column and stops the scan; a table with none of the fourteen returns at
                    // the next check without touching anything.
                    if (existingColumns.Contains(col)) { needsMigration = true; break; }
                }

                if (!needsMigration) return;

                // IF NOT EXISTS lets this reuse a Products_new left behind by an earlier run. The
                // DELETE further down empties it before the copy.
                ExecuteCommand(connection, @"
                    CREATE TABLE IF NOT EXISTS Products_new (
                        Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                        user_id INTEGER,
                        user_uuid TEXT,
                        ProductName TEXT NOT NULL,
                        Category TEXT NOT NULL,
                        Brand TEXT,
                        Barcode TEXT,
                        Size TEXT,
                        UnitSize INTEGER DEFAULT 0,
                        QuantityInStock INTEGER DEFAULT 0,
                        PurchasePrice REAL DEFAULT 0,
                        SalePrice REAL DEFAULT 0,
                        WholesalePrice REAL DEFAULT 0,
                        ProductCode TEXT,
                        ProductImage TEXT,
                        Status VARCHAR(255) DEFAULT 'Active',
                        Manufacturer TEXT,
                        PackageType TEXT,
                        CostPrice REAL DEFAULT 0,
                        SellingPrice REAL DEFAULT 0,
                        ReorderLevel INTEGER DEFAULT 10,
                        AddedDate TEXT,
                        IsActive INTEGER DEFAULT 1,
                        CreatedDate TEXT,
                        Supplier TEXT
                    )");

                // Builds one SELECT expression per required column. Columns that exist are copied
                // by name; missing ones get a literal default with an alias.
                var selectParts = new System.Collections.Generic.List<string>();
                foreach (var req in requiredColumns)
                {
                    // Example: if Products lacks WholesalePrice and CreatedDate, those two entries
                    // become "0.0 AS WholesalePrice" and "'' AS CreatedDate", and every other
                    // entry is the plain column name.
                    if (existingColumns.Contains(req))
                        selectParts.Add(req);
                    else
                    {
                        // default replacements
                        if (req == "Id") selectParts.Add("NULL AS Id");
                        else if (req == "user_id" || req == "UnitSize" || req == "PiecesPerPack" || req == "QuantityInStock" || req == "ReorderLevel" || req == "IsActive") selectParts.Add("0 AS " + req);
                        else if (req == "PurchasePrice" || req == "SalePrice" || req == "WholesalePrice" || req == "CostPrice" || req == "SellingPrice") selectParts.Add("0.0 AS " + req);
                        else selectParts.Add("'' AS " + req);
                    }
                }

                // Both lists come from requiredColumns in the same order, so position N of the
                // INSERT column list receives expression N of the SELECT.
                string colsNew = string.Join(",", requiredColumns);
                string selectQuery = string.Join(",", selectParts);

                // Clears rows a previous interrupted run may have left, so the copy cannot clash
                // with existing primary keys.
                ExecuteCommand(connection, "DELETE FROM Products_new;");
                // A NULL written to the AUTO_INCREMENT Id column makes MySQL assign a new value.
                // Existing Ids are copied as they are, so references from SaleItems and other
                // tables keep pointing at the same products.
                ExecuteCommand(connection, $"INSERT INTO Products_new ({colsNew}) SELECT {selectQuery} FROM Products;");
                // SaleItems, SalesReturns and PurchaseItems declare foreign keys to Products(Id).
                // With checks on, MySQL would refuse to drop a table that other tables reference.
                ExecuteCommand(connection, "SET FOREIGN_KEY_CHECKS = 0;");
                try
                {
                    ExecuteCommand(connection, "DROP TABLE Products;");
                    // After the rename, the referencing tables' foreign keys point at a table
                    // named Products again. The finally block re-enables checks whether or not the
                    // drop and rename succeeded.
                    ExecuteCommand(connection, "RENAME TABLE Products_new TO Products;");
                }
                finally
                {
                    ExecuteCommand(connection, "SET FOREIGN_KEY_CHECKS = 1;");
                }
            }
            catch (Exception ex)
            {
                // This is where every failure in the method ends up, including SHOW COLUMNS on a
                // missing table; nothing is rethrown.
                System.Console.WriteLine("Products table migration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a connection from DatabaseConfig.ConnectionString. Lock-related MySqlExceptions
        /// are retried up to maxRetries times, with a sleep of delayMillis after each failure, and
        /// then one last attempt runs with no retry handling. With the defaults, the worst case is
        /// five failed tries, about five seconds of sleeping, and then the sixth, final attempt.
        /// Any other MySqlException propagates on the first try.
        /// </summary>
        private static MySqlConnection OpenConnectionWithRetry(int maxRetries = 5, int delayMillis = 1000)
        {
            if (string.IsNullOrWhiteSpace(OBRENEX.Config.DatabaseConfig.ConnectionString))
                throw new InvalidOperationException("DatabaseConfig.ConnectionString is null or empty.");

            MySqlConnectionStringBuilder builder;
            try
            {
                // Parsing through the builder turns a malformed string into an
                // InvalidOperationException that keeps the parser's message, instead of a failure
                // later inside Open.
                builder = new MySqlConnectionStringBuilder(OBRENEX.Config.DatabaseConfig.ConnectionString);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Invalid MySQL connection string: " + ex.Message, ex);
            }

            // A string can parse cleanly yet name no server or database; such a string is rejected
            // here before any connection attempt.
            if (string.IsNullOrWhiteSpace(builder.Server) || string.IsNullOrWhiteSpace(builder.Database))
                throw new InvalidOperationException("MySQL connection string must contain server and database information.");

            // Logs only server and database, never the full connection string, so the password
            // stays out of the temp log.
            Helpers.PathHelper.AppendTempLog($"[DB] Opening MySQL database at server: {builder.Server}, database: {builder.Database}");
            
            // attempt runs from 0 to maxRetries - 1. If maxRetries is 0 or less, the loop is
            // skipped and only the final attempt below runs.
            for (int attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    var conn = new MySqlConnection(builder.ToString());
                    // If Open succeeds, the open connection goes to the caller, which owns and
                    // disposes it.
                    conn.Open();
                    SetWriteAheadLogging(conn);
                    return conn;
                }
                catch (MySqlException ex) when (IsDatabaseLocked(ex))
                {
                    // File cleanup runs only before the last retried attempt's sleep, not on
                    // earlier lock errors.
                    if (attempt == maxRetries - 1)
                    {
                        // Deletes, on a best-effort basis, files named after DatabasePath; see
                        // TryCleanupStaleJournalFiles.
                        TryCleanupStaleJournalFiles();
                    }
                    
                    // The sleep also follows the last retried attempt, so the final attempt below
                    // starts after one more full delay.
                    System.Threading.Thread.Sleep(delayMillis);
                }
                catch (ArgumentNullException ex)
                {
                    // The log entry records the working directories alongside server and database,
                    // to help trace which part of the configuration was null. Like the message
                    // below, it leaves the password out.
                    Helpers.PathHelper.AppendTempLog($"[DB] ArgumentNullException during MySQL connection. Server={builder.Server}; Database={builder.Database}; AppBase={AppDomain.CurrentDomain.BaseDirectory}; CurrentDir={Environment.CurrentDirectory}");
                    // ArgumentNullException is not retried. It is rethrown at once as
                    // InvalidOperationException, with the connection string passed through
                    // RedactPassword.
                    throw new InvalidOperationException(
                        $"MySQL connection failed because a required connection part was null or invalid. " +
                        $"DatabasePath='{DatabaseConfig.DatabasePath}', ConnectionString='{RedactPassword(builder)}', " +
                        $"AppBase='{AppDomain.CurrentDomain.BaseDirectory}', CurrentDir='{Environment.CurrentDirectory}'", ex);
                }
            }

            // Reached only when every retried attempt hit a lock error. This try catches only
            // ArgumentNullException, so a MySqlException here goes straight to the caller.
            try
            {
                var conn = new MySqlConnection(builder.ToString());
                conn.Open();
                return conn;
            }
            catch (ArgumentNullException ex)
            {
                throw new InvalidOperationException(
                    $"SQLite final connection attempt failed because a required path part was null. " +
                    $"DatabasePath='{DatabaseConfig.DatabasePath}', ConnectionString='{RedactPassword(builder)}', " +
                    $"AppBase='{AppDomain.CurrentDomain.BaseDirectory}', CurrentDir='{Environment.CurrentDirectory}'", ex);
            }
        }

        /// <summary>
        /// Returns a copy of the connection string in which a non-empty password is replaced by
        /// four asterisks; other keys keep their parsed values.
        /// </summary>
        private static string RedactPassword(MySqlConnectionStringBuilder builder)
        {
            // Builds a second builder from the string, so the caller's builder keeps the real
            // password for further connection attempts.
            var safe = new MySqlConnectionStringBuilder(builder.ConnectionString);
            // An empty or missing password is left as is, so no asterisks appear for a connection
            // that has no password.
            if (!string.IsNullOrEmpty(safe.Password))
                safe.Password = "****";
            return safe.ConnectionString;
        }

        /// <summary>
        /// Decides which MySqlExceptions OpenConnectionWithRetry will retry.
        /// </summary>
        private static bool IsDatabaseLocked(MySqlException ex)
        {
            // 1205 and 1213 are MySQL's lock-wait-timeout and deadlock error numbers. The text
            // check catches any other message containing "lock" in any case. A null Message gives
            // a null int?, and null >= 0 is false.
            return ex.Number == 1205 || ex.Number == 1213 || (ex.Message?.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Deletes files named DatabasePath plus "-journal", "-wal" or "-shm" when they exist.
        /// Every failure, including a null DatabasePath, is swallowed, so this call never throws.
        /// </summary>
        private static void TryCleanupStaleJournalFiles()
        {
            try
            {
                var dbPath = DatabaseConfig.DatabasePath;
                var journalFiles = new[] { dbPath + "-journal", dbPath + "-wal", dbPath + "-shm" };
                
                foreach (var file in journalFiles)
                {
                    if (System.IO.File.Exists(file))
                    {
                        // A separate try per file lets one undeletable file leave the other
                        // deletions unaffected.
                        try
                        {
                            System.IO.File.Delete(file);
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        private static void SetWriteAheadLogging(MySqlConnection connection)
        {
        }

        /// <summary>
        /// Builds every table in dependency order on the shared connection. Each CREATE TABLE IF
        /// NOT EXISTS only acts on a fresh database; the ALTER TABLE ADD COLUMN lines after it
        /// upgrade older databases, and MySQL rejects those ALTERs with a duplicate-column error
        /// when the column already exists, which the empty catches absorb. Bare CREATE statements
        /// are not guarded, so a failed CREATE ends initialization.
        /// </summary>
        private static void CreateTables(MySqlConnection connection)
        {
            // Create Categories table first to avoid FK errors
            EnsureCategoriesTable(connection);

            // Users table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Users (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid VARCHAR(255),
                    Username VARCHAR(255) UNIQUE NOT NULL,
                    PasswordHash TEXT NOT NULL,
                    FullName TEXT NOT NULL,
                    Email TEXT,
                    PhoneNumber TEXT,
                    Role TEXT NOT NULL,
                    is_owner INTEGER DEFAULT 1,
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL,
                    LastLoginDate TEXT
                )");

            // The ALTER types can differ from the CREATE definition (TEXT here against
            // VARCHAR(255) above). They only apply to databases where the column was missing.
            try { ExecuteCommand(connection, "ALTER TABLE Users ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Users ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Users ADD COLUMN is_owner INTEGER DEFAULT 1"); } catch { }

            // Same layout as Users, plus the ids of the owner who created the account; is_owner
            // defaults to 0 here and to 1 in Users.
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS EmployeeUsers (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid VARCHAR(255),
                    Username VARCHAR(255) UNIQUE NOT NULL,
                    PasswordHash TEXT NOT NULL,
                    FullName TEXT NOT NULL,
                    Email TEXT,
                    PhoneNumber TEXT,
                    Role TEXT NOT NULL,
                    is_owner INTEGER DEFAULT 0,
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL,
                    LastLoginDate TEXT,
                    CreatedByOwnerId INTEGER,
                    CreatedByOwnerUuid TEXT
                )");

            // Upgrade path for EmployeeUsers tables created before these columns existed;
            // duplicates fail silently.
            try { ExecuteCommand(connection, "ALTER TABLE EmployeeUsers ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE EmployeeUsers ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE EmployeeUsers ADD COLUMN is_owner INTEGER DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE EmployeeUsers ADD COLUMN CreatedByOwnerId INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE EmployeeUsers ADD COLUMN CreatedByOwnerUuid TEXT"); } catch { }

            // Permissions table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Permissions (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    Name VARCHAR(255) UNIQUE NOT NULL,
                    Description TEXT,
                    CreatedDate TEXT NOT NULL
                )");

            // These ALTERs add columns to Permissions tables created without them.
            try { ExecuteCommand(connection, "ALTER TABLE Permissions ADD COLUMN Name TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Permissions ADD COLUMN Description TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Permissions ADD COLUMN CreatedDate TEXT"); } catch { }

            // Must follow the Permissions CREATE and ALTERs, since it inserts into Name,
            // Description and CreatedDate.
            InsertPermissionDefinitions(connection);

            // UserPermissions table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS UserPermissions (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    UserId INTEGER NOT NULL,
                    IsEmployee INTEGER NOT NULL DEFAULT 0,
                    PermissionName TEXT NOT NULL,
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL
                )");

            // Brings older UserPermissions tables up to the current column set; each ALTER stands
            // alone, so one failure does not stop the rest.
            try { ExecuteCommand(connection, "ALTER TABLE UserPermissions ADD COLUMN UserId INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE UserPermissions ADD COLUMN PermissionName TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE UserPermissions ADD COLUMN IsActive INTEGER DEFAULT 1"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE UserPermissions ADD COLUMN CreatedDate TEXT"); } catch { }
            // Rows from before this column are taken as employees': CreateUserWindow gives those
            // their permissions, while the owner admin needs none.
            try { ExecuteCommand(connection, "ALTER TABLE UserPermissions ADD COLUMN IsEmployee INTEGER NOT NULL DEFAULT 1"); } catch { }

            // businesses table (local rename of Pharmacies)
            try { ExecuteCommand(connection, "ALTER TABLE Pharmacies RENAME TO businesses"); } catch { }
            // The rename of Pharmacies above has to run first. If this CREATE ran before it,
            // businesses would already exist and the rename would fail, leaving the old rows in
            // Pharmacies. When no Pharmacies table exists, the rename fails silently and this
            // CREATE makes an empty table.
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS businesses (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid VARCHAR(255) UNIQUE,
                    name TEXT,
                    owner_name TEXT,
                    phone TEXT,
                    city TEXT,
                    license_key TEXT,
                    status VARCHAR(255) DEFAULT 'active',
                    license_status VARCHAR(255) DEFAULT 'active',
                    license_type TEXT,
                    license_expiry TEXT,
                    license_signature TEXT,
                    device_uuid VARCHAR(255) UNIQUE,
                    software_version TEXT,
                    last_active TEXT,
                    backup_status TEXT,
                    synced_at TEXT
                )");

            // Renamed Pharmacies tables may lack any of these columns; each is added on its own
            // and existing ones are skipped through the caught error.
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN name TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN owner_name TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN phone TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN city TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN license_key TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN status VARCHAR(255) DEFAULT 'active'"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN license_status VARCHAR(255) DEFAULT 'active'"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN license_type TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN license_expiry TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN license_signature TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN device_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN software_version TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN last_active TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN backup_status TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE businesses ADD COLUMN synced_at TEXT"); } catch { }

            // Drops only when ColumnExists finds the column, so databases without product_code run
            // no ALTER.
            DropLegacyColumnIfExists(connection, "businesses", "product_code");
            // Removes duplicate device_uuid rows and then adds the unique index. The extra try
            // here keeps a failure from stopping the remaining tables.
            try { EnsureBusinessesDeviceUuidUnique(connection); } catch { }

            // device_fingerprints table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS device_fingerprints (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    device_id VARCHAR(255) UNIQUE,
                    pc_name TEXT,
                    windows_username TEXT,
                    os_version TEXT,
                    software_version TEXT,
                    last_seen_at TEXT,
                    CreatedAt DATETIME,
                    UpdatedAt DATETIME
                )");

            // Upgrade path for device_fingerprints tables created before these columns existed;
            // CreatedAt and UpdatedAt are added as TEXT, while a fresh table has DATETIME.
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN device_id TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN pc_name TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN windows_username TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN os_version TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN software_version TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN last_seen_at TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN CreatedAt TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE device_fingerprints ADD COLUMN UpdatedAt TEXT"); } catch { }

            // Products table with complete field definitions
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Products (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    ProductName TEXT NOT NULL,
                    Category TEXT NOT NULL,
                    Brand TEXT,
                    Barcode TEXT,
                    Size TEXT,
                    UnitSize INTEGER DEFAULT 0,
                    QuantityInStock INTEGER DEFAULT 0,
                    SalePrice REAL DEFAULT 0,
                    WholesalePrice REAL DEFAULT 0,
                    ProductCode TEXT,
                    ProductImage TEXT,
                    Status VARCHAR(255) DEFAULT 'Active',
                    Manufacturer TEXT,
                    PackageType TEXT,
                    CostPrice REAL DEFAULT 0,
                    SellingPrice REAL DEFAULT 0,
                    ReorderLevel INTEGER DEFAULT 10,
                    AddedDate TEXT,
                    IsActive INTEGER DEFAULT 1
                )");

            // A second call is harmless: the CREATE is IF NOT EXISTS and each ALTER's
            // duplicate-column error is caught.
            EnsureCategoriesTable(connection);

            // Brands table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Brands (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    Name VARCHAR(255) NOT NULL UNIQUE,
                    Status VARCHAR(255) DEFAULT 'Active',
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL
                )");

            // Unit Types table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS UnitTypes (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    Name VARCHAR(255) NOT NULL UNIQUE,
                    ShortCode TEXT,
                    Category TEXT,
                    BaseUnit TEXT,
                    ConversionFactor INTEGER DEFAULT 1,
                    Status VARCHAR(255) DEFAULT 'Active',
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL
                    )");

            // Add new unit type columns if missing
            try { ExecuteCommand(connection, "ALTER TABLE UnitTypes ADD COLUMN ShortCode TEXT"); } catch { }
            // UnitTypes upgrade; ConversionFactor added this way gets default 1, matching the
            // CREATE.
            try { ExecuteCommand(connection, "ALTER TABLE UnitTypes ADD COLUMN Category TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE UnitTypes ADD COLUMN BaseUnit TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE UnitTypes ADD COLUMN ConversionFactor INTEGER DEFAULT 1"); } catch { }

            // Add missing columns to existing Products table
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Brand TEXT"); } catch { }
            // This ALTER block also adds PurchasePrice and Supplier, which the Products CREATE
            // above leaves out, so fresh and upgraded databases end with both columns.
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Size TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Barcode TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN PurchasePrice REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN SalePrice REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN WholesalePrice REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN ProductCode TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN ProductImage TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Status VARCHAR(255) DEFAULT 'Active'"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Manufacturer TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN PackageType TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN UnitSize INTEGER DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN CostPrice REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN SellingPrice REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN ReorderLevel INTEGER DEFAULT 10"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN IsActive INTEGER DEFAULT 1"); } catch { }
            // Supplier is one of the columns MigrateProductsTable keeps. Adding it here first
            // means the migration copies it by name instead of filling in a default.
            try { ExecuteCommand(connection, "ALTER TABLE Products ADD COLUMN Supplier TEXT"); } catch { }

            // Runs after the Products ALTERs so that the SHOW COLUMNS inside the migration already
            // sees the added columns. The method logs its own errors, so the outer catch seldom
            // applies.
            try { MigrateProductsTable(connection); } catch { }

            // Suppliers table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Suppliers (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    Name VARCHAR(255) UNIQUE NOT NULL,
                    ContactPerson TEXT,
                    Phone TEXT,
                    Email TEXT,
                    Address TEXT,
                    City TEXT,
                    TaxNumber TEXT,
                    CreditLimit REAL DEFAULT 0,
                    CurrentPayable REAL DEFAULT 0,
                    PaymentTerms TEXT,
                    IsActive INTEGER DEFAULT 1,
                    CreatedDate TEXT NOT NULL
                )");

            // Suppliers upgrade adds only the two ownership columns; the other columns exist only
            // on databases created with the CREATE above.
            try { ExecuteCommand(connection, "ALTER TABLE Suppliers ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Suppliers ADD COLUMN user_uuid TEXT"); } catch { }

            // Sales table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Sales (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    SaleDate TEXT NOT NULL,
                    CashierId INTEGER NOT NULL,
                    TotalAmount REAL NOT NULL,
                    DiscountAmount REAL DEFAULT 0,
                    NetAmount REAL NOT NULL,
                    PaymentMethod TEXT,
                    CustomerName TEXT,
                    CustomerPhone TEXT,
                    Notes TEXT,
                    IsDraft INTEGER DEFAULT 1,
                    FOREIGN KEY (CashierId) REFERENCES Users(Id)
                )");

            // Sales must be created after Users because of its foreign key on CashierId. SaleItems
            // and SalesReturns below depend on Sales in turn.
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN user_uuid TEXT"); } catch { }
            // On a fresh table this fails as a duplicate; on an older table it adds IsDraft with
            // default 1 for every existing row, before the IsPrinted mapping below adjusts them.
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN IsDraft INTEGER DEFAULT 1"); } catch { }
            
            // Migrate existing IsPrinted data to IsDraft
            try { ExecuteCommand(connection, "UPDATE Sales SET IsDraft = CASE WHEN IsPrinted = 1 THEN 0 ELSE 1 END WHERE IsPrinted IS NOT NULL"); } catch { }

            // Add missing Discount/Tax columns to Sales
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN DiscountType VARCHAR(255) DEFAULT 'Fixed'"); } catch { }
            // Adds the discount, tax and payment columns that the Sales CREATE above does not
            // define, for fresh and older tables alike.
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN DiscountValue REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN TaxAmount REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN AmountPaid REAL DEFAULT 0"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN ChangeAmount REAL DEFAULT 0"); } catch { }

            // SaleItems table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS SaleItems (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    SaleId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductName TEXT NOT NULL,
                    Quantity INTEGER NOT NULL,
                    UnitPrice REAL NOT NULL,
                    TotalPrice REAL NOT NULL,
                    BatchNumber TEXT,
                    ExpiryDate TEXT,
                    MedicineId INTEGER,
                    FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )");

            // SaleItems depends on both Sales and Products through foreign keys, so it comes after
            // both.
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN ProductId INTEGER"); } catch { }
            // Older SaleItems tables may lack ProductName; it is added nullable here even though
            // the CREATE marks it NOT NULL.
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN ProductName TEXT"); } catch { }

            // Add missing item columns if not exist
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN Quantity INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN UnitPrice REAL"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN TotalPrice REAL"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN BatchNumber TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN ExpiryDate TEXT"); } catch { }
            // Ensures MedicineId exists on every SaleItems table, so the backfill and rebuild
            // checks below always find the column.
            try { ExecuteCommand(connection, "ALTER TABLE SaleItems ADD COLUMN MedicineId INTEGER"); } catch { }

            try
            {
                // Fills ProductId from the legacy MedicineId only for rows that have no ProductId
                // yet. Example: a row with ProductId NULL and MedicineId 12 gets ProductId 12; a
                // row with both set is left alone.
                if (ColumnExists(connection, "SaleItems", "MedicineId") && ColumnExists(connection, "SaleItems", "ProductId"))
                {
                    ExecuteCommand(connection, "UPDATE SaleItems SET ProductId = MedicineId WHERE ProductId IS NULL AND MedicineId IS NOT NULL");
                }
            }
            catch { }

            // Rebuild SaleItems if legacy MedicineId column is NOT NULL
            try
            {
                // A NOT NULL MedicineId would block inserts that set only ProductId, so in that
                // case the table is rebuilt with both columns nullable.
                if (ColumnExists(connection, "SaleItems", "MedicineId") && ColumnIsNotNull(connection, "SaleItems", "MedicineId"))
                {
                    ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS SaleItems_new (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            SaleId INTEGER NOT NULL,
                            ProductId INTEGER,
                            ProductName TEXT NOT NULL,
                            Quantity INTEGER NOT NULL,
                            UnitPrice REAL NOT NULL,
                            TotalPrice REAL NOT NULL,
                            BatchNumber TEXT,
                            ExpiryDate TEXT,
                            MedicineId INTEGER,
                            FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");

                    // Reads the live column list so the copy can name existing columns and fill in
                    // defaults for the rest.
                    var saleCols = new System.Collections.Generic.List<string>();
                    using (var cmd = new MySqlCommand("SHOW COLUMNS FROM SaleItems;", connection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            saleCols.Add(reader["Field"].ToString());
                    }

                    // Same order as the SaleItems_new column list in the INSERT below; position N
                    // of this array receives SELECT expression N.
                    var requiredSaleColumns = new[] { "Id", "user_id", "user_uuid", "SaleId", "ProductId", "ProductName", "Quantity", "UnitPrice", "TotalPrice", "BatchNumber", "ExpiryDate", "MedicineId" };
                    var selectParts = new System.Collections.Generic.List<string>();
                    foreach (var col in requiredSaleColumns)
                    {
                        if (saleCols.Contains(col))
                            selectParts.Add(col);
                        else
                        {
                            // Missing Id becomes NULL so AUTO_INCREMENT assigns one, Quantity
                            // becomes 0, and prices become 0.0. Every other missing column gets an
                            // empty string.
                            if (col == "Id") selectParts.Add("NULL AS Id");
                            else if (col == "Quantity") selectParts.Add("0 AS Quantity");
                            else if (col == "UnitPrice" || col == "TotalPrice") selectParts.Add("0.0 AS " + col);
                            else selectParts.Add("'' AS " + col);
                        }
                    }

                    // Copies all rows; existing Id values are kept, so SalesReturns rows that
                    // refer to sales stay matched.
                    ExecuteCommand(connection, $"INSERT INTO SaleItems_new ({string.Join(",", requiredSaleColumns)}) SELECT {string.Join(",", selectParts)} FROM SaleItems;");
                    ExecuteCommand(connection, "DROP TABLE SaleItems;");
                    // After the drop and rename, SaleItems has the nullable MedicineId, so
                    // ColumnIsNotNull is false on later runs and the rebuild does not repeat.
                    ExecuteCommand(connection, "RENAME TABLE SaleItems_new TO SaleItems;");
                }
            }
            catch { }

            // SalesReturns table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS SalesReturns (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    SaleId INTEGER NOT NULL,
                    ProductId INTEGER NOT NULL,
                    ProductName TEXT NOT NULL,
                    QuantityReturned INTEGER NOT NULL,
                    RefundAmount REAL NOT NULL,
                    Reason TEXT,
                    ReturnDate TEXT NOT NULL,
                    Status VARCHAR(255) DEFAULT 'Pending',
                    Notes TEXT,
                    ReturnGroupId TEXT,
                    CreatedDate TEXT NOT NULL,
                    FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )");

            // SalesReturns upgrade; each column is added on its own, so one failure does not stop
            // the others.
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN ProductId INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN ProductName TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN Status VARCHAR(255) DEFAULT 'Pending'"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN ReturnGroupId TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN CreatedDate TEXT"); } catch { }
            try
            {
                // Backfills run only on tables that still have the legacy MedicineId column; on
                // newer tables this whole block does nothing.
                if (ColumnExists(connection, "SalesReturns", "MedicineId"))
                {
                    if (ColumnExists(connection, "SalesReturns", "ProductId"))
                        ExecuteCommand(connection, "UPDATE SalesReturns SET ProductId = MedicineId WHERE ProductId IS NULL AND MedicineId IS NOT NULL");

                    // Copies MedicineName into ProductName where it is NULL or empty. If there is
                    // no MedicineName column, the UPDATE errors and the catch ends the block.
                    if (ColumnExists(connection, "SalesReturns", "ProductName"))
                        ExecuteCommand(connection, "UPDATE SalesReturns SET ProductName = MedicineName WHERE (ProductName IS NULL OR ProductName = '') AND MedicineName IS NOT NULL");
                }
            }
            catch { }

            // DiscountTaxSettings table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS DiscountTaxSettings (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER NOT NULL,
                    user_uuid TEXT NOT NULL,
                    DiscountType VARCHAR(255) NOT NULL DEFAULT 'Fixed',
                    DiscountValue REAL NOT NULL DEFAULT 0,
                    TaxPercent REAL NOT NULL DEFAULT 0,
                    CreatedDate TEXT NOT NULL,
                    UpdatedDate TEXT
                )");

            // On an older DiscountTaxSettings table, these ALTERs add the columns as nullable,
            // unlike the NOT NULL definitions in the CREATE.
            try { ExecuteCommand(connection, "ALTER TABLE DiscountTaxSettings ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE DiscountTaxSettings ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE DiscountTaxSettings ADD COLUMN CreatedDate TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE DiscountTaxSettings ADD COLUMN UpdatedDate TEXT"); } catch { }

            // Purchases table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Purchases (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    PurchaseDate TEXT NOT NULL,
                    Supplier TEXT NOT NULL,
                    SupplierPhone TEXT,
                    TotalAmount REAL NOT NULL,
                    PaymentStatus TEXT,
                    DueDate TEXT,
                    Notes TEXT
                )");

            // Purchases has to exist before PurchaseItems, whose PurchaseId foreign key points at
            // it.
            try { ExecuteCommand(connection, "ALTER TABLE Purchases ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Purchases ADD COLUMN user_uuid TEXT"); } catch { }

            // PurchaseItems table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS PurchaseItems (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    PurchaseId INTEGER NOT NULL,
                    ProductId INTEGER,
                    ProductName TEXT NOT NULL,
                    Quantity INTEGER NOT NULL,
                    UnitPrice REAL NOT NULL,
                    TotalPrice REAL NOT NULL,
                    BatchNumber TEXT,
                    ExpiryDate TEXT,
                    FOREIGN KEY (PurchaseId) REFERENCES Purchases(Id),
                    FOREIGN KEY (ProductId) REFERENCES Products(Id)
                )");

            // PurchaseItems upgrade. Unlike SaleItems, no MedicineId is added here, so the
            // backfill and rebuild below only happen on tables that already had it.
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN ProductId INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN ProductName TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN Quantity INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN UnitPrice REAL"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN TotalPrice REAL"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN BatchNumber TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN ExpiryDate TEXT"); } catch { }
            try
            {
                if (ColumnExists(connection, "PurchaseItems", "MedicineId"))
                {
                    // The ALTER above has already tried to add ProductId, so this second try only
                    // matters if that earlier attempt failed.
                    if (!ColumnExists(connection, "PurchaseItems", "ProductId"))
                    {
                        try { ExecuteCommand(connection, "ALTER TABLE PurchaseItems ADD COLUMN ProductId INTEGER"); } catch { }
                    }

                    if (ColumnExists(connection, "PurchaseItems", "ProductId"))
                    {
                        // Same backfill rule as for SaleItems: only rows with a NULL ProductId and
                        // a non-NULL MedicineId change.
                        ExecuteCommand(connection, "UPDATE PurchaseItems SET ProductId = MedicineId WHERE ProductId IS NULL AND MedicineId IS NOT NULL");
                    }
                }
            }
            catch { }

            // Rebuild PurchaseItems if legacy MedicineId column is NOT NULL
            try
            {
                // Rebuilds PurchaseItems the same way as SaleItems when its legacy MedicineId is
                // NOT NULL.
                if (ColumnExists(connection, "PurchaseItems", "MedicineId") && ColumnIsNotNull(connection, "PurchaseItems", "MedicineId"))
                {
                    ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS PurchaseItems_new (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            PurchaseId INTEGER NOT NULL,
                            ProductId INTEGER,
                            ProductName TEXT NOT NULL,
                            Quantity INTEGER NOT NULL,
                            UnitPrice REAL NOT NULL,
                            TotalPrice REAL NOT NULL,
                            BatchNumber TEXT,
                            ExpiryDate TEXT,
                            MedicineId INTEGER,
                            FOREIGN KEY (PurchaseId) REFERENCES Purchases(Id),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");

                    // Live column list of PurchaseItems, used to choose between copying a column
                    // and filling in a default.
                    var purchaseCols = new System.Collections.Generic.List<string>();
                    using (var cmd = new MySqlCommand("SHOW COLUMNS FROM PurchaseItems;", connection))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            purchaseCols.Add(reader["Field"].ToString());
                    }

                    // Order must match the PurchaseItems_new column list; the INSERT joins this
                    // array and selectParts position by position.
                    var requiredPurchaseColumns = new[] { "Id", "user_id", "user_uuid", "PurchaseId", "ProductId", "ProductName", "Quantity", "UnitPrice", "TotalPrice", "BatchNumber", "ExpiryDate", "MedicineId" };
                    var selectParts = new System.Collections.Generic.List<string>();
                    foreach (var col in requiredPurchaseColumns)
                    {
                        if (purchaseCols.Contains(col))
                            selectParts.Add(col);
                        else
                        {
                            // Same default rules as SaleItems: NULL Id for a new AUTO_INCREMENT
                            // value, 0 Quantity, 0.0 prices, and an empty string for anything
                            // else.
                            if (col == "Id") selectParts.Add("NULL AS Id");
                            else if (col == "Quantity") selectParts.Add("0 AS Quantity");
                            else if (col == "UnitPrice" || col == "TotalPrice") selectParts.Add("0.0 AS " + col);
                            else selectParts.Add("'' AS " + col);
                        }
                    }

                    // Existing Id values are copied, so rows that refer to purchase items keep
                    // their targets.
                    ExecuteCommand(connection, $"INSERT INTO PurchaseItems_new ({string.Join(",", requiredPurchaseColumns)}) SELECT {string.Join(",", selectParts)} FROM PurchaseItems;");
                    ExecuteCommand(connection, "DROP TABLE PurchaseItems;");
                    ExecuteCommand(connection, "RENAME TABLE PurchaseItems_new TO PurchaseItems;");
                }
            }
            catch { }

            // Customers table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS Customers (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    Name TEXT NOT NULL,
                    PhoneNumber TEXT,
                    Email TEXT,
                    Address TEXT,
                    City TEXT,
                    LicenseNumber TEXT,
                    CurrentCredit REAL DEFAULT 0,
                    CreatedDate TEXT NOT NULL,
                    LastPurchaseDate TEXT,
                    IsActive INTEGER DEFAULT 1
                )");

            // Customers upgrade; the ownership columns come first, then the balance columns.
            try { ExecuteCommand(connection, "ALTER TABLE Customers ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE Customers ADD COLUMN user_uuid TEXT"); } catch { }

            // Extend Customers for complete customer management
            try { ExecuteCommand(connection, "ALTER TABLE Customers ADD COLUMN LicenseNumber TEXT"); } catch { }
            // RemainingBalance is not in the Customers CREATE, so fresh databases also receive it
            // through this ALTER.
            try { ExecuteCommand(connection, "ALTER TABLE Customers ADD COLUMN RemainingBalance REAL DEFAULT 0"); } catch { }

            // AuditLogs table
            ExecuteCommand(connection, @"
                CREATE TABLE IF NOT EXISTS AuditLogs (
                    Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                    user_id INTEGER,
                    user_uuid TEXT,
                    UserId INTEGER,
                    UserName TEXT,
                    Action TEXT NOT NULL,
                    EntityType TEXT,
                    EntityId INTEGER,
                    Details TEXT,
                    OldValue TEXT,
                    NewValue TEXT,
                    CreatedDate TEXT NOT NULL,
                    ActionDate TEXT,
                    IpAddress TEXT,
                    Result TEXT,
                    FOREIGN KEY (UserId) REFERENCES Users(Id)
                )");

            // AuditLogs keeps both user_id and UserId; the foreign key to Users is on UserId.
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN user_id INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN user_uuid TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN UserName TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN EntityType TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN EntityId INTEGER"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN OldValue TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN NewValue TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN ActionDate TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN IpAddress TEXT"); } catch { }
            try { ExecuteCommand(connection, "ALTER TABLE AuditLogs ADD COLUMN Result TEXT"); } catch { }

            // Runs last, once every table it checks has been created or renamed.
            RemoveLegacyColumns(connection);
        }

        /// <summary>
        /// Creates Categories and adds its upgrade columns. Because the CREATE is IF NOT EXISTS and
        /// each ALTER is wrapped in its own catch, calling this more than once is harmless. An
        /// error from the CREATE is rethrown unchanged.
        /// </summary>
        private static void EnsureCategoriesTable(MySqlConnection connection)
        {
            try
            {
                ExecuteCommand(connection, @"
                    CREATE TABLE IF NOT EXISTS Categories (
                        Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                        user_id INTEGER,
                        user_uuid TEXT,
                        Name TEXT NOT NULL,
                        Status VARCHAR(255) DEFAULT 'Active',
                        IsActive INTEGER DEFAULT 1,
                        CreatedDate TEXT NOT NULL
                    )");
                try { ExecuteCommand(connection, "ALTER TABLE Categories ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Categories ADD COLUMN user_uuid TEXT"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Categories ADD COLUMN Status VARCHAR(255) DEFAULT 'Active'"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Categories ADD COLUMN IsActive INTEGER DEFAULT 1"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Categories ADD COLUMN CreatedDate TEXT"); } catch { }
            }
            catch (Exception)
            {
                // Rethrows with the original stack, so a failed Categories CREATE stops
                // CreateTables.
                throw;
            }
        }

        /// <summary>
        /// Runs after CreateTables. Errors from removing the admin are swallowed, while errors from
        /// MigrateSalesTable reach InitializeDatabase.
        /// </summary>
        private static void RemoveDefaultAdminAndMigrateSales(MySqlConnection connection)
        {
            // No default admin should be created automatically.
            // Remove any default admin users that were previously seeded.
            try
            {
                RemoveDefaultAdminUser(connection);
            }
            catch (Exception)
            {
            }

            // Migrate Sales table to add discount columns if they don't exist
            MigrateSalesTable(connection);
        }

        /// <summary>
        /// Deletes the seeded owner account. A user row is removed only if all three hold: its
        /// username, trimmed and lower-cased, is "admin"; its role is "admin" in any case or blank;
        /// and is_owner is 1 or NULL. Errors are swallowed.
        /// </summary>
        private static void RemoveDefaultAdminUser(MySqlConnection connection)
        {
            try
            {
                // COALESCE turns NULL into an empty string, so a NULL Role counts as blank.
                // Example: Username " Admin ", Role NULL, is_owner NULL is deleted; Username
                // "admin", Role "Cashier" is kept.
                using var removeCommand = new MySqlCommand(
                    @"
                    DELETE FROM Users
                    WHERE LOWER(TRIM(COALESCE(Username, ''))) = 'admin'
                      AND (LOWER(TRIM(COALESCE(Role, ''))) = 'admin' OR TRIM(COALESCE(Role, '')) = '')
                      AND (is_owner = 1 OR is_owner IS NULL)",
                    connection);

                removeCommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Probes each column by selecting it, and adds the column only when the probe throws. Any
        /// exception counts as a missing column, and an error from the ALTER itself is not caught
        /// here.
        /// </summary>
        private static void MigrateSalesTable(MySqlConnection connection)
        {
            try
            {
                // Check if DiscountType column exists, if not add it
                using var checkCommand = new MySqlCommand("SELECT DiscountType FROM Sales LIMIT 1", connection);
                // LIMIT 1 keeps the probe cheap. On an empty Sales table, ExecuteScalar returns
                // null without error, so the column still counts as present.
                checkCommand.ExecuteScalar();
            }
            catch
            {
                // Column doesn't exist, add it
                ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN DiscountType VARCHAR(255) DEFAULT 'Fixed'");
            }

            // CreateTables has already tried this ALTER, so on a normal run the probe succeeds and
            // nothing changes.
            try
            {
                // Check if TaxAmount column exists, if not add it
                using var checkCommand = new MySqlCommand("SELECT TaxAmount FROM Sales LIMIT 1", connection);
                checkCommand.ExecuteScalar();
            }
            catch
            {
                // Column doesn't exist, add it
                ExecuteCommand(connection, "ALTER TABLE Sales ADD COLUMN TaxAmount REAL DEFAULT 0");
            }
        }

        /// <summary>
        /// Seeds Permissions from PermissionHelper's list. INSERT IGNORE against the UNIQUE Name
        /// column skips names already stored, so existing rows keep their Description and
        /// CreatedDate. Because the catch sits outside the loop, one failed insert silently skips
        /// every definition after it.
        /// </summary>
        private static void InsertPermissionDefinitions(MySqlConnection connection)
        {
            try
            {
                var definitions = OBRENEX.Services.PermissionHelper.GetAvailablePermissions();
                foreach (var definition in definitions)
                {
                    using var command = new MySqlCommand(@"
                    INSERT IGNORE INTO Permissions (Name, Description, CreatedDate)
                    VALUES (@name, @description, @createdDate)", connection);
                    // Item1 of each definition is used as the permission name and Item2 as its
                    // description.
                    command.Parameters.AddWithValue("@name", definition.Item1);
                    command.Parameters.AddWithValue("@description", definition.Item2);
                    // Stored as a UTC round-trip ISO 8601 string, since CreatedDate is a TEXT
                    // column.
                    command.Parameters.AddWithValue("@createdDate", DateTime.UtcNow.ToString("o"));
                    command.ExecuteNonQuery();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drops pharmacy_id and pharmacy_uuid from each listed table where they still exist.
        /// </summary>
        private static void RemoveLegacyColumns(MySqlConnection connection)
        {
            // Pharmacies stays in the list for databases where the rename failed. When the table
            // is missing, ColumnExists returns false and nothing runs.
            var tableNames = new[]
            {
                "Users",
                "Pharmacies",
                "businesses",
                "Products",
                "Suppliers",
                "Sales",
                "SaleItems",
                "SalesReturns",
                "DiscountTaxSettings",
                "Purchases",
                "PurchaseItems",
                "Customers",
                "AuditLogs"
            };

            foreach (var tableName in tableNames)
            {
                DropLegacyColumnIfExists(connection, tableName, "pharmacy_id");
                DropLegacyColumnIfExists(connection, tableName, "pharmacy_uuid");
            }
        }

        /// <summary>
        /// Drops one column only if ColumnExists sees it; a failed DROP is swallowed.
        /// </summary>
        private static void DropLegacyColumnIfExists(MySqlConnection connection, string tableName, string columnName)
        {
            if (!ColumnExists(connection, tableName, columnName))
                return;

            try
            {
                // Backticks quote both names, so names that clash with reserved words still work.
                ExecuteCommand(connection, $"ALTER TABLE `{tableName}` DROP COLUMN `{columnName}`");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Case-insensitive check of SHOW COLUMNS output. Returns false if the column is absent,
        /// and also if the query fails, for example when the table does not exist.
        /// </summary>
        private static bool ColumnExists(MySqlConnection connection, string tableName, string columnName)
        {
            try
            {
                // The table name goes into the SQL unquoted, so it must be a plain identifier;
                // every caller here passes a literal.
                using var command = new MySqlCommand("SHOW COLUMNS FROM " + tableName + ";", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader["Field"].ToString().Equals(columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// True only when the column exists and SHOW COLUMNS reports "NO" in its Null field. A
        /// nullable column, a missing column or a query error all give false.
        /// </summary>
        private static bool ColumnIsNotNull(MySqlConnection connection, string tableName, string columnName)
        {
            try
            {
                using var command = new MySqlCommand("SHOW COLUMNS FROM " + tableName + ";", connection);
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader["Field"].ToString().Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return reader["Null"].ToString().Equals("NO", StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Makes device_uuid unique in businesses. It finds every non-empty device_uuid held by
        /// more than one row, keeps one row per value and deletes the others, then creates the
        /// unique index. Any error ends the method silently.
        /// </summary>
        private static void EnsureBusinessesDeviceUuidUnique(MySqlConnection connection)
        {
            if (!ColumnExists(connection, "businesses", "device_uuid"))
                return;

            try
            {
                // Duplicates are collected in full before any delete, because the reader has to be
                // closed before other commands can run on the same connection.
                var duplicateDeviceUuids = new System.Collections.Generic.List<string>();
                // NULL and empty device_uuid values are left out, so those rows are never removed
                // here.
                using (var duplicateCommand = new MySqlCommand(@"
                        SELECT device_uuid
                        FROM businesses
                        WHERE device_uuid IS NOT NULL AND device_uuid != ''
                        GROUP BY device_uuid
                        HAVING COUNT(*) > 1", connection))
                using (var reader = duplicateCommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        duplicateDeviceUuids.Add(reader["device_uuid"].ToString());
                    }
                }

                foreach (var deviceUuid in duplicateDeviceUuids)
                {
                    // Picks the row to keep: rows with a license_key come first, then rows with
                    // status 'active', then the lowest Id. Example: Id 3 (no key, active), Id 5
                    // (key, inactive), Id 7 (key, active) keeps Id 7 and deletes 3 and 5.
                    using var keepCommand = new MySqlCommand(@"
                            SELECT Id
                            FROM businesses
                            WHERE device_uuid = @device_uuid
                            ORDER BY
                                CASE WHEN license_key IS NOT NULL AND license_key != '' THEN 0 ELSE 1 END,
                                CASE WHEN status = 'active' THEN 0 ELSE 1 END,
                                Id ASC
                            LIMIT 1", connection);
                    keepCommand.Parameters.AddWithValue("@device_uuid", deviceUuid);

                    var keepIdValue = keepCommand.ExecuteScalar();
                    // Skips the value if no row comes back, which can happen when the rows changed
                    // after the duplicate scan.
                    if (keepIdValue == null || keepIdValue == DBNull.Value)
                        continue;

                    var keepId = Convert.ToInt32(keepIdValue);
                    using var deleteCommand = new MySqlCommand(@"
                                DELETE FROM businesses
                                WHERE device_uuid = @device_uuid AND Id != @keepId", connection);
                    deleteCommand.Parameters.AddWithValue("@device_uuid", deviceUuid);
                    deleteCommand.Parameters.AddWithValue("@keepId", keepId);
                    // Deletes every other row sharing this device_uuid; the kept row is the only
                    // one left with that value.
                    deleteCommand.ExecuteNonQuery();
                }

                // Runs only after every duplicate has been removed, since a unique index cannot be
                // built over duplicate values.
                ExecuteCommand(connection, "CREATE UNIQUE INDEX IF NOT EXISTS idx_businesses_device_uuid ON businesses(device_uuid);");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs one non-query statement and disposes the command. It has no error handling of its
        /// own, so each caller decides whether to wrap the call in an empty catch or let the error
        /// through.
        /// </summary>
        private static void ExecuteCommand(MySqlConnection connection, string commandText)
        {
            using var command = new MySqlCommand(commandText, connection);
            command.ExecuteNonQuery();
        }
    }
}
