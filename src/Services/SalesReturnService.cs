/*
 * Reads and writes rows of the MySQL SalesReturns table for the signed-in user, and each call
 * opens and disposes its own connection. Except for GetReturnedQuantitiesForSale and the schema
 * check, every query is limited to, or stamped with, the current user's user_uuid from
 * CurrentUser.Instance. When nobody is signed in, that value is an empty string. Rows form batches
 * in two ways: by ReturnGroupId, which the pending, held-group, group-read and group-delete
 * methods use, and by equal CreatedDate, which CreateReturn copies from ReturnDate and
 * GetLatestReturnGroupForSale reads back. Before each call, ColumnExists checks whether the
 * MedicineId and MedicineName columns exist. The readers then take ProductId and ProductName first
 * and fall back to those columns through GetIntValue and GetStringValue.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Models;
using OBRENEX.Config;

namespace OBRENEX.Services
{
    /// <summary>
    /// Holds no state. Calls never share a connection or a transaction, so a save built from
    /// several CreateReturn calls is not atomic: rows inserted before a failing call stay in the
    /// table.
    /// </summary>
    public class SalesReturnService
    {
        /// <summary>
        /// Inserts one return row and returns the Id the database assigned to it. The row's user_id
        /// and user_uuid come from CurrentUser.Instance, not from the user fields on salesReturn,
        /// so those fields are ignored here.
        /// </summary>
        public int CreateReturn(SalesReturn salesReturn)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The || short-circuits, so the second SHOW COLUMNS round trip runs only when
                    // MedicineId is absent. Finding either column selects the wider INSERT, which
                    // names both columns, so that branch expects the two columns to exist
                    // together.
                    bool hasMedicineColumns = ColumnExists(connection, "SalesReturns", "MedicineId") || ColumnExists(connection, "SalesReturns", "MedicineName");

                    // Both statements run on one command. The INSERT yields no result set, so
                    // ExecuteScalar reads the value of SELECT LAST_INSERT_ID(). That value is per
                    // connection, and this connection is private to the call, so no other insert
                    // can change it in between.
                    var sql = hasMedicineColumns ? @"
                        INSERT INTO SalesReturns (user_id, user_uuid, SaleId, ProductId, ProductName, MedicineId, MedicineName, QuantityReturned, RefundAmount, Reason, ReturnDate, Status, Notes, ReturnGroupId, CreatedDate)
                        VALUES (@user_id, @user_uuid, @saleId, @ProductId, @ProductName, @medicineId, @medicineName, @quantityReturned, @refundAmount, @reason, @returnDate, @status, @notes, @returnGroupId, @createdDate);
                        SELECT LAST_INSERT_ID();" : @"
                        INSERT INTO SalesReturns (user_id, user_uuid, SaleId, ProductId, ProductName, QuantityReturned, RefundAmount, Reason, ReturnDate, Status, Notes, ReturnGroupId, CreatedDate)
                        VALUES (@user_id, @user_uuid, @saleId, @ProductId, @ProductName, @quantityReturned, @refundAmount, @reason, @returnDate, @status, @notes, @returnGroupId, @createdDate);
                        SELECT LAST_INSERT_ID();";

                    using (var command = new MySqlCommand(sql, connection))
                    {
                        // Tries user_id first, then Id. If there is no current user, or both
                        // values are null, DBNull is sent and the column is stored as NULL.
                        object userIdValue = CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? (object)DBNull.Value;
                        command.Parameters.AddWithValue("@user_id", userIdValue);
                        // With no current user the row is stored with an empty uuid. Only queries
                        // that also run with no user can see it afterwards.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@saleId", salesReturn.SaleId);
                        command.Parameters.AddWithValue("@ProductId", salesReturn.ProductId);
                        command.Parameters.AddWithValue("@ProductName", salesReturn.ProductName);
                        if (hasMedicineColumns)
                        {
                            // The medicine pair copies the product pair, so readers get the same
                            // id and name whichever column set they read. A null name is stored as
                            // an empty string in MedicineName.
                            command.Parameters.AddWithValue("@medicineId", salesReturn.ProductId);
                            command.Parameters.AddWithValue("@medicineName", salesReturn.ProductName ?? "");
                        }
                        command.Parameters.AddWithValue("@quantityReturned", salesReturn.QuantityReturned);
                        command.Parameters.AddWithValue("@refundAmount", salesReturn.RefundAmount);
                        command.Parameters.AddWithValue("@reason", salesReturn.Reason ?? "");
                        // The date is sent as text with whole seconds only. For example, saves at
                        // 10:00:05.2 and 10:00:05.9 are both stored as 10:00:05, and the same text
                        // also becomes CreatedDate below.
                        command.Parameters.AddWithValue("@returnDate", salesReturn.ReturnDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        // A null Status is stored as "Pending", the exact value that
                        // GetPendingReturnsCount and GetHeldReturnGroups filter on.
                        command.Parameters.AddWithValue("@status", salesReturn.Status ?? "Pending");
                        command.Parameters.AddWithValue("@notes", salesReturn.Notes ?? "");
                        // A null group id is stored as an empty string. The pending count and the
                        // held-group list skip blank ids, so such rows never show as held.
                        // DeleteReturnsByGroupId refuses a blank id, so it cannot remove them.
                        command.Parameters.AddWithValue("@returnGroupId", salesReturn.ReturnGroupId ?? string.Empty);
                        // CreatedDate is the return's own date, which every row of one save shares.
                        // GetLatestReturnGroupForSale treats rows with an equal CreatedDate as one
                        // batch.
                        command.Parameters.AddWithValue("@createdDate", salesReturn.ReturnDate.ToString("yyyy-MM-dd HH:mm:ss"));

                        // Converts the scalar to int for the caller. A failure here or earlier
                        // lands in the catch below.
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (Exception ex)
            {
                // Callers receive a plain Exception whose text carries the original message. The
                // original exception object is not attached as the inner exception.
                throw new Exception("Error creating return: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists the table's columns with SHOW COLUMNS and compares each Field value without regard
        /// to case. Any error, such as a missing table, is swallowed and gives false, so callers
        /// fall back to the narrower statements. The table name is spliced into the SQL text
        /// because identifiers cannot be parameters, and every call here passes the literal
        /// "SalesReturns".
        /// </summary>
        private bool ColumnExists(MySqlConnection connection, string tableName, string columnName)
        {
            try
            {
                // Both using blocks close the reader before the method returns. The caller runs
                // its main command on the same connection, and MySQL allows only one open reader
                // per connection.
                using (var command = new MySqlCommand($"SHOW COLUMNS FROM {tableName};", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader["Field"].ToString().Equals(columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Scans the reader's field names without regard to case. GetOrdinal throws for a name the
        /// SELECT did not include, so the fallback helpers check here first. This lets them ask for
        /// MedicineId even when that column was left out of the query.
        /// </summary>
        private bool ReaderHasColumn(MySqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the primary column's value when it is present and not NULL. Otherwise it returns
        /// the fallback column's value under the same test, and otherwise 0. For example, ProductId
        /// NULL with MedicineId 12 gives 12. Both NULL, or MedicineId not selected, gives 0. Each
        /// call scans the field names up to twice.
        /// </summary>
        private int GetIntValue(MySqlDataReader reader, string primaryColumn, string fallbackColumn)
        {
            if (ReaderHasColumn(reader, primaryColumn))
            {
                int ordinal = reader.GetOrdinal(primaryColumn);
                if (!reader.IsDBNull(ordinal))
                    return Convert.ToInt32(reader.GetValue(ordinal));
            }
            if (ReaderHasColumn(reader, fallbackColumn))
            {
                int ordinal = reader.GetOrdinal(fallbackColumn);
                if (!reader.IsDBNull(ordinal))
                    return Convert.ToInt32(reader.GetValue(ordinal));
            }
            return 0;
        }

        /// <summary>
        /// Works like GetIntValue but reads text and defaults to an empty string. GetString expects
        /// a text-typed column, so the two names must refer to string columns.
        /// </summary>
        private string GetStringValue(MySqlDataReader reader, string primaryColumn, string fallbackColumn)
        {
            if (ReaderHasColumn(reader, primaryColumn))
            {
                int ordinal = reader.GetOrdinal(primaryColumn);
                if (!reader.IsDBNull(ordinal))
                    return reader.GetString(ordinal);
            }
            if (ReaderHasColumn(reader, fallbackColumn))
            {
                int ordinal = reader.GetOrdinal(fallbackColumn);
                if (!reader.IsDBNull(ordinal))
                    return reader.GetString(ordinal);
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns every return row of the current user, newest ReturnDate first. Each row carries
        /// the invoice number and customer details from the joined sale. A missing sale or invoice
        /// leaves those fields empty. ReturnGroupId is not selected, so it is not filled on these
        /// objects.
        /// </summary>
        public List<SalesReturn> GetAllReturns()
        {
            var returns = new List<SalesReturn>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    bool hasMedicineColumns = ColumnExists(connection, "SalesReturns", "MedicineId") || ColumnExists(connection, "SalesReturns", "MedicineName");

                    // The medicine columns are appended only when present, which is what lets
                    // GetIntValue and GetStringValue fall back to them. The Invoices join matches
                    // on SaleId alone, so a sale with n invoice rows yields each of its returns n
                    // times.
                    using (var command = new MySqlCommand(@"
                        SELECT sr.Id, sr.user_id, sr.user_uuid, sr.SaleId, sr.ProductId, sr.ProductName, 
                               sr.QuantityReturned, sr.RefundAmount, sr.Reason, sr.ReturnDate, sr.Status, sr.Notes, 
                               sr.CreatedDate, i.InvoiceNumber, s.CustomerName, s.CustomerPhone" + (hasMedicineColumns ? ", sr.MedicineId, sr.MedicineName" : string.Empty) + @"
                        FROM SalesReturns sr
                        LEFT JOIN Sales s ON sr.SaleId = s.Id
                        LEFT JOIN Invoices i ON i.SaleId = sr.SaleId
                        WHERE sr.user_uuid = @user_uuid
                        ORDER BY sr.ReturnDate DESC", connection))
                    {
                        // With no current user the uuid is an empty string, so only rows stored
                        // with an empty uuid match.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL in Id, SaleId, QuantityReturned, RefundAmount, ReturnDate
                                // or CreatedDate throws during conversion. The catch below then
                                // fails the whole call, and no partial list is returned. A NULL
                                // Status reads as an empty string, because DBNull's ToString gives
                                // "".
                                returns.Add(new SalesReturn
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    user_id = reader.IsDBNull(reader.GetOrdinal("user_id")) ? null : Convert.ToInt32(reader["user_id"]),
                                    user_uuid = reader["user_uuid"].ToString(),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    ProductId = GetIntValue(reader, "ProductId", "MedicineId"),
                                    ProductName = GetStringValue(reader, "ProductName", "MedicineName"),
                                    QuantityReturned = Convert.ToInt32(reader["QuantityReturned"]),
                                    RefundAmount = Convert.ToDecimal(reader["RefundAmount"]),
                                    Reason = reader.IsDBNull(reader.GetOrdinal("Reason")) ? "" : reader["Reason"].ToString(),
                                    ReturnDate = DateTime.Parse(reader["ReturnDate"].ToString()),
                                    Status = reader["Status"]?.ToString() ?? string.Empty,
                                    Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? "" : reader["Notes"].ToString(),
                                    CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                    InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("InvoiceNumber")) ? "" : reader["InvoiceNumber"].ToString(),
                                    CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader["CustomerName"].ToString(),
                                    CustomerPhone = reader.IsDBNull(reader.GetOrdinal("CustomerPhone")) ? "" : reader["CustomerPhone"].ToString()
                                });
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving returns: " + ex.Message);
            }

            return returns;
        }

        /// <summary>
        /// Same query and mapping as GetAllReturns, narrowed to rows whose Status equals the given
        /// value exactly. Results are still newest ReturnDate first.
        /// </summary>
        public List<SalesReturn> GetReturnsByStatus(string status)
        {
            var returns = new List<SalesReturn>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    bool hasMedicineColumns = ColumnExists(connection, "SalesReturns", "MedicineId") || ColumnExists(connection, "SalesReturns", "MedicineName");

                    using (var command = new MySqlCommand(@"
                        SELECT sr.Id, sr.user_id, sr.user_uuid, sr.SaleId, sr.ProductId, sr.ProductName, 
                               sr.QuantityReturned, sr.RefundAmount, sr.Reason, sr.ReturnDate, sr.Status, sr.Notes, 
                               sr.CreatedDate, i.InvoiceNumber, s.CustomerName, s.CustomerPhone" + (hasMedicineColumns ? ", sr.MedicineId, sr.MedicineName" : string.Empty) + @"
                        FROM SalesReturns sr
                        LEFT JOIN Sales s ON sr.SaleId = s.Id
                        LEFT JOIN Invoices i ON i.SaleId = sr.SaleId
                        WHERE sr.user_uuid = @user_uuid AND sr.Status = @status
                        ORDER BY sr.ReturnDate DESC", connection))
                    {
                        // The uuid and status are both passed as parameters, so any status text is
                        // matched as a value rather than read as SQL.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@status", status);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                returns.Add(new SalesReturn
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    user_id = reader.IsDBNull(reader.GetOrdinal("user_id")) ? null : Convert.ToInt32(reader["user_id"]),
                                    user_uuid = reader["user_uuid"].ToString(),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    ProductId = GetIntValue(reader, "ProductId", "MedicineId"),
                                    ProductName = GetStringValue(reader, "ProductName", "MedicineName"),
                                    QuantityReturned = Convert.ToInt32(reader["QuantityReturned"]),
                                    RefundAmount = Convert.ToDecimal(reader["RefundAmount"]),
                                    Reason = reader.IsDBNull(reader.GetOrdinal("Reason")) ? "" : reader["Reason"].ToString(),
                                    ReturnDate = DateTime.Parse(reader["ReturnDate"].ToString()),
                                    Status = reader["Status"]?.ToString() ?? string.Empty,
                                    Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? "" : reader["Notes"].ToString(),
                                    CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                    InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("InvoiceNumber")) ? "" : reader["InvoiceNumber"].ToString(),
                                    CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader["CustomerName"].ToString(),
                                    CustomerPhone = reader.IsDBNull(reader.GetOrdinal("CustomerPhone")) ? "" : reader["CustomerPhone"].ToString()
                                });
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving returns by status: " + ex.Message);
            }

            return returns;
        }

        /// <summary>
        /// Returns the rows of the most recent return batch for a sale. A batch is every row of
        /// this user and sale whose CreatedDate equals the latest one. The rows of one save share
        /// their date. Example: rows at 10:00:05, 10:00:05 and 10:02:00 yield only the 10:02:00 row.
        /// </summary>
        public List<SalesReturn> GetLatestReturnGroupForSale(int saleId)
        {
            // Rows are read in Id order, which for this table's generated ids is the order
            // CreateReturn inserted them.
            var returns = new List<SalesReturn>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The schema check decides whether the medicine fallback columns join the
                    // SELECT. This is the same check that CreateReturn and the other readers make.
                    bool hasMedicineColumns = ColumnExists(connection, "SalesReturns", "MedicineId") || ColumnExists(connection, "SalesReturns", "MedicineName");

                    // The subquery applies the same user and sale filter, so "latest" is per user
                    // and sale. When the sale has no returns for this user, MAX gives NULL and the
                    // equality matches nothing, so the method returns an empty list.
                    using (var command = new MySqlCommand(@"
                        SELECT sr.Id, sr.user_id, sr.user_uuid, sr.SaleId, sr.ProductId, sr.ProductName, 
                               sr.QuantityReturned, sr.RefundAmount, sr.Reason, sr.ReturnDate, sr.Status, sr.Notes, 
                               sr.CreatedDate, i.InvoiceNumber, s.CustomerName, s.CustomerPhone" + (hasMedicineColumns ? ", sr.MedicineId, sr.MedicineName" : string.Empty) + @"
                        FROM SalesReturns sr
                        LEFT JOIN Sales s ON sr.SaleId = s.Id
                        LEFT JOIN Invoices i ON i.SaleId = sr.SaleId
                        WHERE sr.user_uuid = @user_uuid AND sr.SaleId = @saleId
                          AND sr.CreatedDate = (
                            SELECT MAX(CreatedDate) FROM SalesReturns
                            WHERE user_uuid = @user_uuid AND SaleId = @saleId
                          )
                        ORDER BY sr.Id ASC", connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@saleId", saleId);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                returns.Add(new SalesReturn
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    user_id = reader.IsDBNull(reader.GetOrdinal("user_id")) ? null : Convert.ToInt32(reader["user_id"]),
                                    user_uuid = reader["user_uuid"].ToString(),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    ProductId = GetIntValue(reader, "ProductId", "MedicineId"),
                                    ProductName = GetStringValue(reader, "ProductName", "MedicineName"),
                                    QuantityReturned = Convert.ToInt32(reader["QuantityReturned"]),
                                    RefundAmount = Convert.ToDecimal(reader["RefundAmount"]),
                                    Reason = reader.IsDBNull(reader.GetOrdinal("Reason")) ? "" : reader["Reason"].ToString(),
                                    ReturnDate = DateTime.Parse(reader["ReturnDate"].ToString()),
                                    Status = reader["Status"]?.ToString() ?? string.Empty,
                                    Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? "" : reader["Notes"].ToString(),
                                    CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                    InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("InvoiceNumber")) ? "" : reader["InvoiceNumber"].ToString(),
                                    CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader["CustomerName"].ToString(),
                                    CustomerPhone = reader.IsDBNull(reader.GetOrdinal("CustomerPhone")) ? "" : reader["CustomerPhone"].ToString()
                                });
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Errors here rethrow like the other readers, so callers cannot mistake a failed
                // read for a sale with no returns.
                throw new Exception("Error retrieving latest return group: " + ex.Message);
            }

            return returns;
        }

        /// <summary>
        /// Totals the returned quantity per product for one sale. It filters only on SaleId, so it
        /// counts rows of every status and every user_uuid. For example, rows (product 5, qty 2),
        /// (5, 1) and (9, 4) give {5: 3, 9: 4}. Grouping is on ProductId only, so rows whose
        /// product sits only in MedicineId are not counted.
        /// </summary>
        public Dictionary<int, int> GetReturnedQuantitiesForSale(int saleId)
        {
            var returned = new Dictionary<int, int>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    using (var command = new MySqlCommand("SELECT ProductId, SUM(QuantityReturned) as ReturnedQty FROM SalesReturns WHERE SaleId = @saleId GROUP BY ProductId", connection))
                    {
                        command.Parameters.AddWithValue("@saleId", saleId);
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // A NULL ProductId maps to 0, and the check below then drops that
                                // row. A NULL sum maps to 0.
                                int productId = reader.IsDBNull(reader.GetOrdinal("ProductId")) ? 0 : Convert.ToInt32(reader["ProductId"]);
                                int qty = reader.IsDBNull(reader.GetOrdinal("ReturnedQty")) ? 0 : Convert.ToInt32(reader["ReturnedQty"]);
                                if (productId > 0)
                                {
                                    // GROUP BY yields each ProductId once, so this assignment
                                    // never overwrites an earlier entry.
                                    returned[productId] = qty;
                                }
                            }
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception)
            {
            }
            return returned;
        }

        /// <summary>
        /// Changes the status of one row, and only if it belongs to the current user. The
        /// affected-row count is discarded, so an unknown or foreign Id does nothing and raises no
        /// error. Other rows of the same ReturnGroupId keep their old status.
        /// </summary>
        public void UpdateReturnStatus(int returnId, string newStatus)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(
                        "UPDATE SalesReturns SET Status = @status WHERE Id = @id AND user_uuid = @user_uuid",
                        connection))
                    {
                        command.Parameters.AddWithValue("@id", returnId);
                        command.Parameters.AddWithValue("@status", newStatus);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating return status: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes one row owned by the current user. As with UpdateReturnStatus, no match is
        /// silent.
        /// </summary>
        public void DeleteReturn(int returnId)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(
                        "DELETE FROM SalesReturns WHERE Id = @id AND user_uuid = @user_uuid",
                        connection))
                    {
                        command.Parameters.AddWithValue("@id", returnId);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deleting return: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every row of a group that belongs to the current user.
        /// </summary>
        public void DeleteReturnsByGroupId(string returnGroupId)
        {
            // Returns before connecting. Without this check, an empty id would match every row
            // that CreateReturn stored with a null group id.
            if (string.IsNullOrWhiteSpace(returnGroupId))
                return;

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(
                        "DELETE FROM SalesReturns WHERE ReturnGroupId = @returnGroupId AND user_uuid = @user_uuid",
                        connection))
                    {
                        command.Parameters.AddWithValue("@returnGroupId", returnGroupId);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deleting return group: " + ex.Message);
            }
        }

        /// <summary>
        /// Sums RefundAmount over the current user's rows whose ReturnDate lies between the two
        /// bounds, inclusive. Both bounds are sent as "yyyy-MM-dd" text, so any time of day on the
        /// arguments is ignored.
        /// </summary>
        public decimal GetTotalReturns(DateTime startDate, DateTime endDate)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // COALESCE turns the NULL sum of an empty range into 0. With no rows the
                    // result is therefore 0 rather than DBNull, and the check below acts as a
                    // second guard.
                    using (var command = new MySqlCommand(@"SELECT COALESCE(SUM(RefundAmount), 0) as Total FROM SalesReturns 
                                   WHERE user_uuid = @user_uuid AND ReturnDate >= @startDate AND ReturnDate <= @endDate", connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd"));

                        var result = command.ExecuteScalar();
                        connection.Close();

                        return result != DBNull.Value ? Convert.ToDecimal(result) : 0.00M;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error calculating returns: " + ex.Message);
            }
        }

        /// <summary>
        /// Counts pending batches, not rows. For example, three pending rows in group A, one in
        /// group B and two with a blank group id give 2. Any error, including a failed connection,
        /// reads as 0.
        /// </summary>
        public int GetPendingReturnsCount()
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand("SELECT COUNT(DISTINCT ReturnGroupId) FROM SalesReturns WHERE user_uuid = @user_uuid AND Status = 'Pending' AND ReturnGroupId IS NOT NULL AND TRIM(ReturnGroupId) <> ''", connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Builds one summary per pending group of the current user, newest group first by its
        /// latest CreatedDate. Every non-aggregated column is in the GROUP BY. A group whose rows
        /// differ in ReturnDate, Notes or any other listed column therefore yields more than one
        /// summary.
        /// </summary>
        public List<SalesReturn> GetHeldReturnGroups()
        {
            var returns = new List<SalesReturn>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    using (var command = new MySqlCommand(@"
                        SELECT sr.ReturnGroupId, sr.SaleId, sr.ReturnDate, sr.Status, sr.Notes,
                               i.InvoiceNumber, s.CustomerName, s.CustomerPhone,
                               COALESCE(SUM(sr.RefundAmount), 0) AS TotalRefund,
                               COUNT(*) AS ItemCount
                        FROM SalesReturns sr
                        LEFT JOIN Sales s ON sr.SaleId = s.Id
                        LEFT JOIN Invoices i ON i.SaleId = sr.SaleId
                        WHERE sr.user_uuid = @user_uuid AND sr.Status = 'Pending' AND sr.ReturnGroupId IS NOT NULL AND TRIM(sr.ReturnGroupId) <> ''
                        GROUP BY sr.ReturnGroupId, sr.SaleId, sr.ReturnDate, sr.Status, sr.Notes, i.InvoiceNumber, s.CustomerName, s.CustomerPhone
                        ORDER BY MAX(sr.CreatedDate) DESC", connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Only group-level fields are set. Id, ProductId, ProductName and
                                // Reason stay at whatever defaults SalesReturn gives them. A NULL
                                // ReturnDate maps to DateTime.MinValue instead of throwing.
                                returns.Add(new SalesReturn
                                {
                                    ReturnGroupId = reader["ReturnGroupId"]?.ToString() ?? string.Empty,
                                    SaleId = reader.IsDBNull(reader.GetOrdinal("SaleId")) ? 0 : Convert.ToInt32(reader["SaleId"]),
                                    ReturnDate = reader.IsDBNull(reader.GetOrdinal("ReturnDate")) ? DateTime.MinValue : DateTime.Parse(reader["ReturnDate"].ToString()),
                                    Status = reader["Status"]?.ToString() ?? string.Empty,
                                    Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? string.Empty : reader["Notes"].ToString(),
                                    InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("InvoiceNumber")) ? string.Empty : reader["InvoiceNumber"].ToString(),
                                    CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? string.Empty : reader["CustomerName"].ToString(),
                                    CustomerPhone = reader.IsDBNull(reader.GetOrdinal("CustomerPhone")) ? string.Empty : reader["CustomerPhone"].ToString(),
                                    RefundAmount = reader.IsDBNull(reader.GetOrdinal("TotalRefund")) ? 0m : Convert.ToDecimal(reader["TotalRefund"]),
                                    QuantityReturned = reader.IsDBNull(reader.GetOrdinal("ItemCount")) ? 0 : Convert.ToInt32(reader["ItemCount"])
                                });
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch
            {
            }

            return returns;
        }

        /// <summary>
        /// Returns the full rows of one group for the current user in Id order. Unlike the other
        /// list readers, it also fills ReturnGroupId. There is no blank-id check, so an empty id
        /// returns the user's rows stored without a group.
        /// </summary>
        public List<SalesReturn> GetReturnsByGroupId(string returnGroupId)
        {
            var returns = new List<SalesReturn>();

            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    bool hasMedicineColumns = ColumnExists(connection, "SalesReturns", "MedicineId") || ColumnExists(connection, "SalesReturns", "MedicineName");

                    using (var command = new MySqlCommand(@"
                        SELECT sr.Id, sr.user_id, sr.user_uuid, sr.SaleId, sr.ProductId, sr.ProductName,
                               sr.QuantityReturned, sr.RefundAmount, sr.Reason, sr.ReturnDate, sr.Status, sr.Notes, sr.CreatedDate, sr.ReturnGroupId,
                               i.InvoiceNumber, s.CustomerName, s.CustomerPhone" + (hasMedicineColumns ? ", sr.MedicineId, sr.MedicineName" : string.Empty) + @"
                        FROM SalesReturns sr
                        LEFT JOIN Sales s ON sr.SaleId = s.Id
                        LEFT JOIN Invoices i ON i.SaleId = sr.SaleId
                        WHERE sr.user_uuid = @user_uuid AND sr.ReturnGroupId = @returnGroupId
                        ORDER BY sr.Id ASC", connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@returnGroupId", returnGroupId);

                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                returns.Add(new SalesReturn
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    user_id = reader.IsDBNull(reader.GetOrdinal("user_id")) ? null : Convert.ToInt32(reader["user_id"]),
                                    user_uuid = reader["user_uuid"].ToString(),
                                    SaleId = Convert.ToInt32(reader["SaleId"]),
                                    ProductId = GetIntValue(reader, "ProductId", "MedicineId"),
                                    ProductName = GetStringValue(reader, "ProductName", "MedicineName"),
                                    QuantityReturned = Convert.ToInt32(reader["QuantityReturned"]),
                                    RefundAmount = Convert.ToDecimal(reader["RefundAmount"]),
                                    Reason = reader.IsDBNull(reader.GetOrdinal("Reason")) ? "" : reader["Reason"].ToString(),
                                    ReturnDate = DateTime.Parse(reader["ReturnDate"].ToString()),
                                    Status = reader["Status"]?.ToString() ?? string.Empty,
                                    Notes = reader.IsDBNull(reader.GetOrdinal("Notes")) ? "" : reader["Notes"].ToString(),
                                    ReturnGroupId = reader.IsDBNull(reader.GetOrdinal("ReturnGroupId")) ? string.Empty : reader["ReturnGroupId"].ToString(),
                                    CreatedDate = DateTime.Parse(reader["CreatedDate"].ToString()),
                                    InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("InvoiceNumber")) ? "" : reader["InvoiceNumber"].ToString(),
                                    CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? "" : reader["CustomerName"].ToString(),
                                    CustomerPhone = reader.IsDBNull(reader.GetOrdinal("CustomerPhone")) ? "" : reader["CustomerPhone"].ToString()
                                });
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch
            {
            }

            return returns;
        }
    }
}
