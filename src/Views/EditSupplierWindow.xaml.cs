/*
 * Edits an existing supplier in place. LoadData shows its fields, with null values shown as empty
 * text. Update requires only a name, trims every box and copies the values onto the same Supplier
 * before saving through SupplierService. A successful save closes the window with a true result. A
 * failed save shows the error and keeps the window open; Cancel closes with false.
 */
using System;
using System.Windows;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class EditSupplierWindow : Window
    {
        private readonly Supplier _supplier;
        private readonly SupplierService _supplierService;

        public EditSupplierWindow(Supplier supplier)
        {
            InitializeComponent();
            _supplier = supplier;
            _supplierService = new SupplierService();
            DemoMode.ProtectUpdateButton(UpdateButton);
            LoadData();
        }

        private void LoadData()
        {
            SupplierNameBox.Text = _supplier.Name ?? "";
            ContactPersonBox.Text = _supplier.ContactPerson ?? "";
            PhoneBox.Text = _supplier.Phone ?? "";
            CityBox.Text = _supplier.City ?? "";
            // The box named for a license number is read from and written back to TaxNumber.
            LicenseNumberBox.Text = _supplier.TaxNumber ?? "";
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SupplierNameBox.Text))
            {
                MessageBox.Show("Supplier name is required.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The values are assigned before the save is tried, so if UpdateSupplier throws, the
            // in-memory supplier still holds the edited values while the window stays open.
            _supplier.Name = SupplierNameBox.Text.Trim();
            _supplier.ContactPerson = ContactPersonBox.Text.Trim();
            _supplier.Phone = PhoneBox.Text.Trim();
            _supplier.City = CityBox.Text.Trim();
            _supplier.TaxNumber = LicenseNumberBox.Text.Trim();

            try
            {
                _supplierService.UpdateSupplier(_supplier);
                MessageBox.Show("Supplier updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The window stays open after this message, so the user can retry or cancel.
                MessageBox.Show($"Failed to update supplier: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling before any update leaves the supplier untouched, because fields are
            // copied only in Update_Click.
            DialogResult = false;
            Close();
        }
    }
}
