/*
 * Shows a sales report for a date range in a paged grid, with text search over invoice number and
 * customer name and a way to open each sale's invoice. GenerateReport_Click loads sales on a
 * worker thread, maps each sale to a SalesReportItem, fills the summary totals and resets to page
 * one. The search handler narrows that list into filteredReportData. Every paging path goes
 * through UpdatePagedReportData, which slices the chosen list into reportData, the collection the
 * grid is bound to, and rebuilds the page-number strip from GetPaginationItems. A separate static
 * helper filters sales returns by search text and status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBRENEX.Views
{
    // Report data model
    public class SalesReportItem
    {
        /// <summary>
        /// Running position within the generated report, starting at 1. It stays with the row
        /// through search and paging, so filtered rows can show gaps in the numbering.
        /// </summary>
        public int SerialNumber { get; set; }
        public int SaleId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime SaleDate { get; set; }
        public string CustomerName { get; set; }
        public decimal NetAmount { get; set; }
        public string PaymentMethod { get; set; }
    }

    public partial class ReportsPage : Page
    {
        private OBRENEX.Database.SalesService salesService;
        /// <summary>
        /// Bound to ReportsGrid in the constructor. After paging it holds only the rows of the
        /// current page, not the whole report.
        /// </summary>
        private ObservableCollection<SalesReportItem> reportData;
        /// <summary>
        /// Every row of the last generated report. It is initialised here so the constructor's
        /// first paging call has a list to count.
        /// </summary>
        private List<SalesReportItem> allReportData = new List<SalesReportItem>();
        /// <summary>
        /// Rows matching the current search, or null when no search has run since the last report.
        /// The paging buttons pass it on so they stay inside the search results.
        /// </summary>
        private List<SalesReportItem> filteredReportData;

        // Pagination variables
        private int currentPage = 1;
        private int pageSize = 15; // Rows per page
        private int totalPages = 0;

        /// <summary>
        /// Binds the grid before any data exists and puts the last 30 days in the pickers without
        /// loading anything. The first paging call runs on the empty list, giving one page,
        /// "Showing 0 of 0" and both arrow buttons disabled.
        /// </summary>
        public ReportsPage()
        {
            InitializeComponent();
            salesService = new OBRENEX.Database.SalesService();
            reportData = new ObservableCollection<SalesReportItem>();
            ReportsGrid.ItemsSource = reportData;

            // Set default dates
            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            ToDatePicker.SelectedDate = DateTime.Today;

            UpdatePagedReportData();
        }

        /// <summary>
        /// Loads the sales for the picked range and rebuilds the whole report inside a loading
        /// scope, which the using block ends on both success and error. Missing picker values fall
        /// back to the same defaults the constructor sets.
        /// </summary>
        private async void GenerateReport_Click(object sender, RoutedEventArgs e)
        {
            using (OBRENEX.Services.LoadingService.BeginScope("Generating Report..."))
            {
                try
                {
                    DateTime fromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
                    DateTime toDate = (ToDatePicker.SelectedDate ?? DateTime.Today).AddDays(1); // Include entire end date

                    // Create local references for lambda capture
                    var ds = fromDate;
                    var dt = toDate;

                    // Get sales data from database
                    var sales = await Task.Run(() => salesService.GetSalesByDate(ds, dt, false));
                    
                    // Both lists are cleared before refilling, so a second run replaces the rows
                    // rather than appending to them.
                    reportData.Clear();
                    allReportData.Clear();
                    
                    int serialNumber = 1;
                    foreach (var sale in sales)
                    {
                        // Blank payment methods and customer names get display defaults. A null
                        // invoice number becomes "-", which OpenInvoiceDetail treats as having no
                        // number, so it skips the number lookup.
                        string paymentMethod = "Cash";
                        if (!string.IsNullOrWhiteSpace(sale.PaymentMethod))
                            paymentMethod = sale.PaymentMethod.Trim();

                        var reportItem = new SalesReportItem
                        {
                            SerialNumber = serialNumber++,
                            SaleId = sale.Id,
                            InvoiceNumber = sale.InvoiceNumber ?? "-",
                            SaleDate = sale.SaleDate,
                            CustomerName = string.IsNullOrWhiteSpace(sale.CustomerName) ? "Walk-in" : sale.CustomerName.Trim(),
                            NetAmount = sale.NetAmount,
                            PaymentMethod = paymentMethod
                        };
                        
                        reportData.Add(reportItem);
                        allReportData.Add(reportItem);
                    }

                    // Calculate summary
                    decimal totalSales = sales.Sum(s => s.NetAmount);
                    // Totals cover every loaded sale regardless of any later search. The count
                    // check avoids a decimal divide by zero, so an empty range shows an average of
                    // PKR 0.00.
                    decimal averageSale = sales.Count > 0 ? totalSales / sales.Count : 0;
                    
                    TotalSalesText.Text = $"PKR {totalSales:F2}";
                    TotalRecordsText.Text = sales.Count.ToString();
                    AverageSaleText.Text = $"PKR {averageSale:F2}";

                    // Get total profit from database
                    decimal totalProfit = await Task.Run(() => salesService.GetTotalProfitByDate(ds, dt));
                    // Profit comes from a separate query with the same bounds rather than from the
                    // loaded rows.
                    TotalProfitText.Text = $"PKR {totalProfit:F2}";

                    // Apply pagination to whole dataset
                    allReportData = reportData.ToList();
                    // Dropping the search result and returning to page one makes the next paging
                    // call show the first 15 rows of the full list.
                    filteredReportData = null;
                    currentPage = 1;
                    UpdatePagedReportData();

                    if (sales.Count > 0)
                        MessageBox.Show("Report generated successfully", "Success");
                    else
                        MessageBox.Show("No sales in this period");
                }
                catch (Exception ex)
                {
                    // Errors are shown as a message. The loading scope still closes because this
                    // catch sits inside the using block.
                    MessageBox.Show($"Error generating report: {ex.Message}", "Error");
                }
            }
        }

        /// <summary>
        /// Filters the full report by a lower-cased substring of the invoice number or customer
        /// name and restarts at page one. Before any report has rows it does nothing. An empty term
        /// keeps the full list in filteredReportData instead of null, and that list pages the same
        /// way.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only search, don't generate yet
            if (allReportData == null || allReportData.Count == 0)
                return;

            // ToLower uses the current culture, unlike the invariant lowering in
            // ReturnHistoryFilterHelper.
            string searchTerm = SearchBox.Text.Trim().ToLower();
            List<SalesReportItem> filteredData = string.IsNullOrEmpty(searchTerm)
                ? allReportData
                : allReportData
                    .Where(item => 
                        (item.InvoiceNumber != null && item.InvoiceNumber.ToLower().Contains(searchTerm)) ||
                        (item.CustomerName != null && item.CustomerName.ToLower().Contains(searchTerm))
                    )
                    .ToList();

            filteredReportData = filteredData;
            currentPage = 1;
            UpdatePagedReportData(filteredData);
        }

        /// <summary>
        /// Update the displayed report data with pagination
        /// </summary>
        private void UpdatePagedReportData(List<SalesReportItem> filteredData = null)
        {
            // The page count is the ceiling of count / pageSize, with a floor of 1. For example,
            // 32 rows give 3 pages, page 3 starts at index 30, and the label reads "Showing 31 to
            // 32 of 32". An empty list still gives one page.
            var dataSource = filteredData ?? allReportData;
            
            // Calculate pagination
            totalPages = Math.Max(1, (int)Math.Ceiling((double)dataSource.Count / pageSize));
            // Keeps the page in range when the list shrinks, for example when a search leaves
            // fewer pages than the one being viewed.
            if (currentPage > totalPages) currentPage = totalPages;

            int startIndex = (currentPage - 1) * pageSize;
            var pageData = dataSource
                .Skip(startIndex)
                .Take(pageSize)
                .ToList();

            // Update collection
            reportData.Clear();
            foreach (var item in pageData)
            {
                reportData.Add(item);
            }

            // Update pagination UI
            ReportsCountText.Text = dataSource.Count == 0 
                ? "Showing 0 of 0" 
                : $"Showing {startIndex + 1} to {startIndex + pageData.Count} of {dataSource.Count}";

            // Each arrow is enabled only when a neighbouring page exists, so a single page
            // disables both.
            ReportsPrevPageBtn.IsEnabled = currentPage > 1;
            ReportsNextPageBtn.IsEnabled = currentPage < totalPages;

            // Update page numbers
            if (ReportsPageNumbersControl != null)
            {
                var pageNumbers = GetPaginationItems(totalPages, currentPage);
                ReportsPageNumbersControl.ItemsSource = pageNumbers;
            }
        }

        /// <summary>
        /// Build pagination pages with ellipsis
        /// </summary>
        private List<PaginationItem> GetPaginationItems(int totalPages, int currentPage)
        {
            // Up to five pages are listed in full. Beyond that, the first and last pages are
            // always shown, with up to three neighbours and ellipsis items between them; ellipsis
            // items get no page number here.
            var items = new List<PaginationItem>();

            if (totalPages <= 5)
            {
                // Show all pages
                for (int i = 1; i <= totalPages; i++)
                {
                    items.Add(new PaginationItem 
                    { 
                        DisplayText = i.ToString(), 
                        PageNumber = i, 
                        IsActive = (i == currentPage) 
                    });
                }
            }
            else
            {
                // Always show first page
                items.Add(new PaginationItem { DisplayText = "1", PageNumber = 1, IsActive = (currentPage == 1) });

                // With 10 pages, current 2 gives 1 2 3 4 ... 10, current 5 gives 1 ... 4 5 6 ...
                // 10, and current 9 gives 1 ... 7 8 9 10.
                if (currentPage <= 3)
                {
                    // Near beginning: 1 2 3 4 ... last
                    for (int i = 2; i <= Math.Min(4, totalPages - 1); i++)
                    {
                        items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPage) });
                    }
                    if (totalPages > 5)
                        items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                }
                else if (currentPage >= totalPages - 2)
                {
                    // Near end: 1 ... last-3 last-2 last-1 last
                    items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                    // The lower bound of 2 keeps page 1 from being listed twice. With six pages
                    // and current page 5, this lists 3 to 5 after the ellipsis.
                    for (int i = Math.Max(2, totalPages - 3); i <= totalPages - 1; i++)
                    {
                        items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPage) });
                    }
                }
                else
                {
                    // Middle: 1 ... current-1 current current+1 ... last
                    items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                    // In this branch currentPage is between 4 and totalPages - 3. So current-1 is
                    // at least 3 and current+1 is at most totalPages - 2, and neither ever
                    // duplicates the first or last entry.
                    for (int i = currentPage - 1; i <= currentPage + 1; i++)
                    {
                        items.Add(new PaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = (i == currentPage) });
                    }
                    items.Add(new PaginationItem { DisplayText = "...", IsEllipsis = true });
                }
                
                // Always show last page
                items.Add(new PaginationItem { DisplayText = totalPages.ToString(), PageNumber = totalPages, IsActive = (currentPage == totalPages) });
            }

            return items;
        }

        private void ReportsPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Both arrows re-page whichever list is current: the search result when one exists,
            // otherwise the full report.
            if (currentPage > 1)
            {
                currentPage--;
                UpdatePagedReportData(filteredReportData);
            }
        }

        private void ReportsNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                UpdatePagedReportData(filteredReportData);
            }
        }

        private void ReportsPageNumber_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the button's Tag holds an int. A page above totalPages is pulled back
            // by the clamp in UpdatePagedReportData.
            if (sender is Button btn && btn.Tag is int pageNum)
            {
                currentPage = pageNum;
                UpdatePagedReportData(filteredReportData);
            }
        }

        private void ReportsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the selected row's invoice; with no selection nothing happens.
            var selectedItem = ReportsGrid.SelectedItem as SalesReportItem;
            if (selectedItem != null)
            {
                OpenInvoiceDetail(selectedItem);
            }
        }

        private void ViewInvoiceButton_Click(object sender, RoutedEventArgs e)
        {
            // The row button carries its SalesReportItem in Tag.
            if (sender is Button btn && btn.Tag is SalesReportItem item)
            {
                OpenInvoiceDetail(item);
            }
        }

        /// <summary>
        /// Looks the invoice up by number first, and by sale id only if that finds nothing. It then
        /// shows the invoice in a modal window that blocks until closed. No match, or any
        /// exception, ends in a message box.
        /// </summary>
        private void OpenInvoiceDetail(SalesReportItem selectedItem)
        {
            try
            {
                var invoiceService = new OBRENEX.Database.InvoiceService();
                OBRENEX.Models.Invoice invoice = null;

                // 1. Look up by Invoice Number first
                if (!string.IsNullOrEmpty(selectedItem.InvoiceNumber) && selectedItem.InvoiceNumber != "-")
                {
                    invoice = invoiceService.GetInvoiceByNumber(selectedItem.InvoiceNumber);
                }

                // 2. Fallback: Search by Sale ID if number lookup failed
                if (invoice == null && selectedItem.SaleId > 0)
                {
                    invoice = invoiceService.GetInvoiceBySaleId(selectedItem.SaleId);
                }

                if (invoice != null)
                {
                    InvoiceDetailsWindow window = new InvoiceDetailsWindow(invoice);
                    window.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Invoice details not found for this sale.", "Not Found");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening invoice: {ex.Message}");
            }
        }
    }

    // --- Returns History Implementation ---

    public static class ReturnHistoryFilterHelper
    {
        /// <summary>
        /// Returns a lazily evaluated sequence, so the filter runs only when the caller enumerates
        /// it. An item passes when the search is empty or matches its invoice number or customer
        /// name, and when the status is empty, "All" in any case, or equal to the item's status
        /// ignoring case. A null status counts as "All", and "pending" matches an item whose status
        /// is "Pending".
        /// </summary>
        public static System.Collections.Generic.IEnumerable<OBRENEX.Models.SalesReturn> Filter(System.Collections.Generic.IEnumerable<OBRENEX.Models.SalesReturn> items, string searchTerm, string status)
        {
            var normalizedSearch = (searchTerm ?? string.Empty).Trim().ToLowerInvariant();
            var normalizedStatus = (status ?? "All").Trim();

            return items.Where(item => 
                (string.IsNullOrEmpty(normalizedSearch) || 
                 (item.InvoiceNumber != null && item.InvoiceNumber.ToLowerInvariant().Contains(normalizedSearch)) || 
                 (item.CustomerName != null && item.CustomerName.ToLowerInvariant().Contains(normalizedSearch))) &&
                (string.IsNullOrEmpty(normalizedStatus) || normalizedStatus.Equals("All", StringComparison.OrdinalIgnoreCase) ||
                 (item.Status != null && item.Status.Equals(normalizedStatus, StringComparison.OrdinalIgnoreCase)))
            );
        }
    }
}
