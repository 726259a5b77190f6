/*
 * Reads and writes rows of the Products table in MySQL, always scoped to the signed-in user
 * through the user_uuid taken from CurrentUser.Instance. Each public method opens its own
 * connection from DatabaseConfig.ConnectionString, runs one parameterized command and disposes the
 * connection before returning, so no connection or state is shared between calls. Every row read
 * goes through ReadProductFromReader, whose typed getters check that a column exists and is not
 * NULL before converting it, and fall back to a default otherwise. Write paths turn the image into
 * a data URI and mirror PurchasePrice and SalePrice into CostPrice and SellingPrice.
 * GetAllProducts also rewrites any stored image that is not yet a data URI.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Models;
using OBRENEX.Helpers;

namespace OBRENEX.Database
{
    /// <summary>
    /// Holds no fields, so an instance carries no state between calls; all user scoping comes from
    /// CurrentUser.Instance at the moment of each call.
    /// </summary>
    public class ProductService
    {
        /// <summary>
        /// Builds "PRD-" plus the absolute value of a fresh Guid's hash code taken modulo 1000000,
        /// giving a number from 0 to 999999 with no zero padding; a hash of 123456789 gives
        /// "PRD-456789" and a hash of -42 gives "PRD-42". Nothing here checks the result against
        /// existing rows.
        /// </summary>
        public static string GenerateProductCode()
        {
            return $"PRD-{Math.Abs(Guid.NewGuid().GetHashCode()) % 1000000}";
        }
        /// <summary>
        /// Inserts one row for the current user; the passed object is changed in place when it has
        /// no ProductCode, so the caller can read the generated code afterwards.
        /// </summary>
        public void AddProduct(Product Product)
        {
            try
            {
                // Blank or whitespace codes are replaced before the insert, so a row is never
                // written with an empty ProductCode from this path.
                if (string.IsNullOrWhiteSpace(Product.ProductCode))
                {
                    Product.ProductCode = GenerateProductCode();
                }

                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"
                        INSERT INTO Products (user_id, user_uuid, ProductName, Category, Brand, Barcode, Size, UnitSize,
                        QuantityInStock, PurchasePrice, SalePrice, WholesalePrice, ProductCode, ProductImage, Status,
                        Manufacturer, PackageType, CostPrice, SellingPrice, ReorderLevel, AddedDate, IsActive)
                        VALUES (@user_id, @user_uuid, @productName, @category, @brand, @barcode, @size, @unitSize,
                        @quantityInStock, @purchasePrice, @salePrice, @wholesalePrice, @productCode, @productImage, @status,
                        @manufacturer, @packageType, @costPrice, @sellingPrice, @reorderLevel, @addedDate, @isActive)";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        // Uses user_id when it is set and falls back to Id; when neither yields an
                        // int, or there is no current user, the column gets SQL NULL.
                        command.Parameters.AddWithValue("@user_id", (CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id) is int uid ? uid : (object)DBNull.Value);
                        // With no current user the row is stored with an empty user_uuid, and only
                        // reads that also run without a user will match it.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@productName", Product.ProductName ?? "");
                        command.Parameters.AddWithValue("@category", Product.Category ?? "");
                        command.Parameters.AddWithValue("@brand", Product.Brand ?? "");
                        command.Parameters.AddWithValue("@barcode", Product.Barcode ?? "");
                        command.Parameters.AddWithValue("@size", Product.Size ?? "");
                        command.Parameters.AddWithValue("@quantityInStock", Product.QuantityInStock);
                        command.Parameters.AddWithValue("@purchasePrice", Product.PurchasePrice);
                        command.Parameters.AddWithValue("@salePrice", Product.SalePrice);
                        command.Parameters.AddWithValue("@unitSize", Product.UnitSize);
                        command.Parameters.AddWithValue("@wholesalePrice", Product.WholesalePrice);
                        command.Parameters.AddWithValue("@productCode", Product.ProductCode ?? "");
                        // The image is stored as whatever ProductImageHelper.ToDataUri returns for
                        // the given value, so new rows do not need the migration step that
                        // GetAllProducts runs.
                        command.Parameters.AddWithValue("@productImage", ProductImageHelper.ToDataUri(Product.ProductImage));
                        // A null Status becomes "Active", while an empty Status is stored as is;
                        // ReadProductFromReader later turns an empty Status into "Active" or
                        // "Inactive" from IsActive.
                        command.Parameters.AddWithValue("@status", Product.Status ?? "Active");
                        command.Parameters.AddWithValue("@manufacturer", Product.Manufacturer ?? "");
                        command.Parameters.AddWithValue("@packageType", Product.PackageType ?? "");
                        // CostPrice and SellingPrice are bound from PurchasePrice and SalePrice,
                        // not from the object's own CostPrice and SellingPrice, so each pair of
                        // columns holds the same values after an insert.
                        command.Parameters.AddWithValue("@costPrice", Product.PurchasePrice);
                        command.Parameters.AddWithValue("@sellingPrice", Product.SalePrice);
                        command.Parameters.AddWithValue("@reorderLevel", Product.ReorderLevel);
                        // AddedDate is sent as local time formatted as text; GetDateTime parses it
                        // back when rows are read.
                        command.Parameters.AddWithValue("@addedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        // IsActive goes in as 1 or 0, which the active-only queries test with
                        // IsActive = 1.
                        command.Parameters.AddWithValue("@isActive", Product.IsActive ? 1 : 0);

                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                // The rethrown exception keeps only the original message behind a prefix; the
                // original exception object and its stack trace are not attached.
                throw new Exception("Error adding Product: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the user's products ordered by name, or an empty list when there are none; by
        /// default it leaves out rows that are inactive by either flag.
        /// </summary>
        public List<Product> GetAllProducts(bool includeInactive = false)
        {
            List<Product> Products = new List<Product>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // A row counts as active only when IsActive = 1 and its Status, compared in
                    // lower case, is not "inactive"; a NULL Status passes, so "INACTIVE" is
                    // excluded while NULL is kept.
                    string query = includeInactive
                        ? "SELECT * FROM Products WHERE user_uuid = @user_uuid ORDER BY ProductName"
                        : "SELECT * FROM Products WHERE IsActive = 1 AND (Status IS NULL OR LOWER(Status) <> 'inactive') AND user_uuid = @user_uuid ORDER BY ProductName";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        // Every read filters on user_uuid, so rows owned by other users are never
                        // returned; with no current user, only rows with an empty user_uuid match.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Products.Add(ReadProductFromReader(reader));
                            }
                        }
                    }

                    connection.Close();
                }

                // Migration runs after the reader and connection are closed, because each product
                // that needs it opens a second connection of its own to write the new image.
                foreach (var product in Products)
                {
                    MigrateLocalImageToDataUri(product);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Products: " + ex.Message);
            }

            return Products;
        }

        /// <summary>
        /// Converts a local product image path into a data URI and updates it in the DB if currently Base64 / local.
        /// </summary>
        private void MigrateLocalImageToDataUri(Product product)
        {
            // Null products and empty images are skipped, as are images that are already data
            // URIs, so repeated listings write nothing once every row has been converted.
            if (product == null || string.IsNullOrWhiteSpace(product.ProductImage)) return;
            if (ProductImageHelper.IsDataUri(product.ProductImage)) return;

            string dataUri = ProductImageHelper.ToDataUri(product.ProductImage);
            // When ToDataUri returns the input unchanged, nothing is written, so a value the
            // helper cannot convert is left as it is.
            if (string.Equals(dataUri, product.ProductImage, StringComparison.Ordinal)) return; // no change

            // The UPDATE repeats the Id and user_uuid filter, so it can only touch a row the
            // current user owns.
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "UPDATE Products SET ProductImage = @productImage WHERE Id = @id AND user_uuid = @user_uuid";
                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@productImage", dataUri);
                        command.Parameters.AddWithValue("@id", product.Id);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                        // The in-memory image is replaced only after the UPDATE returns without
                        // throwing; on failure the empty catch leaves the old value in place and
                        // GetAllProducts still returns the product.
                        product.ProductImage = dataUri;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the product with this Id if the current user owns it, and null when no such row
        /// exists for that user.
        /// </summary>
        public Product GetProductById(int id)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "SELECT * FROM Products WHERE Id = @id AND user_uuid = @user_uuid LIMIT 1";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", id);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            // Returning from inside the using blocks skips the explicit Close, but
                            // disposing the reader and connection on the way out still releases
                            // them.
                            if (reader.Read())
                            {
                                return ReadProductFromReader(reader);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Product: " + ex.Message);
            }

            return null;
        }

        public Product GetProductByBarcode(string barcode)
        {
            // A null, empty or whitespace barcode returns null without touching the database.
            if (string.IsNullOrWhiteSpace(barcode)) return null;

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // With LIMIT 1 and no ORDER BY, the row returned when several share a barcode
                    // is whichever one MySQL yields first; inactive products are not filtered out
                    // here.
                    string query = "SELECT * FROM Products WHERE Barcode = @barcode AND user_uuid = @user_uuid LIMIT 1";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@barcode", barcode);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                return ReadProductFromReader(reader);
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving Product by barcode: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Lists active products whose stock is below the fixed threshold of 10, using the same
        /// active test as GetAllProducts; ReorderLevel is not consulted, and the results are not
        /// ordered.
        /// </summary>
        public List<Product> GetLowStockProducts()
        {
            List<Product> Products = new List<Product>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // A product with exactly 10 in stock is not included, and one with 0 or a
                    // negative quantity is.
                    string query = "SELECT * FROM Products WHERE QuantityInStock < 10 AND IsActive = 1 AND (Status IS NULL OR LOWER(Status) <> 'inactive') AND user_uuid = @user_uuid";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Products.Add(ReadProductFromReader(reader));
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving low stock Products: " + ex.Message);
            }

            return Products;
        }

        /// <summary>
        /// Counts low-stock rows directly in SQL instead of loading them.
        /// </summary>
        public int GetLowStockProductCount()
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // This filter checks IsActive but not Status, so a row with IsActive = 1 and
                    // Status "inactive" is counted here yet left out of GetLowStockProducts; the
                    // count can then be larger than that list's length.
                    string query = "SELECT COUNT(1) FROM Products WHERE QuantityInStock < 10 AND IsActive = 1 AND user_uuid = @user_uuid";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        object result = command.ExecuteScalar();
                        // COUNT(1) returns a number even when no rows match, so this normally
                        // yields 0 through Convert; the null and DBNull checks only guard the
                        // conversion.
                        return result != null && result != DBNull.Value ? Convert.ToInt32(result) : 0;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error retrieving low stock product count: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the term anywhere inside ProductName, Category or Manufacturer and returns only
        /// active products, ordered by name.
        /// </summary>
        public List<Product> SearchProducts(string searchTerm)
        {
            List<Product> Products = new List<Product>();

            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = @"SELECT * FROM Products 
                                    WHERE (ProductName LIKE @search OR Category LIKE @search OR Manufacturer LIKE @search) 
                                    AND IsActive = 1
                                    AND (Status IS NULL OR LOWER(Status) <> 'inactive')
                                    AND user_uuid = @user_uuid
                                    ORDER BY ProductName";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        // The term is wrapped in % on both sides; a null term becomes "%%", which
                        // matches every non-NULL value, and any % or _ typed by the user acts as a
                        // LIKE wildcard because they are not escaped.
                        command.Parameters.AddWithValue("@search", "%" + searchTerm + "%");
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (MySqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                Products.Add(ReadProductFromReader(reader));
                            }
                        }
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error searching Products: " + ex.Message);
            }

            return Products;
        }

        /// <summary>
        /// Sets the stock to the absolute value passed in, not a change to it; to record 3 sold
        /// from 12 in stock the caller passes 9. An Id the user does not own updates no rows and
        /// raises no error.
        /// </summary>
        public void UpdateProductStock(int ProductId, int newQuantity)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    string query = "UPDATE Products SET QuantityInStock = @quantity WHERE Id = @id AND user_uuid = @user_uuid";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@quantity", newQuantity);
                        command.Parameters.AddWithValue("@id", ProductId);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating Product stock: " + ex.Message);
            }
        }

        // ---------- Helper readers with schema-safety ----------
        private Product ReadProductFromReader(MySqlDataReader reader)
        {
            // A missing or unparseable AddedDate becomes the time of reading, so such rows show
            // the moment they were loaded.
            DateTime addedDate = GetDateTime(reader, "AddedDate", DateTime.Now);
            bool isActive = GetBoolean(reader, "IsActive", true);
            // An empty or NULL Status is derived from IsActive, so a Product built here always has
            // a non-empty Status.
            string status = GetString(reader, "Status", string.Empty);
            if (string.IsNullOrWhiteSpace(status))
            {
                status = isActive ? "Active" : "Inactive";
            }

            string productName = GetString(reader, "ProductName", string.Empty);
            string genericName = GetString(reader, "GenericName", string.Empty);
            string tradeName = GetString(reader, "TradeName", string.Empty);

            // TradeName falls back to GenericName, then to ProductName, and GenericName then falls
            // back to TradeName; with ProductName "Aspirin" and neither name column present, both
            // become "Aspirin".
            if (string.IsNullOrWhiteSpace(tradeName))
            {
                tradeName = !string.IsNullOrWhiteSpace(genericName) ? genericName : productName;
            }

            if (string.IsNullOrWhiteSpace(genericName))
            {
                genericName = tradeName;
            }

            // PurchasePrice falls back to CostPrice and SalePrice to SellingPrice when the first
            // column is missing or NULL; the fallback getter is always evaluated, because it is
            // passed as an argument. Supplier is read here but is never written by AddProduct or
            // UpdateProduct.
            return new Product
            {
                Id = GetInt32(reader, "Id", 0),
                ProductName = productName,
                Category = GetString(reader, "Category", string.Empty),
                Brand = GetString(reader, "Brand", string.Empty),
                Barcode = GetString(reader, "Barcode", string.Empty),
                Size = GetString(reader, "Size", string.Empty),
                UnitSize = GetInt32(reader, "UnitSize", 0),
                QuantityInStock = GetInt32(reader, "QuantityInStock", 0),
                PurchasePrice = GetDecimal(reader, "PurchasePrice", GetDecimal(reader, "CostPrice", 0m)),
                SalePrice = GetDecimal(reader, "SalePrice", GetDecimal(reader, "SellingPrice", 0m)),
                WholesalePrice = GetDecimal(reader, "WholesalePrice", 0m),
                ProductCode = GetString(reader, "ProductCode", string.Empty),
                ProductImage = GetString(reader, "ProductImage", string.Empty),
                Status = status,
                Manufacturer = GetString(reader, "Manufacturer", string.Empty),
                PackageType = GetString(reader, "PackageType", string.Empty),
                CostPrice = GetDecimal(reader, "CostPrice", 0m),
                Supplier = GetString(reader, "Supplier", string.Empty),
                SellingPrice = GetDecimal(reader, "SellingPrice", 0m),
                ReorderLevel = GetInt32(reader, "ReorderLevel", 0),
                AddedDate = addedDate,
                IsActive = isActive,
                GenericName = genericName,
                TradeName = tradeName
            };
        }

        /// <summary>
        /// Scans every column name of the current result case-insensitively; each getter calls it,
        /// so building one row takes about one full scan per field read.
        /// </summary>
        private bool ColumnExists(MySqlDataReader reader, string columnName)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                if (reader.GetName(i).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the default when the column is absent or NULL; otherwise it returns the value's
        /// ToString(), so non-text columns come back as their text form.
        /// </summary>
        private string GetString(MySqlDataReader reader, string columnName, string defaultValue)
        {
            if (!ColumnExists(reader, columnName)) return defaultValue;
            object value = reader[columnName];
            return value == DBNull.Value ? defaultValue : value.ToString();
        }

        /// <summary>
        /// Convert.ToInt32 accepts any numeric or numeric-text value; a value outside the int
        /// range, or text that is not a number, throws and ends up wrapped by the calling method's
        /// catch.
        /// </summary>
        private int GetInt32(MySqlDataReader reader, string columnName, int defaultValue)
        {
            if (!ColumnExists(reader, columnName)) return defaultValue;
            object value = reader[columnName];
            return value == DBNull.Value ? defaultValue : Convert.ToInt32(value);
        }

        private decimal GetDecimal(MySqlDataReader reader, string columnName, decimal defaultValue)
        {
            if (!ColumnExists(reader, columnName)) return defaultValue;
            object value = reader[columnName];
            return value == DBNull.Value ? defaultValue : Convert.ToDecimal(value);
        }

        /// <summary>
        /// Absent or NULL gives the default, which ReadProductFromReader passes as true, so a table
        /// without IsActive treats every row as active.
        /// </summary>
        private bool GetBoolean(MySqlDataReader reader, string columnName, bool defaultValue)
        {
            if (!ColumnExists(reader, columnName)) return defaultValue;
            object value = reader[columnName];
            // Convert.ToBoolean treats any nonzero number as true and zero as false, and accepts
            // an actual bool as it is.
            return value == DBNull.Value ? defaultValue : Convert.ToBoolean(value);
        }

        /// <summary>
        /// Parses the value's text form with the current culture rather than casting it; anything
        /// TryParse rejects falls back to the default instead of throwing.
        /// </summary>
        private DateTime GetDateTime(MySqlDataReader reader, string columnName, DateTime defaultValue)
        {
            if (!ColumnExists(reader, columnName)) return defaultValue;
            object value = reader[columnName];
            // A stored "2024-01-31 14:05:00" parses to that local date and time, while text that
            // is not a date yields the default.
            if (value != DBNull.Value && DateTime.TryParse(value.ToString(), out DateTime result))
            {
                return result;
            }
            return defaultValue;
        }

        /// <summary>
        /// Overwrites every listed column of the row with the given Id that the current user owns,
        /// taking all values from the passed object, so the caller should send a fully loaded
        /// Product.
        /// </summary>
        public void UpdateProduct(Product Product)
        {
            try
            {
                // A blank code is replaced with a newly generated one, so saving a product without
                // a code changes its stored ProductCode as well.
                if (string.IsNullOrWhiteSpace(Product.ProductCode))
                {
                    Product.ProductCode = GenerateProductCode();
                }

                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    // AddedDate is not in the SET list, so an update never changes it.
                    string query = @"
                        UPDATE Products SET
                            user_id = @user_id,
                            ProductName = @productName,
                            Category = @category,
                            Brand = @brand,
                            Barcode = @barcode,
                            Size = @size,
                            UnitSize = @unitSize,
                            QuantityInStock = @quantityInStock,
                            PurchasePrice = @purchasePrice,
                            SalePrice = @salePrice,
                            WholesalePrice = @wholesalePrice,
                            ProductCode = @productCode,
                            ProductImage = @productImage,
                            Status = @status,
                            IsActive = @isActive,
                            Manufacturer = @manufacturer,
                            PackageType = @packageType,
                            CostPrice = @costPrice,
                            SellingPrice = @sellingPrice,
                            ReorderLevel = @reorderLevel
                        WHERE Id = @id AND user_uuid = @user_uuid";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        // user_id is reset to the current user's id on every update, while
                        // user_uuid is only used in the WHERE clause and so never changes.
                        command.Parameters.AddWithValue("@user_id", (CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id) is int userId ? userId : (object)DBNull.Value);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.Parameters.AddWithValue("@productName", Product.ProductName ?? "");
                        command.Parameters.AddWithValue("@category", Product.Category ?? "");
                        command.Parameters.AddWithValue("@brand", Product.Brand ?? "");
                        command.Parameters.AddWithValue("@barcode", Product.Barcode ?? "");
                        command.Parameters.AddWithValue("@size", Product.Size ?? "");
                        command.Parameters.AddWithValue("@unitSize", Product.UnitSize);
                        command.Parameters.AddWithValue("@quantityInStock", Product.QuantityInStock);
                        command.Parameters.AddWithValue("@purchasePrice", Product.PurchasePrice);
                        command.Parameters.AddWithValue("@salePrice", Product.SalePrice);
                        command.Parameters.AddWithValue("@productCode", Product.ProductCode ?? "");
                        command.Parameters.AddWithValue("@wholesalePrice", Product.WholesalePrice);
                        // Images are converted on save in the same way as on insert, so an edited
                        // product does not need the listing migration.
                        command.Parameters.AddWithValue("@productImage", ProductImageHelper.ToDataUri(Product.ProductImage));
                        command.Parameters.AddWithValue("@status", Product.Status ?? "Active");
                        command.Parameters.AddWithValue("@isActive", Product.IsActive ? 1 : 0);
                        command.Parameters.AddWithValue("@manufacturer", Product.Manufacturer ?? "");
                        command.Parameters.AddWithValue("@packageType", Product.PackageType ?? "");
                        command.Parameters.AddWithValue("@costPrice", Product.PurchasePrice);
                        command.Parameters.AddWithValue("@sellingPrice", Product.SalePrice);
                        command.Parameters.AddWithValue("@reorderLevel", Product.ReorderLevel);
                        // Id together with user_uuid selects the row; an unknown Id or a row owned
                        // by another user matches nothing.
                        command.Parameters.AddWithValue("@id", Product.Id);

                        // The affected-row count is not checked, so an update that matched no row
                        // returns normally with no error.
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error updating Product: " + ex.Message);
            }
        }

/// <summary>
/// Deletes the row outright rather than marking it inactive; an Id that does not exist or belongs
/// to another user deletes nothing and raises no error.
/// </summary>
public void DeleteProduct(int ProductId)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // Only the Products row is removed here; nothing in this method touches any
                    // other table.
                    string query = "DELETE FROM Products WHERE Id = @id AND user_uuid = @user_uuid";

                    using (MySqlCommand command = new MySqlCommand(query, connection))
                    {
                        command.Parameters.AddWithValue("@id", ProductId);
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        command.ExecuteNonQuery();
                    }

                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error deleting Product: " + ex.Message);
            }
        }
    }
}
