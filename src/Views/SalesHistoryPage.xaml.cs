/*
 * Loads sales for a chosen date range into a paged grid, filters them by search text and payment
 * method, and lets the user export the filtered rows to CSV or open a sale's invoice. Apply
 * Filters calls LoadSalesAsync, which fetches sales off the UI thread, builds the full list in
 * allReportData, fills the summary totals and hands off to ApplyCurrentFilters. Both
 * ApplyCurrentFilters and the paging handlers send SalesHistoryFilterHelper's output to
 * UpdatePagedReportData, which copies one page into the grid's collection. Editing the search box
 * or payment combo only records the new value; rows change when a load, a page change or an export
 * reads it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBRENEX.Models;
using OBRENEX.Database;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class SalesHistoryPage : Page
    {
        private readonly SalesService salesService;
        /// <summary>
        /// Bound to the grid, so it shows whatever UpdatePagedReportData last copied in, at most
        /// PageSize rows, while allReportData keeps every loaded row.
        /// </summary>
        private readonly ObservableCollection<SalesReportItem> reportData;

        private const int PageSize = 15;
        /// <summary>
        /// 1-based; UpdatePagedReportData clamps it into 1..totalPages before slicing.
        /// </summary>
        private int currentPage = 1;
        private int totalPages = 0;

        /// <summary>
        /// Written only by the change handlers and read at each filter pass, so the grid lags
        /// behind the controls until the next load or page change.
        /// </summary>
        private string currentSearch = string.Empty;
        private string currentPaymentMethod = "All";
        /// <summary>
        /// Set only after a load gets through without an exception; export refuses to run until
        /// then.
        /// </summary>
        private bool dataLoaded = false;
        private List<SalesReportItem> allReportData = new List<SalesReportItem>();

        public SalesHistoryPage()
        {
            InitializeComponent();
            
            // The grid is bound once here; later loads and page changes only change the
            // collection's contents, never the binding.
            salesService = new SalesService();
            reportData = new ObservableCollection<SalesReportItem>();
            SalesHistoryGrid.ItemsSource = reportData;
            
            // Populate payment methods from database
            try
            {
                var paymentMethods = salesService.GetDistinctPaymentMethods();
                // "All" goes at index 0 so SelectedIndex 0 starts the page unfiltered by payment
                // method.
                var allOptions = new List<string> { "All" };
                allOptions.AddRange(paymentMethods);
                PaymentMethodFilterComboBox.ItemsSource = allOptions;
                PaymentMethodFilterComboBox.SelectedIndex = 0;
            }
            catch
            {
                // Fallback to hardcoded values if database is not available
                var paymentMethods = new[] { "All", "Cash", "Card", "Online", "Bank Transfer" };
                // Used when the service call throws for any reason, and this list already holds
                // "All" first.
                PaymentMethodFilterComboBox.ItemsSource = paymentMethods;
                PaymentMethodFilterComboBox.SelectedIndex = 0;
            }
            
            // Set default date range (today and past 30 days)
            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            // The page opens covering today and the 30 days before it, but nothing loads until
            // Apply Filters is clicked.
            ToDatePicker.SelectedDate = DateTime.Today;
        }

        #region Filter Button Event

        private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
        {
            await LoadSalesAsync();
        }

        #endregion

        #region Filter Change Events

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only stores the text; the grid is not refiltered here.
            currentSearch = SearchBox.Text ?? string.Empty;
        }

        private void PaymentMethodFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection falls back to "All" rather than null.
            currentPaymentMethod = PaymentMethodFilterComboBox.SelectedItem?.ToString() ?? "All";
        }
        

        private void ApplyCurrentFilters()
        {
            // An empty load still runs through the pager, so the count text and page buttons are
            // reset.
            if (allReportData == null) return;
            
            // Always filters the full loaded set, not the page on screen, so a narrower search
            // after a wider one still sees every row.
            var filteredData = SalesHistoryFilterHelper.Filter(
                allReportData, 
                currentSearch, 
                currentPaymentMethod).ToList();
            
            // Goes back to page 1 because the old page number may not exist in the new result.
            currentPage = 1;
            UpdatePagedReportData(filteredData);
        }

        #endregion

        #region Data Loading

        private async Task LoadSalesAsync()
        {
            // The using disposes the loading scope when the block ends, so it also ends when the
            // catch below handles an error.
            using (LoadingService.BeginScope("Loading Sales History..."))
            {
                try
                {
                    // An empty picker falls back to the same defaults the constructor set.
                    DateTime fromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
                    // The end day is pushed to midnight of the next day, so the range handed to
                    // the service stretches through the whole chosen end day and not just its
                    // first instant.
                    DateTime toDate = (ToDatePicker.SelectedDate ?? DateTime.Today).AddDays(1);

                    // Task.Run keeps the database query off the UI thread; the await resumes on
                    // the UI thread, so the collections and text blocks below can be touched
                    // directly.
                    var salesList = await Task.Run(() => 
                        salesService.GetSalesByDate(fromDate, toDate, false));

                    // Clear existing data
                    reportData.Clear();
                    allReportData.Clear();
                    
                    // Serials are given in load order before any filtering, so a filtered view
                    // keeps the numbers rows had in the full list, which is why gaps can appear.
                    int serialNumber = 1;
                    foreach (var sale in salesList)
                    {
                        // A blank payment method is shown as "Cash", so a "Cash" filter also
                        // matches those sales.
                        var paymentMethod = string.IsNullOrWhiteSpace(sale.PaymentMethod)
                            ? "Cash" : sale.PaymentMethod.Trim();
                            
                        var item = new SalesReportItem
                        {
                            SerialNumber = serialNumber++,
                            SaleId = sale.Id,
                            InvoiceNumber = sale.InvoiceNumber ?? "-",
                            SaleDate = sale.SaleDate,
                            CustomerName = string.IsNullOrWhiteSpace(sale.CustomerName)
                                ? "Walk-in" : sale.CustomerName.Trim(),
                            NetAmount = sale.NetAmount,
                            PaymentMethod = paymentMethod
                        };
                        
                        reportData.Add(item);
                        allReportData.Add(item);
                    }

                    // Update summary
                    decimal totalSales = salesList.Sum(s => s.NetAmount);
                    decimal averageSale = salesList.Count > 0 ? totalSales / salesList.Count : 0;

                    TotalSalesText.Text = $"PKR {totalSales:F2}";
                    TotalRecordsText.Text = salesList.Count.ToString();
                    AverageSaleText.Text = $"PKR {averageSale:F2}";

                    // Calculate total profit using the sales service
                    TotalProfitText.Text = $"PKR {await Task.Run(() => salesService.GetTotalProfitByDate(fromDate, toDate)):F2}";
                    
                    // Update allReportData to match reportData
                    allReportData = reportData.ToList();
                    // Page is reset before the pager runs so a new load never opens on a page
                    // beyond its own last one.
                    currentPage = 1;
                    dataLoaded = true;
                    
                    // Apply current filters (search + payment method filter)
                    ApplyCurrentFilters();
                }
                catch (Exception ex)
                {
                    // Any failure in the query, mapping or profit call lands here; the summary and
                    // grid may then hold partial results from this run.
                    MessageBox.Show($"Error loading sales: {ex.Message}", "Error", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        #endregion

        #region Pagination

        /// <summary>
        /// Null means page through allReportData unfiltered; every caller in this page passes a
        /// freshly filtered list instead.
        /// </summary>
        private void UpdatePagedReportData(List<SalesReportItem>? filteredData = null)
        {
            var dataToPage = filteredData ?? allReportData;
            // E.g. 31 rows at 15 per page: 31/15 = 2.07 rounds up to 3 pages, the third holding
            // one row.
            totalPages = (int)Math.Ceiling((double)dataToPage.Count / PageSize);

            // Zero rows still count as one page, which keeps currentPage at 1 and both arrow
            // buttons disabled.
            if (totalPages == 0) totalPages = 1;
            if (currentPage > totalPages) currentPage = totalPages;

            // On page 3 of 31 rows startIndex is 30, Take yields one row, and the text reads
            // "Showing 31 to 31 of 31".
            int startIndex = (currentPage - 1) * PageSize;
            var pageItems = dataToPage
                .Skip(startIndex)
                .Take(PageSize)
                .ToList();

            reportData.Clear();
            foreach (var item in pageItems)
            {
                reportData.Add(item);
            }

            SalesHistoryCountText.Text = dataToPage.Count == 0
                ? "Showing 0 of 0"
                : $"Showing {startIndex + 1} to {startIndex + pageItems.Count} of {dataToPage.Count}";

            SalesHistoryPrevPageBtn.IsEnabled = currentPage > 1;
            SalesHistoryNextPageBtn.IsEnabled = currentPage < totalPages;

            if (SalesHistoryPageNumbersControl != null)
            {
                // The null check covers calls made before the template part exists; the list holds
                // page buttons plus ellipsis placeholders.
                SalesHistoryPageNumbersControl.ItemsSource = GetPaginationItems(totalPages, currentPage);
            }
        }

        /// <summary>
        /// Up to 5 pages all appear; beyond that page 1 and the last page always appear, with a
        /// three-page window around the current page and "..." for the gaps. For 10 pages: page 2
        /// gives 1 2 3 4 ... 10, page 5 gives 1 ... 4 5 6 ... 10, page 9 gives 1 ... 7 8 9 10.
        /// </summary>
        private List<PaginationItem> GetPaginationItems(int totalPagesCount, int currentPageNumber)
        {
            var items = new List<PaginationItem>();

            if (totalPagesCount <= 5)
            {
                for (int i = 1; i <= totalPagesCount; i++)
                {
                    items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPageNumber) });
                }
                return items;
            }

            items.Add(new PaginationItem { DisplayText = "1", PageNumber = 1, IsActive = (currentPageNumber == 1) });

            if (currentPageNumber <= 3)
            {
                // Past the early return totalPagesCount is at least 6, so this always runs from 2
                // to 4.
                for (int i = 2; i <= Math.Min(4, totalPagesCount - 1); i++)
                {
                    items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPageNumber) });
                }
                if (totalPagesCount > 5)
                {
                    // Ellipsis entries set no PageNumber, so they carry the default value and
                    // point at no real page.
                    items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                }
            }
            else if (currentPageNumber >= totalPagesCount - 2)
            {
                items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                // Shows the three pages before the last; e.g. 10 pages gives 7, 8 and 9, after
                // which the last page is added below.
                for (int i = Math.Max(2, totalPagesCount - 3); i <= totalPagesCount - 1; i++)
                {
                    items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPageNumber) });
                }
            }
            else
            {
                items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                for (int i = currentPageNumber - 1; i <= currentPageNumber + 1; i++)
                {
                    items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPageNumber) });
                }
                items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
            }

            items.Add(new PaginationItem { DisplayText = totalPagesCount.ToString(), PageNumber = totalPagesCount, IsActive = (currentPageNumber == totalPagesCount) });

            return items;
        }

        private void SalesHistoryPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                currentPage--;
                // The filter is rerun with the stored search and payment values, so an edit made
                // since the last load takes effect here, on whatever page number results.
                var filteredData = SalesHistoryFilterHelper.Filter(
                    allReportData, 
                    currentSearch, 
                    currentPaymentMethod).ToList();
                UpdatePagedReportData(filteredData);
            }
        }

        private void SalesHistoryNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                var filteredData = SalesHistoryFilterHelper.Filter(
                    allReportData, 
                    currentSearch, 
                    currentPaymentMethod).ToList();
                UpdatePagedReportData(filteredData);
            }
        }

        private void SalesHistoryPageNumber_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the button's Tag holds an int page number; any other Tag is ignored.
            if (sender is Button button && button.Tag is int pageNumber)
            {
                currentPage = pageNumber;
                var filteredData = SalesHistoryFilterHelper.Filter(
                    allReportData, 
                    currentSearch, 
                    currentPaymentMethod).ToList();
                UpdatePagedReportData(filteredData);
            }
        }

        #endregion

        #region Buttons Click Event
        
        
        private void SalesHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reads the grid's selection rather than the row under the pointer, and does nothing
            // when nothing is selected.
            var selectedItem = SalesHistoryGrid.SelectedItem as SalesReportItem;
            if (selectedItem != null)
            {
                OpenInvoiceDetail(selectedItem);
            }
        }

        private void ViewInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the row's SalesReportItem; otherwise the click does
            // nothing.
            if (sender is Button button && button.Tag is SalesReportItem item)
            {
                OpenInvoiceDetail(item);
            }
        }
        
        private void ExportFilteredData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!dataLoaded)
                {
                    MessageBox.Show("No data loaded. Please click Apply Filters first.", "Export",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Exports every row that matches the current filters across all pages, not just
                // the page on screen.
                var filteredData = SalesHistoryFilterHelper.Filter(
                    allReportData,
                    currentSearch,
                    currentPaymentMethod).ToList();

                if (filteredData == null || filteredData.Count == 0)
                {
                    MessageBox.Show("No records to export for the current filters.", "Export",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"SalesHistory_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
                };

                if (dialog.ShowDialog() != true)
                    return;

                using (var writer = new System.IO.StreamWriter(dialog.FileName))
                {
                    // Text columns are wrapped in quotes with inner quotes doubled, so commas in a
                    // customer name stay in one field; serial and amount are written bare.
                    writer.WriteLine("SerialNumber,InvoiceNumber,SaleDate,CustomerName,NetAmount,PaymentMethod");
                    foreach (var item in filteredData)
                    {
                        var line = $"{item.SerialNumber},\"{EscapeCsv(item.InvoiceNumber)}\",\"{item.SaleDate:yyyy-MM-dd}\",\"{EscapeCsv(item.CustomerName)}\",{item.NetAmount:F2},\"{EscapeCsv(item.PaymentMethod)}\"";
                        writer.WriteLine(line);
                    }
                }

                MessageBox.Show("Export completed successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Doubles each quote for use inside a quoted CSV field, e.g. Ali "Sr" becomes Ali ""Sr"";
        /// null becomes an empty string.
        /// </summary>
        private static string EscapeCsv(string input)
        {
            if (input == null) return string.Empty;
            return input.Replace("\"", "\"\"");
        }

        private void OpenInvoiceDetail(SalesReportItem selectedItem)
        {
            try
            {
                var invoiceService = new InvoiceService();
                Invoice? invoice = null;
                
                // Try to get invoice by invoice number first, then by sale id
                if (!string.IsNullOrEmpty(selectedItem.InvoiceNumber) && selectedItem.InvoiceNumber != "-")
                {
                    invoice = invoiceService.GetInvoiceByNumber(selectedItem.InvoiceNumber);
                }
                
                if (invoice == null && selectedItem.SaleId > 0)
                {
                    invoice = invoiceService.GetInvoiceBySaleId(selectedItem.SaleId);
                }
                
                if (invoice != null)
                {
                    var invoiceDetailWindow = new InvoiceDetailsWindow(invoice);
                    // ShowDialog blocks this page until the invoice window closes.
                    invoiceDetailWindow.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Invoice details not found for this sale.", "Not Found");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening invoice: " + ex.Message);
            }
        }

        #endregion
    }
}
