/*
 * Shows a paged list of sales returns within a date range, with search and status filters, summary
 * totals, detail views and CSV export. The constructor binds the grid to reportData and starts
 * LoadReturnsAsync when the page loads. That method fetches every return, keeps those in the date
 * range, normalises them into allReportData and hands off to ApplyCurrentFilters. Each later
 * filter or page change runs the filter helper over allReportData and passes the result to
 * UpdatePagedReportData, which copies one page into reportData and refreshes the totals, counters
 * and page buttons. Search text and status choice are only stored when they change, so they take
 * effect on the next filter pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class ReturnHistoryPage : Page
    {
        /// <summary>
        /// Created once per page instance; it supplies both the full list used for loading and the
        /// per-group lookup used by the details fallback.
        /// </summary>
        private readonly SalesReturnService returnService;
        /// <summary>
        /// Bound once to the grid as its ItemsSource and readonly, so each page is shown by
        /// clearing and refilling this same collection; after a load it holds only the current
        /// page's rows.
        /// </summary>
        private readonly ObservableCollection<SalesReturn> reportData;
        /// <summary>
        /// Every return in the loaded date range after normalisation; filtering, paging and export
        /// all start from this list, never from the grid.
        /// </summary>
        private List<SalesReturn> allReportData = new();
        /// <summary>
        /// Rows per page; currentPage is 1-based, and totalPages is recomputed by
        /// UpdatePagedReportData, which also pulls currentPage down to totalPages when it runs past
        /// the end.
        /// </summary>
        private const int PageSize = 15;
        private int currentPage = 1;
        private int totalPages;
        /// <summary>
        /// Filter inputs captured by the change handlers and read on every filter pass, including
        /// paging and export.
        /// </summary>
        private string currentSearch = string.Empty;
        private string currentStatus = "All";
        /// <summary>
        /// Set only after a load succeeds; export refuses to run until then.
        /// </summary>
        private bool dataLoaded;

        public ReturnHistoryPage()
        {
            InitializeComponent();
            returnService = new SalesReturnService();
            reportData = new ObservableCollection<SalesReturn>();

            ReturnHistoryGrid.ItemsSource = reportData;

            // The first entry is the no-filter value that currentStatus starts with, so selecting
            // index 0 matches the field's initial state.
            StatusFilterComboBox.ItemsSource = new[] { "All", "Pending", "Approved" };
            StatusFilterComboBox.SelectedIndex = 0;

            // The default range is the last 30 days, the same fallback LoadReturnsAsync uses when
            // a picker is cleared.
            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            ToDatePicker.SelectedDate = DateTime.Today;

            // The first load waits for Loaded so the grid and pickers exist; it runs again each
            // time the page raises Loaded.
            this.Loaded += async (s, e) => await LoadReturnsAsync();
        }

        /// <summary>
        /// Reloads from the service rather than only refiltering, so changes to the date pickers
        /// take effect here.
        /// </summary>
        private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
        {
            await LoadReturnsAsync();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            currentSearch = SearchBox.Text ?? string.Empty;
        }

        private void StatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Falls back to All when nothing is selected.
            currentStatus = StatusFilterComboBox.SelectedItem?.ToString() ?? "All";
        }

        private void ApplyCurrentFilters()
        {
            if (allReportData == null)
            {
                allReportData = new List<SalesReturn>();
            }

            // Resets to page 1 because a new filter result may have fewer pages than the previous
            // position.
            var filtered = ReturnHistoryFilterHelper.Filter(allReportData, currentSearch, currentStatus).ToList();
            currentPage = 1;
            UpdatePagedReportData(filtered);
        }

        private async Task LoadReturnsAsync()
        {
            // The loading scope stays open across the await; a failure while fetching leaves the
            // previously shown rows in place and is reported in a message box.
            using (LoadingService.BeginScope("Loading Return History..."))
            {
                try
                {
                    DateTime fromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
                    // One day is added so returns timestamped during the selected end day still
                    // match. With a To date of the 10th, the bound becomes midnight of the 11th,
                    // and because the comparison is exclusive a return stamped exactly at that
                    // midnight is left out.
                    DateTime toDate = (ToDatePicker.SelectedDate ?? DateTime.Today).AddDays(1);

                    // The service call runs on a worker thread so the UI stays responsive; the
                    // date test then runs in memory after the await.
                    var filteredReturns = (await Task.Run(() => returnService.GetAllReturns()))
                        .Where(r => r.ReturnDate >= fromDate && r.ReturnDate < toDate)
                        .ToList();

                    // Both lists are cleared so a reload replaces the rows instead of appending to
                    // them.
                    reportData.Clear();
                    allReportData.Clear();

                    int serialNumber = 1;
                    foreach (var item in filteredReturns)
                    {
                        // Each row is a fresh copy with placeholders: a missing invoice number
                        // becomes "-", a blank customer becomes Walk-in and a missing status
                        // becomes Pending, and these are the values the status filter and pending
                        // count later see.
                        var row = new SalesReturn
                        {
                            Id = item.Id,
                            SaleId = item.SaleId,
                            InvoiceNumber = item.InvoiceNumber ?? "-",
                            CustomerName = string.IsNullOrWhiteSpace(item.CustomerName)
                                ? "Walk-in"
                                : item.CustomerName.Trim(),
                            RefundAmount = item.RefundAmount,
                            ReturnDate = item.ReturnDate,
                            Status = item.Status ?? "Pending",
                            ReturnGroupId = item.ReturnGroupId,
                            ProductName = item.ProductName,
                            QuantityReturned = item.QuantityReturned,
                            Reason = item.Reason,
                            Notes = item.Notes,
                            CreatedDate = item.CreatedDate,
                            user_id = item.user_id,
                            user_uuid = item.user_uuid,
                            ProductId = item.ProductId,
                            CustomerPhone = item.CustomerPhone,
                            OriginalUnitPrice = item.OriginalUnitPrice
                        };

                        // Serial numbers follow the fetch order of the whole date range, so a row
                        // keeps its number when filters or paging hide others; the 16th row shows
                        // 16 on page 2.
                        row.SerialNumber = serialNumber++;
                        reportData.Add(row);
                        allReportData.Add(row);
                    }

                    // At this point reportData holds every row in range, so this copy matches what
                    // the loop built; ApplyCurrentFilters then cuts reportData down to the first
                    // filtered page.
                    allReportData = reportData.ToList();
                    currentPage = 1;
                    dataLoaded = true;
                    ApplyCurrentFilters();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "Error loading return history: " + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void LoadReturns()
        {
            _ = LoadReturnsAsync();
        }

        private void UpdatePagedReportData(List<SalesReturn> filteredData = null)
        {
            // Called with no argument, it pages the unfiltered list.
            var data = filteredData ?? allReportData;
            // There is always at least one page: 0 rows give 1, and 31 rows give ceil(31 / 15) =
            // 3.
            totalPages = Math.Max(1, (int)Math.Ceiling(data.Count / (double)PageSize));

            // Keeps currentPage in range when the data shrinks or a page button asks for a page
            // past the end.
            if (currentPage > totalPages)
            {
                currentPage = totalPages;
            }

            // For page 3 this skips 30 and takes up to 15; with 31 rows that is a single row,
            // shown as Showing 31 to 31 of 31.
            int skip = (currentPage - 1) * PageSize;
            var pagedData = data.Skip(skip).Take(PageSize).ToList();

            reportData.Clear();
            foreach (var item in pagedData)
            {
                reportData.Add(item);
            }

            // Totals cover the whole filtered set rather than only the visible page, and the
            // pending count ignores case.
            int totalCount = data.Count;
            decimal totalRefund = data.Sum(r => r.RefundAmount);
            int pendingCount = data.Count(r => string.Equals(r.Status, "Pending", StringComparison.OrdinalIgnoreCase));

            TotalReturnsText.Text = totalCount.ToString();
            TotalRecordsText.Text = totalCount.ToString();
            PendingCountText.Text = pendingCount.ToString();
            TotalRefundText.Text = $"PKR {totalRefund:F2}";

            ReturnHistoryCountText.Text = data.Count == 0
                ? "Showing 0 of 0"
                : $"Showing {skip + 1} to {skip + pagedData.Count} of {data.Count}";

            // Buttons are disabled at either end, which matches the early returns in the page
            // handlers.
            ReturnHistoryPrevPageBtn.IsEnabled = currentPage > 1;
            ReturnHistoryNextPageBtn.IsEnabled = currentPage < totalPages;

            if (ReturnHistoryPageNumbersControl != null)
            {
                ReturnHistoryPageNumbersControl.ItemsSource = GetPaginationItems(totalPages, currentPage);
            }
        }

        /// <summary>
        /// Up to five pages are listed in full. Beyond that, page 1 and the last page are always
        /// shown, with the current page's neighbours in between and ellipsis markers for the gaps.
        /// </summary>
        private List<ReturnHistoryPaginationItem> GetPaginationItems(int totalPagesCount, int currentPageNumber)
        {
            var items = new List<ReturnHistoryPaginationItem>();

            if (totalPagesCount <= 5)
            {
                for (int i = 1; i <= totalPagesCount; i++)
                {
                    items.Add(new ReturnHistoryPaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = i == currentPageNumber });
                }
            }
            else
            {
                items.Add(new ReturnHistoryPaginationItem { DisplayText = "1", PageNumber = 1, IsActive = currentPageNumber == 1 });

                // Near the start: with 10 pages and page 2 current, the result is 1 2 3 4 ... 10.
                if (currentPageNumber <= 3)
                {
                    for (int i = 2; i <= Math.Min(4, totalPagesCount - 1); i++)
                    {
                        items.Add(new ReturnHistoryPaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = i == currentPageNumber });
                    }

                    if (totalPagesCount > 5)
                        items.Add(new ReturnHistoryPaginationItem { DisplayText = "...", IsEllipsis = true });
                }
                else if (currentPageNumber >= totalPagesCount - 2)
                {
                    // Near the end: with 10 pages and page 9 current, the loop starts at 7, giving
                    // 1 ... 7 8 9 10.
                    items.Add(new ReturnHistoryPaginationItem { DisplayText = "...", IsEllipsis = true });

                    for (int i = Math.Max(2, totalPagesCount - 3); i <= totalPagesCount - 1; i++)
                    {
                        items.Add(new ReturnHistoryPaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = i == currentPageNumber });
                    }
                }
                else
                {
                    // Middle: with 10 pages and page 5 current, this gives 1 ... 4 5 6 ... 10.
                    items.Add(new ReturnHistoryPaginationItem { DisplayText = "...", IsEllipsis = true });

                    for (int i = currentPageNumber - 1; i <= currentPageNumber + 1; i++)
                    {
                        items.Add(new ReturnHistoryPaginationItem { DisplayText = i.ToString(), PageNumber = i, IsActive = i == currentPageNumber });
                    }

                    items.Add(new ReturnHistoryPaginationItem { DisplayText = "...", IsEllipsis = true });
                }

                items.Add(new ReturnHistoryPaginationItem { DisplayText = totalPagesCount.ToString(), PageNumber = totalPagesCount, IsActive = currentPageNumber == totalPagesCount });
            }

            return items;
        }

        private void ReturnHistoryPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // Each page move reruns the filter so the stored search and status apply, then relies
            // on UpdatePagedReportData for bounds and display.
            if (currentPage <= 1) return;
            currentPage--;
            var filtered = ReturnHistoryFilterHelper.Filter(allReportData, currentSearch, currentStatus).ToList();
            UpdatePagedReportData(filtered);
        }

        private void ReturnHistoryNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage >= totalPages) return;
            currentPage++;
            var filtered = ReturnHistoryFilterHelper.Filter(allReportData, currentSearch, currentStatus).ToList();
            UpdatePagedReportData(filtered);
        }

        private void ReturnHistoryPageNumber_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold a boxed int page number; anything else is ignored.
            if (sender is Button button && button.Tag is int pageNumber)
            {
                currentPage = pageNumber;
                var filtered = ReturnHistoryFilterHelper.Filter(allReportData, currentSearch, currentStatus).ToList();
                UpdatePagedReportData(filtered);
            }
        }

        private void ReturnHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ReturnHistoryGrid.SelectedItem is SalesReturn selected)
            {
                ShowReturnDetails(selected);
            }
        }

        private void ViewReturnButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the double-click path, this uses the row carried in the button's Tag rather
            // than the grid selection.
            if (sender is Button button && button.Tag is SalesReturn selected)
            {
                ShowReturnDetails(selected);
            }
        }

        /// <summary>
        /// Prefers the full invoice window and falls back to a text summary of the return group.
        /// </summary>
        private void ShowReturnDetails(SalesReturn selected)
        {
            try
            {
                // Try to find invoice and show in a window
                var invoiceService = new OBRENEX.Database.InvoiceService();
                OBRENEX.Models.Invoice invoice = null;

                // Skips the "-" placeholder set during loading, since it names no invoice.
                if (!string.IsNullOrWhiteSpace(selected.InvoiceNumber) && selected.InvoiceNumber != "-")
                {
                    invoice = invoiceService.GetInvoiceByNumber(selected.InvoiceNumber);
                }

                // SaleId is tried only when the number lookup found nothing and the id is
                // positive.
                if (invoice == null && selected.SaleId > 0)
                {
                    invoice = invoiceService.GetInvoiceBySaleId(selected.SaleId);
                }

                if (invoice != null)
                {
                    var win = new InvoiceDetailsWindow(invoice);
                    win.ShowDialog();
                    return;
                }

                // Fallback: show return group details
                var returns = returnService.GetReturnsByGroupId(selected.ReturnGroupId);
                if (returns == null || returns.Count == 0)
                {
                    MessageBox.Show("Return details not found.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The unit price is derived from the refund: 300 refunded for 3 units shows
                // 100.00, and a quantity of 0 is divided as 1 so no division by zero occurs.
                var details = string.Join(Environment.NewLine,
                    returns.Select(r => $"{r.ProductName}: {r.QuantityReturned} × Rs {(r.RefundAmount / Math.Max(1, r.QuantityReturned)):F2} = Rs {r.RefundAmount:F2}"));

                MessageBox.Show(
                    $"Return Group: {selected.ReturnGroupId}\n\n" +
                    $"Invoice: {selected.InvoiceNumber}\n" +
                    $"Customer: {selected.CustomerName}\n" +
                    $"Status: {selected.Status}\n\n" +
                    $"Items:\n{details}",
                    "Return Details",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The whole exception text, including the stack trace, is shown here, while load
                // and export errors show only the message.
                MessageBox.Show($"Error showing return details:\n{ex}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Exports the whole filtered set across all pages, not just the visible page.
        /// </summary>
        private void ExportFilteredData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!dataLoaded)
                {
                    MessageBox.Show("No data loaded. Please click Apply Filters first.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var filtered = ReturnHistoryFilterHelper.Filter(allReportData, currentSearch, currentStatus).ToList();

                if (filtered == null || filtered.Count == 0)
                {
                    MessageBox.Show("No records to export for the current filters.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The default name carries a yyyyMMdd_HHmmss stamp of local time, so exports made
                // in different seconds get different names.
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"ReturnHistory_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
                };

                if (sfd.ShowDialog() != true) return;

                // The writer creates or overwrites the chosen file, and the using block closes it
                // before the success message is shown.
                using (var writer = new StreamWriter(sfd.FileName))
                {
                    // header
                    writer.WriteLine("SerialNumber,InvoiceNumber,ReturnDate,CustomerName,RefundAmount,Status");

                    foreach (var r in filtered)
                    {
                        // Text fields are wrapped in quotes with inner quotes doubled by
                        // EscapeCsv, so commas inside names stay in one column; the serial number
                        // and amount are written bare.
                        var line = string.Format("{0},\"{1}\",\"{2}\",\"{3}\",{4},\"{5}\"",
                            r.SerialNumber,
                            EscapeCsv(r.InvoiceNumber),
                            r.ReturnDate.ToString("yyyy-MM-dd"),
                            EscapeCsv(r.CustomerName),
                            r.RefundAmount.ToString("F2"),
                            EscapeCsv(r.Status));

                        writer.WriteLine(line);
                    }
                }

                MessageBox.Show("Export completed successfully.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Export failed: " + ex.Message, "Export", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Null becomes an empty field; doubling quotes yields valid CSV only because every caller
        /// wraps the result in quotes.
        /// </summary>
        private static string EscapeCsv(string input)
        {
            if (input == null) return string.Empty;
            return input.Replace("\"", "\"\"");
        }
    }

    /// <summary>
    /// One entry of the page-number strip; ellipsis entries leave PageNumber at 0 and IsActive
    /// false.
    /// </summary>
    public class ReturnHistoryPaginationItem
    {
        public string DisplayText { get; set; }
        public int PageNumber { get; set; }
        public bool IsActive { get; set; }
        public bool IsEllipsis { get; set; }
    }
}
