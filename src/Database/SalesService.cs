/*
 * Stores and reads point-of-sale records in MySQL: a Sales header row per sale, its lines in
 * SaleItems, and an Invoices row linked by SaleId. AddSale and UpdateSale each use one connection
 * in a fixed order: write the header, write every item through AddSaleItem, then create or update
 * the invoice through CreateInvoiceForSale. That last step swallows its own errors, so an invoice
 * failure does not undo a saved sale. Many queries limit rows to the signed-in user by matching
 * user_uuid or user_id from CurrentUser.Instance. Readers turn rows into Sale and SaleItem
 * objects, loading a sale's items over a second connection while the header reader stays open.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using OBRENEX.Models;
using OBRENEX.Config;

namespace OBRENEX.Database
{
    /// <summary>
    /// Every public call opens and disposes its own connection. The only state an instance keeps is
    /// the pair of SaleItems column flags below, so each new instance probes the schema again on
    /// its first item insert.
    /// </summary>
    public class SalesService
    {
        /// <summary>
        /// Stays null until the first AddSaleItem call on this instance, then holds the result of
        /// ColumnExists. That HasValue check decides whether both flags are probed, so the two are
        /// always filled together.
        /// </summary>
        private bool? _saleItemsHasProductId;
        /// <summary>
        /// Filled in the same step as the ProductId flag. It is read with "?? false", so a null
        /// here counts as "column absent".
        /// </summary>
        private bool? _saleItemsHasMedicineId;

        /// <summary>
        /// Sales.CashierId refers to Users(Id), while an employee's Id is an EmployeeUsers Id: an
        /// employee's sale is booked to the owner of its business (the same user_uuid).
        /// </summary>
        private static int CashierIdFor(Sale sale)
        {
            // With no signed-in user, or a user who is not an employee, the id already on the sale
            // is written unchanged.
            var user = CurrentUser.Instance;
            if (user == null || !user.IsEmployee)
            {
                return sale.CashierId;
            }

            // For an employee, the owner is looked up by user_uuid, with an empty string when that
            // is null. If the lookup finds no owner, the sale's own CashierId is kept. AddSale and
            // UpdateSale both call this once per save, so each employee save makes one extra
            // lookup through a new UserService.
            return new UserService().GetOwnerByUserUuid(user.user_uuid ?? "")?.Id ?? sale.CashierId;
        }

        /// <summary>
        /// Saves a new sale to the database.
        /// </summary>
        public int AddSale(Sale sale)
        {
            // Returned as the new row's id. Any failure inside the try is rethrown, so a caller
            // gets an exception rather than a quietly returned value.
            int saleId = 0;

            // The header insert, the item inserts and the invoice step all run inside this try.
            // Any exception is replaced by a plain Exception whose message begins "Error adding
            // sale: " and carries the inner message text.
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The INSERT and the SELECT run as one batch on this connection.
                    // LAST_INSERT_ID() is per connection, so the SELECT returns the auto-increment
                    // id of this very insert, and ExecuteScalar hands back that value.
                    string query = @"
                        INSERT INTO Sales (user_id, user_uuid, SaleDate, CashierId, TotalAmount, DiscountAmount, TaxAmount, NetAmount, PaymentMethod, CustomerName, CustomerPhone, Notes, IsDraft, DiscountType, DiscountValue, AmountPaid, ChangeAmount)
                        VALUES (@user_id, @user_uuid, @saleDate, @cashierId, @totalAmount, @discountAmount, @taxAmount, @netAmount, @paymentMethod, @customerName, @customerPhone, @notes, @isDraft, @discountType, @discountValue, @amountPaid, @changeAmount);
                        SELECT LAST_INSERT_ID();";

                    using (var command = new MySqlCommand(query, connection))
                    {
                        // Owner id fallback chain: user_id if it is set, otherwise the user's Id,
                        // otherwise SQL NULL. For example, a user with user_id null and Id 42 is
                        // stored as 42. The read queries use 0 instead of NULL as the last
                        // fallback.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Sent as text in 24-hour form with seconds, such as "... 14:05:09". Any
                        // fraction of a second is dropped.
                        command.Parameters.AddWithValue("@saleDate", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        // For an employee this may be the business owner's id rather than the id
                        // the sale carries (see CashierIdFor).
                        command.Parameters.AddWithValue("@cashierId", CashierIdFor(sale));
                        command.Parameters.AddWithValue("@totalAmount", sale.TotalAmount);
                        command.Parameters.AddWithValue("@discountAmount", sale.DiscountAmount);
                        command.Parameters.AddWithValue("@taxAmount", sale.TaxAmount);
                        command.Parameters.AddWithValue("@netAmount", sale.NetAmount);
                        command.Parameters.AddWithValue("@paymentMethod", sale.PaymentMethod ?? "");
                        command.Parameters.AddWithValue("@customerName", sale.CustomerName ?? "");
                        command.Parameters.AddWithValue("@customerPhone", sale.CustomerPhone ?? "");
                        command.Parameters.AddWithValue("@notes", sale.Notes ?? "");
                        // Stored as 1 or 0. The readers treat only an exact 1 as a draft.
                        command.Parameters.AddWithValue("@isDraft", sale.IsDraft ? 1 : 0);
                        // A null DiscountType is written as "Fixed". ReadSaleFromReader applies
                        // the same default when the column is NULL, so both directions agree.
                        command.Parameters.AddWithValue("@discountType", sale.DiscountType ?? "Fixed");
                        command.Parameters.AddWithValue("@discountValue", sale.DiscountValue);
                        command.Parameters.AddWithValue("@amountPaid", sale.AmountPaid);
                        command.Parameters.AddWithValue("@changeAmount", sale.ChangeAmount);

                        // This id becomes the SaleId foreign key for every item row and for the
                        // invoice written next.
                        saleId = Convert.ToInt32(command.ExecuteScalar());
                    }

                    // Add sale items
                    foreach (var item in sale.SaleItems)
                    {
                        // Each item is a separate INSERT on the same open connection, in list
                        // order. An empty SaleItems list writes no item rows and still goes on to
                        // the invoice step.
                        AddSaleItem(connection, saleId, item);
                    }

                    // Create invoice automatically
                    CreateInvoiceForSale(connection, saleId, sale);

                    // Reached only when the header and every item insert succeeded; the invoice
                    // step before it never throws out of its own try.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wraps the failure under the "Error adding sale: " prefix, keeping only the inner
                // message text.
                throw new Exception("Error adding sale: " + ex.Message);
            }

            // The auto-increment id read back from LAST_INSERT_ID().
            return saleId;
        }

        /// <summary>
        /// Updates an existing sale in the database (used for saving drafts).
        /// </summary>
        public int UpdateSale(Sale sale)
        {
            // Guards run before any connection opens, so a null or unsaved sale (Id 0 or below)
            // fails without touching the database.
            if (sale == null) throw new ArgumentNullException(nameof(sale));
            if (sale.Id <= 0) throw new ArgumentException("Sale ID is required for update.");

            // Everything below is wrapped, and any failure is rethrown with the "Error updating
            // sale: " prefix.
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // 1. Update Sales record
                    string query = @"
                        UPDATE Sales
                        SET user_id = @user_id,
                            user_uuid = @user_uuid,
                            SaleDate = @saleDate,
                            CashierId = @cashierId,
                            TotalAmount = @totalAmount,
                            DiscountAmount = @discountAmount,
                            TaxAmount = @taxAmount,
                            NetAmount = @netAmount,
                            PaymentMethod = @paymentMethod,
                            CustomerName = @customerName,
                            CustomerPhone = @customerPhone,
                            Notes = @notes,
                            IsDraft = @isDraft,
                            DiscountType = @discountType,
                            DiscountValue = @discountValue,
                            AmountPaid = @amountPaid,
                            ChangeAmount = @changeAmount
                        WHERE Id = @saleId";

                    // Every header column is rewritten, including user_id, user_uuid and
                    // CashierId, which come from the current user. The row therefore takes the
                    // identity of whoever saves it last.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // The row is matched by its Id alone. The count of affected rows is not
                        // read.
                        command.Parameters.AddWithValue("@saleId", sale.Id);
                        // Same fallback chain as in AddSale: user_id, then Id, then SQL NULL.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@saleDate", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        // The employee-to-owner mapping applies again on each save, not just the
                        // first.
                        command.Parameters.AddWithValue("@cashierId", CashierIdFor(sale));
                        command.Parameters.AddWithValue("@totalAmount", sale.TotalAmount);
                        command.Parameters.AddWithValue("@discountAmount", sale.DiscountAmount);
                        command.Parameters.AddWithValue("@taxAmount", sale.TaxAmount);
                        command.Parameters.AddWithValue("@netAmount", sale.NetAmount);
                        command.Parameters.AddWithValue("@paymentMethod", sale.PaymentMethod ?? "");
                        command.Parameters.AddWithValue("@customerName", sale.CustomerName ?? "");
                        command.Parameters.AddWithValue("@customerPhone", sale.CustomerPhone ?? "");
                        command.Parameters.AddWithValue("@notes", sale.Notes ?? "");
                        command.Parameters.AddWithValue("@isDraft", sale.IsDraft ? 1 : 0);
                        command.Parameters.AddWithValue("@discountType", sale.DiscountType ?? "Fixed");
                        command.Parameters.AddWithValue("@discountValue", sale.DiscountValue);
                        command.Parameters.AddWithValue("@amountPaid", sale.AmountPaid);
                        command.Parameters.AddWithValue("@changeAmount", sale.ChangeAmount);

                        // Must run before the item replacement below, though that step does not
                        // depend on its result.
                        command.ExecuteNonQuery();
                    }

                    // 2. Delete old sale items
                    using (var deleteCmd = new MySqlCommand("DELETE FROM SaleItems WHERE SaleId = @saleId", connection))
                    {
                        // All existing lines of this sale are deleted first, then the current list
                        // is inserted fresh. Item row Ids therefore change on every update, and
                        // lines removed in memory disappear from the table.
                        deleteCmd.Parameters.AddWithValue("@saleId", sale.Id);
                        // The delete runs even when the new SaleItems list is empty, which leaves
                        // the sale with no item rows.
                        deleteCmd.ExecuteNonQuery();
                    }

                    // 3. Re-add sale items
                    foreach (var item in sale.SaleItems)
                    {
                        // The sale's own Id is reused as the foreign key. No new header id is
                        // created.
                        AddSaleItem(connection, sale.Id, item);
                    }

                    // 4. Update/Create Invoice
                    // Note: CreateInvoiceForSale handles checking if an invoice exists
                    CreateInvoiceForSale(connection, sale.Id, sale);

                    // At this point the header and items are written. The invoice call above has
                    // already run and absorbs its own errors.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Rethrown with the "Error updating sale: " prefix and the inner message.
                throw new Exception("Error updating sale: " + ex.Message);
            }

            // The Id is returned unchanged, because an update never creates a new row.
            return sale.Id;
        }

        /// <summary>
        /// Adds a sale item to the database.
        /// </summary>
        private void AddSaleItem(MySqlConnection connection, int saleId, SaleItem item)
        {
            // Detect actual column names
            if (!_saleItemsHasProductId.HasValue)
            {
                // The first call on an instance probes both columns on the caller's connection.
                // The answers are cached for the instance's lifetime, so a column added or dropped
                // later is seen only by a new SalesService.
                _saleItemsHasProductId = ColumnExists(connection, "SaleItems", "ProductId");
                // Probed together with ProductId, because the HasValue check above looks only at
                // the ProductId flag.
                _saleItemsHasMedicineId = ColumnExists(connection, "SaleItems", "MedicineId");
            }

            // .Value cannot throw here, because the branch above assigns this flag whenever it was
            // empty.
            bool useProductId = _saleItemsHasProductId.Value;
            // The null fallback treats the column as absent.
            bool useMedicineId = _saleItemsHasMedicineId ?? false;

            // Build query with appropriate column names
            string query;
            // The flags pick one of four INSERT shapes: both id columns, only ProductId, only
            // MedicineId, or neither. The parameters added below follow the same flags, so each
            // query gets exactly the placeholders it names.
            if (useProductId && useMedicineId)
            {
                // Both columns exist - insert into both
                query = @"
                    INSERT INTO SaleItems (user_id, user_uuid, SaleId, ProductId, MedicineId, ProductName, Quantity, UnitPrice, TotalPrice, BatchNumber, ExpiryDate)
                    VALUES (@user_id, @user_uuid, @saleId, @ProductId, @MedicineId, @ProductName, @quantity, @unitPrice, @totalPrice, @batchNumber, @expiryDate)";
            }
            else if (useProductId)
            {
                // Only ProductId exists
                query = @"
                    INSERT INTO SaleItems (user_id, user_uuid, SaleId, ProductId, ProductName, Quantity, UnitPrice, TotalPrice, BatchNumber, ExpiryDate)
                    VALUES (@user_id, @user_uuid, @saleId, @ProductId, @ProductName, @quantity, @unitPrice, @totalPrice, @batchNumber, @expiryDate)";
            }
            else if (useMedicineId)
            {
                // Only MedicineId exists
                query = @"
                    INSERT INTO SaleItems (user_id, user_uuid, SaleId, MedicineId, ProductName, Quantity, UnitPrice, TotalPrice, BatchNumber, ExpiryDate)
                    VALUES (@user_id, @user_uuid, @saleId, @MedicineId, @ProductName, @quantity, @unitPrice, @totalPrice, @batchNumber, @expiryDate)";
            }
            else
            {
                // Neither exists - insert without product/medicine ID
                query = @"
                    INSERT INTO SaleItems (user_id, user_uuid, SaleId, ProductName, Quantity, UnitPrice, TotalPrice, BatchNumber, ExpiryDate)
                    VALUES (@user_id, @user_uuid, @saleId, @ProductName, @quantity, @unitPrice, @totalPrice, @batchNumber, @expiryDate)";
            }

            // This command runs only after any ColumnExists reader has been disposed. One
            // connection can serve just one open reader at a time.
            using (var command = new MySqlCommand(query, connection))
            {
                // The owner id uses the same fallback chain as the Sales header, so an item row
                // and its sale carry the same user_id.
                command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? System.DBNull.Value);
                command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                command.Parameters.AddWithValue("@saleId", saleId);

                if (useProductId)
                {
                    // Added only when the query names @ProductId. An unused parameter would not be
                    // referenced by the SQL.
                    command.Parameters.AddWithValue("@ProductId", item.ProductId);
                }
                if (useMedicineId)
                {
                    // MedicineId receives item.ProductId. When both columns exist, they hold the
                    // same number.
                    command.Parameters.AddWithValue("@MedicineId", item.ProductId);
                }

                // Stored as given. The product name is copied onto the line, not looked up.
                command.Parameters.AddWithValue("@ProductName", item.ProductName);
                command.Parameters.AddWithValue("@quantity", item.Quantity);
                command.Parameters.AddWithValue("@unitPrice", item.UnitPrice);
                command.Parameters.AddWithValue("@totalPrice", item.TotalPrice);
                // A null batch is stored as an empty string.
                command.Parameters.AddWithValue("@batchNumber", item.BatchNumber ?? "");
                // Only the date part is kept, as "yyyy-MM-dd". An unset DateTime formats as
                // "0001-01-01".
                command.Parameters.AddWithValue("@expiryDate", item.ExpiryDate.ToString("yyyy-MM-dd"));

                // One INSERT per item. The inserted row id is not read back.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Checks if a column exists in a table.
        /// </summary>
        private bool ColumnExists(MySqlConnection connection, string tableName, string columnName)
        {
            // Any failure, such as a missing table or a broken query, lands in the empty catch and
            // yields false.
            try
            {
                // SHOW COLUMNS returns one row per column, with the column's name in the "Field"
                // field. The table name is placed into the text because identifiers cannot be
                // bound as parameters.
                string query = $"SHOW COLUMNS FROM {tableName};";
                using (var command = new MySqlCommand(query, connection))
                using (var reader = command.ExecuteReader())
                {
                    // Stops at the first match. A table with no matching row falls through to
                    // false.
                    while (reader.Read())
                    {
                        // Compared ignoring case, so a column named "productid" counts as
                        // "ProductId".
                        if (reader["Field"].ToString().Equals(columnName, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
            }
            catch { }

            // Also the result when the table exists but lacks the column.
            return false;
        }

        /// <summary>
        /// Gets sales within a date range.
        /// </summary>
        public List<Sale> GetSalesByDate(DateTime startDate, DateTime endDate, bool includeItems = true)
        {
            // Sales come back newest first, in the query's ORDER BY.
            var sales = new List<Sale>();

            // Failures, including those while loading items, are rethrown with the "Error
            // retrieving sales: " prefix.
            try
            {
                // This connection holds the header reader open for the whole loop. Item queries
                // therefore use their own connections (see ReadSaleFromReader).
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The LEFT JOIN keeps sales that have no invoice, and their InvoiceNumber is
                    // NULL. A sale with two Invoices rows would appear twice. A row matches if
                    // either its uuid or its numeric user id belongs to the current user.
                    string query = @"
                        SELECT s.*, i.InvoiceNumber 
                        FROM Sales s
                        LEFT JOIN Invoices i ON i.SaleId = s.Id
                        WHERE (s.user_uuid = @user_uuid OR s.user_id = @user_id)
                        AND s.SaleDate >= @startDate AND s.SaleDate < @endDate
                        ORDER BY s.SaleDate DESC";

                    // Drafts are not filtered out, so draft and finished sales both appear.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // With no signed-in user, an empty uuid is sent.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Here the last fallback is 0, not NULL, so the comparison has a plain
                        // number to test.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);
                        // Both bounds are sent without a time and compared to the full SaleDate,
                        // so they act as midnight. For example, endDate 10 March matches sales
                        // before 10 March 00:00:00.
                        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd"));

                        // The reader stays open while each row is turned into a Sale.
                        // ReadSaleFromReader reads the current row before it opens its own
                        // connection.
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // With includeItems false only header fields are read. With true,
                                // each row costs one extra connection and query, so 200 sales mean
                                // 200 item queries.
                                sales.Add(includeItems
                                    ? ReadSaleFromReader(connection, reader)
                                    : ReadSaleHeaderFromReader(reader));
                            }
                        }
                    }

                    // Explicit close before leaving the using block. Dispose would also close it.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving sales: " prefix.
                throw new Exception("Error retrieving sales: " + ex.Message);
            }

            // An empty range returns an empty list, not null.
            return sales;
        }

        /// <summary>
        /// Builds a Sale from header columns only, without loading items. Every field goes through
        /// the tolerant getters, so a missing or NULL column gives 0, an empty string or
        /// DateTime.MinValue instead of throwing. DiscountType, DiscountValue, AmountPaid and
        /// ChangeAmount are not set and keep whatever Sale initialises them to.
        /// </summary>
        private Sale ReadSaleHeaderFromReader(MySqlDataReader reader)
        {
            // Stays null when the query has no InvoiceNumber column (GetOrdinal throws and the
            // catch ignores it) or when the sale has no invoice.
            string? invoiceNumber = null;
            try
            {
                // GetOrdinal throws for a column absent from the result, which is why this read
                // sits in its own try.
                var invCol = reader.GetOrdinal("InvoiceNumber");
                if (!reader.IsDBNull(invCol)) invoiceNumber = reader.GetString(invCol);
            }
            catch { }

            // SaleDate is read as text and parsed. If the read or the parse fails, it becomes
            // DateTime.MinValue. IsDraft is true only for a stored 1.
            return new Sale
            {
                Id = SafeGetInt(reader, "Id"),
                SaleDate = DateTime.TryParse(SafeGetString(reader, "SaleDate"), out var saleDate) ? saleDate : DateTime.MinValue,
                CashierId = SafeGetInt(reader, "CashierId"),
                TotalAmount = SafeGetDecimal(reader, "TotalAmount"),
                DiscountAmount = SafeGetDecimal(reader, "DiscountAmount"),
                TaxAmount = SafeGetDecimal(reader, "TaxAmount"),
                NetAmount = SafeGetDecimal(reader, "NetAmount"),
                PaymentMethod = SafeGetString(reader, "PaymentMethod") ?? string.Empty,
                CustomerName = SafeGetString(reader, "CustomerName") ?? string.Empty,
                CustomerPhone = SafeGetString(reader, "CustomerPhone") ?? string.Empty,
                Notes = SafeGetString(reader, "Notes") ?? string.Empty,
                IsDraft = SafeGetInt(reader, "IsDraft") == 1,
                InvoiceNumber = invoiceNumber
            };
        }

        /// <summary>
        /// Gets total profit from sales within a date range.
        /// </summary>
        public decimal GetTotalProfitByDate(DateTime startDate, DateTime endDate)
        {
            // Any failure is rethrown with the "Error calculating profit: " prefix.
            try
            {
                // A single scalar query, so one connection is enough.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Profit per line is (UnitPrice − CostPrice) × Quantity, with a missing
                    // CostPrice counted as 0. For example, unit 12.50, cost 9.00 and quantity 4
                    // give 14.00. The INNER JOIN to Products leaves out lines whose ProductId has
                    // no product row. The date test compares DATE(SaleDate), with endDate
                    // exclusive.
                    string query = @"
                        SELECT SUM(
                            (si.UnitPrice - COALESCE(m.CostPrice, 0)) * si.Quantity
                        ) as TotalProfit
                        FROM SaleItems si
                        INNER JOIN Sales s ON s.Id = si.SaleId
                        INNER JOIN Products m ON m.Id = si.ProductId
                        WHERE DATE(s.SaleDate) >= @startDate
                          AND DATE(s.SaleDate) < @endDate
                          AND (s.user_uuid = @user_uuid OR s.user_id = @user_id)";

                    // The user filter applies to Sales only. Product and item rows are not checked
                    // against the user.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // Parameter values follow the same fallbacks as the other read queries: an
                        // empty uuid and an id of 0.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? string.Empty);
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);
                        // Dates are sent without a time. Compared with DATE(SaleDate), the range
                        // starts on startDate and stops before endDate.
                        command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd"));
                        command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd"));

                        // SUM over no rows returns NULL. That arrives as DBNull and falls through
                        // to the 0 at the end.
                        var result = command.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                        {
                            // The SUM result is converted to decimal and returned at once.
                            return Convert.ToDecimal(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error calculating profit: " prefix.
                throw new Exception("Error calculating profit: " + ex.Message);
            }

            // Result when no line matched the range.
            return 0m;
        }

        /// <summary>
        /// Gets the total quantity sold within a date range.
        /// </summary>
        public int GetTotalSoldQuantityByDate(DateTime startDate, DateTime endDate)
        {
            // This method has no try/catch, so MySQL errors reach the caller unwrapped, unlike the
            // wrapped readers around it.
            using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                // A single scalar query on its own connection.
                connection.Open();
                // COALESCE turns the NULL sum of an empty range into 0. Comparing the full
                // SaleDate with a time-less bound covers the same days as the DATE() test in the
                // profit query. Draft sales are counted too.
                string query = @"
                    SELECT COALESCE(SUM(si.Quantity), 0)
                    FROM SaleItems si
                    INNER JOIN Sales s ON s.Id = si.SaleId
                    WHERE s.SaleDate >= @startDate AND s.SaleDate < @endDate
                      AND (s.user_uuid = @user_uuid OR s.user_id = @user_id)";

                // Parameter names are bound by name, so their order here does not matter.
                using (var command = new MySqlCommand(query, connection))
                {
                    command.Parameters.AddWithValue("@startDate", startDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@endDate", endDate.ToString("yyyy-MM-dd"));
                    command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? string.Empty);
                    // Same fallback chain as the other readers, ending in 0.
                    command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                    var result = command.ExecuteScalar();
                    // COALESCE above guarantees a number, so Convert.ToInt32 never sees DBNull
                    // here.
                    return Convert.ToInt32(result);
                }
            }
        }

        /// <summary>
        /// Gets total sold and total revenue for a specific set of product IDs.
        /// </summary>
        public (int TotalSold, decimal TotalRevenue) GetTotalSoldAndRevenueForProducts(List<int> productIds)
        {
            // A null or empty list returns zeros without a query. This also avoids building an
            // empty "IN ()", which MySQL rejects.
            if (productIds == null || productIds.Count == 0)
            {
                return (0, 0m);
            }

            // Failures are rethrown with the "Error calculating product sale summary: " prefix.
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The ids are ints joined straight into the SQL text, so [3, 7, 12] becomes
                    // "IN (3,7,12)". Only SaleItems is read, filtered by its own user columns.
                    // There is no date range and no join to Sales, so draft sales count too.
                    string query = @"
                        SELECT SUM(Quantity) AS TotalSold, SUM(TotalPrice) AS TotalRevenue
                        FROM SaleItems
                        WHERE ProductId IN (" + string.Join(",", productIds) + @")
                        AND (user_uuid = @user_uuid OR user_id = @user_id)";

                    // The uuid and numeric user id are bound as parameters. Only the product ids
                    // are part of the text.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                        // An aggregate without GROUP BY always returns one row, even when nothing
                        // matched.
                        using (var reader = command.ExecuteReader())
                        {
                            // The single aggregate row is read once.
                            if (reader.Read())
                            {
                                // When nothing matched, both sums are NULL and each is read as 0.
                                int totalSold = reader["TotalSold"] != DBNull.Value ? Convert.ToInt32(reader["TotalSold"]) : 0;
                                decimal totalRevenue = reader["TotalRevenue"] != DBNull.Value ? Convert.ToDecimal(reader["TotalRevenue"]) : 0m;
                                // Returns the tuple as soon as the aggregate row is read.
                                return (totalSold, totalRevenue);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error calculating product sale summary: " prefix.
                throw new Exception("Error calculating product sale summary: " + ex.Message);
            }

            // Reached only if the reader yields no row.
            return (0, 0m);
        }

        /// <summary>
        /// Gets distinct payment methods used in historical sales.
        /// </summary>
        public List<string> GetDistinctPaymentMethods()
        {
            // Filled from the database, then sorted before it is returned.
            var methods = new List<string>();

            // Failures are rethrown with the "Error retrieving payment methods: " prefix.
            try
            {
                // A single reader query on its own connection.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // TRIM and COALESCE make " Cash " and "Cash" one value and drop NULL and blank
                    // methods, so only real names come back. The check is scoped to the current
                    // user's sales.
                    string query = @"
                        SELECT DISTINCT TRIM(COALESCE(PaymentMethod, '')) as PaymentMethod
                        FROM Sales
                        WHERE (user_uuid = @user_uuid OR user_id = @user_id)
                        AND TRIM(COALESCE(PaymentMethod, '')) != ''";

                    // Only the user's uuid and numeric id are bound.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Same fallback chain as the other readers, ending in 0.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                        // One row per distinct trimmed method.
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Each value is trimmed already by the query.
                                string val = reader["PaymentMethod"].ToString();
                                // A second guard in memory: blank strings are skipped, and the
                                // ordinal Contains keeps exact repeats out.
                                if (!string.IsNullOrWhiteSpace(val) && !methods.Contains(val))
                                {
                                    methods.Add(val);
                                }
                            }
                        }
                    }

                    // Closed before the list is sorted. Sorting uses the default string comparer,
                    // which is culture-sensitive.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving payment methods: " prefix.
                throw new Exception("Error retrieving payment methods: " + ex.Message);
            }

            // Sort the methods alphabetically for consistent ordering
            methods.Sort();
            // The distinct, sorted names. The list is empty when the user has no sales with a
            // payment method.
            return methods;
        }

        /// <summary>
        /// Builds a full Sale from the caller's current row, then loads its items over a new
        /// connection, because the caller's reader still occupies its own connection. Unlike the
        /// header reader, several columns are read strictly, so a NULL in CashierId, TotalAmount,
        /// DiscountAmount or NetAmount raises a cast error that the caller wraps.
        /// </summary>
        private Sale ReadSaleFromReader(MySqlConnection connection, MySqlDataReader reader)
        {
            // Read strictly. A missing Id column throws.
            int saleId = Convert.ToInt32(reader["Id"]);
            // Null unless the result carries a non-NULL InvoiceNumber column.
            string? invoiceNumber = null;

            try
            {
                // Wrapped in a try because GetOrdinal throws when the query has no InvoiceNumber
                // column, as in GetSaleByInvoiceNumber.
                int invCol = reader.GetOrdinal("InvoiceNumber");
                if (!reader.IsDBNull(invCol)) invoiceNumber = reader.GetString(invCol);
            }
            catch { }

            // SaleDate uses DateTime.Parse on the text value and throws if it cannot parse. Text
            // columns read with ToString() turn NULL into an empty string, because DBNull prints
            // as "". Tax, discount value, paid and change amounts fall back to 0 through
            // SafeGetDecimal.
            var sale = new Sale
            {
                Id = saleId,
                SaleDate = DateTime.Parse(reader["SaleDate"].ToString()),
                CashierId = Convert.ToInt32(reader["CashierId"]),
                TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                DiscountAmount = Convert.ToDecimal(reader["DiscountAmount"]),
                TaxAmount = SafeGetDecimal(reader, "TaxAmount"),
                NetAmount = Convert.ToDecimal(reader["NetAmount"]),
                DiscountType = SafeGetString(reader, "DiscountType") ?? "Fixed",
                DiscountValue = SafeGetDecimal(reader, "DiscountValue"),
                AmountPaid = SafeGetDecimal(reader, "AmountPaid"),
                ChangeAmount = SafeGetDecimal(reader, "ChangeAmount"),
                PaymentMethod = reader["PaymentMethod"] != DBNull.Value ? reader["PaymentMethod"].ToString() : "",
                CustomerName = reader["CustomerName"].ToString(),
                CustomerPhone = reader["CustomerPhone"].ToString(),
                Notes = reader["Notes"].ToString(),
                IsDraft = SafeGetInt(reader, "IsDraft") == 1,
                InvoiceNumber = invoiceNumber
            };

            // The LEFT JOINs keep an item even when its product or unit type row is gone; those
            // columns then read as NULL. Products.UnitSize is joined to UnitTypes.Id, and the
            // unit's name comes back as UnitType.
            string itemsQuery = @"SELECT si.*, p.ProductImage, p.Category, p.PackageType, p.Status, p.Size, p.PurchasePrice, p.Brand, p.UnitSize,
                                      ut.Name as UnitType
                                  FROM SaleItems si 
                                  LEFT JOIN Products p ON p.Id = si.ProductId 
                                  LEFT JOIN UnitTypes ut ON ut.Id = p.UnitSize
                                  WHERE si.SaleId = @saleId";

            // A separate connection is needed because the caller's connection still has an open
            // reader, and one connection cannot run a second command while a reader is open.
            using (var itemsConnection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                // Opened per sale, so a list of N sales opens N of these.
                itemsConnection.Open();
                // Disposed before this method returns.
                using (var itemsCommand = new MySqlCommand(itemsQuery, itemsConnection))
                {
                    // The sale's own Id, already read from the header row.
                    itemsCommand.Parameters.AddWithValue("@saleId", saleId);
                    using (var itemsReader = itemsCommand.ExecuteReader())
                    {
                        // Lines are added in whatever order the query returns them, with no ORDER
                        // BY.
                        while (itemsReader.Read())
                        {
                            // Supplier prefers the product's Brand, then a Supplier column, then
                            // an empty string. Unit prefers the unit type's name, then a Unit
                            // column. Quantity is read as decimal and rounded to the nearest even
                            // integer by Convert.ToInt32, so 2.5 becomes 2 and 3.5 becomes 4.
                            sale.SaleItems.Add(new SaleItem
                            {
                                Id = SafeGetInt(itemsReader, "Id"),
                                SaleId = saleId,
                                ProductId = SafeGetInt(itemsReader, "ProductId"),
                                ProductName = SafeGetString(itemsReader, "ProductName") ?? string.Empty,
                                Category = SafeGetString(itemsReader, "Category") ?? string.Empty,
                                Supplier = SafeGetString(itemsReader, "Brand") ?? SafeGetString(itemsReader, "Supplier") ?? string.Empty,
                                PackageType = SafeGetString(itemsReader, "PackageType") ?? string.Empty,
                                Status = SafeGetString(itemsReader, "Status") ?? string.Empty,
                                Size = SafeGetString(itemsReader, "Size") ?? string.Empty,
                                Quantity = Convert.ToInt32(SafeGetDecimal(itemsReader, "Quantity")),
                                PurchasePrice = SafeGetDecimal(itemsReader, "PurchasePrice"),
                                UnitPrice = SafeGetDecimal(itemsReader, "UnitPrice"),
                                TotalPrice = SafeGetDecimal(itemsReader, "TotalPrice"),
                                ProductImage = SafeGetString(itemsReader, "ProductImage") ?? string.Empty,
                                Unit = SafeGetString(itemsReader, "UnitType") ?? SafeGetString(itemsReader, "Unit") ?? string.Empty,
                                UnitSize = SafeGetInt(itemsReader, "UnitSize")
                            });
                        }
                    }
                }
            }

            // The sale with its items, or with an empty item list if none were found.
            return sale;
        }

        /// <summary>
        /// Gets today's total sales.
        /// </summary>
        public decimal GetTodaysSales()
        {
            // Failures are rethrown with the "Error retrieving today's sales: " prefix.
            try
            {
                // A single scalar query on its own connection.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // CURRENT_DATE() is the database server's date, so "today" follows the server
                    // clock. NetAmount of draft sales is included, since IsDraft is not filtered.
                    string query = @"SELECT SUM(NetAmount) as Total FROM Sales
                                   WHERE DATE(SaleDate) = CURRENT_DATE()
                                     AND (user_uuid = @user_uuid OR user_id = @user_id)";

                    // Only the user's uuid and numeric id are bound.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? string.Empty);
                        // Same fallback chain as the other readers, ending in 0.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                        // Only the single SUM value is needed, hence ExecuteScalar.
                        var result = command.ExecuteScalar();
                        // Closing here is fine, because the scalar has already been read. The
                        // using block disposes the connection afterwards.
                        connection.Close();

                        // A day with no sales sums to NULL and returns 0.
                        return result != DBNull.Value ? Convert.ToDecimal(result) : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving today's sales: " prefix.
                throw new Exception("Error retrieving today's sales: " + ex.Message);
            }
        }

        /// <summary>
        /// Gets a sale by ID with all its items.
        /// </summary>
        public Sale? GetSaleById(int saleId)
        {
            // Failures, including those while loading items, are rethrown with the "Error
            // retrieving sale: " prefix.
            try
            {
                // This connection stays busy with the header reader while ReadSaleFromReader opens
                // its own.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The sale is matched by Id only. The LEFT JOIN still returns a sale that has
                    // no invoice, with InvoiceNumber NULL.
                    string query = @"
                        SELECT s.*, i.InvoiceNumber 
                        FROM Sales s
                        LEFT JOIN Invoices i ON i.SaleId = s.Id
                        WHERE s.Id = @saleId";

                    // One parameter: the sale Id.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // An unknown Id returns no row, and the method returns null.
                        command.Parameters.AddWithValue("@saleId", saleId);

                        using (var reader = command.ExecuteReader())
                        {
                            // Only the first row is used. A second invoice row for the same sale
                            // would be ignored.
                            if (reader.Read())
                            {
                                // Reads the header while the reader is open, then loads the items
                                // on a separate connection.
                                var sale = ReadSaleFromReader(connection, reader);
                                // Closed before returning. The using blocks also dispose the
                                // reader and connection.
                                connection.Close();
                                return sale;
                            }
                        }
                    }

                    // Reached only when no row matched.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving sale: " prefix.
                throw new Exception("Error retrieving sale: " + ex.Message);
            }

            // No sale with that Id.
            return null;
        }

        /// <summary>
        /// Gets the last purchase price for a specific customer and Product combination.
        /// Returns null if no previous purchase is found.
        /// </summary>
        /// <param name="customerName">Customer name (can be empty for walk-in)</param>
        /// <param name="customerPhone">Customer phone (can be empty for walk-in)</param>
        /// <param name="ProductId">Product ID to check</param>
        /// <returns>Last sale price per unit, or null if not found</returns>
        public decimal? GetLastPurchasePrice(string customerName, string customerPhone, int ProductId)
        {
            // Any failure, including a lost connection, returns null, the same value as "never
            // bought before".
            try
            {
                // A single scalar query on its own connection.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Find the most recent sale for this customer and Product
                    string query = @"
                        SELECT si.UnitPrice
                        FROM Sales s
                        INNER JOIN SaleItems si ON s.Id = si.SaleId
                        WHERE s.CustomerName = @customerName
                        AND s.CustomerPhone = @customerPhone
                        AND si.ProductId = @ProductId
                        ORDER BY s.SaleDate DESC
                        LIMIT 1";

                    // Name and phone must match exactly. AddSale stores a null name or phone as
                    // "", and null arguments here also become "", so all walk-in sales without
                    // name and phone share one price history.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // A null customer name is sent as an empty string.
                        command.Parameters.AddWithValue("@customerName", customerName ?? "");
                        command.Parameters.AddWithValue("@customerPhone", customerPhone ?? "");
                        // The product whose latest unit price is wanted.
                        command.Parameters.AddWithValue("@ProductId", ProductId);

                        // Ordered by SaleDate descending with LIMIT 1, so this is the unit price
                        // from the newest matching sale. Draft sales count as well.
                        var result = command.ExecuteScalar();
                        // Closed after the scalar is read. The using block disposes it.
                        connection.Close();

                        // No matching line returns null rather than 0, so callers can tell "no
                        // history" from a zero price.
                        return result == null || result == DBNull.Value ? null : Convert.ToDecimal(result);
                    }
                }
            }
            catch (Exception)
            {
                // The exception is dropped, and the caller sees the same null as for no history.
                return null;
            }
        }

        /// <summary>
        /// Gets top selling Products by quantity sold.
        /// </summary>
        /// <param name="limit">Number of top Products to retrieve</param>
        /// <returns>List of Products with their total quantities sold</returns>
        public List<object> GetTopSellingProducts(int limit = 10)
        {
            // Items are anonymous objects, so callers cannot name their type and must read fields
            // by name, such as through reflection, dynamic or data binding.
            var topItems = new List<object>();

            // Failures are rethrown with the "Error retrieving top selling Products: " prefix.
            try
            {
                // A single reader query on its own connection.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The INNER JOINs drop lines whose sale or product row is missing. The user
                    // filter must hold for the sale, the line and the product. Grouping by
                    // ProductId together with the product columns gives one row per product,
                    // ranked by units sold, and LIMIT is bound as a parameter.
                    string query = @"
                                                     SELECT si.ProductName, si.ProductId, SUM(si.Quantity) as TotalSold,
                                                             SUM(si.TotalPrice) as TotalRevenue,
                                                             m.QuantityInStock, m.ProductImage, m.Category, m.Brand,
                                                             m.Size, m.UnitSize, m.PackageType, m.PurchasePrice, m.SalePrice, m.Status
                                                     FROM SaleItems si
                                                     JOIN Sales s ON si.SaleId = s.Id
                                                     JOIN Products m ON si.ProductId = m.Id
                                                     WHERE (s.user_uuid = @user_uuid OR s.user_id = @user_id)
                                                         AND (si.user_uuid = @user_uuid OR si.user_id = @user_id)
                                                         AND (m.user_uuid = @user_uuid OR m.user_id = @user_id)
                                                     GROUP BY si.ProductId, si.ProductName, m.QuantityInStock, m.ProductImage,
                                                                 m.Category, m.Brand, m.Size, m.UnitSize, m.PackageType, m.PurchasePrice, m.SalePrice, m.Status
                                                     ORDER BY TotalSold DESC
                                                     LIMIT @limit";

                    // The user's uuid and id are each bound once and referenced three times in the
                    // query.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? string.Empty);
                        // Same fallback chain as the other readers, ending in 0.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);
                        // For example, limit 10 returns at most ten rows. A store with fewer sold
                        // products returns fewer.
                        command.Parameters.AddWithValue("@limit", limit);

                        using (var reader = command.ExecuteReader())
                        {
                            // Rank counts rows as read, so two products with equal TotalSold still
                            // get different ranks, such as 3 and 4, in database order.
                            int rank = 1;
                            // One anonymous object per grouped product row.
                            while (reader.Read())
                            {
                                // TotalSold and TotalRevenue use strict conversions. Product
                                // columns go through the tolerant getters and default to 0 or an
                                // empty string when NULL. Supplier is filled from the product's
                                // Brand.
                                topItems.Add(new
                                {
                                    Rank = rank++,
                                    ProductName = reader["ProductName"].ToString(),
                                    ProductId = Convert.ToInt32(reader["ProductId"]),
                                    TotalSold = Convert.ToInt32(reader["TotalSold"]),
                                    TotalRevenue = Convert.ToDecimal(reader["TotalRevenue"]),
                                    CurrentStock = SafeGetInt(reader, "QuantityInStock"),
                                    ProductImage = SafeGetString(reader, "ProductImage") ?? string.Empty,
                                    Category = SafeGetString(reader, "Category") ?? string.Empty,
                                    Supplier = SafeGetString(reader, "Brand") ?? string.Empty,
                                    Size = SafeGetString(reader, "Size") ?? string.Empty,
                                    UnitSize = SafeGetInt(reader, "UnitSize"),
                                    PackageType = SafeGetString(reader, "PackageType") ?? string.Empty,
                                    PurchasePrice = SafeGetDecimal(reader, "PurchasePrice"),
                                    SalePrice = SafeGetDecimal(reader, "SalePrice"),
                                    Status = SafeGetString(reader, "Status") ?? string.Empty
                                });
                            }
                        }
                    }

                    // Closed after the reader is done. The using block disposes it as well.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving top selling Products: " prefix.
                throw new Exception("Error retrieving top selling Products: " + ex.Message);
            }

            // Ranked products, highest quantity first. The list is empty when nothing matched.
            return topItems;
        }

        /// <summary>
        /// Creates an invoice for a sale including tax and payment information.
        /// Uses the invoice number from the sale if provided.
        /// </summary>
        private void CreateInvoiceForSale(MySqlConnection connection, int saleId, Sale sale)
        {
            // The whole body sits in a try whose catch is empty. On any failure the sale stays
            // saved, and sale.InvoiceNumber keeps its old value, because that assignment is the
            // last step.
            try
            {
                // Use the invoice number from the sale object if provided
                string invoiceNumber = sale.InvoiceNumber;

                // Check if an invoice already exists for this sale
                int? existingInvoiceId = null;

                // Looks for an invoice already tied to this sale. A stored non-NULL number takes
                // precedence over the number on the sale object, so an update keeps the invoice's
                // existing number. The reader is disposed before the next command runs on this
                // connection.
                using (var checkCmd = new MySqlCommand("SELECT Id, InvoiceNumber FROM Invoices WHERE SaleId = @saleId LIMIT 1", connection))
                {
                    // The sale's id, either the new one from AddSale or the existing one from
                    // UpdateSale.
                    checkCmd.Parameters.AddWithValue("@saleId", saleId);
                    // The reader is closed at the end of this block, before any other command
                    // runs.
                    using (var reader = checkCmd.ExecuteReader())
                    {
                        // At most one row, because of LIMIT 1.
                        if (reader.Read())
                        {
                            // Knowing the invoice Id switches the step below from INSERT to
                            // UPDATE.
                            existingInvoiceId = reader.GetInt32(0);
                            // A NULL stored number keeps the one from the sale object.
                            invoiceNumber = reader.IsDBNull(1) ? invoiceNumber : reader.GetString(1);
                        }
                    }
                }

                // A number is generated only when neither the sale nor an existing invoice
                // supplied one. Whitespace-only counts as missing.
                if (string.IsNullOrWhiteSpace(invoiceNumber))
                {
                    // Generate the next sequential 4-digit invoice number with YYMMDD prefix
                    string datePrefix = DateTime.Now.ToString("yyMMdd");

                    // Finds the highest sequence among today's numbers for this user. A number
                    // qualifies if it is all digits and at least six long, and its first six
                    // characters equal today's yyMMdd prefix. SUBSTRING from position 7, which is
                    // 1-based, takes the part after the prefix, so prefix+"0007" gives 7.
                    string findMaxQuery = @"
                        SELECT MAX(CAST(SUBSTRING(InvoiceNumber, 7) AS UNSIGNED))
                        FROM Invoices 
                        WHERE InvoiceNumber REGEXP '^[0-9]{6}[0-9]*$' 
                          AND SUBSTRING(InvoiceNumber, 1, 6) = @datePrefix
                          AND user_uuid = @user_uuid";

                    // Stays 1 when no earlier number exists today, which gives prefix+"0001".
                    int maxSequence = 1;
                    // Scoped by user_uuid only, so each user's daily sequence is counted
                    // separately.
                    using (var maxCmd = new MySqlCommand(findMaxQuery, connection))
                    {
                        // The user's uuid, with an empty string when there is none.
                        maxCmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        // The six-digit yyMMdd prefix of the local date.
                        maxCmd.Parameters.AddWithValue("@datePrefix", datePrefix);
                        // MAX over no qualifying rows returns NULL, and that case keeps the
                        // default of 1.
                        var result = maxCmd.ExecuteScalar();
                        if (result != null && result != DBNull.Value)
                        {
                            // The next number after the highest one found. For example, a highest
                            // value of 7 gives 8. A bare six-digit number has an empty suffix that
                            // casts to 0, so the next value is 1.
                            maxSequence = Convert.ToInt32(result) + 1;
                        }
                    }

                    // D4 pads to at least four digits: 8 becomes "0008". A value of 10000 prints
                    // as five digits and still matches the lookup pattern.
                    invoiceNumber = $"{datePrefix}{maxSequence:D4}";
                }

                // Drafts get status "Draft"; any other save gets "Paid".
                string status = sale.IsDraft ? "Draft" : "Paid";

                // An existing invoice is updated in place. Otherwise a new one is inserted.
                if (existingInvoiceId.HasValue)
                {
                    // Rewrites every invoice field from the sale, except SaleId and the user
                    // columns. CreatedDate is reset to now on every update.
                    string updateQuery = @"
                        UPDATE Invoices
                        SET InvoiceNumber = @invoiceNumber,
                            InvoiceDate = @invoiceDate,
                            CustomerName = @customerName,
                            CustomerPhone = @customerPhone,
                            CustomerAddress = @customerAddress,
                            TotalAmount = @totalAmount,
                            DiscountAmount = @discountAmount,
                            TaxAmount = @taxAmount,
                            NetAmount = @netAmount,
                            PaymentMethod = @paymentMethod,
                            Status = @status,
                            Notes = @notes,
                            CreatedDate = @createdDate
                        WHERE Id = @invoiceId";

                    // Matched by the invoice's own Id, found above.
                    using (var command = new MySqlCommand(updateQuery, connection))
                    {
                        // The Id read from the existing row.
                        command.Parameters.AddWithValue("@invoiceId", existingInvoiceId.Value);
                        command.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                        command.Parameters.AddWithValue("@invoiceDate", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@customerName", sale.CustomerName ?? "");
                        command.Parameters.AddWithValue("@customerPhone", sale.CustomerPhone ?? "");
                        // The address is always written empty. Sale supplies no address.
                        command.Parameters.AddWithValue("@customerAddress", "");
                        command.Parameters.AddWithValue("@totalAmount", sale.TotalAmount);
                        command.Parameters.AddWithValue("@discountAmount", sale.DiscountAmount);
                        command.Parameters.AddWithValue("@taxAmount", sale.TaxAmount);
                        command.Parameters.AddWithValue("@netAmount", sale.NetAmount);
                        // A null payment method is stored as "Cash" here, while the Sales row
                        // stores "" for the same sale.
                        command.Parameters.AddWithValue("@paymentMethod", sale.PaymentMethod ?? "Cash");
                        command.Parameters.AddWithValue("@status", status);
                        // The local time of this save.
                        command.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@notes", sale.Notes ?? "");
                        command.ExecuteNonQuery();
                    }
                }
                else
                {
                    // A new invoice is linked to the sale by SaleId and takes the current user's
                    // owner columns, the same way the Sales header does.
                    string query = @"
                        INSERT INTO Invoices (user_id, user_uuid, SaleId, InvoiceNumber, InvoiceDate, CustomerName, CustomerPhone, CustomerAddress,
                        TotalAmount, DiscountAmount, TaxAmount, NetAmount, PaymentMethod, Status, CreatedDate, Notes)
                        VALUES (@user_id, @user_uuid, @saleId, @invoiceNumber, @invoiceDate, @customerName, @customerPhone, @customerAddress,
                        @totalAmount, @discountAmount, @taxAmount, @netAmount, @paymentMethod, @status, @createdDate, @notes)";

                    // Uses the connection passed in by AddSale or UpdateSale.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // Same fallback chain as the header insert, ending in SQL NULL.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? System.DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@saleId", saleId);
                        // The generated or supplied number.
                        command.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                        command.Parameters.AddWithValue("@invoiceDate", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@customerName", sale.CustomerName ?? "");
                        command.Parameters.AddWithValue("@customerPhone", sale.CustomerPhone ?? "");
                        // The address is always empty.
                        command.Parameters.AddWithValue("@customerAddress", "");
                        command.Parameters.AddWithValue("@totalAmount", sale.TotalAmount);
                        command.Parameters.AddWithValue("@discountAmount", sale.DiscountAmount);
                        command.Parameters.AddWithValue("@taxAmount", sale.TaxAmount);
                        command.Parameters.AddWithValue("@netAmount", sale.NetAmount);
                        // A null payment method is stored as "Cash", as in the update branch.
                        command.Parameters.AddWithValue("@paymentMethod", sale.PaymentMethod ?? "Cash");
                        // "Draft" for drafts, otherwise "Paid".
                        command.Parameters.AddWithValue("@status", status);
                        command.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@notes", sale.Notes ?? "");
                        // One INSERT per new invoice.
                        command.ExecuteNonQuery();
                    }
                }

                // Sync the sale's invoice number property in memory
                sale.InvoiceNumber = invoiceNumber;
            }
            catch (Exception)
            {
                // Don't fail the sale if invoice creation fails
            }
        }

        /// <summary>
        /// Gets all sales where IsDraft is true.
        /// </summary>
        public List<Sale> GetDraftSales()
        {
            // Up to 50 drafts, newest first. Item lines are not loaded.
            var drafts = new List<Sale>();
            // There is no try/catch, so database errors reach the caller unwrapped.
            using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                // Opened for a single reader query.
                connection.Open();
                // The columns are read by position below (0 = Id through 6 = InvoiceNumber), so
                // their order here must stay in step with those reads. Only user_uuid is checked,
                // not user_id.
                string query = @"
                    SELECT s.Id, s.SaleDate, s.CustomerName, s.NetAmount, s.DiscountAmount, s.TaxAmount, i.InvoiceNumber
                    FROM Sales s
                    LEFT JOIN Invoices i ON i.SaleId = s.Id
                    WHERE s.IsDraft = 1 
                    AND s.user_uuid = @user_uuid
                    ORDER BY s.SaleDate DESC LIMIT 50";

                // One parameter: the user's uuid.
                using (var command = new MySqlCommand(query, connection))
                {
                    // An empty uuid when no user is signed in.
                    command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    // Each row is read by position.
                    using (var reader = command.ExecuteReader())
                    {
                        // At most 50 rows, because of LIMIT.
                        while (reader.Read())
                        {
                            string? invNum = null;
                            // Column 6 comes from the LEFT JOIN and is NULL for a draft without an
                            // invoice.
                            try { invNum = !reader.IsDBNull(6) ? reader.GetString(6) : null; } catch { }

                            // SaleDate is parsed from its text and throws if it cannot parse.
                            // NetAmount is read without a NULL check, while discount and tax fall
                            // back to 0. IsDraft is set true because the query returns drafts
                            // only.
                            drafts.Add(new Sale
                            {
                                Id = reader.GetInt32(0),
                                SaleDate = DateTime.Parse(reader.GetString(1)),
                                CustomerName = reader.IsDBNull(2) ? "" : reader.GetString(2),
                                NetAmount = reader.GetDecimal(3),
                                DiscountAmount = !reader.IsDBNull(4) ? reader.GetDecimal(4) : 0m,
                                TaxAmount = !reader.IsDBNull(5) ? reader.GetDecimal(5) : 0m,
                                IsDraft = true,
                                InvoiceNumber = invNum
                            });
                        }
                    }
                }
            }
            // An empty list when the user has no drafts.
            return drafts;
        }

        /// <summary>
        /// Gets unprinted sales, which are the draft sales.
        /// </summary>
        public List<Sale> GetUnprintedSales()
        {
            // A draft counts as unprinted, so MarkSaleAsPrinted, which clears IsDraft, is what
            // takes a sale off this list.
            return GetDraftSales();
        }

        /// <summary>
        /// Marks a sale as printed.
        /// </summary>
        public void MarkSaleAsPrinted(int saleId)
        {
            // There is no try/catch, so errors reach the caller unwrapped.
            using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                // Opened for a single UPDATE.
                connection.Open();
                // Only the Sales row changes. The linked invoice keeps status "Draft" until the
                // sale is saved again through UpdateSale. A sale with another user's uuid is not
                // changed.
                string query = "UPDATE Sales SET IsDraft = 0 WHERE Id = @id AND user_uuid = @user_uuid";
                using (var command = new MySqlCommand(query, connection))
                {
                    // The sale to mark.
                    command.Parameters.AddWithValue("@id", saleId);
                    // An empty uuid when no user is signed in.
                    command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    // The number of affected rows is not read, so an unknown Id passes silently.
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Gets a sale by its invoice number.
        /// </summary>
        public Sale? GetSaleByInvoiceNumber(string invoiceNumber)
        {
            // Failures are rethrown with the "Error retrieving sale by invoice number: " prefix.
            try
            {
                // This connection holds the header reader. Items load on a separate one.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // The WHERE on i.InvoiceNumber drops sales without an invoice, so this LEFT
                    // JOIN acts like an inner join. Only s.* is selected, so there is no
                    // InvoiceNumber column, and the returned Sale has InvoiceNumber null.
                    string query = @"
                        SELECT s.* 
                        FROM Sales s
                        LEFT JOIN Invoices i ON i.SaleId = s.Id
                        WHERE i.InvoiceNumber = @invoiceNumber 
                        AND s.user_uuid = @user_uuid";

                    // Two parameters: the invoice number and the user's uuid.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        // Compared as given, with no trimming.
                        command.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        // Only the first matching row is used.
                        using (var reader = command.ExecuteReader())
                        {
                            // The first match wins if two invoices share a number.
                            if (reader.Read())
                            {
                                // Items load on a second connection while this reader is still
                                // open.
                                var sale = ReadSaleFromReader(connection, reader);
                                // Closed before returning. The using blocks also dispose it.
                                connection.Close();
                                return sale;
                            }
                        }
                    }

                    // Reached when no invoice matched.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving sale by invoice number: " prefix.
                throw new Exception("Error retrieving sale by invoice number: " + ex.Message);
            }

            // No sale for that invoice number and user.
            return null;
        }

        /// <summary>
        /// Returns 0 for a missing column, a NULL value or any read error, so callers never see an
        /// exception from here.
        /// </summary>
        private static decimal SafeGetDecimal(MySqlDataReader reader, string columnName)
        {
            try
            {
                // GetOrdinal throws for a column the result lacks, which lands in the catch.
                int ordinal = reader.GetOrdinal(columnName);
                // NULL becomes 0. Anything else is read as decimal.
                return reader.IsDBNull(ordinal) ? 0m : reader.GetDecimal(ordinal);
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Returns null for a missing column, a NULL value or any read error. Callers supply their
        /// own default with "??".
        /// </summary>
        private static string? SafeGetString(MySqlDataReader reader, string columnName)
        {
            try
            {
                // A missing column throws here and is caught below.
                int ordinal = reader.GetOrdinal(columnName);
                // NULL becomes a C# null, not an empty string.
                return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 for a missing column, NULL or a failed conversion. Convert.ToInt32 accepts
        /// whatever type the driver returns, and true becomes 1, so IsDraft == 1 holds whether the
        /// flag comes back as a number or a bool.
        /// </summary>
        private static int SafeGetInt(MySqlDataReader reader, string columnName)
        {
            try
            {
                // A missing column throws here and is caught below.
                int ordinal = reader.GetOrdinal(columnName);
                // Converts through GetValue, so the column's own type does not need to be int.
                return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Gets all items for a specific sale.
        /// </summary>
        public List<SaleItem> GetSaleItems(int saleId)
        {
            // Rows come back without a product join, so only the columns stored on SaleItems are
            // filled.
            var items = new List<SaleItem>();

            // Failures are rethrown with the "Error retrieving sale items: " prefix.
            try
            {
                // A single reader query on its own connection.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Matches one sale's lines and also requires the line to belong to the current
                    // user by uuid or numeric id.
                    string query = @"
                        SELECT * FROM SaleItems 
                        WHERE SaleId = @saleId 
                        AND (user_uuid = @user_uuid OR user_id = @user_id)";

                    // Three parameters: the sale id and the user's uuid and id.
                    using (var command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@saleId", saleId);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Same fallback chain as the other readers, ending in 0.
                        command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                        // Read in database order; no ORDER BY.
                        using (var reader = command.ExecuteReader())
                        {
                            // One SaleItem per row.
                            while (reader.Read())
                            {
                                // Quantity is read as decimal and rounded to the nearest even
                                // integer by Convert.ToInt32. ExpiryDate is parsed from text, and
                                // a NULL, missing or unparseable value gives DateTime.MinValue.
                                var item = new SaleItem
                                {
                                    Id = SafeGetInt(reader, "Id"),
                                    SaleId = SafeGetInt(reader, "SaleId"),
                                    ProductId = SafeGetInt(reader, "ProductId"),
                                    ProductName = SafeGetString(reader, "ProductName"),
                                    Quantity = Convert.ToInt32(SafeGetDecimal(reader, "Quantity")),
                                    UnitPrice = SafeGetDecimal(reader, "UnitPrice"),
                                    TotalPrice = SafeGetDecimal(reader, "TotalPrice"),
                                    BatchNumber = SafeGetString(reader, "BatchNumber"),
                                    ExpiryDate = DateTime.TryParse(SafeGetString(reader, "ExpiryDate"), out DateTime expiry) ? expiry : DateTime.MinValue
                                };

                                // Lines are added in the order the database returns them.
                                items.Add(item);
                            }
                        }
                    }

                    // Closed after the reader is done. The using block disposes it too.
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // Wrapped with the "Error retrieving sale items: " prefix.
                throw new Exception("Error retrieving sale items: " + ex.Message);
            }

            // An empty list when the sale has no lines for this user.
            return items;
        }

        /// <summary>
        /// Gets sale items for multiple sales in a single query.
        /// </summary>
        public List<SaleItem> GetSaleItemsForSales(IEnumerable<int> saleIds)
        {
            // A null input becomes an empty list, and duplicate ids are removed. For example, [5,
            // 5, 9] becomes [5, 9].
            var ids = saleIds?.Distinct().ToList() ?? new List<int>();

            // Stopping here avoids building an empty "IN ()" list and opening a connection.
            if (ids.Count == 0)
                return new List<SaleItem>();

            // Lines for every requested sale, in one flat list.
            var items = new List<SaleItem>();

            // There is no try/catch, so database errors reach the caller unwrapped.
            using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                // One query serves all the requested sales.
                connection.Open();

                // One placeholder per distinct id, named by position. [5, 9] gives
                // "@saleId0,@saleId1", so every id is bound as a parameter, not written into the
                // text.
                var parameterNames = ids.Select((id, index) => $"@saleId{index}").ToList();
                // Same user filter as GetSaleItems. The result has no ORDER BY, so lines of
                // different sales may arrive interleaved; callers can group them by SaleId.
                string query = @"
                    SELECT * FROM SaleItems
                    WHERE SaleId IN (" + string.Join(",", parameterNames) + @")
                    AND (user_uuid = @user_uuid OR user_id = @user_id)";

                // All placeholders are bound before the query runs.
                using (var command = new MySqlCommand(query, connection))
                {
                    // The names and ids share an index, so parameterNames[i] always carries
                    // ids[i].
                    for (int i = 0; i < ids.Count; i++)
                    {
                        // Bound as its own parameter, one per distinct sale id.
                        command.Parameters.AddWithValue(parameterNames[i], ids[i]);
                    }

                    command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    // Same fallback chain as the other readers, ending in 0.
                    command.Parameters.AddWithValue("@user_id", (object?)CurrentUser.Instance?.user_id ?? (object?)CurrentUser.Instance?.Id ?? 0);

                    // A single reader covers all the requested sales.
                    using (var reader = command.ExecuteReader())
                    {
                        // One SaleItem per row.
                        while (reader.Read())
                        {
                            // Fields are read the same way as in GetSaleItems, including
                            // nearest-even rounding of Quantity and DateTime.MinValue for an
                            // unreadable ExpiryDate.
                            items.Add(new SaleItem
                            {
                                Id = SafeGetInt(reader, "Id"),
                                SaleId = SafeGetInt(reader, "SaleId"),
                                ProductId = SafeGetInt(reader, "ProductId"),
                                ProductName = SafeGetString(reader, "ProductName"),
                                Quantity = Convert.ToInt32(SafeGetDecimal(reader, "Quantity")),
                                UnitPrice = SafeGetDecimal(reader, "UnitPrice"),
                                TotalPrice = SafeGetDecimal(reader, "TotalPrice"),
                                BatchNumber = SafeGetString(reader, "BatchNumber"),
                                ExpiryDate = DateTime.TryParse(SafeGetString(reader, "ExpiryDate"), out DateTime expiry) ? expiry : DateTime.MinValue
                            });
                        }
                    }
                }
            }

            // Empty when none of the sales has lines belonging to the current user.
            return items;
        }
    }
}
