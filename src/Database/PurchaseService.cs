/*
 * Stores and reads supplier purchases and their line items in MySQL. Most queries are scoped to
 * the current user through CurrentUser.Instance. Each public method opens its own connection from
 * DatabaseConfig.ConnectionString. The list and lookup methods first read header rows into
 * Purchase objects and dispose that reader, then fill each purchase's PurchaseItems through
 * GetPurchaseItems on the same connection. GetPurchaseItems opens one more connection per item to
 * enrich it from Products. Writers and list readers wrap any failure in a new Exception that
 * carries only the inner message, while the two expiry counters return 0 instead.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Models;
using OBRENEX.Config;

namespace OBRENEX.Database
{
    /// <summary>
    /// Has no fields, so calls do not affect one another. Results depend on who
    /// CurrentUser.Instance is at the moment of each call.
    /// </summary>
    public class PurchaseService
    {
        /// <summary>
        /// Inserts the header, reads back its new Id, then inserts one PurchaseItems row per item
        /// carrying that Id, and returns the Id. The header and items are written by separate
        /// commands on one connection.
        /// </summary>
        public int AddPurchase(Purchase purchase)
        {
            try
            {
                // The using block disposes the connection even when a command throws, before the
                // catch below wraps the error.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Two statements share one command. The INSERT yields no result set, so
                    // ExecuteScalar returns the value of SELECT LAST_INSERT_ID(). That function
                    // reports the last Id generated on this same connection, which is why it runs
                    // here and not on a new one.
                    string insertPurchaseQuery = @"
                        INSERT INTO Purchases (user_id, user_uuid, PurchaseDate, Supplier, SupplierPhone, TotalAmount, 
                                              PaymentStatus, DueDate, Notes)
                        VALUES (@user_id, @user_uuid, @purchaseDate, @supplier, @supplierPhone, @totalAmount, 
                                @paymentStatus, @dueDate, @notes);
                        SELECT LAST_INSERT_ID();";

                    // Declared outside the command's using block because the item inserts and the
                    // return value need it after that command is disposed.
                    int purchaseId;
                    using (var cmd = new MySqlCommand(insertPurchaseQuery, connection))
                    {
                        // Takes user_id when it is not null, otherwise Id, otherwise DBNull.Value.
                        // The object cast lets the chain end in DBNull. With no current user both
                        // lookups are null and the column gets NULL.
                        cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)CurrentUser.Instance?.Id ?? DBNull.Value);
                        // With no current user the row is stored with an empty uuid. The
                        // uuid-filtered reads below only match it when they also run with no
                        // current user.
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Sent as formatted text so MySQL parses the literal. The time of day is
                        // kept here, while DueDate below is cut to the date.
                        cmd.Parameters.AddWithValue("@purchaseDate", purchase.PurchaseDate.ToString("yyyy-MM-dd HH:mm:ss"));
                        cmd.Parameters.AddWithValue("@supplier", purchase.Supplier ?? "");
                        cmd.Parameters.AddWithValue("@supplierPhone", purchase.SupplierPhone ?? "");
                        cmd.Parameters.AddWithValue("@totalAmount", purchase.TotalAmount);
                        // A null status is stored as "Pending".
                        cmd.Parameters.AddWithValue("@paymentStatus", purchase.PaymentStatus ?? "Pending");
                        cmd.Parameters.AddWithValue("@dueDate", purchase.DueDate.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@notes", purchase.Notes ?? "");

                        // Convert.ToInt32 turns the scalar into the Id. A value above int.MaxValue
                        // throws OverflowException, which the catch at the end wraps like any
                        // other failure.
                        purchaseId = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Insert purchase items
                    if (purchaseId > 0 && purchase.PurchaseItems.Count > 0)
                    {
                        // Reached only when an Id came back and the item list is non-empty. A null
                        // PurchaseItems list throws in the guard above and surfaces as the wrapped
                        // error.
                        string insertItemQuery = @"
                            INSERT INTO PurchaseItems (user_id, user_uuid, PurchaseId, ProductId, ProductName, Quantity, 
                                                      UnitPrice, TotalPrice, BatchNumber, ExpiryDate)
                            VALUES (@user_id, @user_uuid, @purchaseId, @ProductId, @ProductName, @quantity, 
                                    @unitPrice, @totalPrice, @batchNumber, @expiryDate)";

                        // Each item gets its own command and round trip, and carries the same
                        // user_id and user_uuid as its header.
                        foreach (var item in purchase.PurchaseItems)
                        {
                            using (var cmd = new MySqlCommand(insertItemQuery, connection))
                            {
                                cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)CurrentUser.Instance?.Id ?? DBNull.Value);
                                cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                                // Links the item to its header. GetPurchaseItems and
                                // DeletePurchase find items by this value.
                                cmd.Parameters.AddWithValue("@purchaseId", purchaseId);
                                cmd.Parameters.AddWithValue("@ProductId", item.ProductId);
                                cmd.Parameters.AddWithValue("@ProductName", item.ProductName ?? "");
                                cmd.Parameters.AddWithValue("@quantity", item.Quantity);
                                cmd.Parameters.AddWithValue("@unitPrice", item.UnitPrice);
                                // Stored as given and not recomputed here. GetPurchaseItems
                                // derives a total only when this column reads back as NULL.
                                cmd.Parameters.AddWithValue("@totalPrice", item.TotalPrice);
                                cmd.Parameters.AddWithValue("@batchNumber", item.BatchNumber ?? "");
                                // A null expiry is written as NULL, so both expiry counters, which
                                // require ExpiryDate IS NOT NULL, skip the item.
                                cmd.Parameters.AddWithValue("@expiryDate", item.ExpiryDate?.ToString("yyyy-MM-dd") ?? (object)DBNull.Value);

                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    connection.Close();
                    // Returns the header Id even if the list held no items, in which case only the
                    // header row exists.
                    return purchaseId;
                }
            }
            catch (Exception ex)
            {
                // Only the inner Message is kept in the new exception's text. The original
                // exception object is not attached, so callers see the base Exception type.
                throw new Exception($"خرابی: خریداری شامل نہیں کی جا سکی / Error adding purchase: {ex.Message}");
            }
        }

        /// <summary>
        /// Counts the current user's items whose expiry date falls from today through five days
        /// ahead, both ends included. Example: if today is the 10th, the 10th through the 15th are
        /// counted, which is six calendar days.
        /// </summary>
        public int GetExpiringPurchaseItemsCount()
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Wrapping both sides in date() drops any time part, so an item expiring later
                    // today still falls inside the range.
                    using (var cmd = new MySqlCommand(@"
                        SELECT COUNT(*)
                        FROM PurchaseItems
                        WHERE user_uuid = @user_uuid
                          AND ExpiryDate IS NOT NULL
                          AND date(ExpiryDate) >= date(@today)
                          AND date(ExpiryDate) <= date(@expiryLimit)", connection))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd"));
                        // Five days past today is the inclusive upper bound of the window.
                        cmd.Parameters.AddWithValue("@expiryLimit", DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"));

                        object result = cmd.ExecuteScalar();
                        // COUNT(*) yields a number even when no rows match. The null and DBNull
                        // checks only guard the conversion.
                        return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, including an unreachable server, comes back as 0 and cannot be told
                // apart from having no items in the window.
                return 0;
            }
        }

        /// <summary>
        /// Counts the current user's items whose expiry date is strictly before today. Items
        /// expiring today belong to the counter above, so the two ranges never overlap.
        /// </summary>
        public int GetExpiredPurchaseItemsCount()
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    using (var cmd = new MySqlCommand(@"
                        SELECT COUNT(*)
                        FROM PurchaseItems
                        WHERE user_uuid = @user_uuid
                          AND ExpiryDate IS NOT NULL
                          AND date(ExpiryDate) < date(@today)", connection))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Only today's date is sent, so the comparison is by calendar day
                        // regardless of the current time.
                        cmd.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd"));

                        object result = cmd.ExecuteScalar();
                        return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (Exception)
            {
                // As with the other counter, errors read as a count of zero.
                return 0;
            }
        }

        /// <summary>
        /// Returns one page of the current user's purchases, newest first, each with its items
        /// loaded.
        /// </summary>
        public List<Purchase> GetAllPurchases(int pageNumber = 1, int pageSize = 50)
        {
            var purchases = new List<Purchase>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Example: page 3 with size 50 gives offset 100, so rows 101 to 150 are
                    // returned. Page 0 gives a negative offset, which MySQL rejects, and that
                    // error is wrapped by the catch.
                    int offset = (pageNumber - 1) * pageSize;
                    // pageSize and offset are ints, so the interpolation can only insert digits
                    // and a minus sign into the SQL text.
                    string query = $@"
                        SELECT * FROM Purchases 
                        WHERE user_uuid = @user_uuid
                        ORDER BY PurchaseDate DESC 
                        LIMIT {pageSize} OFFSET {offset}";

                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // Headers are collected first and the reader is disposed before any item
                        // query runs on this connection.
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                purchases.Add(ReadPurchaseFromReader(reader, connection));
                            }
                        }
                    }
                    // Issues one item query per purchase, plus one product lookup per item inside
                    // GetPurchaseItems.
                    foreach (var purchase in purchases)
                    {
                        purchase.PurchaseItems = GetPurchaseItems(purchase.Id, connection);
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: خریداری حاصل نہیں کی جا سکی / Error retrieving purchases: {ex.Message}");
            }
            return purchases;
        }

        /// <summary>
        /// Looks up one purchase, first by the current user's uuid and then by user_id. Returns
        /// null when neither query finds the row, and loads its items otherwise.
        /// </summary>
        public Purchase? GetPurchaseById(int purchaseId)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "SELECT * FROM Purchases WHERE Id = @id AND user_uuid = @user_uuid";
                    // Stays null unless one of the two queries reads a row, and that null is what
                    // the method returns for an unknown Id.
                    Purchase? purchase = null;

                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@id", purchaseId);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                purchase = new Purchase
                                {
                                    Id = Convert.ToInt32(reader["Id"]),
                                    PurchaseDate = DateTime.Parse(reader["PurchaseDate"].ToString()),
                                    Supplier = reader["Supplier"].ToString(),
                                    SupplierPhone = reader["SupplierPhone"]?.ToString() ?? string.Empty,
                                    TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                    PaymentStatus = reader["PaymentStatus"]?.ToString() ?? "Pending",
                                    DueDate = DateTime.Parse(reader["DueDate"].ToString()),
                                    Notes = reader["Notes"]?.ToString() ?? string.Empty
                                };
                            }
                        }
                    }

                    // Reaches rows whose stored uuid differs from the current one, such as a row
                    // saved with an empty uuid, as long as its user_id matches.
                    if (purchase == null)
                    {
                        string fallbackQuery = "SELECT * FROM Purchases WHERE Id = @id AND user_id = @user_id";
                        using (var cmd = new MySqlCommand(fallbackQuery, connection))
                        {
                            cmd.Parameters.AddWithValue("@id", purchaseId);
                            // Uses the same user_id, then Id, then DBNull chain as the inserts.
                            cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)CurrentUser.Instance?.Id ?? DBNull.Value);
                            using (MySqlDataReader reader = cmd.ExecuteReader())
                            {
                                if (reader.Read())
                                {
                                    purchase = new Purchase
                                    {
                                        Id = Convert.ToInt32(reader["Id"]),
                                        PurchaseDate = DateTime.Parse(reader["PurchaseDate"].ToString()),
                                        Supplier = reader["Supplier"].ToString(),
                                        SupplierPhone = reader["SupplierPhone"]?.ToString() ?? string.Empty,
                                        TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                                        PaymentStatus = reader["PaymentStatus"]?.ToString() ?? "Pending",
                                        DueDate = DateTime.Parse(reader["DueDate"].ToString()),
                                        Notes = reader["Notes"]?.ToString() ?? string.Empty
                                    };
                                }
                            }
                        }
                    }

                    if (purchase != null)
                    {
                        // Items are loaded by purchaseId alone. GetPurchaseItems swallows its own
                        // errors, so a purchase can come back with an empty or partial item list.
                        purchase.PurchaseItems = GetPurchaseItems(purchaseId, connection);
                    }

                    connection.Close();
                    return purchase;
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: خریداری تلاش نہیں کی جا سکی / Error retrieving purchase: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches any supplier name containing the given text, newest first, and loads each
        /// purchase's items the same way as GetAllPurchases.
        /// </summary>
        public List<Purchase> GetPurchasesBySupplier(string supplierName)
        {
            var purchases = new List<Purchase>();
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "SELECT * FROM Purchases WHERE Supplier LIKE @supplier AND user_uuid = @user_uuid ORDER BY PurchaseDate DESC";

                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        // Surrounding the text with % makes this a substring match. An empty or
                        // null name becomes "%%", which matches every non-null Supplier. Any % or
                        // _ in the name itself also acts as a wildcard.
                        cmd.Parameters.AddWithValue("@supplier", $"%{supplierName}%");
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                purchases.Add(ReadPurchaseFromReader(reader, connection));
                            }
                        }
                    }
                    foreach (var purchase in purchases)
                    {
                        purchase.PurchaseItems = GetPurchaseItems(purchase.Id, connection);
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: سپلائر کی خریداری تلاش نہیں کی جا سکی / Error retrieving supplier purchases: {ex.Message}");
            }
            return purchases;
        }

        /// <summary>
        /// Sets the status text verbatim. The affected-row count is not checked, so an unknown Id
        /// or another user's Id changes nothing and raises no error.
        /// </summary>
        public void UpdatePaymentStatus(int purchaseId, string paymentStatus)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "UPDATE Purchases SET PaymentStatus = @status WHERE Id = @id AND user_uuid = @user_uuid";

                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@status", paymentStatus);
                        cmd.Parameters.AddWithValue("@id", purchaseId);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.ExecuteNonQuery();
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: ادائیگی کی حالت اپڈیٹ نہیں کی جا سکی / Error updating payment status: {ex.Message}");
            }
        }

        /// <summary>
        /// Removes the items, then the header, both restricted to the current uuid. Items stored
        /// under a different uuid than the current one are left in place.
        /// </summary>
        public void DeletePurchase(int purchaseId)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // Delete purchase items first
                    using (var cmd = new MySqlCommand("DELETE FROM PurchaseItems WHERE PurchaseId = @id AND user_uuid = @user_uuid", connection))
                    {
                        cmd.Parameters.AddWithValue("@id", purchaseId);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.ExecuteNonQuery();
                    }

                    // Then delete purchase
                    using (var cmd = new MySqlCommand("DELETE FROM Purchases WHERE Id = @id AND user_uuid = @user_uuid", connection))
                    {
                        cmd.Parameters.AddWithValue("@id", purchaseId);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        // A purchase that matches no row is not reported. Both deletes simply
                        // affect zero rows.
                        cmd.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: خریداری حذف نہیں کی جا سکی / Error deleting purchase: {ex.Message}");
            }
        }

        /// <summary>
        /// Sums TotalAmount of the current user's purchases between the two calendar dates, both
        /// inclusive. Example: from and to both on the 1st covers every time on the 1st. A from
        /// date after the to date matches nothing and yields 0.
        /// </summary>
        public decimal GetTotalPurchaseAmount(DateTime fromDate, DateTime toDate)
        {
            try
            {
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        SELECT COALESCE(SUM(TotalAmount), 0) FROM Purchases 
                        WHERE user_uuid = @user_uuid
                        AND DATE(PurchaseDate) >= DATE(@fromDate) 
                        AND DATE(PurchaseDate) <= DATE(@toDate)";

                    using (var cmd = new MySqlCommand(query, connection))
                    {
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        cmd.Parameters.AddWithValue("@fromDate", fromDate.ToString("yyyy-MM-dd"));
                        cmd.Parameters.AddWithValue("@toDate", toDate.ToString("yyyy-MM-dd"));

                        var result = cmd.ExecuteScalar();
                        connection.Close();
                        // The ?? 0 only covers a null object. DBNull cannot arrive here because of
                        // the COALESCE above.
                        return Convert.ToDecimal(result ?? 0);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"خرابی: کل خریداری رقم حاصل نہیں کی جا سکی / Error calculating total: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps one Purchases row, for the list and supplier queries.
        /// </summary>
        private Purchase ReadPurchaseFromReader(MySqlDataReader reader, MySqlConnection connection)
        {
            // Dates are read via ToString and parsed back with DateTime.Parse, so both steps use
            // the current culture. Convert.ToDecimal throws on a NULL TotalAmount, and that
            // failure aborts the whole list call with the wrapped error. DBNull.ToString() gives
            // an empty string, so a NULL PaymentStatus reads as "" rather than "Pending".
            int purchaseId = Convert.ToInt32(reader["Id"]);
            return new Purchase
            {
                Id = purchaseId,
                PurchaseDate = DateTime.Parse(reader["PurchaseDate"].ToString()),
                Supplier = reader["Supplier"].ToString(),
                SupplierPhone = reader["SupplierPhone"]?.ToString() ?? "",
                TotalAmount = Convert.ToDecimal(reader["TotalAmount"]),
                PaymentStatus = reader["PaymentStatus"]?.ToString() ?? "Pending",
                DueDate = DateTime.Parse(reader["DueDate"].ToString()),
                Notes = reader["Notes"]?.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Reads the items of one purchase on a connection that the caller has already opened and
        /// that has no open reader. The query does not filter by user; it relies on the caller
        /// passing an Id already scoped to the user. On an error it returns the items read so far.
        /// </summary>
        private List<PurchaseItem> GetPurchaseItems(int purchaseId, MySqlConnection connection)
        {
            var items = new List<PurchaseItem>();
            try
            {
                string query = @"
                    SELECT *
                    FROM PurchaseItems
                    WHERE PurchaseId = @purchaseId";

                using (var cmd = new MySqlCommand(query, connection))
                {
                    cmd.Parameters.AddWithValue("@purchaseId", purchaseId);
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Example: with TotalPrice NULL, UnitPrice 12.50 and Quantity 4, the
                            // total becomes 50.00. With UnitPrice also NULL, both values are 0.
                            decimal unitPrice = reader["UnitPrice"] != DBNull.Value ? Convert.ToDecimal(reader["UnitPrice"]) : 0;
                            decimal totalPrice = reader["TotalPrice"] != DBNull.Value ? Convert.ToDecimal(reader["TotalPrice"]) : unitPrice * (reader["Quantity"] != DBNull.Value ? Convert.ToInt32(reader["Quantity"]) : 0);
                            // A NULL ProductId becomes 0, which skips the Products lookup below.
                            int productId = reader["ProductId"] != DBNull.Value ? Convert.ToInt32(reader["ProductId"]) : 0;
                            string productName = reader["ProductName"]?.ToString() ?? string.Empty;
                            // These defaults are what the item keeps when there is no product Id,
                            // no matching product, or a failed lookup.
                            string category = string.Empty;
                            string size = string.Empty;
                            int unitSize = 0;
                            string packageType = string.Empty;
                            // Starts as the price paid on this purchase, and is replaced only by a
                            // non-NULL PurchasePrice from Products.
                            decimal purchasePrice = unitPrice;
                            decimal sellingPrice = 0;
                            string status = string.Empty;
                            string supplier = string.Empty;

                            if (productId > 0)
                            {
                                try
                                {
                                    string productQuery = @"
                                        SELECT ProductName, Category, Size, UnitSize, PackageType, PurchasePrice, SalePrice, Status, Supplier
                                        FROM Products
                                        WHERE Id = @productId
                                        LIMIT 1";

                                    // A second connection, because the items reader still holds the first.
                                    using (var productConnection = new MySqlConnection(DatabaseConfig.ConnectionString))
                                    using (var productCmd = new MySqlCommand(productQuery, productConnection))
                                    {
                                        // Opened per item, so an item list of n products costs n
                                        // extra connections.
                                        productConnection.Open();
                                        productCmd.Parameters.AddWithValue("@productId", productId);
                                        using (var productReader = productCmd.ExecuteReader())
                                        {
                                            if (productReader.Read())
                                            {
                                                // The current product name replaces the stored one
                                                // unless it is blank. Renaming a product therefore
                                                // changes how past purchases display.
                                                productName = !string.IsNullOrWhiteSpace(productReader["ProductName"]?.ToString())
                                                    ? productReader["ProductName"].ToString()
                                                    : productName;
                                                category = productReader["Category"]?.ToString() ?? string.Empty;
                                                size = productReader["Size"]?.ToString() ?? string.Empty;
                                                // A value that cannot convert to int throws here.
                                                // The inner catch then keeps every field already
                                                // assigned above, so an item can come back partly
                                                // enriched.
                                                unitSize = productReader["UnitSize"] != DBNull.Value
                                                    ? Convert.ToInt32(productReader["UnitSize"])
                                                    : 0;
                                                packageType = productReader["PackageType"]?.ToString() ?? string.Empty;
                                                purchasePrice = productReader["PurchasePrice"] != DBNull.Value
                                                    ? Convert.ToDecimal(productReader["PurchasePrice"])
                                                    : purchasePrice;
                                                // Products stores this as SalePrice, which lands in
                                                // the item's SellingPrice. It stays 0 when the
                                                // product has no value.
                                                sellingPrice = productReader["SalePrice"] != DBNull.Value
                                                    ? Convert.ToDecimal(productReader["SalePrice"])
                                                    : 0;
                                                status = productReader["Status"]?.ToString() ?? string.Empty;
                                                supplier = productReader["Supplier"]?.ToString() ?? string.Empty;
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // Keep data from PurchaseItems if Products lookup fails.
                                }
                            }

                            // ExpiryDate becomes null both for a NULL column and for text that
                            // DateTime.TryParse cannot read. Quantity and Id fall back to 0 when
                            // NULL.
                            items.Add(new PurchaseItem
                            {
                                Id = reader["Id"] != DBNull.Value ? Convert.ToInt32(reader["Id"]) : 0,
                                PurchaseId = purchaseId,
                                ProductId = productId,
                                ProductName = productName,
                                Category = category,
                                Supplier = supplier,
                                Size = size,
                                UnitSize = unitSize,
                                PackageType = packageType,
                                Quantity = reader["Quantity"] != DBNull.Value ? Convert.ToInt32(reader["Quantity"]) : 0,
                                UnitPrice = unitPrice,
                                PurchasePrice = purchasePrice,
                                SellingPrice = sellingPrice,
                                TotalPrice = totalPrice,
                                BatchNumber = reader["BatchNumber"]?.ToString() ?? string.Empty,
                                ExpiryDate = reader["ExpiryDate"] != DBNull.Value && DateTime.TryParse(reader["ExpiryDate"].ToString(), out DateTime expiryDateValue)
                                    ? expiryDateValue
                                    : null,
                                Status = status
                            });
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached after a normal read and also after the empty catch, in which case the list
            // holds only the items read before the failure.
            return items;
        }
    }
}
