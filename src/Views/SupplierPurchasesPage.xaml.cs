/*
 * Shows one supplier's purchases with payment-status and date-range filters plus summary totals.
 * The constructor stores the supplier name, fills the header and loads that supplier's purchases
 * once into a cached list under a loading scope. ApplyFilters rebuilds the grid, the count and the
 * amount totals from that cache on every filter change, so filtering never queries the service
 * again. Row buttons fetch a purchase again by id before opening its details dialog, while a
 * double-click opens the grid's own item directly.
 */
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBRENEX.Views
{
    public partial class SupplierPurchasesPage : Page
    {
        private PurchaseService _purchaseService;
        private string _supplierName;
        /// <summary>
        /// Unfiltered list for the supplier; every filter pass starts from it, so clearing filters
        /// restores rows without reloading.
        /// </summary>
        private List<Purchase> _allPurchases = new List<Purchase>();

        public SupplierPurchasesPage(string supplierName, string supplierPhone = "")
        {
            InitializeComponent();
            _purchaseService = new PurchaseService();
            _supplierName = supplierName;
            SupplierNameText.Text = supplierName;
            SupplierPhoneText.Text = supplierPhone;
            // Must come after _supplierName is assigned, because the service query uses it.
            LoadSupplierPurchases();
        }

        private void LoadSupplierPurchases()
        {
            using (LoadingService.BeginScope("Loading Supplier Purchases..."))
            {
                try
                {
                    // A null result becomes an empty list, so ApplyFilters shows zero rows and
                    // zero totals.
                    _allPurchases = _purchaseService.GetPurchasesBySupplier(_supplierName) ?? new List<Purchase>();
                    ApplyFilters();
                }
                catch (Exception ex)
                {
                    // On failure the cached list keeps its previous contents, which is empty on
                    // first load, and the grid is not refreshed.
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ApplyFilters()
        {
            try
            {
                if (_allPurchases == null)
                {
                    _allPurchases = new List<Purchase>();
                }

                // The query is deferred: each Where below narrows it, nothing runs until ToList,
                // and the filters therefore combine with AND.
                var filtered = _allPurchases.AsEnumerable();

            // Payment filter
            var paymentTag = (PaymentFilterBox?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
                // The selected item's Tag picks the filter. No selection or no tag counts as All,
                // and any other tag leaves payments unfiltered. Status matching ignores case.
                if (paymentTag == "Paid")
                    filtered = filtered.Where(p => string.Equals(p.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase));
                else if (paymentTag == "Pending")
                    filtered = filtered.Where(p => string.Equals(p.PaymentStatus, "Pending", StringComparison.OrdinalIgnoreCase));
                else if (paymentTag == "PartiallyPaid")
                    filtered = filtered.Where(p => string.Equals(p.PaymentStatus, "PartiallyPaid", StringComparison.OrdinalIgnoreCase));

                // Date from
                if (FromDatePicker?.SelectedDate.HasValue == true)
                {
                    // Both bounds compare dates with the time dropped, so they are inclusive: From
                    // and To set to the same day keep every purchase made at any time on that day.
                    var from = FromDatePicker.SelectedDate.Value.Date;
                    filtered = filtered.Where(p => p.PurchaseDate.Date >= from);
                }
                // Date to
                if (ToDatePicker?.SelectedDate.HasValue == true)
                {
                    var to = ToDatePicker.SelectedDate.Value.Date;
                    filtered = filtered.Where(p => p.PurchaseDate.Date <= to);
                }

            // The rows are materialised once, so the grid, the count and the three sums all
            // reflect the same rows.
            var result = filtered.ToList();
            // A control may still be null if a filter event fires while the XAML is loading; each
            // update is skipped in that case.
            if (PurchasesGrid != null)
            {
                PurchasesGrid.ItemsSource = result;
            }

            // Update stats
            if (TotalPurchasesText != null)
            {
                TotalPurchasesText.Text = result.Count.ToString();
            }
            
            decimal totalAmount = result.Any() ? result.Sum(x => x.TotalAmount) : 0m;
            decimal totalPaid = result.Where(x => string.Equals(x.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase)).Sum(x => x.TotalAmount);
            // Pending counts every status other than Paid in full, including PartiallyPaid. For
            // rows of 100 Paid, 50 PartiallyPaid and 30 Pending, the total is 180, paid is 100 and
            // pending is 80, so paid plus pending always equals the total.
            decimal totalPending = result.Where(x => !string.Equals(x.PaymentStatus, "Paid", StringComparison.OrdinalIgnoreCase)).Sum(x => x.TotalAmount);
            
            if (TotalAmountText != null)
            {
                // F2 fixes two decimal places, so 1234.5 shows as Rs. 1234.50.
                TotalAmountText.Text = "Rs. " + totalAmount.ToString("F2");
            }
            if (PaidAmountText != null)
            {
                PaidAmountText.Text = "Rs. " + totalPaid.ToString("F2");
            }
            if (PendingAmountText != null)
            {
                PendingAmountText.Text = "Rs. " + totalPending.ToString("F2");
            }
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including the stack trace, rather than only the
                // message.
                MessageBox.Show($"Error filtering purchases:\n{ex}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PaymentFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();
        private void DatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => ApplyFilters();

        private void ClearFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            // Resetting these controls may itself raise the filter events; the final ApplyFilters
            // call still guarantees one refresh.
            if (PaymentFilterBox != null)
                PaymentFilterBox.SelectedIndex = 0;
            if (FromDatePicker != null)
                FromDatePicker.SelectedDate = null;
            if (ToDatePicker != null)
                ToDatePicker.SelectedDate = null;
            ApplyFilters();
        }

        private void ViewPurchase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Tag holds the purchase id, and a button without a tag does nothing. A
                // non-numeric tag makes Convert.ToInt32 throw, and the catch reports it.
                if (sender is Button button && button.Tag != null)
                {
                    int purchaseId = Convert.ToInt32(button.Tag);
                    // The purchase is read again from the service rather than from the cache, so
                    // one removed since loading gives the not-found message.
                    var purchase = _purchaseService.GetPurchaseById(purchaseId);
                    if (purchase != null)
                    {
                        var window = new PurchaseDetailsWindow(purchase);
                        window.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show($"Purchase not found (Id: {purchaseId}).", "Info",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening purchase details:\n{ex}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PurchasesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Unlike the button path, this opens the cached object as loaded, with no refetch.
                // A double-click with no selected row does nothing.
                if (PurchasesGrid.SelectedItem is Purchase purchase)
                {
                    var window = new PurchaseDetailsWindow(purchase);
                    window.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening purchase details:\n{ex}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void GoBack_Click(object sender, RoutedEventArgs e)
        {
            // When there is no back entry, the click does nothing.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
