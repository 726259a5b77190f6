/*
 * Shows today's sales in a paged grid with search and payment filters, KPI cards, CSV export and
 * invoice lookup. LoadTodaySales fetches the day's sales off the UI thread, attaches their items
 * and copies them into filteredSales. ApplyFilters rebuilds filteredSales from todaySales whenever
 * the search text or the payment choice changes. DisplayCurrentPage is the one render path: it
 * slices filteredSales by currentPage and pageSize, then updates the count text, the navigation
 * buttons, the page number list and the summary. todaySales stays unfiltered, while filteredSales
 * drives paging, the summary and export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using System.Windows.Media;

namespace OBRENEX.Views
{
    public partial class TodaySalesPage : Page
    {
        /// <summary>
        /// Created once in the constructor and reused by every reload.
        /// </summary>
        private SalesService salesService;
        /// <summary>
        /// Unfiltered sales for the day, with SaleItems attached. ApplyFilters always rebuilds from
        /// this list, and it stays null until the first load finishes.
        /// </summary>
        private List<Sale> todaySales;
        /// <summary>
        /// Also the source for the KPI summary and the CSV export.
        /// </summary>
        private List<Sale> filteredSales;       // pagination source (search/filters applied)
        /// <summary>
        /// A 1-based page index. ApplyFilters resets it to 1, and the Previous and Next handlers
        /// keep it within 1..totalPages.
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 10;
        /// <summary>
        /// Recomputed as ceil(count / pageSize) with a floor of 1, so 23 sales give 3 pages and 0
        /// sales give 1.
        /// </summary>
        private int totalPages;

        public TodaySalesPage()
        {
            InitializeComponent();
            salesService = new SalesService();
            // Starts the async load without awaiting it, so construction finishes while the data
            // is fetched.
            LoadTodaySales();
        }

        /// <summary>
        /// async void so the constructor and the refresh handler can call it. The try block catches
        /// exceptions from the awaited calls, and the loading scope is disposed on success and
        /// failure alike.
        /// </summary>
        private async void LoadTodaySales()
        {
            using (LoadingService.BeginScope("Loading Today's Sales..."))
            {
                try
                {
                    DateTime today = DateTime.Today;
                    // The range runs from midnight today to midnight tomorrow. The query runs on a
                    // worker thread, and after the await the result is assigned on the UI thread.
                    todaySales = await System.Threading.Tasks.Task.Run(() => salesService.GetSalesByDate(today, today.AddDays(1), false));
                    // The headers come without items; the summary counts products from them.
                    var itemsBySale = (await System.Threading.Tasks.Task.Run(() => salesService.GetSaleItemsForSales(todaySales.Select(s => s.Id)))).ToLookup(i => i.SaleId);
                    // A lookup yields an empty sequence for a missing key, so every sale gets a
                    // non-null SaleItems list. UpdateTodaySalesSummary relies on this when it sums
                    // quantities.
                    todaySales.ForEach(s => s.SaleItems = itemsBySale[s.Id].ToList());
                    // Default: show all
                    filteredSales = new List<Sale>(todaySales);
                    decimal totalSales = todaySales.Sum(s => s.NetAmount);
                    // This quantity comes from a separate service query over the same date range,
                    // not from the loaded items.
                    int productsSold = await System.Threading.Tasks.Task.Run(() => salesService.GetTotalSoldQuantityByDate(today, today.AddDays(1)));
                    int totalTransactions = todaySales.Count;
                    // Guards the decimal division, which would throw on a day with no sales, and
                    // shows 0 instead.
                    decimal averageSale = totalTransactions > 0 ? totalSales / totalTransactions : 0;
                    decimal totalDiscount = todaySales.Sum(s => s.DiscountAmount);
                    // DisplayCurrentPage below rewrites these five texts through
                    // UpdateTodaySalesSummary, computed from filteredSales and its attached items.
                    TotalSalesTodayText.Text = $"PKR {totalSales:F2}";
                    ProductsSoldTodayText.Text = productsSold.ToString();
                    TotalTransactionsText.Text = totalTransactions.ToString();
                    AverageSaleText.Text = $"PKR {averageSale:F2}";
                    TotalDiscountTodayText.Text = $"PKR {totalDiscount:F2}";
                    // Setup pagination based on filtered list
                    totalPages = (int)Math.Ceiling((double)filteredSales.Count / (double)pageSize);
                    // Keeps at least one page, so with no sales the page list shows a single
                    // button and Next stays disabled.
                    if (totalPages == 0) totalPages = 1;
                    // Display only current page items
                    DisplayCurrentPage();
                }
                catch (Exception ex)
                {
                    // Load failures are reported here, and the grid keeps whatever it showed
                    // before.
                    MessageBox.Show("Error loading today's sales: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows one page of filteredSales. With 23 filtered sales and currentPage 3,
        /// Skip(20).Take(10) yields 3 rows with serials 21 to 23, and the count reads "Showing 21
        /// to 23 of 23".
        /// </summary>
        private void DisplayCurrentPage()
        {
            // Nothing to render until a load has produced the list.
            if (filteredSales == null) return;
            var page = filteredSales
                .Skip((currentPage - 1) * pageSize)
                .Take(pageSize)
                .Select((sale, index) => new TodaySalesDisplayItem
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
            // The grid binds to display items built per page, not to the Sale objects.
            TodaySalesGrid.ItemsSource = page;
            // Results count (filtered)
            TodaySalesCountText.Text = filteredSales.Count == 0
                ? "Showing 0 of 0"
                : $"Showing {((currentPage - 1) * pageSize) + 1} to {Math.Min(currentPage * pageSize, filteredSales.Count)} of {filteredSales.Count}";
            // Update navigation buttons
            if (PrevPageBtn != null) PrevPageBtn.IsEnabled = currentPage > 1;
            if (NextPageBtn != null) NextPageBtn.IsEnabled = currentPage < totalPages;
            // Update page numbers
            if (PageNumbersControl != null)
            {
                // The page numbers are the ints 1..totalPages. Assigning a new list regenerates
                // the page buttons on every render.
                PageNumbersControl.ItemsSource = Enumerable.Range(1, totalPages).ToList();
                
                // Force UI update
                PageNumbersControl.UpdateLayout();
                
                // Apply style to active page button after template is applied
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Loaded priority so the regenerated item containers and their
                    // templates exist when UpdatePageNumberSelection looks up the buttons.
                    UpdatePageNumberSelection();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Update summary/KPI
            UpdateTodaySalesSummary();
        }

        /// <summary>
        /// Recomputes the KPI texts from the filtered list, so the cards follow the current search
        /// and payment filter rather than the whole day. Products sold is summed from the attached
        /// SaleItems.
        /// </summary>
        private void UpdateTodaySalesSummary()
        {
            // Zeroed values are shown while no list has been loaded.
            if (filteredSales == null)
            {
                TotalSalesTodayText.Text = "PKR 0.00";
                ProductsSoldTodayText.Text = "0";
                TotalTransactionsText.Text = "0";
                AverageSaleText.Text = "PKR 0.00";
                TotalDiscountTodayText.Text = "PKR 0.00";
                return;
            }

            decimal totalSales = filteredSales.Sum(s => s.NetAmount);
            // Requires SaleItems on every sale, which the lookup in LoadTodaySales guarantees.
            int productsSold = filteredSales.Sum(s => s.SaleItems.Sum(item => item.Quantity));
            int totalTransactions = filteredSales.Count;
            decimal averageSale = totalTransactions > 0 ? totalSales / totalTransactions : 0;
            decimal totalDiscount = filteredSales.Sum(s => s.DiscountAmount);

            TotalSalesTodayText.Text = $"PKR {totalSales:F2}";
            ProductsSoldTodayText.Text = productsSold.ToString();
            TotalTransactionsText.Text = totalTransactions.ToString();
            AverageSaleText.Text = $"PKR {averageSale:F2}";
            TotalDiscountTodayText.Text = $"PKR {totalDiscount:F2}";
        }

        // Apply search + payment filters to today's sales
        private void ApplyFilters()
        {
            // Filter events can fire before the first load assigns the list, and they are ignored
            // until then.
            if (todaySales == null) return;
            // The term is trimmed and lowercased once, and each field is lowercased too, so
            // matching is a case-insensitive substring test.
            string searchTerm = SearchBoxToday?.Text?.Trim().ToLower() ?? string.Empty;
            // No selection, or content that is not a string, falls back to "All", which skips the
            // payment filter.
            string paymentFilter = (PaymentFilterCombo?.SelectedItem as ComboBoxItem)?.Content as string ?? "All";

            IEnumerable<Sale> query = todaySales;

            // Apply search
            if (!string.IsNullOrEmpty(searchTerm))
            {
                // Null fields count as empty, so a sale without a customer name can still match on
                // its invoice or phone.
                query = query.Where(sale =>
                    (sale.InvoiceNumber ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (sale.CustomerName ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (sale.CustomerPhone ?? string.Empty).ToLower().Contains(searchTerm));
            }

            // Apply payment method filter
            if (!string.Equals(paymentFilter, "All", StringComparison.OrdinalIgnoreCase))
            {
                // An exact match that ignores case. A sale with a null payment method never
                // matches a named method.
                query = query.Where(sale => string.Equals(sale.PaymentMethod ?? string.Empty, paymentFilter, StringComparison.OrdinalIgnoreCase));
            }

            // Materialized once, so paging and the summary do not re-run the filter.
            filteredSales = query.ToList();

            // Reset to first page and recalc pagination
            totalPages = (int)Math.Ceiling((double)filteredSales.Count / (double)pageSize);
            if (totalPages == 0) totalPages = 1;
            // Back to page 1, since the old page can lie beyond the new page count.
            currentPage = 1;
            DisplayCurrentPage();
        }

        // Search box text changed
        private void SearchBoxToday_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilters();
        }

        // Payment filter changed
        private void PaymentFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyFilters();
        }

        // Refresh button
        private void RefreshTodayBtn_Click(object sender, RoutedEventArgs e)
        {
            // Changing these controls raises TextChanged and SelectionChanged, which filter the
            // old list before LoadTodaySales replaces it. currentPage is reset only through those
            // events, not by the load itself.
            SearchBoxToday.Text = string.Empty;
            PaymentFilterCombo.SelectedIndex = 0;
            LoadTodaySales();
        }

        // Export button
        private void ExportTodayBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Export filtered (currently displayed) results
                string filename = $"TodaySales_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                // Saved to the user's Desktop. The file name is stamped to the second, so exports
                // in different seconds get different files.
                string fullPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);
                
                // Exports every filtered row across all pages, not just the visible page.
                ExportTodaySalesToCsv(filteredSales, fullPath);
                
                MessageBox.Show("Data exported successfully to Desktop/" + filename, "Success");
                // Replaces the count text until the next DisplayCurrentPage call.
                TodaySalesCountText.Text = "Data exported: " + filename;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Writes a header row, then one line per sale. The using block closes the file even if a
        /// row throws.
        /// </summary>
        private void ExportTodaySalesToCsv(List<Sale> rows, string path)
        {
            using (var sw = new StreamWriter(path))
            {
                sw.WriteLine("Invoice,Date,Customer,Phone,Total,Discount,Net,PaymentMethod");
                foreach (var row in rows)
                {
                    // Text fields go through EscapeCsv. Dates and amounts use fixed patterns and
                    // are written unescaped.
                    string line = $"{EscapeCsv(row.InvoiceNumber)},{row.SaleDate:dd/MM/yyyy HH:mm},{EscapeCsv(row.CustomerName)},{EscapeCsv(row.CustomerPhone)},{row.TotalAmount:0.00},{row.DiscountAmount:0.00},{row.NetAmount:0.00},{EscapeCsv(row.PaymentMethod)}";
                    sw.WriteLine(line);
                }
            }
        }

        /// <summary>
        /// He said "hi" becomes "He said ""hi""": the quotes are doubled, then the value is wrapped
        /// because it contains a quote. Plain values pass unchanged, and null or empty values give
        /// an empty field.
        /// </summary>
        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string escaped = value.Replace("\"", "\"\"");
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                escaped = "\"" + escaped + "\"";
            return escaped;
        }


        /// <summary>
        /// Page numbers are 1-based but container indexes are 0-based, hence currentPage - 1.
        /// </summary>
        private void UpdatePageNumberSelection()
        {
            if (PageNumbersControl == null) return;
            
            // Find the container for current page
            var container = PageNumbersControl.ItemContainerGenerator.ContainerFromIndex(currentPage - 1) as System.Windows.Controls.ContentPresenter;
            if (container != null)
            {
                // Find button inside the container
                var template = container.ContentTemplate;
                if (template != null)
                {
                    // "PageBtn" is the element name looked up inside each page number item's
                    // template.
                    var btn = template.FindName("PageBtn", container) as Button;
                    if (btn != null)
                    {
                        ApplyActivePageButtonStyle(btn);
                    }
                }
            }
        }

        /// <summary>
        /// Resets every generated page button to the default white colours, then paints the given
        /// button in the active blue, so only one page looks selected.
        /// </summary>
        private void ApplyActivePageButtonStyle(Button btn)
        {
            if (btn == null || PageNumbersControl == null) return;
            
            // Reset all page buttons to default style
            foreach (var item in PageNumbersControl.Items)
            {
                // Containers not yet generated come back null and are skipped.
                var container = PageNumbersControl.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.ContentPresenter;
                if (container != null)
                {
                    var template = container.ContentTemplate;
                    if (template != null)
                    {
                        var pageBtn = template.FindName("PageBtn", container) as Button;
                        if (pageBtn != null)
                        {
                            pageBtn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                            pageBtn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
                            pageBtn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
                        }
                    }
                }
            }
            
            // Apply active style to current page button
            btn.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
            btn.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
            btn.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
        }

        // Pagination: Previous
        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            // Keeps the page at 1 or more even if the handler runs while the button should be
            // disabled.
            if (currentPage > 1)
            {
                currentPage--;
                DisplayCurrentPage();
            }
        }

        // Pagination: Next
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            // The same bound on the upper side, matching the IsEnabled rule in DisplayCurrentPage.
            if (currentPage < totalPages)
            {
                currentPage++;
                DisplayCurrentPage();
            }
        }

        // Pagination: Jump to specific page
        private void PageNumber_Click(object sender, RoutedEventArgs e)
        {
            // Only an int Tag is accepted, and any other Tag leaves the page unchanged.
            if (sender is Button btn && btn.Tag is int page)
            {
                currentPage = page;
                DisplayCurrentPage();
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Go back one step without creating a new instance
            if (NavigationService != null)
            {
                // Returns to the previous journal entry, and is skipped when the page has no
                // navigation host.
                NavigationService.GoBack();
            }
        }

        /// <summary>
        /// Takes the sale id from the button's Tag, or else takes both the id and the invoice
        /// number from a Sale DataContext. It looks up by invoice number first, then by sale id
        /// when that is positive, and either opens the details dialog or reports that nothing was
        /// found.
        /// </summary>
        private void ViewInvoice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int saleId = 0;
                string invoiceNumberFromRow = null;
                var btn = sender as Button;
                if (btn != null)
                {
                    // Prefer Tag if it contains the Sale Id
                    if (btn.Tag != null && int.TryParse(btn.Tag.ToString(), out int idFromTag))
                    {
                        // The Tag is parsed through ToString, so both int and numeric string tags
                        // work.
                        saleId = idFromTag;
                    }
                    else
                    {
                        // Fallback: use DataContext (Sale) if it's the full object
                        var rowSale = btn.DataContext as Sale;
                        if (rowSale != null)
                        {
                            saleId = rowSale.Id;
                            invoiceNumberFromRow = rowSale.InvoiceNumber;
                        }
                    }
                }
                var invoiceService = new InvoiceService();
                Invoice invoice = null;
                // A "-" is treated as no invoice number, so the lookup falls through to the sale
                // id.
                if (!string.IsNullOrWhiteSpace(invoiceNumberFromRow) && invoiceNumberFromRow != "-")
                {
                    invoice = invoiceService.GetInvoiceByNumber(invoiceNumberFromRow);
                }
                if (invoice == null && saleId > 0)
                {
                    invoice = invoiceService.GetInvoiceBySaleId(saleId);
                }
                if (invoice != null)
                {
                    var dlg = new InvoiceDetailsWindow(invoice);
                    // Modal: the call returns only after the details window closes.
                    dlg.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Invoice details not found for this sale.", "Not Found");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening invoice details: " + ex.Message);
            }
        }

        // Display item class for TodaySalesPage
        private class TodaySalesDisplayItem
        {
            /// <summary>
            /// The position across the whole filtered list, not within the page, so the first row
            /// of page 2 is 11.
            /// </summary>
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
