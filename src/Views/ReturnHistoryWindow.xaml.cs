/*
 * Shows sales returns from SalesReturnService in a grid, narrowed by a status button and a search
 * box, with totals over the rows currently shown. LoadHistory refills the full cache from the
 * service, ApplyFilter builds a new filtered collection for the grid, and UpdateSummary reads that
 * grid collection back. The chosen status is kept in a field so search edits and reloads reapply
 * it. Details for one return group are fetched again from the service on demand and shown in a
 * message box.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class ReturnHistoryWindow : Window
    {
        private readonly SalesReturnService returnService;
        /// <summary>
        /// Unfiltered cache of every return last loaded; the grid never binds to it directly, only
        /// to copies built by ApplyFilter.
        /// </summary>
        private readonly ObservableCollection<SalesReturn> allHistory = new ObservableCollection<SalesReturn>();
        /// <summary>
        /// Last status chosen; reused when the search text changes or the data is reloaded.
        /// </summary>
        private string currentStatusFilter = "All";

        public ReturnHistoryWindow(SalesReturnService service)
        {
            InitializeComponent();
            returnService = service;
            LoadHistory();
            // Subscribed after the first load, so the initial LoadHistory is not followed by an
            // extra filter pass from a text event.
            SearchHistoryBox.TextChanged += SearchHistoryBox_TextChanged;
        }

        private void LoadHistory()
        {
            try
            {
                // A service error leaves the cache cleared or partly filled and shows a message
                // instead of throwing.
                allHistory.Clear();
                foreach (var item in returnService.GetAllReturns())
                {
                    allHistory.Add(item);
                }

                ApplyFilter(currentStatusFilter);
                UpdateSummary();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading return history: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void UpdateSummary()
        {
            // Totals describe the filtered rows in the grid, not allHistory; if ItemsSource is
            // null they all show zero.
            var items = ReturnHistoryGrid.ItemsSource as ObservableCollection<SalesReturn> ?? new ObservableCollection<SalesReturn>();
            TotalReturnsText.Text = items.Count.ToString();
            // Only rows whose status is Approved, in any case, count here, while TotalRefundText
            // sums every shown row; e.g. refunds of 100 Approved and 40 Pending give Rs 100.00 and
            // Rs 140.00.
            ApprovedRefundsText.Text = $"Rs {items.Where(x => x.Status.Equals("Approved", StringComparison.OrdinalIgnoreCase)).Sum(x => x.RefundAmount):F2}";
            PendingCountText.Text = items.Count(x => x.Status.Equals("Pending", StringComparison.OrdinalIgnoreCase)).ToString();
            TotalRefundText.Text = $"Rs {items.Sum(x => x.RefundAmount):F2}";
            RecordCountText.Text = $"{items.Count} records";
        }

        private void ApplyFilter(string status)
        {
            currentStatusFilter = status;
            var filtered = allHistory.AsEnumerable();

            // Only the exact string "All" skips status filtering; any other value is matched
            // case-insensitively against Status.
            if (status != "All")
            {
                filtered = filtered.Where(x => x.Status.Equals(status, StringComparison.OrdinalIgnoreCase));
            }

            // A row passes the search if its invoice number or customer name contains the trimmed
            // text, ignoring case; null or empty fields never match.
            var searchTerm = SearchHistoryBox.Text?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(searchTerm))
            {
                filtered = filtered.Where(x =>
                    (!string.IsNullOrEmpty(x.InvoiceNumber) && x.InvoiceNumber.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (!string.IsNullOrEmpty(x.CustomerName) && x.CustomerName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // The lazy query is evaluated here into a new collection, so the grid and
            // UpdateSummary work from the same snapshot.
            var view = new ObservableCollection<SalesReturn>(filtered);
            ReturnHistoryGrid.ItemsSource = view;
            RecordCountText.Text = $"{view.Count} records";
            UpdateSummary();
        }

        private void SearchHistoryBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchHistoryPlaceholder.Visibility = string.IsNullOrEmpty(SearchHistoryBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            ApplyFilter(currentStatusFilter);
        }

        private void FilterAll_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("All");
        }

        private void FilterApproved_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("Approved");
        }

        private void FilterPending_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilter("Pending");
        }

        private void RefreshHistory_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box first fires TextChanged, which filters the old cache once;
            // LoadHistory then reapplies the current status with an empty search.
            SearchHistoryBox.Text = string.Empty;
            LoadHistory();
        }

        private void ExportHistory_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Export functionality is not implemented yet.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ViewDetails_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must hold the group id as a string; any other Tag does nothing.
            if (sender is Button button && button.Tag is string returnGroupId)
            {
                LoadReturnGroupDetails(returnGroupId);
            }
        }

        private void ReturnRow_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ReturnHistoryGrid.SelectedItem is SalesReturn item)
            {
                LoadReturnGroupDetails(item.ReturnGroupId);
            }
        }

        private void LoadReturnGroupDetails(string returnGroupId)
        {
            try
            {
                var details = returnService.GetReturnsByGroupId(returnGroupId);
                // A null or empty result shows an info message rather than an empty detail box.
                if (details == null || details.Count == 0)
                {
                    MessageBox.Show("Return details not found.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Unit price is the refund divided by the quantity, with the divisor floored at 1;
                // e.g. Rs 150 over 3 items shows Rs 50.00 each, and a quantity of 0 shows the
                // whole refund as the unit price.
                var itemLines = string.Join(Environment.NewLine, details.Select(r => $"{r.ProductName}: {r.QuantityReturned} × Rs {r.RefundAmount / Math.Max(1, r.QuantityReturned):F2} = Rs {r.RefundAmount:F2}"));
                // Invoice, customer and status come from the first row only, so differing values
                // in later rows of the group are not shown.
                MessageBox.Show($"Return Group: {returnGroupId}\n\nInvoice: {details.First().InvoiceNumber}\nCustomer: {details.First().CustomerName}\nStatus: {details.First().Status}\n\nItems:\n{itemLines}", "Return Details", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error showing return details: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
