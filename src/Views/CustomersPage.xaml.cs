/*
 * Drives a WPF page that lists customers in a grid and lets the user add, search, edit, delete,
 * import and export them. Customers come from CustomerService into one ObservableCollection, and
 * most changes (save, import, edit dialog, delete) end with LoadCustomers, which refills that
 * collection and reapplies the search text. Searching swaps the grid's ItemsSource between that
 * collection and a filtered list copy. Template, import, export and delete handlers check DemoMode
 * first, and bulk CSV work is handed to BatchImportExportService. Double-clicks and the view
 * button all reach the invoices page through NavigateToCustomerInvoices.
 */
using OBRENEX.Models;
using OBRENEX.Services;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Threading.Tasks;

namespace OBRENEX.Views
{
    public partial class CustomersPage : Page
    {
        private CustomerService customerService;
        private BatchImportExportService importExportService;
        private ObservableCollection<Customer> customers;
        /// <summary>
        /// Customer whose values the save form writes back through UpdateCustomer when non-null;
        /// when null, saving creates a new customer instead. ResetToAddMode sets it back to null
        /// after every successful save.
        /// </summary>
        private Customer editingCustomer;
        /// <summary>
        /// The next three fields hold the expander header, button content and button style as
        /// loaded from XAML, so ResetToAddMode can restore the form's add-mode look.
        /// </summary>
        private object originalExpanderHeader;
        private object originalSaveButtonContent;
        private Style originalSaveButtonStyle;

        public CustomersPage()
        {
            InitializeComponent();

            // Captured right after InitializeComponent, before any code changes these controls, so
            // the saved values are the markup defaults.
            originalExpanderHeader = CustomerExpander.Header;
            originalSaveButtonContent = SaveCustomerBtn.Content;
            originalSaveButtonStyle = SaveCustomerBtn.Style;
            customerService = new CustomerService();
            importExportService = new BatchImportExportService();
            
            // Protect import/export buttons (allow export, block import)
            DemoMode.ProtectImportExportButton(CustomerCsvTemplateButton);
            DemoMode.ProtectImportExportButton(CustomerCsvImportButton);
            DemoMode.ProtectImportExportButton(CustomerCsvExportButton);
            
            customers = new ObservableCollection<Customer>();
            // The grid is bound to this same collection instance, so Clear and Add in the load
            // methods update it in place while no search text is active.
            CustomersGrid.ItemsSource = customers;

            // The returned task is not awaited, so the constructor finishes and the page appears
            // while customers load.
            LoadCustomersAsync();
        }

        private async Task LoadCustomersAsync()
        {
            // The scope is disposed only when the using block exits, after the awaited fetch and
            // the refill, so it spans the whole load.
            using (LoadingService.BeginScope("Loading Customers..."))
            {
                try
                {
                    // GetAllCustomers runs on a thread-pool thread; the await resumes on the UI
                    // thread, where a bound ObservableCollection has to be changed. Old rows stay
                    // visible until the new list arrives, because Clear comes after the fetch.
                    var allCustomers = await Task.Run(() => customerService.GetAllCustomers());
                    customers.Clear();

                    foreach (var c in allCustomers)
                    {
                        customers.Add(c);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Synchronous reload called after saves, imports, edits and deletes; it runs on the UI
        /// thread, so the window waits for GetAllCustomers to return.
        /// </summary>
        private void LoadCustomers()
        {
            using (LoadingService.BeginScope("Loading Customers..."))
            {
                try
                {
                    // Unlike the async load, the grid empties before the fetch; if GetAllCustomers
                    // throws, the list stays empty and only the error is shown.
                    customers.Clear();
                    var allCustomers = customerService.GetAllCustomers();

                    foreach (var c in allCustomers)
                    {
                        customers.Add(c);
                    }
                    // Reapplies the current search text to the fresh data; with an empty box this
                    // just rebinds the grid to the full collection. The event args are null here,
                    // which the handler never reads.
                    SearchBox_TextChanged(SearchBox, null);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message);
                }
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Example: typing "  LAH " becomes "lah", which matches a City of "Lahore" once that
            // is lowercased too. Phone numbers are compared without lowercasing.
            string searchText = SearchBox.Text.Trim().ToLower();
            // An empty or whitespace-only box restores the binding to the live collection.
            if (string.IsNullOrEmpty(searchText))
            {
                CustomersGrid.ItemsSource = customers;
                return;
            }

            // کلائنٹ سائیڈ فلٹرنگ
            var filtered = customers.Where(c =>
                (c.Name != null && c.Name.ToLower().Contains(searchText)) ||
                (c.PhoneNumber != null && c.PhoneNumber.Contains(searchText)) ||
                (c.City != null && c.City.ToLower().Contains(searchText))
            ).ToList();

            // While search text is present the grid is bound to a filtered copy, which each
            // reload builds again.
            CustomersGrid.ItemsSource = filtered;
        }

        private void SaveCustomer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only name and phone are required; city may be empty. IsNullOrEmpty does not
                // trim, so a value made only of spaces counts as entered.
                if (string.IsNullOrEmpty(CustomerNameBox.Text) || string.IsNullOrEmpty(CustomerPhoneBox.Text))
                {
                    MessageBox.Show("Please enter name and phone number");
                    return;
                }

                if (editingCustomer != null)
                {
                    editingCustomer.Name = CustomerNameBox.Text;
                    editingCustomer.PhoneNumber = CustomerPhoneBox.Text;
                    editingCustomer.City = CustomerCityBox.Text;

                    customerService.UpdateCustomer(editingCustomer);
                    MessageBox.Show("Customer updated successfully");
                }
                else
                {
                    // New customers start with empty email and address, zero credit, the current
                    // local time as creation date, and active status.
                    Customer customer = new Customer
                    {
                        Name = CustomerNameBox.Text,
                        PhoneNumber = CustomerPhoneBox.Text,
                        Email = "",
                        Address = "",
                        City = CustomerCityBox.Text,
                        CurrentCredit = 0,
                        CreatedDate = DateTime.Now,
                        IsActive = true
                    };

                    customerService.AddCustomer(customer);
                    MessageBox.Show("Customer added successfully");
                }

                // Reached only when the save did not throw: clears the inputs, leaves edit mode,
                // then reloads so the grid shows the saved row.
                ClearForm();
                ResetToAddMode();
                LoadCustomers();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void DownloadCustomerCSVTemplate_Click(object sender, RoutedEventArgs e)
        {
            // Returns before building the template or opening a dialog when DemoMode blocks import
            // and export.
            if (DemoMode.BlockImportExport()) return;
            
            try
            {
                // Create CSV template with headers and sample data
                string csvTemplate = "Name,PhoneNumber,Email,Address,City,LicenseNumber,CurrentCredit\n";
                // The sample rows follow the header column order Name, PhoneNumber, Email,
                // Address, City, LicenseNumber, CurrentCredit, the order the import reads. This is
                // the layout that the confirmation text tells the user to import.
                csvTemplate += "Sample Customer One,03000000001,customer1@mail.example,House 10 Gulshan,Lahore,,5000.00\n";
                // Each sample row leaves the LicenseNumber field empty (the two adjacent commas),
                // so every row still has seven fields.
                csvTemplate += "Sample Customer Two,03000000002,customer2@mail.example,Street 45 Garden,Karachi,,10000.00\n";
                csvTemplate += "Sample Customer Three,03000000003,customer3@mail.example,Shop Plaza,Islamabad,,2500.00\n";
                csvTemplate += "Sample Customer Four,03000000004,customer4@mail.example,Apartment 5,Lahore,,7500.00\n";
                
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Save Customer CSV Template",
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = "Customers_Template.csv",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                // ShowDialog returns true only when the user confirms a file name; cancelling
                // writes nothing and shows no message.
                if (dialog.ShowDialog() == true)
                {
                    File.WriteAllText(dialog.FileName, csvTemplate);
                    MessageBox.Show($"Customer CSV template saved to: {dialog.FileName}\n\nColumns: Name, PhoneNumber, Email, Address, City, LicenseNumber, CurrentCredit\n\nYou can edit this file and import it back using the CSV Import button.", 
                        "Template Downloaded", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating template: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ImportCustomerCSV_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.BlockImportExport()) return;
            
            try
            {
                OpenFileDialog dialog = new OpenFileDialog
                {
                    Title = "کسٹمر CSV فائل منتخب کریں / Select Customer CSV File",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                {
                    // The service reads and stores the file; this handler only formats the
                    // returned message, counts and errors.
                    var result = importExportService.BulkImportCustomersFromCSV(dialog.FileName);
                    
                    string message = result.Message + "\n\n";
                    if (result.SuccessCount > 0)
                    {
                        message += $"✅ {result.SuccessCount} customers imported successfully\n";
                    }
                    if (result.FailureCount > 0)
                    {
                        message += $"❌ {result.FailureCount} customers failed to import\n";
                        
                        if (result.Errors.Count > 0)
                        {
                            // At most five errors are listed. Example: 8 errors show the first 5
                            // followed by "... and 3 more errors".
                            message += "\nخرابیاں / Errors:\n" + string.Join("\n", result.Errors.Take(5));
                            if (result.Errors.Count > 5)
                            {
                                message += $"\n... اور {result.Errors.Count - 5} مزید خرابیاں / ... and {result.Errors.Count - 5} more errors";
                            }
                        }
                    }
                    
                    // Warning icon when any row failed, information icon otherwise; the list is
                    // reloaded afterwards whatever the counts.
                    MessageBox.Show(message, "Import Result", MessageBoxButton.OK, 
                        result.FailureCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    
                    // Refresh the customer list
                    LoadCustomers();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Import error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears only the three input boxes; the editing state is reset separately by
        /// ResetToAddMode.
        /// </summary>
        private void ClearForm()
        {
            CustomerNameBox.Clear();
            CustomerPhoneBox.Clear();
            CustomerCityBox.Clear();
        }

        // Reset Add Customer form back to original (remove edit highlight)
        private void ResetToAddMode()
        {
            editingCustomer = null;
            // Falls back to a literal label and the SaveButtonStyle resource when the captured
            // values were null; FindResource throws if that resource key cannot be found.
            SaveCustomerBtn.Content = originalSaveButtonContent != null ? originalSaveButtonContent : "✓ Add Customer";
            SaveCustomerBtn.Style = originalSaveButtonStyle != null ? originalSaveButtonStyle : (Style)this.FindResource("SaveButtonStyle");
            CustomerExpander.Header = originalExpanderHeader;
            // Collapsing the expander hides the form again after each save.
            CustomerExpander.IsExpanded = false;
        }

        /// <summary>
        /// Acts on the grid's SelectedItem rather than on the clicked element, and does nothing
        /// when no Customer is selected.
        /// </summary>
        private void CustomersGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Handle double-click on DataGrid cell
            Customer selectedCustomer = CustomersGrid.SelectedItem as Customer;
            if (selectedCustomer != null)
            {
                NavigateToCustomerInvoices(selectedCustomer);
            }
        }

        /// <summary>
        /// Takes the customer from the row that raised the event, so it does not depend on the
        /// current selection.
        /// </summary>
        private void CustomersGridRow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Handle double-click on DataGrid row
            DataGridRow row = sender as DataGridRow;
            if (row != null)
            {
                Customer selectedCustomer = row.Item as Customer;
                if (selectedCustomer != null)
                {
                    NavigateToCustomerInvoices(selectedCustomer);
                }
            }
        }

        private void NavigateToCustomerInvoices(Customer selectedCustomer)
        {
            // The invoices page is built before the host check, so it is created even when no
            // navigation target is found.
            CustomerInvoicesPage invoicesPage = new CustomerInvoicesPage(selectedCustomer);
            // NavigationService is null when the page is not hosted in a navigation container; the
            // main window's ContentFrame is tried next, and the warning appears only when neither
            // is available.
            if (this.NavigationService != null)
            {
                this.NavigationService.Navigate(invoicesPage);
            }
            else if (Application.Current?.MainWindow is MainWindow mainWindow)
            {
                mainWindow.ContentFrame.Navigate(invoicesPage);
            }
            else
            {
                MessageBox.Show("Navigation service is not available. Please try again.", "Navigation Error", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Editing happens in a separate modal window; the list is reloaded only when that window's
        /// dialog result is true.
        /// </summary>
        private void EditCustomer_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                // The button's DataContext is the Customer of its grid row, which is how the
                // handler knows which record to act on.
                Customer c = btn.DataContext as Customer;
                if (c != null)
                {
                    EditCustomerWindow editWindow = new EditCustomerWindow(c);
                    if (editWindow.ShowDialog() == true)
                    {
                        // Refresh the customers list after edit
                        LoadCustomers();
                    }
                }
            }
        }

        private void ViewCustomer_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                Customer c = btn.DataContext as Customer;
                if (c != null)
                {
                    NavigateToCustomerInvoices(c);
                }
            }
        }

        private void DeleteCustomer_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything else, so in demo mode no confirmation is shown.
            if (DemoMode.BlockEditOrDelete()) return;
            
            Button btn = sender as Button;
            if (btn != null)
            {
                Customer c = btn.DataContext as Customer;
                if (c != null)
                {
                    MessageBoxResult result = MessageBox.Show(
                              "Are you sure you want to delete " + c.Name + "?\n\nNote: Data will only be deactivated.",
                                 "ڈیلیٹ کنفرم / Delete Confirm",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning
);

                    if (result == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // Deletes by Id, then reloads before the success message, so the grid
                            // already reflects the change when it appears. A throw from
                            // DeleteCustomer skips both the reload and the message.
                            customerService.DeleteCustomer(c.Id);
                            LoadCustomers(); // Refresh the list
                            MessageBox.Show("Customer deleted successfully");
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error: " + ex.Message);
                        }
                    }
                }
            }
        }

        private void ExportCustomersToCSV_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.BlockImportExport()) return;
            
            try
            {
                // The suggested file name embeds the current local time in yyyyMMdd_HHmmss form,
                // so repeated exports get distinct default names.
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Export Customers to CSV",
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = $"Customers_Export_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                {
                    // Success is judged only by SuccessCount; a result with zero exported rows is
                    // reported as a failure using the service's message.
                    var result = importExportService.BulkExportCustomersToCSV(dialog.FileName);
                    
                    if (result.SuccessCount > 0)
                    {
                        MessageBox.Show($"Customers exported successfully to: {dialog.FileName}", 
                            "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show($"Export failed: {result.Message}", 
                            "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
