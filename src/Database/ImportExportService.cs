/*
 * Builds CSV text for products, sales and a financial summary, writes CSV text to disk, and reads
 * product rows from a CSV file back into the database through ProductService. The export methods
 * only return strings, so a caller must pass the result to SaveToCSVFile to persist it. Product
 * export writes two header rows, Urdu then English, and the importer depends on that layout: it
 * starts at the third line and reads columns by the same positions. SplitCsvLine is the parser the
 * importer uses for each data line. Every public method catches any failure and rethrows a new
 * Exception that carries a context prefix and only the original message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MySql.Data.MySqlClient;
using OBRENEX.Models;

namespace OBRENEX.Database
{
    public class ImportExportService
    {
        /// <summary>
        /// Export products to CSV (Urdu/English support)
        /// </summary>
        public string ExportProductsToCSV(List<Product> Products)
        {
            try
            {
                // Two header rows precede the data, and ImportProductsFromCSV skips exactly two
                // lines, so adding or removing a header row changes where import starts.
                string csv = "جنرک نام,تجارتی نام,مینوفیکچرر,پیکیج,قیمت (خریدی),قیمت (فروخت),اسٹاک,کیٹیگری,ختم تاریخ\n";
                csv += "Generic Name,Trade Name,Manufacturer,Package Type,Cost Price,Selling Price,Stock,Category,Expiry Date\n";

                // The column order here is the column order the importer reads by index (0–8).
                // Text fields are wrapped in quotes and numbers are written bare.
                foreach (var Product in Products)
                {
                    csv += $"\"{Product.GenericName}\",\"{Product.TradeName}\",\"{Product.Manufacturer}\",";
                    csv += $"\"{Product.PackageType}\"," +
                           $"{Product.CostPrice},";
                    csv += $"{Product.SellingPrice},{Product.QuantityInStock},\"{Product.Category}\",";
                    // The ISO-style date is what DateTime.Parse reads back on import.
                    csv += $"{Product.ExpiryDate:yyyy-MM-dd}\n";
                }

                return csv;
            }
            catch (Exception ex)
            {
                // Only ex.Message is kept in the new exception; the original exception is not
                // attached as an inner exception.
                throw new Exception("Error exporting Products: " + ex.Message);
            }
        }

        /// <summary>
        /// Export sales to CSV
        /// </summary>
        public string ExportSalesToCSV(List<Sale> sales)
        {
            try
            {
                // Like product export, this writes an Urdu header row followed by an English one.
                string csv = "تاریخ,کسٹمر,رقم,ڈسکاؤنٹ,خالص رقم,طریقہ\n";
                csv += "Date,Customer,Amount,Discount,Net Amount,Payment Method\n";

                foreach (var sale in sales)
                {
                    // The sale time is written to the minute, so seconds are not exported.
                    csv += $"{sale.SaleDate:yyyy-MM-dd HH:mm},\"{sale.CustomerName}\",";
                    csv += $"{sale.TotalAmount},{sale.DiscountAmount},";
                    csv += $"{sale.NetAmount},\"{sale.PaymentMethod}\"\n";
                }

                return csv;
            }
            catch (Exception ex)
            {
                throw new Exception("Error exporting sales: " + ex.Message);
            }
        }

        /// <summary>
        /// Export financial report to CSV
        /// </summary>
        public string ExportFinancialReport(DateTime startDate, DateTime endDate, decimal totalSales,
            decimal totalReturns, decimal totalExpenses)
        {
            try
            {
                string csv = "مالیاتی رپورٹ / Financial Report\n";
                // The period is written as a single cell holding "start - end" in day/month/year
                // order, followed by a blank line.
                csv += $"مدت / Period,{startDate:dd/MM/yyyy} - {endDate:dd/MM/yyyy}\n\n";
                csv += "تفصیل,رقم\n";
                csv += $"Description,Amount\n";
                csv += $"کل فروخت / Total Sales,{totalSales:F2}\n";
                csv += $"کل واپسی / Total Returns,{totalReturns:F2}\n";
                csv += $"کل اخراجات / Total Expenses,{totalExpenses:F2}\n";
                // Net profit is sales minus returns minus expenses; for example, 1000, 100 and 250
                // give 650.00.
                csv += $"خالص منافع / Net Profit,{totalSales - totalReturns - totalExpenses:F2}\n";

                return csv;
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating financial report: " + ex.Message);
            }
        }

        /// <summary>
        /// Save CSV to file
        /// </summary>
        public void SaveToCSVFile(string filePath, string csvContent)
        {
            try
            {
                // Encoding.UTF8 writes a byte order mark before the text, so the Urdu headers are
                // stored as UTF-8.
                File.WriteAllText(filePath, csvContent, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                throw new Exception("Error saving CSV file: " + ex.Message);
            }
        }

        /// <summary>
        /// import products from CSV
        /// </summary>
        public string ImportProductsFromCSV(string filePath)
        {
            try
            {
                var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                // With fewer than three lines, no data row follows the two header rows.
                if (lines.Length < 3)
                    throw new Exception("Invalid CSV format");

                var ProductService = new ProductService();
                int imported = 0;

                // Skip header rows
                for (int i = 2; i < lines.Length; i++)
                {
                    // Blank lines are passed over and are not counted.
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;

                    var parts = SplitCsvLine(lines[i]);
                    // Lines with fewer than nine fields are silently ignored, and any fields after
                    // the ninth are unused.
                    if (parts.Length >= 9)
                    {
                        try
                        {
                            // Trim('"') strips any quote left on a text field. ManufactureDate is
                            // set to the import time because the CSV has no such column. A parse
                            // failure in any field throws into the row-level catch, which drops
                            // that row.
                            var Product = new Product
                            {
                                GenericName = parts[0].Trim().Trim('"'),
                                TradeName = parts[1].Trim().Trim('"'),
                                Manufacturer = parts[2].Trim().Trim('"'),
                                PackageType = parts[3].Trim().Trim('"'),
                                CostPrice = decimal.Parse(parts[4].Trim()),
                                SellingPrice = decimal.Parse(parts[5].Trim()),
                                QuantityInStock = int.Parse(parts[6].Trim()),
                                Category = parts[7].Trim().Trim('"'),
                                ExpiryDate = DateTime.Parse(parts[8].Trim()),
                                ManufactureDate = DateTime.Now,
                                IsActive = true
                            };

                            ProductService.AddProduct(Product);
                            // A row is counted only after AddProduct returns without throwing.
                            imported++;
                        }
                        catch { /* Skip invalid rows */ }
                    }
                }

                return $"کل {imported} دوائیں شامل کی گئیں / {imported} Products imported successfully";
            }
            catch (Exception ex)
            {
                throw new Exception("Error importing Products: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks the line character by character and toggles inQuotes at each quote, so commas
        /// inside quotes stay in the field. Inside quotes, a doubled quote becomes one literal
        /// quote. For example, "a,b",x""y gives the fields a,b and x"y. An empty line gives one
        /// empty field, and a trailing comma gives a trailing empty field.
        /// </summary>
        internal static string[] SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int c = 0; c < line.Length; c++)
            {
                char ch = line[c];
                if (ch == '"')
                {
                    if (inQuotes && c + 1 < line.Length && line[c + 1] == '"')
                    {
                        current.Append('"');
                        c++;
                    }
                    else
                    {
                        inQuotes = !inQuotes;
                    }
                }
                else if (ch == ',' && !inQuotes)
                {
                    fields.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(ch);
                }
            }
            // The last field has no comma after it, so it is added once the loop ends.
            fields.Add(current.ToString());
            return fields.ToArray();
        }
    }
}
