/*
 * Shows suppliers in a grid with live text search, an inline form that adds or updates a supplier,
 * a dialog for editing, navigation to a supplier's purchases, and confirmed deletion. Suppliers
 * are read through SupplierService into the observable suppliers collection, which backs the grid.
 * After every reload, SearchBox_TextChanged runs again so the current search still applies.
 * _editingSupplierId decides whether the form submit adds or updates.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Threading.Tasks;
using OBRENEX.Database;
using OBRENEX.Models;

namespace OBRENEX.Views
{
    public partial class SuppliersPage : Page
    {
        private SupplierService _supplierService;
        private ObservableCollection<Supplier> suppliers;
        /// <summary>
        /// Zero means the form adds a new supplier. A positive id makes AddSupplier_Click update
        /// that record instead, after which the field is reset to zero.
        /// </summary>
        private int _editingSupplierId = 0;
        
        public SuppliersPage()
        {
            InitializeComponent();
            _supplierService = new SupplierService();
            suppliers = new ObservableCollection<Supplier>();
            
            // While no search is active, the grid is bound to this same collection, so Clear and
            // Add calls appear in the grid directly.
            SuppliersGrid.ItemsSource = suppliers;
            // Not awaited: the constructor returns before the data arrives. Exceptions in the load
            // are caught inside LoadSuppliersAsync and shown in a message box.
            LoadSuppliersAsync();
        }
        
        private async Task LoadSuppliersAsync()
        {
            using (OBRENEX.Services.LoadingService.BeginScope("Loading Suppliers..."))
            {
                try
                {
                    // The service read runs on the thread pool. The await resumes on the UI
                    // thread, so the collection is changed on the thread that owns the grid.
                    var list = await Task.Run(() => _supplierService.GetAllSuppliers());
                    suppliers.Clear();
                    foreach (var supplier in list)
                    {
                        suppliers.Add(supplier);
                    }
                    // Reapplies whatever is in the search box to the fresh data. Passing null is
                    // fine because the handler never reads its event args.
                    SearchBox_TextChanged(SearchBox, null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading suppliers: " + ex.Message);
                }
            }
        }
        
        /// <summary>
        /// Synchronous reload used after add, edit and delete; it blocks the UI thread while the
        /// service reads. It has no try block, so a failure here reaches the caller, and only
        /// DeleteSupplier_Click catches it.
        /// </summary>
        private void LoadSuppliers()
        {
            using (OBRENEX.Services.LoadingService.BeginScope("Loading Suppliers..."))
            {
                suppliers.Clear();
                var list = _supplierService.GetAllSuppliers();
                foreach (var supplier in list)
                {
                    suppliers.Add(supplier);
                }
                SearchBox_TextChanged(SearchBox, null);
            }
        }
        
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // For example, "  ACME " becomes "acme" and matches a Name of "Acme Ltd". Phone is
            // compared without lowercasing.
            string searchText = SearchBox.Text.Trim().ToLower();
            if (string.IsNullOrEmpty(searchText))
            {
                // An empty search rebinds the live collection so later reloads show up in the grid
                // again.
                SuppliersGrid.ItemsSource = suppliers;
                return;
            }
            
            var filtered = suppliers.Where(s => 
                (s.Name != null && s.Name.ToLower().Contains(searchText)) ||
                (s.ContactPerson != null && s.ContactPerson.ToLower().Contains(searchText)) ||
                (s.Phone != null && s.Phone.Contains(searchText)) ||
                (s.City != null && s.City.ToLower().Contains(searchText))
            ).ToList();
            
            // A filtered list is a separate snapshot; each reload builds it again.
            SuppliersGrid.ItemsSource = filtered;
        }
        
        private void EditSupplier_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button?.Tag != null)
            {
                // Tag must hold an id convertible to int; Convert.ToInt32 throws if it is not
                // numeric.
                int supplierId = Convert.ToInt32(button.Tag);
                // Fetches the full list again from the service, not the local collection, so the
                // dialog gets the stored record.
                var supplier = _supplierService.GetAllSuppliers().FirstOrDefault(s => s.Id == supplierId);
                if (supplier != null)
                {
                    var editWindow = new EditSupplierWindow(supplier);
                    var result = editWindow.ShowDialog();
                    // ShowDialog returns a nullable bool; only true triggers a reload, so a
                    // cancelled or closed dialog changes nothing.
                    if (result == true)
                    {
                        LoadSuppliers();
                    }
                }
            }
        }
        
        private void AddSupplier_Click(object sender, RoutedEventArgs e)
        {
            // Only the name is required; the other fields may be saved as empty strings.
            if (string.IsNullOrWhiteSpace(SupplierNameBox.Text))
            {
                MessageBox.Show("Please enter supplier name", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            if (_editingSupplierId > 0)
            {
                // Sends a credit limit and payable of zero and IsActive true along with the form
                // fields, whatever the stored record held. The license box fills TaxNumber.
                var supplier = new Supplier
                {
                    Id = _editingSupplierId,
                    Name = SupplierNameBox.Text.Trim(),
                    ContactPerson = ContactPersonBox.Text.Trim(),
                    Phone = SupplierPhoneBox.Text.Trim(),
                    City = SupplierCityBox.Text.Trim(),
                    TaxNumber = LicenseNumberBox.Text.Trim(),
                    CreditLimit = 0,
                    CurrentPayable = 0,
                    IsActive = true
                };
                
                _supplierService.UpdateSupplier(supplier);
                MessageBox.Show("Supplier updated successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                // Returns the form to add mode for the next submit.
                _editingSupplierId = 0;
            }
            else
            {
                var supplier = new Supplier
                {
                    Name = SupplierNameBox.Text.Trim(),
                    ContactPerson = ContactPersonBox.Text.Trim(),
                    Phone = SupplierPhoneBox.Text.Trim(),
                    City = SupplierCityBox.Text.Trim(),
                    TaxNumber = LicenseNumberBox.Text.Trim(),
                    CreditLimit = 0,
                    CurrentPayable = 0,
                    IsActive = true
                };
                
                _supplierService.AddSupplier(supplier);
                MessageBox.Show("Supplier added successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            
            // Inputs are cleared before the reload, which also reapplies the search filter.
            SupplierNameBox.Clear();
            ContactPersonBox.Clear();
            SupplierPhoneBox.Clear();
            SupplierCityBox.Clear();
            LicenseNumberBox.Clear();
            LoadSuppliers();
        }
        
        private void ViewSupplier_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                // Here Tag is expected to be the Supplier object itself, whereas edit and delete
                // expect an id.
                var supplier = button.Tag as Supplier;
                if (supplier != null)
                {
                    var purchasesPage = new SupplierPurchasesPage(supplier.Name, supplier.Phone);
                    NavigationService.Navigate(purchasesPage);
                }
            }
        }
        private void DeleteSupplier_Click(object sender, RoutedEventArgs e)
        {
            // When demo mode blocks the action, the handler returns before any lookup or prompt.
            if (OBRENEX.Services.DemoMode.BlockEditOrDelete()) return;
            var button = sender as Button;
            if (button?.Tag != null)
            {
                int supplierId = Convert.ToInt32(button.Tag);
                // Looks the supplier up in the local collection; an id not loaded there returns
                // silently without a prompt.
                var supplier = suppliers.FirstOrDefault(s => s.Id == supplierId);
                if (supplier == null) return;

                if (MessageBox.Show($"Are you sure you want to delete supplier '{supplier.Name}'?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    try
                    {
                        // An exception from the delete or the reload that follows is shown in the
                        // error message box.
                        _supplierService.DeleteSupplier(supplierId);
                        MessageBox.Show("Supplier deleted successfully", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                        LoadSuppliers();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Could not delete supplier: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Rejects the whole input chunk if any character is not a digit. For example, "12a" sets
        /// Handled and nothing is inserted, while "123" passes through.
        /// </summary>
        private void NumericOnly_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            string input = e.Text;
            for (int i = 0; i < input.Length; i++)
            {
                char ch = input[i];
                if (!char.IsDigit(ch))
                {
                    e.Handled = true;
                    return;
                }
            }
        }
    }
}
