/*
 * Creates or upgrades the MySQL tables for invoices, sales returns, prescriptions, suppliers,
 * expenses, payments, stock history and employee commission, and can be rerun on every start
 * without changing a table that is already current. InitializeAdvancedTables opens one connection
 * from DatabaseConfig and runs every step on it in order: each table gets a CREATE TABLE IF NOT
 * EXISTS, then ALTERs that add columns an older copy lacks, then SalesReturns gets values copied
 * from its legacy Medicine columns, and finally RemoveLegacyColumns drops pharmacy_id and
 * pharmacy_uuid. ColumnExists and ExecuteCommand are the shared helpers, and both expect the
 * connection to be open already.
 */
using System;
using MySql.Data.MySqlClient;
using OBRENEX.Config;

namespace OBRENEX.Database
{
    public class AdvancedDatabaseInitializer
    {
        /// <summary>
        /// Any error outside the individually guarded steps stops the remaining steps and leaves as
        /// a new plain Exception whose message is the original message with a prefix; the original
        /// exception object is not passed on as its inner exception.
        /// </summary>
        public static void InitializeAdvancedTables()
        {
            try
            {
                // Checked before opening so that missing configuration gives a message naming the
                // setting rather than a driver error; that message is still wrapped by the catch
                // at the end of the method.
                if (string.IsNullOrEmpty(DatabaseConfig.ConnectionString))
                {
                    throw new InvalidOperationException("DatabaseConfig.ConnectionString is null or empty in AdvancedDatabaseInitializer");
                }

                using var connection = new MySqlConnection(DatabaseConfig.ConnectionString);
                connection.Open();

                // A newly created table already has user_id and user_uuid, so the two ALTERs that
                // follow only change an Invoices table created before those columns existed.
                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS Invoices (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            SaleId INTEGER UNIQUE NOT NULL,
                            InvoiceNumber VARCHAR(255) UNIQUE NOT NULL,
                            InvoiceDate TEXT NOT NULL,
                            CustomerName TEXT,
                            CustomerPhone TEXT,
                            CustomerAddress TEXT,
                            TotalAmount REAL NOT NULL,
                            DiscountAmount REAL DEFAULT 0,
                            TaxAmount REAL DEFAULT 0,
                            NetAmount REAL NOT NULL,
                            PaymentMethod TEXT,
                            Status TEXT,
                            CreatedDate TEXT NOT NULL,
                            Notes TEXT,
                            FOREIGN KEY (SaleId) REFERENCES Sales(Id)
                        )");
                // MySQL rejects ADD COLUMN for a column that already exists, so on a current table
                // each ALTER throws and its empty catch turns it into a no-op; each has its own
                // try so that one failure does not skip the next.
                try { ExecuteCommand(connection, "ALTER TABLE Invoices ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Invoices ADD COLUMN user_uuid TEXT"); } catch { }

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
                            Status TEXT,
                            Notes TEXT,
                            FOREIGN KEY (SaleId) REFERENCES Sales(Id),
                            FOREIGN KEY (ProductId) REFERENCES Products(Id)
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN user_uuid TEXT"); } catch { }
                // ProductId and ProductName are added without NOT NULL, unlike in the CREATE
                // above, because rows that already exist have no value for them; the block below
                // fills them from the legacy columns.
                try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN ProductId INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE SalesReturns ADD COLUMN ProductName TEXT"); } catch { }
                try
                {
                    // Runs only when the table still has the older MedicineId column. For example,
                    // a row with MedicineId 12 and ProductId NULL gets ProductId 12, while a row
                    // whose ProductId is already set is left alone, so running this again changes
                    // nothing.
                    if (ColumnExists(connection, "SalesReturns", "MedicineId"))
                    {
                        if (ColumnExists(connection, "SalesReturns", "ProductId"))
                        {
                            ExecuteCommand(connection, "UPDATE SalesReturns SET ProductId = MedicineId WHERE ProductId IS NULL AND MedicineId IS NOT NULL");
                        }
                        if (ColumnExists(connection, "SalesReturns", "ProductName"))
                        {
                            // An empty-string ProductName is treated as missing as well as NULL.
                            // Any error in this block, such as MedicineId existing without a
                            // MedicineName column, is swallowed and initialization goes on.
                            ExecuteCommand(connection, "UPDATE SalesReturns SET ProductName = MedicineName WHERE (ProductName IS NULL OR ProductName = '') AND MedicineName IS NOT NULL");
                        }
                    }
                }
                catch
                {
                    // ignore legacy schema mismatch
                }

                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS Prescriptions (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            PrescriptionNumber VARCHAR(255) UNIQUE NOT NULL,
                            DoctorName TEXT NOT NULL,
                            PatientName TEXT NOT NULL,
                            PatientPhone TEXT,
                            PrescriptionDate TEXT NOT NULL,
                            ProductDetails TEXT NOT NULL,
                            DaysSupply INTEGER,
                            TotalCost REAL,
                            IsPrepared INTEGER DEFAULT 0,
                            CreatedDate TEXT NOT NULL
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE Prescriptions ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Prescriptions ADD COLUMN user_uuid TEXT"); } catch { }

                // Suppliers has no user_id or user_uuid columns, so unlike the other tables no
                // ALTERs follow its CREATE.
                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS Suppliers (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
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

                // Expenses has both a user_id column and a separate UserId column; only UserId is
                // declared as a foreign key to Users.
                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS Expenses (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            Category TEXT NOT NULL,
                            Description TEXT,
                            Amount REAL NOT NULL,
                            ExpenseDate TEXT NOT NULL,
                            PaymentMethod TEXT,
                            UserId INTEGER,
                            CreatedDate TEXT NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id)
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE Expenses ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Expenses ADD COLUMN user_uuid TEXT"); } catch { }

                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS Payments (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            CustomerId INTEGER,
                            SaleId INTEGER,
                            Amount REAL NOT NULL,
                            PaymentMethod TEXT NOT NULL,
                            PaymentDate TEXT NOT NULL,
                            TransactionId TEXT,
                            Status TEXT,
                            Notes TEXT,
                            CreatedDate TEXT NOT NULL,
                            FOREIGN KEY (CustomerId) REFERENCES Customers(Id),
                            FOREIGN KEY (SaleId) REFERENCES Sales(Id)
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE Payments ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE Payments ADD COLUMN user_uuid TEXT"); } catch { }

                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS StockHistory (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            ProductId INTEGER NOT NULL,
                            PreviousQuantity INTEGER,
                            NewQuantity INTEGER,
                            Reason TEXT,
                            UserId INTEGER,
                            CreatedDate TEXT NOT NULL,
                            FOREIGN KEY (ProductId) REFERENCES Products(Id),
                            FOREIGN KEY (UserId) REFERENCES Users(Id)
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE StockHistory ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE StockHistory ADD COLUMN user_uuid TEXT"); } catch { }

                ExecuteCommand(connection, @"
                        CREATE TABLE IF NOT EXISTS EmployeeCommission (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            UserId INTEGER NOT NULL,
                            Month TEXT NOT NULL,
                            TotalSales REAL,
                            CommissionPercentage REAL,
                            CommissionAmount REAL,
                            Status TEXT,
                            CreatedDate TEXT NOT NULL,
                            FOREIGN KEY (UserId) REFERENCES Users(Id)
                        )");
                try { ExecuteCommand(connection, "ALTER TABLE EmployeeCommission ADD COLUMN user_id INTEGER"); } catch { }
                try { ExecuteCommand(connection, "ALTER TABLE EmployeeCommission ADD COLUMN user_uuid TEXT"); } catch { }

                // Remove legacy tenant columns.
                RemoveLegacyColumns(connection);

                // The using declaration would also dispose the connection when the try block ends;
                // closing here simply ends it before the method returns.
                connection.Close();
            }
            catch (Exception ex)
            {
                throw new Exception($"Advanced database initialization failed: {ex.Message}");
            }
        }

        private static void RemoveLegacyColumns(MySqlConnection connection)
        {
            // Covers every table created above, Suppliers included; each pair of lookups runs SHOW
            // COLUMNS twice per table even when neither legacy column is present.
            var tables = new[] { "Invoices", "SalesReturns", "Prescriptions", "Suppliers", "Expenses", "Payments", "StockHistory", "EmployeeCommission" };
            foreach (var table in tables)
            {
                DropLegacyColumnIfExists(connection, table, "pharmacy_id");
                DropLegacyColumnIfExists(connection, table, "pharmacy_uuid");
            }
        }

        private static void DropLegacyColumnIfExists(MySqlConnection connection, string tableName, string columnName)
        {
            // The existence check comes first because dropping an absent column raises an error;
            // if the check itself fails, ColumnExists returns false and nothing is dropped.
            if (!ColumnExists(connection, tableName, columnName))
            {
                return;
            }
            try
            {
                // Table and column names are spliced into the SQL text because identifiers cannot
                // be passed as parameters; the only callers pass fixed names from
                // RemoveLegacyColumns.
                ExecuteCommand(connection, $"ALTER TABLE {tableName} DROP COLUMN {columnName}");
            }
            catch
            {
                // ignore DROP COLUMN failure
            }
        }

        /// <summary>
        /// Scans SHOW COLUMNS output and compares the Field value ignoring case, so "medicineid"
        /// matches MedicineId. It returns false both when no row matches and when the query fails,
        /// for example on a table that does not exist, so callers cannot tell those cases apart.
        /// </summary>
        private static bool ColumnExists(MySqlConnection connection, string tableName, string columnName)
        {
            try
            {
                using var command = new MySqlCommand($"SHOW COLUMNS FROM {tableName};", connection);
                // The reader is disposed when the method exits, including on the early return,
                // which releases the connection for the next command issued on it.
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    if (reader["Field"].ToString()!.Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                // ignore, may fail if table doesn't exist yet
            }
            return false;
        }

        /// <summary>
        /// Runs one statement and ignores the affected-row count; exceptions are not caught here,
        /// so each caller chooses whether to swallow them.
        /// </summary>
        private static void ExecuteCommand(MySqlConnection connection, string commandText)
        {
            using var cmd = new MySqlCommand(commandText, connection);
            cmd.ExecuteNonQuery();
        }
    }
}
