/*
 * Shows purchases loaded through PurchaseService in a grid, with a supplier and date search,
 * payment-status filter buttons, summary totals, CSV export and a details dialog. allPurchases
 * holds the unfiltered result of the latest load or search. ApplyFilter builds a separate filtered
 * collection for the grid, and currentFilter remembers the chosen status so that each new search
 * applies it again. The summary figures are computed from allPurchases, while export writes
 * whatever the grid is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;

namespace OBRENEX.Views
{
    public partial class PurchaseHistoryWindow : Window
    {
        /// <summary>
        /// Set once in the constructor; every load and search goes through it.
        /// </summary>
        private PurchaseService purchaseService;
        /// <summary>
        /// Status filtering never removes items from this collection; it only builds a new one for
        /// the grid.
        /// </summary>
        private ObservableCollection<Purchase> allPurchases;
        /// <summary>
        /// Starts as "All" and is updated by each ApplyFilter call so that SearchPurchases_Click
        /// can apply it again.
        /// </summary>
        private string currentFilter = "All";

        public PurchaseHistoryWindow(PurchaseService service, string? supplierName = null)
        {
            InitializeComponent();
            
            purchaseService = service;
            allPurchases = new ObservableCollection<Purchase>();
            
            // Set default date range
            DateFromPicker.SelectedDate = DateTime.Now.AddMonths(-1);
            // The default range runs from one month back through tomorrow, so purchases made today
            // fall inside it.
            DateToPicker.SelectedDate = DateTime.Now.AddDays(1);
            
            // This unfiltered load runs first; when a supplier is given, its result is replaced by
            // the search once the window has loaded.
            LoadAllPurchases();
            
            // If supplier name provided, search by it
            if (!string.IsNullOrEmpty(supplierName))
            {
                SupplierSearchBox.Text = supplierName;
                // The search waits for Loaded and passes a null sender and null args, which the
                // handler allows because it reads only the controls.
                this.Loaded += (s, e) => SearchPurchases_Click(null, null);
            }
        }

        /// <summary>
        /// Loads page 1 with page size 1000, ignoring the date pickers and the status filter, then
        /// rebinds the grid and recomputes the summary; any exception is shown in a message box.
        /// </summary>
        private void LoadAllPurchases()
        {
            try
            {
                // Load all purchases
                var purchases = purchaseService.GetAllPurchases(pageNumber: 1, pageSize: 1000);
                
                // The collection is cleared and refilled rather than replaced, so the instance
                // that UpdateDataGrid binds stays the same.
                allPurchases.Clear();
                foreach (var purchase in purchases)
                {
                    allPurchases.Add(purchase);
                }
                
                UpdateDataGrid();
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Binds the grid directly to allPurchases, so every loaded row shows regardless of
        /// currentFilter.
        /// </summary>
        private void UpdateDataGrid()
        {
            PurchaseHistoryGrid.ItemsSource = allPurchases;
            RecordCountText.Text = $"Total Records: {allPurchases.Count}";
        }

        /// <summary>
        /// Paid sums only an exact "Paid" status, and pending sums both "Pending" and "Partial";
        /// any other status counts only toward the total. Example: Paid 100, Partial 40, Pending 60
        /// gives total 200, paid 100 and pending 100.
        /// </summary>
        private void UpdateSummary()
        {
            var total = allPurchases.Count;
            var totalAmount = allPurchases.Sum(x => x.TotalAmount);
            var paidAmount = allPurchases.Where(x => x.PaymentStatus == "Paid").Sum(x => x.TotalAmount);
            var pendingAmount = allPurchases.Where(x => x.PaymentStatus == "Pending" || x.PaymentStatus == "Partial").Sum(x => x.TotalAmount);
            
            TotalPurchasesText.Text = total.ToString();
            TotalAmountText.Text = $"Rs. {totalAmount:F2}";
            PaidAmountText.Text = $"Rs. {paidAmount:F2}";
            PendingAmountText.Text = $"Rs. {pendingAmount:F2}";
        }

        /// <summary>
        /// A supplier name uses GetPurchasesBySupplier, and an empty box uses page 1 of 1000. Both
        /// results are then date-filtered and refilled into allPurchases before the remembered
        /// status filter is applied.
        /// </summary>
        private void SearchPurchases_Click(object? sender, RoutedEventArgs? e)
        {
            try
            {
                var supplierName = SupplierSearchBox.Text.Trim();
                var dateFrom = DateFromPicker.SelectedDate ?? DateTime.Now.AddMonths(-1);
                // If a picker is cleared, the range falls back to one month ago through now, which
                // ends today rather than tomorrow.
                var dateTo = DateToPicker.SelectedDate ?? DateTime.Now;

                allPurchases.Clear();
                
                List<Purchase> allData;

                // Filter by supplier first (most important valid filter)
                if (!string.IsNullOrEmpty(supplierName))
                {
                    allData = purchaseService.GetPurchasesBySupplier(supplierName);
                }
                else
                {
                    // Load all purchases
                    allData = purchaseService.GetAllPurchases(pageNumber: 1, pageSize: 1000);
                }

                // Then apply date filter (Date part only)
                allData = allData
                    .Where(x => x.PurchaseDate.Date >= dateFrom.Date && x.PurchaseDate.Date <= dateTo.Date)
                    .ToList();

                // The date check above compares calendar days and includes both ends: with From
                // set to 1 March 18:00, a purchase at 1 March 09:00 is still kept.
                foreach (var p in allData)
                    allPurchases.Add(p);

                // Ensure we apply any remaining filter checks (like payment status)
                ApplyFilter(currentFilter);
                // The summary covers the whole searched set, not just the status subset shown in
                // the grid.
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so a status such as "Partially Paid"
        /// passes both the Paid and the Partial filter. Null or blank statuses are dropped by every
        /// filter except "All".
        /// </summary>
        private void ApplyFilter(string status)
        {
            currentFilter = status;
            
            // Use normalized comparison instead of exact string equality
            IEnumerable<Purchase> filtered = allPurchases.AsEnumerable();

            // "All" in any casing skips filtering entirely.
            if (!string.Equals(status, "All", StringComparison.OrdinalIgnoreCase))
            {
                // Compare DB values and status case-insensitively
                if (string.Equals(status, "Paid", StringComparison.OrdinalIgnoreCase))
                    filtered = filtered.Where(x => !string.IsNullOrWhiteSpace(x.PaymentStatus) && x.PaymentStatus.Contains("Paid", StringComparison.OrdinalIgnoreCase));
                else if (string.Equals(status, "Pending", StringComparison.OrdinalIgnoreCase))
                    filtered = filtered.Where(x => !string.IsNullOrWhiteSpace(x.PaymentStatus) && x.PaymentStatus.Contains("Pending", StringComparison.OrdinalIgnoreCase));
                else if (string.Equals(status, "Partial", StringComparison.OrdinalIgnoreCase))
                    filtered = filtered.Where(x => !string.IsNullOrWhiteSpace(x.PaymentStatus) && x.PaymentStatus.Contains("Partial", StringComparison.OrdinalIgnoreCase));
                else
                    filtered = filtered.Where(x => !string.IsNullOrWhiteSpace(x.PaymentStatus) && x.PaymentStatus.Contains(status, StringComparison.OrdinalIgnoreCase));
            }

            var filteredList = filtered.ToList();
            // A new collection goes to the grid so that allPurchases keeps the full set for later
            // filters and the summary.
            PurchaseHistoryGrid.ItemsSource = new ObservableCollection<Purchase>(filteredList);
            RecordCountText.Text = $"Total Records: {filteredList.Count}";
        }

        private void ExportFilteredData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Exports exactly what the grid shows. ItemsSource is set to an
                // ObservableCollection<Purchase> by both UpdateDataGrid and ApplyFilter, so the
                // cast succeeds; if it ever failed, records would be null and the "no records"
                // message would appear.
                var records = (PurchaseHistoryGrid.ItemsSource as IEnumerable<Purchase>)?.ToList();

                if (records == null || !records.Any())
                {
                    MessageBox.Show("No records available to export.", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"PurchaseHistory_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    DefaultExt = ".csv",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
                };

                // Cancelling the dialog returns without writing anything.
                if (sfd.ShowDialog() != true) return;

                // The file is created or overwritten, and disposing the writer at the end of the
                // block flushes it before the success message appears.
                using (var sw = new System.IO.StreamWriter(sfd.FileName))
                {
                    sw.WriteLine("Id,PurchaseDate,Supplier,SupplierPhone,TotalAmount,PaymentStatus,DueDate,Notes");

                    foreach (var p in records)
                    {
                        // Id and TotalAmount are written unquoted, and the text fields are wrapped
                        // in quotes with their inner quotes doubled, so a supplier A "B" Ltd is
                        // written as "A ""B"" Ltd".
                        var line = string.Format("{0},\"{1}\",\"{2}\",\"{3}\",{4},\"{5}\",\"{6}\",\"{7}\"",
                            p.Id,
                            p.PurchaseDate.ToString("yyyy-MM-dd HH:mm:ss"),
                            EscapeCsv(p.Supplier),
                            EscapeCsv(p.SupplierPhone),
                            p.TotalAmount.ToString("F2"),
                            EscapeCsv(p.PaymentStatus),
                            p.DueDate.ToString("yyyy-MM-dd"),
                            EscapeCsv(p.Notes));

                        sw.WriteLine(line);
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
        /// Only quotes are escaped; a null or empty value becomes an empty string, which the format
        /// then writes as "".
        /// </summary>
        private static string EscapeCsv(string? input)
        {
            if (string.IsNullOrEmpty(input)) return string.Empty;
            return input.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Each status button routes through ApplyFilter, which also records the choice for later
        /// searches.
        /// </summary>
        private void FilterAll_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("All");
        }

        private void FilterPaid_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("Paid");
        }

        private void FilterPending_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("Pending");
        }

        private void FilterPartial_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("Partial");
        }

        /// <summary>
        /// Intended for a button inside a grid row, whose DataContext is that row's Purchase; other
        /// senders and other data contexts are ignored.
        /// </summary>
        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button is null) return;

            // Support button used inside grid row
            var purchase = button?.DataContext as Purchase;
            if (purchase != null)
            {
                ShowPurchaseDetails(purchase);
            }
        }

        /// <summary>
        /// Opens the details modally, so this window waits until the details window closes.
        /// </summary>
        private void ShowPurchaseDetails(Purchase purchase)
        {
            var detailsWindow = new PurchaseDetailsWindow(purchase);
            detailsWindow.ShowDialog();
        }

        /// <summary>
        /// Uses the grid's selected item, so a double-click does nothing unless a Purchase is
        /// selected.
        /// </summary>
        private void PurchaseRow_DoubleClick(object? sender, System.Windows.Input.MouseButtonEventArgs? e)
        {
            if (sender is DataGrid grid)
            {
                if (grid.SelectedItem is Purchase purchase)
                {
                    ShowPurchaseDetails(purchase);
                }
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
