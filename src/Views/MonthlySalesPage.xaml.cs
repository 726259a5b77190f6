/*
 * Shows the current calendar month's sales as a paged, searchable grid with summary totals, a CSV
 * export and an invoice viewer. LoadMonthlySales reads the month's sale headers and their items
 * off the UI thread, fills the summary and copies everything into filteredSales. Search and
 * payment filters rebuild filteredSales from monthSales, reset to page 1 and recompute the
 * summary. DisplayCurrentPage slices filteredSales into rows of pageSize, then highlights the
 * active page-number button after layout. Export writes all of filteredSales, not just the visible
 * page, to a timestamped CSV on the Desktop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class MonthlySalesPage : System.Windows.Controls.Page
    {
        private SalesService salesService;
        /// <summary>
        /// Every sale loaded for the month, with SaleItems attached; filters always start again
        /// from this list.
        /// </summary>
        private List<Sale> monthSales;
        /// <summary>
        /// The subset that filters keep; paging, the summary and the export all read from it.
        /// </summary>
        private List<Sale> filteredSales;
        /// <summary>
        /// One-based page index; the first row shown is (currentPage - 1) * pageSize.
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 10;
        /// <summary>
        /// Kept at least 1 after each load or filter, so the page-number list is never empty.
        /// </summary>
        private int totalPages;

        public MonthlySalesPage()
        {
            InitializeComponent();
            salesService = new SalesService();
            // The method is async void, so the constructor returns before data arrives; errors are
            // caught inside and shown in a message box.
            LoadMonthlySales();
        }

        /// <summary>
        /// The awaits resume on the UI thread, so the text blocks and grid can be set directly
        /// after each Task.Run. currentPage is not reset here.
        /// </summary>
        private async void LoadMonthlySales()
        {
            using var loadingScope = LoadingService.BeginScope("Loading Monthly Sales...");
            try
            {
                // For a day in March this gives March 1 and April 1 as the bounds passed to the
                // service.
                DateTime firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                DateTime firstOfNext = firstOfMonth.AddMonths(1);

                // Load sales for this month (offload DB read to background thread)
                monthSales = await Task.Run(() => salesService.GetSalesByDate(firstOfMonth, firstOfNext, false));
                // The headers come without items; the summary counts products from them.
                var itemsBySale = (await Task.Run(() => salesService.GetSaleItemsForSales(monthSales.Select(s => s.Id)))).ToLookup(i => i.SaleId);
                // A lookup returns an empty sequence for a missing key, so a sale with no items
                // gets an empty list rather than null; UpdateMonthlySummary depends on this.
                monthSales.ForEach(s => s.SaleItems = itemsBySale[s.Id].ToList());
                filteredSales = new List<Sale>(monthSales);

                // Calculate summary
                decimal totalSales = filteredSales.Sum(s => s.NetAmount);
                // On first load the products-sold figure comes from this separate service query;
                // after filtering it is summed from the attached SaleItems instead.
                var soldQuantity = await Task.Run(() => salesService.GetTotalSoldQuantityByDate(firstOfMonth, firstOfNext));
                int totalTransactions = filteredSales.Count;
                // Guards division by zero; for example 3 sales netting 900 give an average of
                // 300.00.
                decimal average = totalTransactions > 0 ? totalSales / totalTransactions : 0;
                decimal totalDiscount = filteredSales.Sum(s => s.DiscountAmount);

                // Display summary
                TotalSalesMonthlyText.Text = $"PKR {totalSales:F2}";
                ProductsSoldMonthlyText.Text = soldQuantity.ToString();
                TotalTransactionsMonthlyText.Text = totalTransactions.ToString();
                AverageMonthlyText.Text = $"PKR {average:F2}";
                TotalDiscountMonthlyText.Text = $"PKR {totalDiscount:F2}";

                // Calculate pagination
                totalPages = (int)Math.Ceiling((decimal)filteredSales.Count / pageSize);
                if (totalPages == 0) totalPages = 1;
                
                DisplayCurrentPage();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error loading monthly sales: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns early if nothing is loaded yet, since filters can fire before the first load
        /// finishes.
        /// </summary>
        private void DisplayCurrentPage()
        {
            if (filteredSales == null) return;

            // SerialNumber counts across the whole filtered list, so index 0 on page 2 shows 11.
            var pageItems = filteredSales
                .Skip((currentPage - 1) * pageSize)
                .Take(pageSize)
                .Select((sale, index) => new MonthlySalesDisplayItem
                {
                    SerialNumber = (currentPage - 1) * pageSize + index + 1,
                    Id = sale.Id,
                    InvoiceNumber = sale.InvoiceNumber,
                    ProductImage = sale.ProductImage,
                    SaleDate = sale.SaleDate,
                    CustomerName = sale.CustomerName,
                    CustomerPhone = sale.CustomerPhone,
                    TotalAmount = sale.TotalAmount,
                    DiscountAmount = sale.DiscountAmount,
                    NetAmount = sale.NetAmount,
                    PaymentMethod = sale.PaymentMethod
                })
                .ToList();

            MonthlySalesGrid.ItemsSource = pageItems;

            // Update count text
            MonthlySalesCountText.Text = filteredSales.Count == 0 ? "Showing 0 of 0" :
                $"Showing {(currentPage - 1) * pageSize + 1} to {Math.Min(currentPage * pageSize, filteredSales.Count)} of {filteredSales.Count}";

            // Update button states
            if (PrevPageMonthlyBtn != null)
                PrevPageMonthlyBtn.IsEnabled = currentPage > 1;
            if (NextPageMonthlyBtn != null)
                NextPageMonthlyBtn.IsEnabled = currentPage < totalPages;

            // Create page number buttons
            if (PageNumbersMonthlyControl != null)
            {
                // One button per page, numbered from 1 to totalPages.
                var pageNumbers = Enumerable.Range(1, totalPages).ToList();
                PageNumbersMonthlyControl.ItemsSource = pageNumbers;
                
                // Forces the item containers to be generated for the new list before selection is
                // applied.
                PageNumbersMonthlyControl.UpdateLayout();
                
                // Deferred to Loaded priority so the templated buttons exist when
                // UpdatePageNumberSelection looks them up.
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    UpdatePageNumberSelection();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void UpdatePageNumberSelection()
        {
            if (PageNumbersMonthlyControl == null) return;
        
            // Page numbers start at 1 and item indexes at 0, hence the minus one.
            var container = PageNumbersMonthlyControl.ItemContainerGenerator.ContainerFromIndex(currentPage - 1) as System.Windows.Controls.ContentPresenter;
            if (container != null)
            {
                // The button is found by its name inside the item template; if the template or the
                // name is missing, nothing is highlighted.
                var btn = container.ContentTemplate?.FindName("PageBtnMonthly", container) as System.Windows.Controls.Button;
                if (btn != null)
                {
                    ApplyActivePageButtonStyle(btn);
                }
            }
        }

        /// <summary>
        /// Resets every generated page button to the unselected colours, then gives the passed
        /// button the highlight colours, so exactly one button stays highlighted.
        /// </summary>
        private void ApplyActivePageButtonStyle(System.Windows.Controls.Button btn)
        {
            if (btn == null || PageNumbersMonthlyControl == null) return;
            
            foreach (var item in PageNumbersMonthlyControl.Items)
            {
                var container = PageNumbersMonthlyControl.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.ContentPresenter;
                if (container != null)
                {
                    var iterBtn = container.ContentTemplate?.FindName("PageBtnMonthly", container) as System.Windows.Controls.Button;
                    if (iterBtn != null)
                    {
                        iterBtn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                        iterBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
                        iterBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
                    }
                }
            }
            
            // Highlight selected button
            btn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
            btn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            btn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                currentPage--;
                DisplayCurrentPage();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                DisplayCurrentPage();
            }
        }

        private void PageNumber_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the button's Tag is an int page number; any other Tag is ignored.
            if (sender is System.Windows.Controls.Button btn && btn.Tag is int pageNum)
            {
                currentPage = pageNum;
                DisplayCurrentPage();
            }
        }

        private void SearchBoxMonthly_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        private void PaymentFilterMonthly_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        /// <summary>
        /// Rebuilds filteredSales from monthSales, then jumps back to page 1 so the page index
        /// cannot point past the new page count.
        /// </summary>
        private void ApplyFilters()
        {
            if (monthSales == null) return;

            // The null checks cover events that fire before every named control is assigned.
            // Lowercasing both sides makes the search case-insensitive.
            string searchTerm = SearchBoxMonthly?.Text?.Trim().ToLower() ?? string.Empty;
            // A selection that is missing or not a string ComboBoxItem counts as "All".
            string paymentFilter = (PaymentFilterMonthly?.SelectedItem as ComboBoxItem)?.Content as string ?? "All";

            IEnumerable<Sale> query = monthSales;

            if (!string.IsNullOrEmpty(searchTerm))
            {
                // Substring match on invoice number, customer name or phone, with null fields
                // treated as empty.
                query = query.Where(s =>
                    (s.InvoiceNumber ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (s.CustomerName ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (s.CustomerPhone ?? string.Empty).ToLower().Contains(searchTerm));
            }

            if (!string.Equals(paymentFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(s => string.Equals(s.PaymentMethod ?? string.Empty, paymentFilter, StringComparison.OrdinalIgnoreCase));
            }

            filteredSales = query.ToList();
            totalPages = (int)Math.Ceiling((decimal)filteredSales.Count / pageSize);
            if (totalPages == 0) totalPages = 1;
            currentPage = 1;
            DisplayCurrentPage();
            // Products sold is now summed from each sale's attached SaleItems quantities.
            UpdateMonthlySummary();
        }

        private void UpdateMonthlySummary()
        {
            // Shows zeroed totals when no list has been built.
            if (filteredSales == null)
            {
                TotalSalesMonthlyText.Text = "PKR 0.00";
                ProductsSoldMonthlyText.Text = "0";
                TotalTransactionsMonthlyText.Text = "0";
                AverageMonthlyText.Text = "PKR 0.00";
                TotalDiscountMonthlyText.Text = "PKR 0.00";
                return;
            }

            decimal totalSales = filteredSales.Sum(s => s.NetAmount);
            int totalItems = filteredSales.Sum(s => s.SaleItems.Sum(item => item.Quantity));
            int total = filteredSales.Count;
            decimal avg = total > 0 ? totalSales / total : 0;
            decimal totalDiscount = filteredSales.Sum(s => s.DiscountAmount);

            TotalSalesMonthlyText.Text = $"PKR {totalSales:F2}";
            ProductsSoldMonthlyText.Text = totalItems.ToString();
            TotalTransactionsMonthlyText.Text = total.ToString();
            AverageMonthlyText.Text = $"PKR {avg:F2}";
            TotalDiscountMonthlyText.Text = $"PKR {totalDiscount:F2}";
        }

        private void RefreshMonthlyBtn_Click(object sender, RoutedEventArgs e)
        {
            // quick reset filters then reload
            SearchBoxMonthly.Text = string.Empty;
            PaymentFilterMonthly.SelectedIndex = 0;
            LoadMonthlySales();
        }

        private void ExportMonthlyBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The timestamp is to the second, so repeated exports in the same second share a
                // file name.
                string fileName = $"MonthlySales_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string filePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName);

                ExportMonthlySalesToCsv(filteredSales, filePath);
                System.Windows.MessageBox.Show("Data exported successfully to Desktop/" + fileName, "Success");
                // This message stays until the next DisplayCurrentPage rewrites the count text.
                MonthlySalesCountText.Text = "Data exported: " + fileName;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Export failed: " + ex.Message, "Error");
            }
        }

        private void ExportMonthlySalesToCsv(List<Sale> rows, string path)
        {
            using (var sw = new System.IO.StreamWriter(path))
            {
                // The header row sets the column order that each data line below follows.
                sw.WriteLine("Invoice,Date,Customer,Phone,Total,Discount,Net,PaymentMethod");
                foreach (var r in rows)
                {
                    string line = $"{EscapeCsv(r.InvoiceNumber)},{r.SaleDate:dd/MM/yyyy HH:mm},{EscapeCsv(r.CustomerName)},{EscapeCsv(r.CustomerPhone)},{r.TotalAmount:0.00},{r.DiscountAmount:0.00},{r.NetAmount:0.00},{EscapeCsv(r.PaymentMethod)}";
                    sw.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// Doubles embedded quotes, then wraps the value in quotes if it holds a comma, quote or
        /// line break; for example He said "hi" becomes "He said ""hi""". Null or empty gives an
        /// empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string escaped = value.Replace("\"", "\"\"");
            if (escaped.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + escaped + "\"";
            return escaped;
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService != null)
                NavigationService.GoBack();
        }

        /// <summary>
        /// Reads InvoiceNumber and Id from the row bound to the clicked button through dynamic,
        /// each in its own try, so a DataContext lacking a member leaves that value at its default.
        /// </summary>
        private void ViewInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Determine sale id and invoice number from the row DataContext bound to the button
                int saleId = 0;
                string invoiceNum = null;
                if (sender is System.Windows.Controls.Button btn && btn.DataContext != null)
                {
                    dynamic dc = btn.DataContext;
                    try { invoiceNum = dc.InvoiceNumber; } catch { }
                    try { saleId = dc.Id; } catch { }
                }

                var invSvc = new InvoiceService();
                Invoice? inv = null;

                // Prefer invoice number when available
                if (!string.IsNullOrEmpty(invoiceNum) && invoiceNum != "-")
                {
                    inv = invSvc.GetInvoiceByNumber(invoiceNum);
                }

                // Fallback to sale id
                if (inv == null && saleId > 0)
                {
                    inv = invSvc.GetInvoiceBySaleId(saleId);
                }

                if (inv != null)
                {
                    var win = new InvoiceDetailsWindow(inv);
                    // Opens as a modal dialog, blocking this page until it closes.
                    win.ShowDialog();
                }
                else
                {
                    System.Windows.MessageBox.Show("Invoice details not found for this sale.", "Not Found");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error opening invoice details: " + ex.Message);
            }
        }

        /// <summary>
        /// Row shape bound to the grid: the sale's display fields plus the running SerialNumber;
        /// ViewInvoice_Click reads its Id and InvoiceNumber back.
        /// </summary>
        private class MonthlySalesDisplayItem
        {
            public int SerialNumber { get; set; }
            public int Id { get; set; }
            public string InvoiceNumber { get; set; }
            public string ProductImage { get; set; }
            public DateTime SaleDate { get; set; }
            public string CustomerName { get; set; }
            public string CustomerPhone { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal NetAmount { get; set; }
            public string PaymentMethod { get; set; }
        }
    }
}
