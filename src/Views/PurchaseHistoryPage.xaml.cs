/*
 * Lists purchases in a date range as a filtered, paged grid with totals, CSV export and a details
 * window. LoadPurchasesAsync runs on each Loaded event and on Apply. It fetches up to 1000
 * purchases off the UI thread, keeps those inside the picked dates as report rows in
 * allReportData, then calls ApplyCurrentFilters and UpdateSummary. The search box and status list
 * only record their values, which take effect on the next load. Filtering fills
 * filteredReportData, from which UpdatePagedReportData copies one page of 15 into the bound
 * reportData; the pager moves through filteredReportData, and export writes all of it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Windows.Input;
using OBRENEX.Database;
using OBRENEX.Models;
using Microsoft.Win32;
using System.Threading.Tasks;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class PurchaseHistoryPage : Page
    {
        private readonly PurchaseService purchaseService;
        /// <summary>
        /// Every purchase inside the date range, rebuilt on each load; the summary totals read this
        /// list, so they ignore search and status.
        /// </summary>
        private List<PurchaseReportItem> allReportData = new List<PurchaseReportItem>();
        /// <summary>
        /// The rows that passed search and status, in load order; paging and CSV export both read
        /// this list, so they agree on what matches.
        /// </summary>
        private List<PurchaseReportItem> filteredReportData = new List<PurchaseReportItem>();
        /// <summary>
        /// Bound to the grid once in the constructor and afterwards only cleared and refilled, so
        /// it holds just the visible page.
        /// </summary>
        private readonly ObservableCollection<PurchaseReportItem> reportData;
        /// <summary>
        /// 1-based; UpdatePagedReportData clamps it to totalPages before slicing.
        /// </summary>
        private int currentPage = 1;
        private const int PageSize = 15;
        /// <summary>
        /// Never below 1, even with no rows, so the pager still shows a single page.
        /// </summary>
        private int totalPages = 1;
        private bool dataLoaded = false;

        /// <summary>
        /// Set by the text and selection handlers and read only when ApplyCurrentFilters runs.
        /// </summary>
        private string currentSearch = string.Empty;
        private string currentPaymentStatus = "All";

        public PurchaseHistoryPage()
        {
            InitializeComponent();

            purchaseService = new PurchaseService();

            reportData = new ObservableCollection<PurchaseReportItem>();
            PurchaseHistoryGrid.ItemsSource = reportData;

            // The status filter offers these four values; "Partial" is matched as a substring of
            // stored statuses.
            PaymentStatusFilterComboBox.ItemsSource = new string[] { "All", "Paid", "Pending", "Partial" };
            PaymentStatusFilterComboBox.SelectedIndex = 0;

            // Defaults to the last 30 days, including today.
            FromDatePicker.SelectedDate = DateTime.Today.AddDays(-30);
            ToDatePicker.SelectedDate = DateTime.Today;

            // Each Loaded event starts a fresh load, so returning to the page refetches the list
            // with the current pickers and filters.
            Loaded += async (s, e) => await LoadPurchasesAsync();
        }

        /// <summary>
        /// An event handler must be async void here; exceptions from the load are caught inside
        /// LoadPurchasesAsync.
        /// </summary>
        private async void ApplyFilters_Click(object sender, RoutedEventArgs e)
        {
            await LoadPurchasesAsync();
        }

        /// <summary>
        /// Only remembers the text; the grid changes on the next load, not while typing.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            currentSearch = SearchBox.Text ?? string.Empty;
        }

        private void PaymentStatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection falls back to "All", which turns the status filter off.
            currentPaymentStatus = PaymentStatusFilterComboBox.SelectedItem?.ToString() ?? "All";
        }

        private async Task LoadPurchasesAsync()
        {
            // The scope is disposed when the block ends, whether the load succeeds or throws.
            using (LoadingService.BeginScope("Loading Purchase History..."))
            {
                try
                {
                    // Cleared pickers fall back to the same defaults the constructor sets.
                    var fromDate = FromDatePicker.SelectedDate ?? DateTime.Today.AddDays(-30);
                    // Adding a day makes the end date inclusive: To = 5 March gives toDate 6
                    // March, so purchases made at any time on 5 March pass the check below.
                    var toDate = (ToDatePicker.SelectedDate ?? DateTime.Today).AddDays(1);

                    // Only the first 1000 purchases the service returns for page 1 are considered.
                    // The fetch runs on a pool thread, and the rest of the method resumes on the
                    // UI thread, where the bound collections may be changed.
                    var purchases = await Task.Run(() => 
                        purchaseService.GetAllPurchases(1, 1000));

                    // Both lists are emptied before refilling, so a second load does not duplicate
                    // rows.
                    reportData.Clear();
                    allReportData.Clear();

                    // Serial numbers follow the date-range order before search and status
                    // filtering, so filtered rows keep their numbers with gaps between them.
                    int sn = 1;
                    foreach (var purchase in purchases)
                    {
                        // Comparison is by calendar date on both sides; toDate already has a day
                        // added, so it is excluded.
                        if (purchase.PurchaseDate.Date >= fromDate.Date && purchase.PurchaseDate.Date < toDate.Date)
                        {
                            var item = new PurchaseReportItem
                            {
                                SerialNumber = sn++,
                                PurchaseId = purchase.Id,
                                PurchaseDate = purchase.PurchaseDate,
                                Supplier = purchase.Supplier,
                                SupplierPhone = purchase.SupplierPhone,
                                TotalAmount = purchase.TotalAmount,
                                PaymentStatus = purchase.PaymentStatus,
                                DueDate = purchase.DueDate,
                                Notes = purchase.Notes
                            };

                            // reportData briefly holds every row in range until
                            // ApplyCurrentFilters replaces it with the first page.
                            reportData.Add(item);
                            allReportData.Add(item);
                        }
                    }

                    dataLoaded = true;
                    // Must follow the rebuild of allReportData; it also resets paging to page 1.
                    ApplyCurrentFilters();
                    UpdateSummary();
                }
                catch (Exception ex)
                {
                    // On failure the summary is not updated, and the lists may already have been
                    // cleared.
                    MessageBox.Show(
                        "Error loading purchase history: " + ex.Message,
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
            }
        }

        private void LoadPurchases()
        {
            _ = LoadPurchasesAsync();
        }

        private void ApplyCurrentFilters()
        {
            // Search is a case-insensitive substring test on supplier or phone: "med" matches a
            // supplier "City Medicals". A null field yields a null comparison, which counts as no
            // match.
            var filteredItems = allReportData.Where(item =>
            {
                if (!string.IsNullOrEmpty(currentSearch) &&
                    !(item.Supplier?.IndexOf(currentSearch, StringComparison.OrdinalIgnoreCase) >= 0 ||
                      item.SupplierPhone?.IndexOf(currentSearch, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return false;
                }

                // "Paid" matches exactly; the others by substring, so "Partial" matches
                // "PartiallyPaid".
                if (currentPaymentStatus != "All")
                {
                    if (currentPaymentStatus == "Paid" && string.Equals(item.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (currentPaymentStatus == "Pending" && item.PaymentStatus?.Contains("Pending", StringComparison.OrdinalIgnoreCase) == true)
                        return true;
                    return currentPaymentStatus == "Partial" && item.PaymentStatus?.Contains("Partial", StringComparison.OrdinalIgnoreCase) == true;
                }

                return true;
            }).ToList();

            // Every filter run starts again at page 1.
            currentPage = 1;
            filteredReportData = filteredItems;
            UpdatePagedReportData(filteredItems);
        }

        /// <summary>
        /// Slices one page of source into reportData and refreshes the count text, the Prev/Next
        /// state and the page buttons.
        /// </summary>
        private void UpdatePagedReportData(List<PurchaseReportItem> source)
        {
            // Example: 31 rows give Ceiling(31 / 15.0) = 3 pages; 0 rows still give 1.
            totalPages = Math.Max(1, (int)Math.Ceiling((double)source.Count / PageSize));
            // Clamping keeps a page number left from a longer list from slicing past the end.
            if (currentPage > totalPages) currentPage = totalPages;

            var skip = (currentPage - 1) * PageSize;
            var pageItems = source.Skip(skip).Take(PageSize).ToList();

            reportData.Clear();
            foreach (var item in pageItems)
            {
                reportData.Add(item);
            }

            // On page 3 of 31 rows, skip is 30 and one row is taken, so the text reads "Showing 31
            // to 31 of 31".
            PurchaseHistoryCountText.Text = source.Count == 0 ? "Showing 0 of 0" : $"Showing {skip + 1} to {skip + pageItems.Count} of {source.Count}";
            PurchaseHistoryPrevPageBtn.IsEnabled = currentPage > 1;
            PurchaseHistoryNextPageBtn.IsEnabled = currentPage < totalPages;
            // The page buttons are rebuilt on every call, so the active page and the ellipses move
            // with currentPage.
            PurchaseHistoryPageNumbersControl.ItemsSource = GetPaginationItems(totalPages, currentPage);
        }

        private void UpdateSummary()
        {
            // Totals cover every row in the date range, not only the filtered or visible ones.
            int totalCount = allReportData.Count;
            decimal totalAmount = allReportData.Sum(x => x.TotalAmount);
            // Only "Paid" counts as paid; "PartiallyPaid" counts as pending.
            decimal paidAmount = allReportData.Where(x => string.Equals(x.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase)).Sum(x => x.TotalAmount);
            // Any status containing "Pending" or "Partial" counts here; a blank or other status
            // adds to the total but to neither paid nor pending.
            decimal pendingAmount = allReportData.Where(x => !string.IsNullOrWhiteSpace(x.PaymentStatus) && (x.PaymentStatus.IndexOf("Pending", StringComparison.OrdinalIgnoreCase) >= 0 || 
                x.PaymentStatus.IndexOf("Partial", StringComparison.OrdinalIgnoreCase) >= 0)).Sum(x => x.TotalAmount);

            TotalPurchasesText.Text = totalCount.ToString();
            TotalAmountText.Text = $"Rs. {totalAmount:F2}";
            PaidAmountText.Text = $"Rs. {paidAmount:F2}";
            PendingAmountText.Text = $"Rs. {pendingAmount:F2}";
        }

        /// <summary>
        /// Builds the page-button list. With five or fewer pages it lists every page; otherwise it
        /// shows the first and last page around a window of up to three pages, with ellipsis
        /// entries for the skipped ranges.
        /// </summary>
        private List<PaginationItem> GetPaginationItems(int totalPagesCount, int currentPageNumber)
        {
            var items = new List<PaginationItem>();
            if (totalPagesCount <= 5)
            {
                for (int i = 1; i <= totalPagesCount; i++)
                {
                    items.Add(new PaginationItem
                    {
                        DisplayText = i.ToString(),
                        PageNumber = i,
                        IsActive = i == currentPageNumber
                    });
                }
                return items;
            }

            items.Add(new PaginationItem
            {
                DisplayText = "1",
                PageNumber = 1,
                IsActive = currentPageNumber == 1
            });

            // Near the start: 10 pages on page 2 gives 1 2 3 4 … 10.
            if (currentPageNumber <= 3)
            {
                for (int i = 2; i <= Math.Min(4, totalPagesCount - 1); i++)
                {
                    items.Add(new PaginationItem
                    {
                        DisplayText = i.ToString(),
                        PageNumber = i,
                        IsActive = i == currentPageNumber
                    });
                }
                if (totalPagesCount > 5)
                {
                    // Ellipsis entries are given no PageNumber.
                    items.Add(new PaginationItem
                    {
                        DisplayText = "...",
                        IsEllipsis = true
                    });
                }
            }
            else if (currentPageNumber >= totalPagesCount - 2)
            {
                // Near the end: 10 pages on page 9 gives 1 … 7 8 9 10.
                items.Add(new PaginationItem
                {
                    DisplayText = "...",
                    IsEllipsis = true
                });
                for (int i = Math.Max(2, totalPagesCount - 3); i <= totalPagesCount - 1; i++)
                {
                    items.Add(new PaginationItem
                    {
                        DisplayText = i.ToString(),
                        PageNumber = i,
                        IsActive = i == currentPageNumber
                    });
                }
            }
            else
            {
                // In the middle: 10 pages on page 5 gives 1 … 4 5 6 … 10.
                items.Add(new PaginationItem
                {
                    DisplayText = "...",
                    IsEllipsis = true
                });
                for (int i = currentPageNumber - 1; i <= currentPageNumber + 1; i++)
                {
                    items.Add(new PaginationItem
                    {
                        DisplayText = i.ToString(),
                        PageNumber = i,
                        IsActive = i == currentPageNumber
                    });
                }
                items.Add(new PaginationItem
                {
                    DisplayText = "...",
                    IsEllipsis = true
                });
            }

            // The last page is appended in every branch past the five-page case.
            items.Add(new PaginationItem
            {
                DisplayText = totalPagesCount.ToString(),
                PageNumber = totalPagesCount,
                IsActive = currentPageNumber == totalPagesCount
            });

            return items;
        }

        private void PurchaseHistoryPrevPage_Click(object sender, RoutedEventArgs e)
        {
            // The guards keep currentPage within 1 to totalPages; paging reuses filteredReportData
            // without reloading.
            if (currentPage <= 1) return;
            currentPage--;
            UpdatePagedReportData(filteredReportData);
        }

        private void PurchaseHistoryNextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage >= totalPages) return;
            currentPage++;
            UpdatePagedReportData(filteredReportData);
        }

        private void PurchaseHistoryPageNumber_Click(object sender, RoutedEventArgs e)
        {
            // The page number arrives in the button's Tag; a click whose Tag is not an int is
            // ignored.
            if (sender is Button btn && btn.Tag is int pageNumber)
            {
                currentPage = pageNumber;
                UpdatePagedReportData(filteredReportData);
            }
        }

        private void PurchaseHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // When no row is selected, nothing opens.
            var row = PurchaseHistoryGrid.SelectedItem as PurchaseReportItem;
            if (row == null) return;

            OpenPurchaseDetails(row);
        }

        private void ViewDetailsButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            // The row comes from the button's Tag, then its DataContext, then the grid selection,
            // whichever first holds a PurchaseReportItem.
            var row = button.Tag as PurchaseReportItem ?? button.DataContext as PurchaseReportItem;
            if (row == null)
            {
                row = PurchaseHistoryGrid.SelectedItem as PurchaseReportItem;
            }

            if (row == null) return;

            OpenPurchaseDetails(row);
        }

        private void OpenPurchaseDetails(PurchaseReportItem item)
        {
            try
            {
                // The purchase is fetched again by Id because report rows carry no items; the
                // details window refetches it once more when loading.
                var purchase = purchaseService.GetPurchaseById(item.PurchaseId);
                if (purchase != null)
                {
                    var detailsWindow = new PurchaseDetailsWindow(purchase);
                    // ShowDialog blocks until the window is closed.
                    detailsWindow.ShowDialog();
                }
                else
                {
                    MessageBox.Show("Purchase details could not be loaded.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Unable to load purchase details: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportFilteredData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every row that matches the filters is exported, not just the current page.
                if (filteredReportData.Count == 0)
                {
                    MessageBox.Show("No records available to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The default name carries a yyyyMMdd_HHmmss timestamp, so repeated exports get
                // distinct names.
                var dialog = new SaveFileDialog
                {
                    FileName = $"PurchaseHistory_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
                };

                if (dialog.ShowDialog() != true) return;

                // StreamWriter replaces any existing file of that name and is flushed and closed
                // when the using block ends.
                using (var writer = new StreamWriter(dialog.FileName))
                {
                    // Eight columns: Id and TotalAmount are written bare, and every text and date
                    // field is wrapped in double quotes.
                    writer.WriteLine("Id,PurchaseDate,Supplier,SupplierPhone,TotalAmount,PaymentStatus,DueDate,Notes");
                    foreach (var item in filteredReportData)
                    {
                        writer.WriteLine(
                            $"{item.PurchaseId}," +
                            $"\"{item.PurchaseDate:yyyy-MM-dd HH:mm:ss}\"," +
                            $"\"{EscapeCsv(item.Supplier)}\"," +
                            $"\"{EscapeCsv(item.SupplierPhone)}\"," +
                            $"{item.TotalAmount:F2}," +
                            $"\"{EscapeCsv(item.PaymentStatus)}\"," +
                            $"\"{item.DueDate:yyyy-MM-dd}\"," +
                            $"\"{EscapeCsv(item.Notes)}\"");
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
        /// Doubles every quote so the value can sit inside the quotes the caller adds: A"B becomes
        /// A""B and is written as "A""B". Null or empty input gives nothing, so the field is
        /// written as two quote characters.
        /// </summary>
        private string EscapeCsv(string? input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return input.Replace("\"", "\"\"");
        }
    }

    /// <summary>
    /// A flat row for the grid and the CSV export, copied from a Purchase without its items;
    /// SerialNumber is the row's position in the date-range list.
    /// </summary>
    public class PurchaseReportItem
    {
        public int SerialNumber { get; set; }
        public int PurchaseId { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string Supplier { get; set; }
        public string SupplierPhone { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentStatus { get; set; }
        public DateTime DueDate { get; set; }
        public string Notes { get; set; }
    }
}
