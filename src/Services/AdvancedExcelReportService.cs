/*
 * Builds Excel workbooks with ClosedXML from in-memory lists of products or sales, or from a
 * dictionary of metrics, and saves each workbook to a file path. Each public method stands alone:
 * it creates a fresh workbook, writes a styled header, fills one row per input item, adds totals
 * or a summary, auto-fits the columns and calls SaveAs inside its using block. No state is shared
 * between calls. Any failure, including a null input or an unwritable path, is rethrown as a plain
 * Exception whose message is the original message with a method-specific prefix.
 */
using OBRENEX.Models;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBRENEX.Services
{
    public class AdvancedExcelReportService
    {
        /// <summary>
        /// Writes a Products sheet with one row per product and a Summary sheet of counts and stock
        /// value, then saves to outputPath. An empty list yields only the header row and a summary
        /// of zeros.
        /// </summary>
        public void GenerateProductsReport(List<Product> Products, string outputPath)
        {
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Products");

                    // Headers
                    worksheet.Cell("A1").Value = "ID";
                    worksheet.Cell("B1").Value = "Generic Name";
                    worksheet.Cell("C1").Value = "Trade Name";
                    worksheet.Cell("D1").Value = "Manufacturer";
                    worksheet.Cell("E1").Value = "Category";
                    worksheet.Cell("F1").Value = "Cost Price";
                    worksheet.Cell("G1").Value = "Selling Price";
                    worksheet.Cell("H1").Value = "Stock";
                    worksheet.Cell("I1").Value = "Reorder Level";
                    worksheet.Cell("J1").Value = "Expiry Date";
                    worksheet.Cell("K1").Value = "Status";

                    // Header styling
                    var headerRange = worksheet.Range("A1:K1");
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // Data rows
                    int row = 2;
                    foreach (var product in Products)
                    {
                        worksheet.Cell($"A{row}").Value = product.Id;
                        worksheet.Cell($"B{row}").Value = product.GenericName;
                        worksheet.Cell($"C{row}").Value = product.TradeName;
                        worksheet.Cell($"D{row}").Value = product.Manufacturer;
                        worksheet.Cell($"E{row}").Value = product.Category;
                        worksheet.Cell($"F{row}").Value = product.CostPrice;
                        worksheet.Cell($"G{row}").Value = product.SellingPrice;
                        worksheet.Cell($"H{row}").Value = product.QuantityInStock;
                        worksheet.Cell($"I{row}").Value = product.ReorderLevel;
                        // Expiry is written as yyyy-MM-dd text rather than a date value, so the
                        // cell holds a string, not a date serial.
                        worksheet.Cell($"J{row}").Value = product.ExpiryDate.ToString("yyyy-MM-dd");
                        worksheet.Cell($"K{row}").Value = product.IsActive ? "Active" : "Inactive";

                        // Highlight low stock
                        if (product.QuantityInStock <= product.ReorderLevel)
                        {
                            worksheet.Cell($"I{row}").Style.Fill.BackgroundColor = XLColor.Yellow;
                        }

                        // Highlight expired
                        if (product.ExpiryDate < DateTime.Now)
                        {
                            worksheet.Cell($"J{row}").Style.Fill.BackgroundColor = XLColor.Red;
                        }
                        else if (product.ExpiryDate <= DateTime.Now.AddMonths(3))
                        {
                            worksheet.Cell($"J{row}").Style.Fill.BackgroundColor = XLColor.Orange;
                        }

                        row++;
                    }

                    // Auto-fit columns
                    worksheet.Columns().AdjustToContents();

                    // Add summary sheet
                    var summarySheet = workbook.Worksheets.Add("Summary");
                    summarySheet.Cell("A1").Value = "Product Inventory Summary";
                    summarySheet.Cell("A1").Style.Font.Bold = true;
                    summarySheet.Cell("A1").Style.Font.FontSize = 14;

                    summarySheet.Cell("A3").Value = "Total Products";
                    // This counts every list entry, including inactive products.
                    summarySheet.Cell("B3").Value = Products.Count;

                    summarySheet.Cell("A4").Value = "Total Stock Value";
                    // Stock value is taken at cost and summed over all products whatever their
                    // IsActive state: 10 units at 2.50 plus 4 units at 3.00 gives 37.00.
                    summarySheet.Cell("B4").Value = Products.Sum(m => m.QuantityInStock * m.CostPrice);

                    summarySheet.Cell("A5").Value = "Low Stock Items";
                    // This uses the same inclusive rule as the yellow highlight, so it equals the
                    // number of yellow Reorder Level cells.
                    summarySheet.Cell("B5").Value = Products.Count(m => m.QuantityInStock <= m.ReorderLevel);

                    summarySheet.Cell("A6").Value = "Expired Items";
                    summarySheet.Cell("B6").Value = Products.Count(m => m.ExpiryDate < DateTime.Now);

                    summarySheet.Cell("A7").Value = "Expiring in 3 Months";
                    // Both ends are inclusive, so the count matches the orange highlights and
                    // leaves out the items already counted as expired.
                    summarySheet.Cell("B7").Value = Products.Count(m => m.ExpiryDate <= DateTime.Now.AddMonths(3) && m.ExpiryDate >= DateTime.Now);

                    summarySheet.Columns().AdjustToContents();

                    // The file is written here, before the using block disposes the workbook.
                    workbook.SaveAs(outputPath);
                }
            }
            catch (Exception ex)
            {
                // The new exception keeps only the original message text and does not attach the
                // original exception as InnerException.
                throw new Exception("Error generating Excel report: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one sheet that lists each sale between a title row and a totals row. startDate
        /// and endDate appear only in the title; the sales are not filtered by them.
        /// </summary>
        public void GenerateSalesReport(List<Sale> sales, DateTime startDate, DateTime endDate, string outputPath)
        {
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Sales");

                    // Header
                    worksheet.Cell("A1").Value = $"Sales Report: {startDate:dd/MM/yyyy} to {endDate:dd/MM/yyyy}";
                    worksheet.Cell("A1").Style.Font.Bold = true;
                    worksheet.Cell("A1").Style.Font.FontSize = 12;

                    worksheet.Cell("A3").Value = "Sale Date";
                    worksheet.Cell("B3").Value = "Sale ID";
                    worksheet.Cell("C3").Value = "Customer Name";
                    worksheet.Cell("D3").Value = "Customer Phone";
                    worksheet.Cell("E3").Value = "Total Amount";
                    worksheet.Cell("F3").Value = "Discount";
                    worksheet.Cell("G3").Value = "Net Amount";
                    worksheet.Cell("H3").Value = "Payment Method";

                    var headerRange = worksheet.Range("A3:H3");
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightGreen;
                    headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

                    // Row 1 holds the title, row 2 is blank and row 3 holds the column headers, so
                    // data begins at row 4.
                    int row = 4;
                    // The totals build up in the same loop that writes the rows, so they cover
                    // exactly the listed sales.
                    decimal totalSales = 0, totalDiscount = 0, totalNet = 0;

                    foreach (var sale in sales)
                    {
                        worksheet.Cell($"A{row}").Value = sale.SaleDate.ToString("yyyy-MM-dd HH:mm");
                        worksheet.Cell($"B{row}").Value = sale.Id;
                        worksheet.Cell($"C{row}").Value = sale.CustomerName;
                        worksheet.Cell($"D{row}").Value = sale.CustomerPhone;
                        worksheet.Cell($"E{row}").Value = sale.TotalAmount;
                        worksheet.Cell($"F{row}").Value = sale.DiscountAmount;
                        worksheet.Cell($"G{row}").Value = sale.NetAmount;
                        worksheet.Cell($"H{row}").Value = sale.PaymentMethod;

                        totalSales += sale.TotalAmount;
                        totalDiscount += sale.DiscountAmount;
                        totalNet += sale.NetAmount;

                        row++;
                    }

                    // Totals
                    row += 1;
                    // Totals are written only under Total Amount, Discount and Net Amount (E, F,
                    // G).
                    worksheet.Cell($"E{row}").Value = totalSales;
                    worksheet.Cell($"E{row}").Style.Font.Bold = true;
                    worksheet.Cell($"E{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    worksheet.Cell($"F{row}").Value = totalDiscount;
                    worksheet.Cell($"F{row}").Style.Font.Bold = true;
                    worksheet.Cell($"F{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    worksheet.Cell($"G{row}").Value = totalNet;
                    worksheet.Cell($"G{row}").Style.Font.Bold = true;
                    worksheet.Cell($"G{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    worksheet.Columns().AdjustToContents();

                    workbook.SaveAs(outputPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating sales report: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a title, a generation timestamp and a Metric/Amount table with one row per
        /// dictionary entry, in the dictionary's enumeration order.
        /// </summary>
        public void GenerateFinancialReport(Dictionary<string, decimal> reportData, string outputPath)
        {
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Financial Report");

                    // Title
                    worksheet.Cell("A1").Value = "Financial Analysis Report";
                    worksheet.Cell("A1").Style.Font.Bold = true;
                    worksheet.Cell("A1").Style.Font.FontSize = 14;
                    worksheet.Cell("A1").Style.Fill.BackgroundColor = XLColor.LightBlue;

                    worksheet.Cell("A2").Value = $"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}";

                    // Data
                    int row = 4;
                    worksheet.Cell($"A{row}").Value = "Metric";
                    worksheet.Cell($"B{row}").Value = "Amount";
                    worksheet.Cell($"A{row}").Style.Font.Bold = true;
                    worksheet.Cell($"B{row}").Style.Font.Bold = true;
                    worksheet.Cell($"A{row}").Style.Fill.BackgroundColor = XLColor.LightGray;
                    worksheet.Cell($"B{row}").Style.Fill.BackgroundColor = XLColor.LightGray;
                    row++;

                    foreach (var item in reportData)
                    {
                        worksheet.Cell($"A{row}").Value = item.Key;
                        worksheet.Cell($"B{row}").Value = item.Value;
                        // The format shows two decimals with thousands separators, so 1234567.891
                        // displays as 1,234,567.89 while the cell keeps the full value.
                        worksheet.Cell($"B{row}").Style.NumberFormat.Format = "#,##0.00";
                        row++;
                    }

                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(outputPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating financial report: " + ex.Message);
            }
        }

        /// <summary>
        /// Lists each product's stock value at cost and at selling price with the difference
        /// between them, then adds a bold totals row. Every product in the list is included,
        /// whatever its stock or status.
        /// </summary>
        public void GenerateInventoryValuation(List<Product> Products, string outputPath)
        {
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var worksheet = workbook.Worksheets.Add("Inventory Valuation");

                    // Header
                    worksheet.Cell("A1").Value = "Inventory Valuation Report";
                    worksheet.Cell("A1").Style.Font.Bold = true;
                    worksheet.Cell("A1").Style.Font.FontSize = 12;

                    worksheet.Cell("A3").Value = "Generic Name";
                    worksheet.Cell("B3").Value = "Quantity";
                    worksheet.Cell("C3").Value = "Cost Per Unit";
                    worksheet.Cell("D3").Value = "Total Cost";
                    worksheet.Cell("E3").Value = "Selling Per Unit";
                    worksheet.Cell("F3").Value = "Total Selling Value";
                    worksheet.Cell("G3").Value = "Margin";

                    var headerRange = worksheet.Range("A3:G3");
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.BackgroundColor = XLColor.LightCyan;

                    int row = 4;
                    decimal totalCost = 0, totalSelling = 0;

                    foreach (var product in Products)
                    {
                        // For example, 4 units at cost 3.00 and selling price 5.00 give itemCost
                        // 12.00, itemSelling 20.00 and margin 8.00. Margin is an amount, not a
                        // percentage, and is negative when the selling price is below cost.
                        decimal itemCost = product.QuantityInStock * product.CostPrice;
                        decimal itemSelling = product.QuantityInStock * product.SellingPrice;
                        decimal margin = itemSelling - itemCost;

                        worksheet.Cell($"A{row}").Value = product.GenericName;
                        worksheet.Cell($"B{row}").Value = product.QuantityInStock;
                        worksheet.Cell($"C{row}").Value = product.CostPrice;
                        worksheet.Cell($"D{row}").Value = itemCost;
                        worksheet.Cell($"E{row}").Value = product.SellingPrice;
                        worksheet.Cell($"F{row}").Value = itemSelling;
                        worksheet.Cell($"G{row}").Value = margin;

                        totalCost += itemCost;
                        totalSelling += itemSelling;
                        row++;
                    }

                    // The spacing is the same as in the sales report: one blank row, then totals
                    // only under Total Cost, Total Selling Value and Margin.
                    row += 1;
                    worksheet.Cell($"D{row}").Value = totalCost;
                    worksheet.Cell($"D{row}").Style.Font.Bold = true;
                    worksheet.Cell($"D{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    worksheet.Cell($"F{row}").Value = totalSelling;
                    worksheet.Cell($"F{row}").Style.Font.Bold = true;
                    worksheet.Cell($"F{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    // The total margin comes from the two totals and equals the sum of the per-row
                    // margins.
                    worksheet.Cell($"G{row}").Value = totalSelling - totalCost;
                    worksheet.Cell($"G{row}").Style.Font.Bold = true;
                    worksheet.Cell($"G{row}").Style.Fill.BackgroundColor = XLColor.LightYellow;

                    worksheet.Columns().AdjustToContents();
                    workbook.SaveAs(outputPath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Error generating inventory valuation: " + ex.Message);
            }
        }
    }
}
