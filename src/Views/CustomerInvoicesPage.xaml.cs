/*
 * Shows the invoices of one customer, with their count and net total, and opens any of them in a
 * modal InvoiceDetailsWindow from a row button or a double-click. The constructor stores the
 * customer, writes the header, and loads the list once. Invoices are found by the customer's name
 * and phone, not by an id.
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
    public partial class CustomerInvoicesPage : Page
    {
        private InvoiceService _invoiceService;
        private Customer _customer;

        public CustomerInvoicesPage(Customer customer)
        {
            InitializeComponent();
            _invoiceService = new InvoiceService();
            _customer = customer;
            CustomerNameText.Text = customer.Name;
            CustomerPhoneText.Text = customer.PhoneNumber;
            LoadCustomerInvoices();
        }

        private void LoadCustomerInvoices()
        {
            using (LoadingService.BeginScope("Loading Customer Invoices..."))
            {
                try
                {
                    // A null name or phone is sent as an empty string, and a null result becomes
                    // an empty list, so the count and sum below show 0 and Rs. 0.00.
                    var invoices = _invoiceService.GetInvoicesByCustomer(_customer.Name ?? "", _customer.PhoneNumber ?? "") ?? new List<Invoice>();
                    InvoicesGrid.ItemsSource = invoices;
                    TotalInvoicesText.Text = invoices.Count.ToString();
                    // Example: net amounts 100.5 and 49.5 show Rs. 150.00, because F2 always keeps
                    // two decimals.
                    TotalAmountText.Text = "Rs. " + invoices.Sum(x => x.NetAmount).ToString("F2");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void OpenInvoice(Invoice invoice)
        {
            try
            {
                // ShowDialog blocks until the details window is closed.
                var window = new InvoiceDetailsWindow(invoice);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                // Unlike the load error, this message shows the whole exception, stack trace
                // included.
                MessageBox.Show($"Error opening invoice details:\n{ex}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ViewInvoice_Click(object sender, RoutedEventArgs e)
        {
            // The row button's Tag must hold its Invoice; any other sender or tag does nothing.
            if (sender is Button button && button.Tag is Invoice invoice)
            {
                OpenInvoice(invoice);
            }
        }

        private void InvoicesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (InvoicesGrid.SelectedItem is Invoice invoice)
            {
                OpenInvoice(invoice);
            }
        }

        private void GoBack_Click(object sender, RoutedEventArgs e)
        {
            // With no back history the click does nothing.
            if (NavigationService.CanGoBack)
            {
                NavigationService.GoBack();
            }
        }
    }
}
