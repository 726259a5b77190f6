/*
 * Moves products, customers and sales between spreadsheet or CSV files and MySQL tables, stamping
 * every inserted row with the current user's id and uuid. Each import method reads the whole file
 * and builds one model object per data row. It hands that object to a private insert helper that
 * opens its own connection, so a bad row is counted and logged in the BatchImportResult while the
 * loop goes on to the next row. Export methods go the other way, writing a header row and one row
 * per record, and the product and sales sheets use the column layout their importers read back.
 * GetImportSummary turns any returned result into a printable text report.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using ClosedXML.Excel;
using OBRENEX.Config;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    /// <summary>
    /// Holds no fields, so each call depends only on its arguments, the file system, the database
    /// and CurrentUser.Instance.
    /// </summary>
    public class BatchImportExportService
    {
        /// <summary>
        /// Reads the Products sheet of a workbook whose first used row is a header, and inserts
        /// each later used row through InsertProduct. Columns B to K match what BulkExportProducts
        /// writes. Column A (ID) and column L (Status) are not read, so every imported product is
        /// active, with ManufactureDate and AddedDate set to now. A missing sheet or unreadable
        /// file ends in the outer catch with zero counts, while a bad cell or failed insert only
        /// fails its own row.
        /// </summary>
        public BatchImportResult BulkImportProducts(string filePath)
        {
            var result = new BatchImportResult();

            try
            {
                using (var workbook = new XLWorkbook(filePath))
                {
                    // RangeUsed covers only non-empty cells, so Skip(1) drops whatever used row
                    // comes first. On an empty sheet RangeUsed returns null and the outer catch
                    // reports the error.
                    var worksheet = workbook.Worksheet("Products");
                    var rows = worksheet.RangeUsed().RowsUsed().Skip(1); // Skip header

                    foreach (var row in rows)
                    {
                        try
                        {
                            // Numeric columns go through GetValue, which throws when a cell cannot
                            // be converted, and column K goes through DateTime.Parse with the
                            // current culture; either failure lands in this row's catch.
                            // ProductName is not set here; InsertProduct stores TradeName in its
                            // place when it is null.
                            var product = new Product
                            {
                                GenericName = row.Cell("B").Value.ToString(),
                                TradeName = row.Cell("C").Value.ToString(),
                                Manufacturer = row.Cell("D").Value.ToString(),
                                PackageType = row.Cell("E").Value.ToString(),
                                CostPrice = row.Cell("F").GetValue<decimal>(),
                                SellingPrice = row.Cell("G").GetValue<decimal>(),
                                QuantityInStock = row.Cell("H").GetValue<int>(),
                                ReorderLevel = row.Cell("I").GetValue<int>(),
                                Category = row.Cell("J").Value.ToString(),
                                ExpiryDate = DateTime.Parse(row.Cell("K").Value.ToString()),
                                ManufactureDate = DateTime.Now,
                                AddedDate = DateTime.Now,
                                IsActive = true
                            };

                            // Each call commits on its own connection, so rows inserted before a
                            // later failure stay in the table.
                            InsertProduct(product);
                            result.SuccessCount++;
                        }
                        catch (Exception ex)
                        {
                            result.FailureCount++;
                            // RowNumber is the worksheet's own row number, so the header is row 1
                            // and the first data row directly under it is row 2.
                            result.Errors.Add($"Row {row.RowNumber()}: {ex.Message}");
                        }
                    }
                }

                // This message is also what GetImportSummary prints under MESSAGE.
                result.Message = $"Import completed: {result.SuccessCount} successful, {result.FailureCount} failed";
                return result;
            }
            catch (Exception ex)
            {
                // Reached only for failures outside the per-row catch, such as an unreadable file
                // or a missing sheet; counts already gathered are kept in the result.
                result.Message = $"Error during bulk import: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Imports products from a CSV whose first line is a header, mapping twelve positional
        /// columns onto both the newer and the older product fields. Numbers that fail to parse
        /// become 0 instead of failing the row. As a result, a row fails only when it has too few
        /// columns or the insert throws.
        /// </summary>
        public BatchImportResult BulkImportProductsFromCSV(string filePath)
        {
            var result = new BatchImportResult();

            try
            {
                var lines = File.ReadAllLines(filePath);
                // A file holding only a header returns before the loop with zero counts and no
                // Errors entry, which GetImportSummary reports as success.
                if (lines.Length < 2)
                {
                    result.Message = "CSV file must have at least a header row and one data row";
                    return result;
                }

                // Skip header row
                for (int i = 1; i < lines.Length; i++)
                {
                    try
                    {
                        var line = lines[i];
                        // Blank lines are skipped without adding to either count.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // Lines are split by the shared SplitCsvLine helper, the same one the
                        // customer import uses.
                        var columns = Database.ImportExportService.SplitCsvLine(line);

                        // Expected CSV format: ProductName,ProductCode,Category,Brand,Barcode,Size,UnitSize,QuantityInStock,PurchasePrice,SalePrice,ProductImage,Status
                        if (columns.Length < 12)
                        {
                            // Rows with more than twelve columns pass this check, and their extra
                            // columns are ignored. i + 1 turns the zero-based index into the
                            // file's line number, so the first data line is reported as Row 2.
                            result.FailureCount++;
                            result.Errors.Add($"Row {i + 1}: Insufficient columns (expected 12, got {columns.Length})");
                            continue;
                        }

                        // Status is kept as written and defaults to Active when blank. IsActive is
                        // true for a blank value or any casing of Active: "inactive" gives Status
                        // "inactive" and IsActive false, and "ACTIVE" gives IsActive true.
                        // ProductImage is trimmed of whitespace and then of surrounding quotes.
                        // The legacy fields reuse the same columns, so CostPrice and SellingPrice
                        // equal PurchasePrice and SalePrice, which matters because InsertProduct
                        // sends only CostPrice and SellingPrice.
                        var product = new Product
                        {
                            ProductName = columns[0].Trim(),
                            ProductCode = columns[1].Trim(),
                            Category = columns[2].Trim(),
                            Brand = columns[3].Trim(),
                            Barcode = columns[4].Trim(),
                            Size = columns[5].Trim(),
                            UnitSize = int.TryParse(columns[6].Trim(), out var unitSize) ? unitSize : 0,
                            QuantityInStock = int.TryParse(columns[7].Trim(), out var qty) ? qty : 0,
                            PurchasePrice = decimal.TryParse(columns[8].Trim(), out var purPrice) ? purPrice : 0m,
                            SalePrice = decimal.TryParse(columns[9].Trim(), out var salePrice) ? salePrice : 0m,
                            ProductImage = columns[10].Trim().Trim('"'),
                            Status = string.IsNullOrWhiteSpace(columns[11].Trim()) ? "Active" : columns[11].Trim(),
                            IsActive = string.IsNullOrWhiteSpace(columns[11].Trim()) || columns[11].Trim().Equals("Active", StringComparison.OrdinalIgnoreCase),
                            AddedDate = DateTime.Now,

                            // Set default values for legacy fields
                            GenericName = columns[0].Trim(),
                            TradeName = columns[0].Trim(),
                            Manufacturer = columns[3].Trim(),
                            PackageType = columns[5].Trim(),
                            CostPrice = decimal.TryParse(columns[8].Trim(), out var costPrice) ? costPrice : 0m,
                            SellingPrice = decimal.TryParse(columns[9].Trim(), out var sellPrice) ? sellPrice : 0m,
                            ReorderLevel = 0,
                            ManufactureDate = DateTime.Now,
                            ExpiryDate = DateTime.Now.AddYears(1)
                        };

                        // Rows are inserted one at a time, with no transaction across the file.
                        InsertProduct(product);
                        result.SuccessCount++;
                    }
                    catch (Exception ex)
                    {
                        result.FailureCount++;
                        result.Errors.Add($"Row {i + 1}: {ex.Message}");
                    }
                }

                result.Message = $"CSV Import completed: {result.SuccessCount} successful, {result.FailureCount} failed";
                return result;
            }
            catch (Exception ex)
            {
                // Only file-level failures reach here, for example File.ReadAllLines failing on a
                // missing file.
                result.Message = $"Error during CSV bulk import: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Writes the current user's active customers to a CSV at filePath, replacing any existing
        /// file. The column order matches what BulkImportCustomersFromCSV reads, plus a trailing
        /// CreatedDate that the importer does not use. SuccessCount is set to 1 for the written
        /// file, not to the number of customers.
        /// </summary>
        public BatchImportResult BulkExportCustomersToCSV(string filePath)
        {
            var result = new BatchImportResult();

            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();

                    const string query = "SELECT Name, PhoneNumber, Email, Address, City, LicenseNumber, CurrentCredit, CreatedDate FROM Customers WHERE IsActive = 1 AND user_uuid = @user_uuid";

                    using (var cmd = new MySqlCommand(query, conn))
                    {
                        // Rows are filtered on user_uuid, and with no signed-in user the filter
                        // uses an empty uuid.
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");

                        using (var reader = cmd.ExecuteReader())
                        {
                            var csv = new System.Text.StringBuilder();
                            csv.AppendLine("Name,PhoneNumber,Email,Address,City,LicenseNumber,CurrentCredit,CreatedDate");

                            while (reader.Read())
                            {
                                string name = reader["Name"]?.ToString() ?? "";
                                string phone = reader["PhoneNumber"]?.ToString() ?? "";
                                string email = reader["Email"]?.ToString() ?? "";
                                string address = reader["Address"]?.ToString() ?? "";
                                string city = reader["City"]?.ToString() ?? "";
                                string license = reader["LicenseNumber"]?.ToString() ?? "";
                                // CurrentCredit and CreatedDate come from ToString and are written
                                // unquoted, so their format follows the current culture.
                                string credit = reader["CurrentCredit"]?.ToString() ?? "0";
                                string createdDate = reader["CreatedDate"]?.ToString() ?? "";

                                // Text fields are quoted with inner quotes doubled, so a comma in
                                // an address or name stays inside its column.
                                var textFields = new[] { name, phone, email, address, city, license }.Select(f => $"\"{f.Replace("\"", "\"\"")}\"");
                                // Each line has eight fields in header order: six quoted text
                                // fields, then credit and date.
                                csv.AppendLine($"{string.Join(",", textFields)},{credit},{createdDate}");
                            }

                            // The whole file is built in memory and written once after the reader
                            // finishes, so a database error mid-read leaves any existing file at
                            // filePath untouched.
                            File.WriteAllText(filePath, csv.ToString());
                            result.Message = "Customers exported to CSV successfully";
                            result.SuccessCount = 1;
                        }
                    }
                    conn.Close();
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"Error exporting customers to CSV: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Imports customers from a CSV with a header line, where each row needs at least Name,
        /// PhoneNumber, Email, Address and City. LicenseNumber and CurrentCredit are optional
        /// trailing columns, and a missing or unparsable credit becomes 0. CreatedDate is set to
        /// now rather than read, so the eighth column written by BulkExportCustomersToCSV is
        /// ignored.
        /// </summary>
        public BatchImportResult BulkImportCustomersFromCSV(string filePath)
        {
            var result = new BatchImportResult();

            try
            {
                // The whole file is read at once, so a missing file throws here and is reported by
                // the outer catch with zero counts.
                var lines = File.ReadAllLines(filePath);
                if (lines.Length < 2)
                {
                    result.Message = "CSV file must have at least a header row and one data row";
                    return result;
                }

                // Skip header row
                for (int i = 1; i < lines.Length; i++)
                {
                    try
                    {
                        var line = lines[i];
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        var columns = Database.ImportExportService.SplitCsvLine(line);

                        // Expected CSV format: Name,PhoneNumber,Email,Address,City,LicenseNumber,CurrentCredit
                        if (columns.Length < 5)
                        {
                            result.FailureCount++;
                            result.Errors.Add($"Row {i + 1}: Insufficient columns (expected at least 5, got {columns.Length})");
                            continue;
                        }

                        // Example: a five-column row gets an empty LicenseNumber and credit 0,
                        // while a seven-column row ending in 25.5 gets credit 25.5.
                        var customer = new Customer
                        {
                            Name = columns[0].Trim(),
                            PhoneNumber = columns[1].Trim(),
                            Email = columns.Length > 2 ? columns[2].Trim() : "",
                            Address = columns.Length > 3 ? columns[3].Trim() : "",
                            City = columns.Length > 4 ? columns[4].Trim() : "",
                            LicenseNumber = columns.Length > 5 ? columns[5].Trim() : "",
                            CurrentCredit = (columns.Length > 6 && decimal.TryParse(columns[6].Trim(), out var credit)) ? credit : 0m,
                            CreatedDate = DateTime.Now,
                            IsActive = true
                        };

                        // As with products, each customer is committed on its own, so earlier rows
                        // stay even if a later row fails.
                        InsertCustomer(customer);
                        result.SuccessCount++;
                    }
                    catch (Exception ex)
                    {
                        result.FailureCount++;
                        result.Errors.Add($"Row {i + 1}: {ex.Message}");
                    }
                }

                result.Message = $"Customer CSV Import completed: {result.SuccessCount} successful, {result.FailureCount} failed";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"Error during customer CSV bulk import: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Inserts one customer on a fresh connection, tagging it with the current user's id (NULL
        /// when there is no current user) and uuid. Null optional text fields are stored as empty
        /// strings, while Name and PhoneNumber are passed as they are.
        /// </summary>
        private void InsertCustomer(Customer customer)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();

                const string query = @"
                    INSERT INTO Customers (user_id, user_uuid, Name, PhoneNumber, Email, Address, City, LicenseNumber, CurrentCredit, CreatedDate, IsActive)
                    VALUES (@user_id, @user_uuid, @name, @phone, @email, @address, @city, @licenseNumber, @currentCredit, @createdDate, @isActive)";

                using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    cmd.Parameters.AddWithValue("@name", customer.Name);
                    cmd.Parameters.AddWithValue("@phone", customer.PhoneNumber);
                    cmd.Parameters.AddWithValue("@email", customer.Email ?? "");
                    cmd.Parameters.AddWithValue("@address", customer.Address ?? "");
                    cmd.Parameters.AddWithValue("@city", customer.City ?? "");
                    cmd.Parameters.AddWithValue("@licenseNumber", customer.LicenseNumber ?? "");
                    cmd.Parameters.AddWithValue("@currentCredit", customer.CurrentCredit);
                    cmd.Parameters.AddWithValue("@createdDate", customer.CreatedDate);
                    cmd.Parameters.AddWithValue("@isActive", customer.IsActive);

                    cmd.ExecuteNonQuery();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Reads the Sales sheet and finds the header row by the text Sale Date in column A, then
        /// inserts each later row through InsertSale. Column B is not read. Customer, phone and
        /// payment method fall back to Walk-in Customer, empty and Cash when their cells are empty.
        /// The three amounts must convert to decimal or the row fails, and every imported sale is
        /// given CashierId 1.
        /// </summary>
        public BatchImportResult BulkImportSales(string filePath)
        {
            var result = new BatchImportResult();

            try
            {
                using (var workbook = new XLWorkbook(filePath))
                {
                    var worksheet = workbook.Worksheet("Sales");
                    // Data starts under the "Sale Date" header row, which is the first row of
                    // BulkExportSales' sheet and the third of the sales report's.
                    var rows = worksheet.RangeUsed().RowsUsed().SkipWhile(r => r.Cell("A").GetString() != "Sale Date").Skip(1); // Skip title and headers

                    // If no row has Sale Date in column A, SkipWhile consumes every row: nothing
                    // is imported and the message reports 0 successful, 0 failed.
                    foreach (var row in rows)
                    {
                        try
                        {
                            // Rows with nothing in column A are skipped without counting as
                            // failures.
                            if (row.Cell("A").IsEmpty() || string.IsNullOrWhiteSpace(row.Cell("A").Value.ToString()))
                                continue;

                            // SaleDate is parsed from the cell's text with the current culture, so
                            // the yyyy-MM-dd HH:mm text written by BulkExportSales parses back to
                            // the minute.
                            var sale = new Sale
                            {
                                SaleDate = DateTime.Parse(row.Cell("A").Value.ToString()),
                                CustomerName = row.Cell("C").IsEmpty() ? "Walk-in Customer" : row.Cell("C").Value.ToString(),
                                CustomerPhone = row.Cell("D").IsEmpty() ? "" : row.Cell("D").Value.ToString(),
                                TotalAmount = row.Cell("E").GetValue<decimal>(),
                                DiscountAmount = row.Cell("F").GetValue<decimal>(),
                                NetAmount = row.Cell("G").GetValue<decimal>(),
                                PaymentMethod = row.Cell("H").IsEmpty() ? "Cash" : row.Cell("H").Value.ToString(),
                                CashierId = 1
                            };

                            // Each sale is inserted on its own connection, so a failing row does
                            // not undo earlier ones.
                            InsertSale(sale);
                            result.SuccessCount++;
                        }
                        catch (Exception ex)
                        {
                            result.FailureCount++;
                            result.Errors.Add($"Row {row.RowNumber()}: {ex.Message}");
                        }
                    }
                }

                result.Message = $"Import completed: {result.SuccessCount} successful, {result.FailureCount} failed";
                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"Error during bulk sales import: {ex.Message}";
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Writes the given products to a new workbook with one Products sheet at outputPath; a
        /// format value other than exactly "Excel" writes nothing. Columns B to K are in the order
        /// BulkImportProducts reads, with ID in column A and an Active or Inactive label in column
        /// L.
        /// </summary>
        public void BulkExportProducts(List<Product> Products, string outputPath, string format = "Excel")
        {
            if (format == "Excel")
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Products");

                    // Header Row
                    string[] headers = { "ID", "Generic Name", "Trade Name", "Manufacturer", "Package Type",
                                       "Cost Price", "Selling Price", "Stock", "Reorder Level", "Category", 
                                       "Expiry Date", "Status" };

                    for (int i = 0; i < headers.Length; i++)
                    {
                        worksheet.Cell(1, i + 1).Value = headers[i];
                    }

                    // Style header
                    worksheet.Row(1).Style.Font.Bold = true;
                    worksheet.Row(1).Style.Fill.BackgroundColor = XLColor.LightBlue;

                    // Data Rows
                    int rowNum = 2;
                    // Data starts at row 2 under the header, so an empty list saves a workbook
                    // holding only the header row.
                    foreach (var Product in Products)
                    {
                        worksheet.Cell(rowNum, 1).Value = Product.Id;
                        worksheet.Cell(rowNum, 2).Value = Product.GenericName;
                        worksheet.Cell(rowNum, 3).Value = Product.TradeName;
                        worksheet.Cell(rowNum, 4).Value = Product.Manufacturer;
                        worksheet.Cell(rowNum, 5).Value = Product.PackageType;
                        worksheet.Cell(rowNum, 6).Value = Product.CostPrice;
                        worksheet.Cell(rowNum, 7).Value = Product.SellingPrice;
                        worksheet.Cell(rowNum, 8).Value = Product.QuantityInStock;
                        worksheet.Cell(rowNum, 9).Value = Product.ReorderLevel;
                        worksheet.Cell(rowNum, 10).Value = Product.Category;
                        // The expiry date is stored as yyyy-MM-dd text, which BulkImportProducts
                        // turns back into a date with DateTime.Parse.
                        worksheet.Cell(rowNum, 11).Value = Product.ExpiryDate.ToString("yyyy-MM-dd");
                        worksheet.Cell(rowNum, 12).Value = Product.IsActive ? "Active" : "Inactive";
                        rowNum++;
                    }

                    // Widths are fitted after all rows are written, so each column fits its
                    // longest value.
                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(outputPath);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as BulkExportProducts for sales: one Sales sheet with the
        /// header in row 1, and nothing written unless format is exactly "Excel". The header text
        /// Sale Date in column A is what BulkImportSales searches for.
        /// </summary>
        public void BulkExportSales(List<Sale> sales, string outputPath, string format = "Excel")
        {
            if (format == "Excel")
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Sales");

                    // Header Row
                    string[] headers = { "Sale Date", "Sale ID", "Customer", "Phone", "Total", "Discount", "Net", "Payment Method" };

                    for (int i = 0; i < headers.Length; i++)
                    {
                        worksheet.Cell(1, i + 1).Value = headers[i];
                    }

                    // Style header
                    worksheet.Row(1).Style.Font.Bold = true;
                    worksheet.Row(1).Style.Fill.BackgroundColor = XLColor.LightGreen;

                    // Data Rows
                    int rowNum = 2;
                    foreach (var sale in sales)
                    {
                        // The sale date is written as text to the minute. BulkImportSales reads
                        // this sheet back and skips the ID in column B.
                        worksheet.Cell(rowNum, 1).Value = sale.SaleDate.ToString("yyyy-MM-dd HH:mm");
                        worksheet.Cell(rowNum, 2).Value = sale.Id;
                        worksheet.Cell(rowNum, 3).Value = sale.CustomerName;
                        worksheet.Cell(rowNum, 4).Value = sale.CustomerPhone;
                        worksheet.Cell(rowNum, 5).Value = sale.TotalAmount;
                        worksheet.Cell(rowNum, 6).Value = sale.DiscountAmount;
                        worksheet.Cell(rowNum, 7).Value = sale.NetAmount;
                        worksheet.Cell(rowNum, 8).Value = sale.PaymentMethod;
                        rowNum++;
                    }

                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(outputPath);
                }
            }
        }

        private void InsertProduct(Product Product)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();

                const string query = @"
                    INSERT INTO Products (user_id, user_uuid, ProductName, ProductCode, Brand, Barcode, Size, UnitSize, ProductImage, Status, Manufacturer, PackageType, 
                    PurchasePrice, SalePrice, CostPrice, SellingPrice, QuantityInStock, ReorderLevel, Category, AddedDate, IsActive)
                    VALUES (@user_id, @user_uuid, @productName, @productCode, @brand, @barcode, @size, @unitSize, @productImage, @status, @manufacturer, @packageType, 
                    @costPrice, @sellingPrice, @costPrice, @sellingPrice, @quantityInStock, @reorderLevel, @category, @addedDate, @isActive);";

                using (var cmd = new MySqlCommand(query, conn))
                {
                    // With no current user, user_id is stored as NULL and user_uuid as an empty
                    // string.
                    cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    cmd.Parameters.AddWithValue("@productName", Product.ProductName ?? Product.TradeName);
                    cmd.Parameters.AddWithValue("@productCode", Product.ProductCode ?? "");
                    cmd.Parameters.AddWithValue("@brand", Product.Brand ?? "");
                    cmd.Parameters.AddWithValue("@barcode", Product.Barcode ?? "");
                    cmd.Parameters.AddWithValue("@size", Product.Size ?? "");
                    cmd.Parameters.AddWithValue("@unitSize", Product.UnitSize);
                    cmd.Parameters.AddWithValue("@productImage", Product.ProductImage ?? "");
                    cmd.Parameters.AddWithValue("@status", Product.Status ?? "Active");
                    cmd.Parameters.AddWithValue("@manufacturer", Product.Manufacturer);
                    cmd.Parameters.AddWithValue("@packageType", Product.PackageType);
                    cmd.Parameters.AddWithValue("@costPrice", Product.CostPrice);
                    cmd.Parameters.AddWithValue("@sellingPrice", Product.SellingPrice);
                    cmd.Parameters.AddWithValue("@quantityInStock", Product.QuantityInStock);
                    cmd.Parameters.AddWithValue("@reorderLevel", Product.ReorderLevel);
                    cmd.Parameters.AddWithValue("@category", Product.Category);
                    // The date is sent as "yyyy-MM-dd" text, so the time of day in AddedDate is
                    // dropped.
                    cmd.Parameters.AddWithValue("@addedDate", Product.AddedDate.ToString("yyyy-MM-dd"));
                    cmd.Parameters.AddWithValue("@isActive", Product.IsActive ? 1 : 0);

                    cmd.ExecuteNonQuery();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Inserts one sale row with the current user's id and uuid. SaleDate is sent as text to
        /// the second, so a date imported to the minute from BulkExportSales is stored with zero
        /// seconds.
        /// </summary>
        private void InsertSale(Sale sale)
        {
            using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
            {
                conn.Open();

                const string query = @"
                    INSERT INTO Sales (user_id, user_uuid, SaleDate, CashierId, CustomerName, CustomerPhone, TotalAmount, 
                    DiscountAmount, NetAmount, PaymentMethod)
                    VALUES (@user_id, @user_uuid, @saleDate, @cashierId, @customerName, @customerPhone, @totalAmount, 
                    @discountAmount, @netAmount, @paymentMethod);";

                using (var cmd = new MySqlCommand(query, conn))
                {
                    cmd.Parameters.AddWithValue("@user_id", CurrentUser.Instance?.user_id ?? (object)DBNull.Value);
                    cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                    cmd.Parameters.AddWithValue("@saleDate", sale.SaleDate.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.Parameters.AddWithValue("@cashierId", sale.CashierId);
                    cmd.Parameters.AddWithValue("@customerName", sale.CustomerName ?? "");
                    cmd.Parameters.AddWithValue("@customerPhone", sale.CustomerPhone ?? "");
                    cmd.Parameters.AddWithValue("@totalAmount", sale.TotalAmount);
                    cmd.Parameters.AddWithValue("@discountAmount", sale.DiscountAmount);
                    cmd.Parameters.AddWithValue("@netAmount", sale.NetAmount);
                    cmd.Parameters.AddWithValue("@paymentMethod", sale.PaymentMethod ?? "Cash");

                    cmd.ExecuteNonQuery();
                }

                conn.Close();
            }
        }

        /// <summary>
        /// Builds a boxed text report from a result: a header with ProcessedDate, a status line,
        /// counts, the success rate to two decimals, the message and up to ten errors. Status shows
        /// SUCCESS whenever FailureCount is 0, even when nothing was imported. Example: 7 successes
        /// and 3 failures give Total Processed 10 and Success Rate 70.00%, and with no rows at all
        /// the rate prints as 0%.
        /// </summary>
        public string GetImportSummary(BatchImportResult result)
        {
            string summary = $@"
╔═══════════════════════════════════════════════╗
║         BULK IMPORT SUMMARY REPORT            ║
║         {result.ProcessedDate:dd/MM/yyyy HH:mm}                    ║
╚═══════════════════════════════════════════════╝

Status: {(result.FailureCount == 0 ? "✓ SUCCESS" : "⚠ PARTIAL SUCCESS")}

STATISTICS
─────────────────────────────────────────────────
Successful Imports:     {result.SuccessCount}
Failed Imports:         {result.FailureCount}
Total Processed:        {result.SuccessCount + result.FailureCount}
Success Rate:           {((result.SuccessCount + result.FailureCount > 0) ? ((double)result.SuccessCount / (result.SuccessCount + result.FailureCount) * 100).ToString("F2") : "0")}%

MESSAGE
─────────────────────────────────────────────────
{result.Message}
";

            // Example: with 14 errors the first ten are listed, followed by "... and 4 more
            // errors".
            if (result.Errors.Count > 0)
            {
                summary += "\nERRORS\n─────────────────────────────────────────────────\n";
                foreach (var error in result.Errors.Take(10))
                {
                    summary += "• " + error + "\n";
                }
                if (result.Errors.Count > 10)
                {
                    summary += $"... and {result.Errors.Count - 10} more errors\n";
                }
            }

            return summary;
        }
    }
}
