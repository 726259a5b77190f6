/*
 * Builds a purchase from a supplier and a list of product lines, stores it, and then raises each
 * product's stock by the quantity bought. The lines live only in the items collection bound to the
 * grid until SavePurchase_Click turns them into a Purchase. AddItem_Click and RemoveItem_Click
 * change that collection, and each change is followed by UpdateTotal. After a successful save the
 * form is cleared and the supplier and product lists are loaded again.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class PurchasePage : Page
    {
        private readonly PurchaseService purchaseService;
        private readonly ProductService productService;
        private readonly SupplierService supplierService;
        /// <summary>
        /// Because the collection is observable, a line added or removed here appears in the grid
        /// without rebinding.
        /// </summary>
        private ObservableCollection<PurchaseItem> items;

        public PurchasePage()
        {
            InitializeComponent();
            purchaseService = new PurchaseService();
            productService = new ProductService();
            supplierService = new SupplierService();

            items = new ObservableCollection<PurchaseItem>();
            ItemsGrid.ItemsSource = items;
            DueDatePicker.SelectedDate = DateTime.Today;

            // The lists load once here and again after each saved purchase.
            LoadLists();
        }

        private void LoadLists()
        {
            using (LoadingService.BeginScope("Loading Purchase..."))
            {
                try
                {
                    SupplierBox.ItemsSource = supplierService.GetAllSuppliers();
                    ProductBox.ItemsSource = productService.GetAllProducts(false);
                }
                catch (Exception ex)
                {
                    // If loading fails, the combo boxes keep whatever they held before, and the
                    // page stays open.
                    MessageBox.Show("Error loading suppliers and products: " + ex.Message);
                }
            }
        }

        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            var product = ProductBox.SelectedItem as Product;
            if (product == null)
            {
                MessageBox.Show("Please select a product.");
                return;
            }
            // Quantity must be a whole number above 0; 2.5, 0 or -1 are refused.
            if (!int.TryParse(QuantityBox.Text.Trim(), out int quantity) || quantity <= 0)
            {
                MessageBox.Show("Please enter a valid quantity.");
                return;
            }
            // A unit price of 0 passes; a negative or unparseable value does not. Parsing uses the
            // current culture.
            if (!decimal.TryParse(UnitPriceBox.Text.Trim(), out decimal unitPrice) || unitPrice < 0)
            {
                MessageBox.Show("Please enter a valid unit price.");
                return;
            }

            // TotalPrice is fixed when the line is made: 3 units at 12.50 store 37.50. Each click
            // adds a separate line, even for a product already listed.
            items.Add(new PurchaseItem
            {
                ProductId = product.Id,
                ProductName = product.ProductName,
                Quantity = quantity,
                UnitPrice = unitPrice,
                TotalPrice = quantity * unitPrice,
                BatchNumber = BatchBox.Text.Trim(),
                ExpiryDate = ExpiryDatePicker.SelectedDate
            });
            // The entry fields reset only after a line is added; a refused entry keeps what was
            // typed.
            ProductBox.SelectedItem = null;
            QuantityBox.Clear();
            UnitPriceBox.Clear();
            BatchBox.Clear();
            ExpiryDatePicker.SelectedDate = null;
            UpdateTotal();
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is PurchaseItem item)
            {
                items.Remove(item);
                UpdateTotal();
            }
        }

        private void UpdateTotal()
        {
            // Sums the stored line totals; with no lines it shows Rs. 0.00.
            TotalAmountText.Text = $"Rs. {items.Sum(i => i.TotalPrice):F2}";
        }

        private void SavePurchase_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Permission is checked only at save time, so lines can be built without it but
                // not stored.
                if (!PermissionHelper.CanManagePurchase(CurrentUser.Instance))
                {
                    MessageBox.Show("You do not have permission to manage purchases.");
                    return;
                }

                var supplier = SupplierBox.SelectedItem as Supplier;
                if (supplier == null)
                {
                    MessageBox.Show("Please select a supplier.");
                    return;
                }
                if (items.Count == 0)
                {
                    MessageBox.Show("Please add at least one item.");
                    return;
                }

                // Payment status comes from the selected item's Tag, with Pending when there is no
                // selection or no tag; a cleared due date becomes today.
                var purchase = new Purchase
                {
                    PurchaseDate = DateTime.Now,
                    Supplier = supplier.Name,
                    SupplierPhone = supplier.Phone,
                    TotalAmount = items.Sum(i => i.TotalPrice),
                    PaymentStatus = (PaymentStatusBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Pending",
                    DueDate = DueDatePicker.SelectedDate ?? DateTime.Today,
                    Notes = NotesBox.Text.Trim(),
                    PurchaseItems = items.ToList()
                };
                // The purchase is stored before any stock moves, so if it throws no stock changes.
                purchaseService.AddPurchase(purchase);

                // Each product's stock goes up by the quantity bought, read and written back as
                // SalesReturnsPage restocks returned items.
                foreach (var item in purchase.PurchaseItems)
                {
                    // A product that can no longer be found returns null, and its line changes no
                    // stock.
                    var product = productService.GetProductById(item.ProductId);
                    if (product != null)
                    {
                        productService.UpdateProductStock(item.ProductId, product.QuantityInStock + item.Quantity);
                    }
                }

                MessageBox.Show("Purchase saved successfully.");
                ClearForm();
                // ClearForm empties the lines, supplier, status, due date and notes; the line
                // entry boxes were already cleared as each line was added.
                LoadLists();
            }
            catch (Exception ex)
            {
                // If a stock update throws, the purchase is already stored, and the products
                // before it have already been raised.
                MessageBox.Show("Error saving purchase: " + ex.Message);
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void ClearForm()
        {
            items.Clear();
            SupplierBox.SelectedItem = null;
            // Index 0 selects the first payment status option, whatever its tag.
            PaymentStatusBox.SelectedIndex = 0;
            DueDatePicker.SelectedDate = DateTime.Today;
            NotesBox.Clear();
            UpdateTotal();
        }

        private void PurchaseHistory_Click(object sender, RoutedEventArgs e)
        {
            // NavigationService is null when the page is not hosted for navigation, and the click
            // then does nothing.
            NavigationService?.Navigate(new PurchaseHistoryPage());
        }
    }
}
