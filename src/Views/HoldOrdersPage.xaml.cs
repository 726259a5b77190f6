/*
 * Shows held (draft) sales, filters them in memory by invoice number or customer name, and opens a
 * chosen one in SalesPage. heldSales keeps the full list from SalesService.GetDraftSales. Search
 * swaps the ListBox's ItemsSource between that list and filtered copies, and Refresh reloads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class HoldOrdersPage : Page
    {
        /// <summary>
        /// This is the full unfiltered list. Filtering builds new lists and never changes this one.
        /// </summary>
        private List<Sale> heldSales = new();
        private SalesService salesService;

        public HoldOrdersPage()
        {
            InitializeComponent();
            salesService = new SalesService();
            LoadHoldInvoices();

            HoldSearchBox.GotFocus += HoldSearchBox_GotFocus;
            HoldSearchBox.LostFocus += HoldSearchBox_LostFocus;
        }

        private void LoadHoldInvoices()
        {
            // The loading scope is disposed when the block is left, including after an error has
            // been shown.
            using (LoadingService.BeginScope("Loading Held Orders..."))
            {
                try
                {
                    heldSales = salesService.GetDraftSales();
                    // After a refresh the full list is shown even if search text is present, and
                    // the filter is only applied again when the text changes.
                    HoldOrdersListBox.ItemsSource = heldSales;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Could not load hold invoices: {ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void RefreshHoldOrders_Click(object sender, RoutedEventArgs e)
        {
            LoadHoldInvoices();
        }

        private void HoldSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // For example "  INV-12 " becomes "inv-12". Both sides are lowered before Contains, so
            // the match ignores case.
            var term = HoldSearchBox.Text?.Trim().ToLower() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(term))
            {
                HoldOrdersListBox.ItemsSource = heldSales;
                return;
            }

            HoldOrdersListBox.ItemsSource = heldSales
                .Where(s =>
                    (!string.IsNullOrEmpty(s.InvoiceNumber) && s.InvoiceNumber.ToLower().Contains(term)) ||
                    (!string.IsNullOrEmpty(s.CustomerName) && s.CustomerName.ToLower().Contains(term)))
                .ToList();
        }

        private void OpenHoldOrder_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag holds a Sale open anything, and other senders are ignored.
            if (sender is Button button && button.Tag is Sale hold)
            {
                try
                {
                    // Only the Id is passed to SalesPage. When the page has no NavigationService,
                    // nothing happens.
                    NavigationService?.Navigate(new SalesPage(hold.Id));
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Unable to open hold order: {ex.Message}",
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void HoldSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        private void HoldSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
        }
    }
}
