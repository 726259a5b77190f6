/*
 * Runs the sale screen. Products found by name search or barcode go into a cart, and totals come
 * from the cart and the discount and tax boxes. An order is either held as a draft or saved as a
 * finished sale, and it can then be printed. The cart, the stock snapshot per product and
 * currentSaleId are the shared state: DoNewOrder resets all three together, and LoadHeldOrder
 * fills them from a stored sale, so the next save updates that sale instead of adding one.
 * UpdateTotals redraws the figures after each change, and BuildSale uses the same CalculateTotals
 * when storing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using OBRENEX.Config;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class SalesPage : Page
    {
        private SalesService salesService;
        private ProductService productService;
        private CustomerService customerService;
        private ObservableCollection<SaleItem> cartItems;
        /// <summary>
        /// Stock of each product in the cart, keyed by product id, as read when it was added. Cart
        /// quantities never go past it.
        /// </summary>
        private Dictionary<int, int> stockByProduct = new Dictionary<int, int>();
        /// <summary>
        /// The held order being worked on, or 0 for a new order.
        /// </summary>
        private int currentSaleId = 0;
        /// <summary>
        /// The last sale saved on this page, which Print reprints when the cart is empty.
        /// </summary>
        private int lastSavedSaleId = 0;

        /// <summary>
        /// This divider goes between receipt sections; PrintLine wraps it if it is wider than the
        /// line.
        /// </summary>
        private const string Rule = "─────────────────────────────────────────────────────";

        public SalesPage()
        {
            InitializeComponent();
            salesService = new SalesService();
            productService = new ProductService();
            customerService = new CustomerService();
            cartItems = new ObservableCollection<SaleItem>();
            CartItemsControl.ItemsSource = cartItems;
            // PreviewKeyDown tunnels, so the page sees F1-F5 before the focused text box does.
            PreviewKeyDown += SalesPage_PreviewKeyDown;
            // The page takes the keyboard once shown, so F1-F5 reach it without a click first.
            Loaded += (s, e) => FocusProductSearch();
            // The discount and tax boxes start from the business's stored defaults before the
            // first totals are drawn.
            ApplyDefaultDiscountTax();
            UpdateTotals();
        }

        /// <summary>
        /// Opens a held order (from HoldOrdersPage) to go on with it.
        /// </summary>
        public SalesPage(int saleId) : this()
        {
            // The base constructor runs first, so its defaults are then replaced by the held
            // order's values.
            LoadHeldOrder(saleId);
        }

        private void SalesPage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys other than F1-F5 return before Handled is set, so typing reaches the controls
            // as usual.
            switch (e.Key)
            {
                case Key.F1: FocusProductSearch(); break;
                case Key.F2: DoNewOrder(); break;
                case Key.F3: DoSaveSale(); break;
                case Key.F4: DoSaveDraft(); break;
                case Key.F5: DoPrint(); break;
                default: return;
            }
            e.Handled = true;
        }

        #region Shortcut actions

        public void FocusProductSearch()
        {
            ProductSearchBox.Focus();
        }

        public void DoNewOrder()
        {
            cartItems.Clear();
            // The snapshots are cleared with the cart so that old caps do not limit the next
            // order.
            stockByProduct.Clear();
            // Back at 0, the next hold or save adds a new sale instead of updating the held one.
            currentSaleId = 0;
            OrderTitleText.Text = "New Sale";
            CustomerNameBox.Clear();
            CustomerPhoneBox.Clear();
            AmountPaidBox.Clear();
            ProductSearchBox.Clear();
            PaymentMethodCombo.SelectedIndex = 0;
            // Discount or tax typed for the last order is replaced by the defaults.
            ApplyDefaultDiscountTax();
            UpdateTotals();
        }

        /// <summary>
        /// Holds the order as a draft, which HoldOrdersPage lists. Stock is not touched.
        /// </summary>
        public void DoSaveDraft()
        {
            try
            {
                if (cartItems.Count == 0)
                {
                    MessageBox.Show("Please add at least one product to the cart", "Warning");
                    return;
                }

                // A draft uses the same add or update as a sale, but with IsDraft true and without
                // SaveSale's payment, credit and stock steps.
                var sale = BuildSale(true);
                // currentSaleId above 0 means a held order is open, so its stored row is updated;
                // either way the id goes to the audit entry.
                int saleId = currentSaleId > 0 ? salesService.UpdateSale(sale) : salesService.AddSale(sale);
                new AuditLogService().TryLogAction(CurrentUser.UserId, CurrentUser.UserName, "Hold Sale", "Sale", saleId,
                    $"Invoice {sale.InvoiceNumber} held, net Rs. {sale.NetAmount:F2}");
                MessageBox.Show("Order held successfully", "Success");
                // The cart is emptied only after a successful hold; an error keeps it for another
                // try.
                DoNewOrder();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        public void DoSaveSale()
        {
            // SaveSale shows its own refusal or error messages and returns 0, so only success
            // shows a message here.
            if (SaveSale() > 0)
            {
                MessageBox.Show("Sale saved successfully", "Success");
                DoNewOrder();
            }
        }

        /// <summary>
        /// A filled cart is saved first and its invoice printed. An empty cart reprints the last sale
        /// saved here.
        /// </summary>
        public void DoPrint()
        {
            // With items in the cart, the cart is saved first. Without items, the last sale saved
            // on this page is reprinted, and 0 there means nothing has been saved yet.
            bool saving = cartItems.Count > 0;
            int saleId = saving ? SaveSale() : lastSavedSaleId;
            if (saleId <= 0)
            {
                // When SaveSale returned 0 it has already said why, so only the case of an empty
                // cart with nothing saved gets a message here.
                if (!saving)
                {
                    MessageBox.Show("Please add at least one product to the cart", "Warning");
                }
                return;
            }

            try
            {
                bool printed = false;
                var printDialog = new PrintDialog();
                // If the print dialog is cancelled, a sale just saved stays saved and is not
                // marked as printed.
                if (printDialog.ShowDialog() == true)
                {
                    printDialog.PrintVisual(CreateProfessionalSalesInvoicePrint(saleId), "Sales Invoice");
                    salesService.MarkSaleAsPrinted(saleId);
                    printed = true;
                }

                // A reprint leaves the page as it is; a fresh sale resets the page whether or not
                // it was printed.
                if (saving)
                {
                    MessageBox.Show(printed ? "Sale saved and invoice printed successfully" : "Sale saved successfully", "Success");
                    DoNewOrder();
                }
            }
            catch (Exception ex)
            {
                // A sale saved above stays saved even if printing throws; only printing is
                // reported as failed.
                MessageBox.Show("Print error: " + ex.Message);
            }
        }

        #endregion

        #region Cart

        private void ProductSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            string term = ProductSearchBox.Text?.Trim() ?? string.Empty;
            try
            {
                // This runs on every keystroke; an empty box clears the results instead of listing
                // everything.
                ProductResultsList.ItemsSource = term.Length == 0 ? null : productService.SearchProducts(term);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error searching products: " + ex.Message);
            }
        }

        /// <summary>
        /// Enter adds the product whose barcode is typed or scanned, or else the first name match.
        /// </summary>
        private void ProductSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            // Every Enter is marked handled, including when no product is found.
            e.Handled = true;

            try
            {
                string term = ProductSearchBox.Text?.Trim() ?? string.Empty;
                // A barcode match comes first. Otherwise the first entry of the results filled by
                // TextChanged is used, and the cast gives null if those results are not a
                // List<Product>.
                var product = productService.GetProductByBarcode(term)
                    ?? (ProductResultsList.ItemsSource as List<Product>)?.FirstOrDefault();
                if (product == null)
                {
                    MessageBox.Show("No product found for: " + term, "Not Found");
                    return;
                }
                AddToCart(product);
                // Clearing the box also clears the results through TextChanged, ready for the next
                // scan.
                ProductSearchBox.Clear();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        private void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is Product product)
            {
                AddToCart(product);
            }
        }

        private void AddToCart(Product product)
        {
            // The snapshot is refreshed from this product object on each add, so fresher data
            // moves the cap.
            stockByProduct[product.Id] = product.QuantityInStock;
            var line = cartItems.FirstOrDefault(i => i.ProductId == product.Id);
            // The check uses the quantity after the add: with stock 3 and 3 already in the cart,
            // the fourth is refused.
            if (!HasStockFor(product.Id, product.ProductName, (line?.Quantity ?? 0) + 1))
                return;

            if (line != null)
            {
                line.Quantity++;
            }
            else
            {
                cartItems.Add(new SaleItem
                {
                    ProductId = product.Id,
                    ProductName = product.ProductName,
                    UnitPrice = product.SalePrice,
                    Quantity = 1,
                    PreviousPrice = LastPriceForCustomer(product.Id)
                });
            }
            UpdateTotals();
        }

        private bool HasStockFor(int productId, string productName, int quantity)
        {
            // A product with no snapshot has no cap. With stock 5, asking for 6 shows "Only 5 of
            // ... in stock".
            if (stockByProduct.TryGetValue(productId, out int stock) && quantity > stock)
            {
                MessageBox.Show($"Only {stock} of {productName} in stock", "Stock");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The price this customer last paid for the product; null for a walk-in customer or a
        /// first purchase.
        /// </summary>
        private decimal? LastPriceForCustomer(int productId)
        {
            string name = CustomerNameBox.Text?.Trim() ?? string.Empty;
            string phone = CustomerPhoneBox.Text?.Trim() ?? string.Empty;
            // Both fields blank means a walk-in customer, and the database is not asked.
            if (name.Length == 0 && phone.Length == 0)
                return null;
            // Name and phone are passed as typed, trimmed, and either one may be blank.
            return salesService.GetLastPurchasePrice(name, phone, productId);
        }

        private void QtyUp_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is SaleItem item && HasStockFor(item.ProductId, item.ProductName, item.Quantity + 1))
            {
                item.Quantity++;
                UpdateTotals();
            }
        }

        private void QtyDown_Click(object sender, RoutedEventArgs e)
        {
            // The quantity never drops below 1; Remove takes a line out.
            if ((sender as Button)?.Tag is SaleItem item && item.Quantity > 1)
            {
                item.Quantity--;
                UpdateTotals();
            }
        }

        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as Button)?.Tag is SaleItem item)
            {
                // The product's snapshot stays in stockByProduct; adding it again overwrites it.
                cartItems.Remove(item);
                UpdateTotals();
            }
        }

        #endregion

        #region Totals and sale

        private void ApplyDefaultDiscountTax()
        {
            // Settings are keyed by the user's uuid and by user_id, or Id when user_id is null;
            // with no user signed in, an empty uuid and 0 are passed. Missing settings give a
            // Fixed discount of 0 and tax of 0.
            var settings = DiscountTaxSettingsService.GetSettingsByPharmacy(CurrentUser.Instance?.user_uuid ?? "", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? 0);
            SetDiscountType(settings?.DiscountType);
            DiscountValueBox.Text = (settings?.DiscountValue ?? 0).ToString();
            TaxPercentBox.Text = (settings?.TaxPercent ?? 0).ToString();
        }

        /// <summary>
        /// The Discount &amp; Tax dialog saves "Fixed" or "Percentage"; any type but Fixed is a
        /// percentage.
        /// </summary>
        private void SetDiscountType(string type)
        {
            // A blank or null type also selects Fixed at index 0; index 1 is what CalculateTotals
            // and BuildSale read as Percentage.
            DiscountTypeCombo.SelectedIndex = string.IsNullOrWhiteSpace(type) || type.Equals("Fixed", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }

        private string SelectedPaymentMethod()
        {
            // With no selection this falls back to Cash; SaveSale and PaidAmount compare these
            // strings exactly with "Cash" and "Credit".
            return (PaymentMethodCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Cash";
        }

        private (decimal total, decimal discount, decimal tax, decimal net) CalculateTotals()
        {
            decimal total = cartItems.Sum(i => i.LineTotal);
            // Unparseable discount or tax text counts as 0, because a failed TryParse leaves 0 in
            // its out value.
            decimal.TryParse(DiscountValueBox.Text, out var discountValue);
            decimal.TryParse(TaxPercentBox.Text, out var taxPercent);
            // Example: a total of 200 with a 10 percent discount gives 20; a fixed discount of 250
            // is cut to 200, so the discount never goes past the total.
            decimal discount = DiscountTypeCombo.SelectedIndex == 1 ? total * discountValue / 100m : discountValue;
            discount = Math.Round(Math.Min(discount, total), 2);
            // Tax is taken on the amount after discount: (200 - 20) at 5 percent gives 9, so net =
            // 200 - 20 + 9 = 189.
            decimal tax = Math.Round((total - discount) * taxPercent / 100m, 2);
            return (total, discount, tax, total - discount + tax);
        }

        /// <summary>
        /// A blank Amount Paid means the net amount is paid in full, except on credit, where it
        /// means nothing is paid yet.
        /// </summary>
        private decimal PaidAmount(decimal net)
        {
            // Any number typed is used, even one below the net; SaveSale decides whether to accept
            // it.
            if (decimal.TryParse(AmountPaidBox.Text, out var paid))
                return paid;
            return SelectedPaymentMethod() == "Credit" ? 0 : net;
        }

        private void UpdateTotals()
        {
            // Each figure is redrawn from CalculateTotals, so the screen and a saved sale agree
            // while the boxes stay the same.
            var totals = CalculateTotals();
            SubtotalText.Text = $"Rs {totals.total:F2}";
            DiscountAmountText.Text = $"Rs {totals.discount:F2}";
            TaxAmountText.Text = $"Rs {totals.tax:F2}";
            NetAmountText.Text = $"Rs {totals.net:F2}";
            // Change never shows below 0: paying 150 on a net of 189 shows Rs 0.00, and paying 200
            // shows Rs 11.00.
            ChangeText.Text = $"Rs {Math.Max(0, PaidAmount(totals.net) - totals.net):F2}";
        }

        private void Totals_Changed(object sender, RoutedEventArgs e)
        {
            // Fires while InitializeComponent is still building the page, before the cart exists.
            if (cartItems != null)
            {
                UpdateTotals();
            }
        }

        private Sale BuildSale(bool isDraft)
        {
            var totals = CalculateTotals();
            // The amount paid follows the same blank-box rule as the screen, so a blank box on
            // Cash stores full payment and no change.
            decimal paid = PaidAmount(totals.net);
            // DiscountValue keeps the typed figure, for example 10 for 10 percent, next to
            // DiscountAmount, so LoadHeldOrder can restore the box.
            decimal.TryParse(DiscountValueBox.Text, out var discountValue);
            return new Sale
            {
                Id = currentSaleId,
                SaleDate = DateTime.Now,
                CashierId = CurrentUser.UserId,
                TotalAmount = totals.total,
                DiscountAmount = totals.discount,
                TaxAmount = totals.tax,
                NetAmount = totals.net,
                DiscountType = DiscountTypeCombo.SelectedIndex == 1 ? "Percentage" : "Fixed",
                DiscountValue = discountValue,
                PaymentMethod = SelectedPaymentMethod(),
                CustomerName = CustomerNameBox.Text?.Trim() ?? string.Empty,
                CustomerPhone = CustomerPhoneBox.Text?.Trim() ?? string.Empty,
                AmountPaid = paid,
                ChangeAmount = Math.Max(0, paid - totals.net),
                IsDraft = isDraft,
                SaleItems = cartItems.ToList()
            };
        }

        /// <summary>
        /// Saves the cart as a finished sale (a held order opened again becomes one), lowers the
        /// stock, puts the unpaid part of a credit sale on the customer and logs the action.
        /// Returns the sale id, or 0 when the sale is refused or fails.
        /// </summary>
        private int SaveSale()
        {
            try
            {
                if (cartItems.Count == 0)
                {
                    MessageBox.Show("Please add at least one product to the cart", "Warning");
                    return 0;
                }

                var sale = BuildSale(false);
                // Only Cash requires full payment; other methods pass with any amount, and Credit
                // is dealt with below.
                if (sale.PaymentMethod == "Cash" && sale.AmountPaid < sale.NetAmount)
                {
                    MessageBox.Show("Amount paid is less than the net amount", "Warning");
                    return 0;
                }

                // Example: a net of 189 with 50 paid on credit gives 139 due; an overpayment gives
                // a negative due, which skips the credit step.
                decimal due = sale.NetAmount - sale.AmountPaid;
                Customer customer = null;
                if (sale.PaymentMethod == "Credit" && due > 0)
                {
                    // The customer is required before anything is stored, so this refusal leaves
                    // no sale behind.
                    customer = FindCustomer(sale.CustomerName, sale.CustomerPhone);
                    if (customer == null)
                    {
                        MessageBox.Show("A credit sale needs a customer from the Customers page: enter that customer's name or phone", "Warning");
                        return 0;
                    }
                }

                // A reopened held order becomes a finished sale here, because BuildSale(false)
                // sets IsDraft to false.
                int saleId = currentSaleId > 0 ? salesService.UpdateSale(sale) : salesService.AddSale(sale);

                // Stock goes down only after the sale is stored. Each product is read again, so
                // the new stock is the database value minus the quantity sold, not the snapshot.
                foreach (var item in sale.SaleItems)
                {
                    try
                    {
                        var product = productService.GetProductById(item.ProductId);
                        if (product != null)
                        {
                            productService.UpdateProductStock(item.ProductId, product.QuantityInStock - item.Quantity);
                        }
                    }
                    catch (Exception)
                    {
                        // do not abort other items
                    }
                }

                // customer is set only for a credit sale with something due, so other sales leave
                // balances alone.
                if (customer != null)
                {
                    customerService.UpdateCustomerCredit(customer.Id, due);
                    customerService.UpdateRemainingBalance(customer.Id, due);
                }

                new AuditLogService().TryLogAction(CurrentUser.UserId, CurrentUser.UserName, "Create Sale", "Sale", saleId,
                    $"Invoice {sale.InvoiceNumber}, net Rs. {sale.NetAmount:F2}, {sale.PaymentMethod}");
                // Kept so that DoPrint can reprint this sale after the cart has been cleared.
                lastSavedSaleId = saleId;
                return saleId;
            }
            catch (Exception ex)
            {
                // This returns 0 for any exception, including one raised after AddSale or
                // UpdateSale has already stored the sale.
                MessageBox.Show("Error: " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// Matches by phone first, then by name ignoring case.
        /// </summary>
        private Customer FindCustomer(string name, string phone)
        {
            var customers = customerService.GetAllCustomers();
            // The phone must match exactly, with no formatting, and a blank phone or name skips
            // its match; null makes SaveSale refuse the credit sale.
            return customers.FirstOrDefault(c => phone.Length > 0 && c.PhoneNumber == phone)
                ?? customers.FirstOrDefault(c => name.Length > 0 && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private void LoadHeldOrder(int saleId)
        {
            try
            {
                var sale = salesService.GetSaleById(saleId);
                if (sale == null)
                {
                    MessageBox.Show("Held order not found", "Error");
                    return;
                }

                // With currentSaleId set, later holds and saves update this stored sale.
                currentSaleId = sale.Id;
                OrderTitleText.Text = "Held Order " + sale.InvoiceNumber;
                CustomerNameBox.Text = sale.CustomerName;
                CustomerPhoneBox.Text = sale.CustomerPhone;
                // A payment method that no option matches leaves the current selection as it was.
                foreach (ComboBoxItem option in PaymentMethodCombo.Items)
                {
                    if (option.Content?.ToString() == sale.PaymentMethod)
                        PaymentMethodCombo.SelectedItem = option;
                }
                SetDiscountType(sale.DiscountType);
                DiscountValueBox.Text = sale.DiscountValue.ToString();
                // The tax rate is not stored with the sale, so it is worked back from the amounts.
                decimal taxable = sale.TotalAmount - sale.DiscountAmount;
                // Example: a total of 200, a discount of 20 and tax of 9 give 9 * 100 / 180 = 5.
                // With nothing taxable the rate shows 0.
                TaxPercentBox.Text = taxable > 0 ? Math.Round(sale.TaxAmount * 100m / taxable, 2).ToString() : "0";

                foreach (var item in sale.SaleItems)
                {
                    var product = productService.GetProductById(item.ProductId);
                    // A product that is no longer found is capped at its held quantity, so that
                    // line cannot be raised.
                    stockByProduct[item.ProductId] = product?.QuantityInStock ?? item.Quantity;
                    // The stored SaleItem objects become the cart lines, so their saved prices are
                    // kept instead of current prices.
                    cartItems.Add(item);
                }
                UpdateTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading held order: " + ex.Message, "Error");
            }
        }

        #endregion

        #region Navigation

        private void NewOrder_Click(object sender, RoutedEventArgs e) => DoNewOrder();
        private void HoldOrder_Click(object sender, RoutedEventArgs e) => DoSaveDraft();
        private void SaveSale_Click(object sender, RoutedEventArgs e) => DoSaveSale();
        private void PrintSale_Click(object sender, RoutedEventArgs e) => DoPrint();

        private void HeldOrders_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the page does not hold or save the cart.
            NavigationService?.Navigate(new HoldOrdersPage());
        }

        private void Shortcuts_Click(object sender, RoutedEventArgs e)
        {
            // Show is modeless, and the page's window is the owner, so the list stays above it
            // while the cashier keeps working.
            new ShortcutsWindow { Owner = Window.GetWindow(this) }.Show();
        }

        #endregion

        #region Invoice print

        /// <summary>
        /// Builds the receipt of a saved sale for PrintDialog.PrintVisual: business header from
        /// AppSettings, items, totals and the invoice barcode.
        /// </summary>
        public FrameworkElement CreateProfessionalSalesInvoicePrint(int saleId)
        {
            // The receipt is built from the stored sale, not from the cart, so a reprint shows
            // what was saved.
            var sale = salesService.GetSaleById(saleId) ?? throw new Exception("Sale not found");
            var header = LoadInvoiceHeaderSettings();

            // A 228-wide stack sits in a 240-wide border with 6 padding on each side; lines and
            // rows inside are 220 wide.
            var stack = new StackPanel { Margin = new Thickness(0, 8, 0, 8), Width = 228, HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(PrintLine(header.businessName, 10, true));
            stack.Children.Add(PrintLine(header.address, 9));
            stack.Children.Add(PrintLine(header.phone, 9));
            stack.Children.Add(PrintLine(Rule, 8));
            stack.Children.Add(PrintLine("SALES INVOICE", 10, true));
            stack.Children.Add(PrintRow(9, false, "Invoice#: " + sale.InvoiceNumber, $"{sale.SaleDate:dd/MM/yyyy HH:mm}"));
            // A blank customer name prints as Walk-in Customer, and the phone goes in the right
            // column.
            stack.Children.Add(PrintRow(9, false, "Customer: " + (string.IsNullOrWhiteSpace(sale.CustomerName) ? "Walk-in Customer" : sale.CustomerName), sale.CustomerPhone));
            stack.Children.Add(PrintLine(Rule, 8));
            stack.Children.Add(PrintRow(9, true, "Description", "Qty", "Price", "Total"));
            stack.Children.Add(PrintLine(Rule, 8));
            foreach (var item in sale.SaleItems)
            {
                // TotalPrice is printed as stored on each item.
                stack.Children.Add(PrintRow(9, false, item.ProductName, item.Quantity.ToString(), item.UnitPrice.ToString("F2"), item.TotalPrice.ToString("F2")));
            }
            stack.Children.Add(PrintLine(Rule, 8));
            stack.Children.Add(PrintRow(9, false, "Subtotal", $"Rs. {sale.TotalAmount:F2}"));
            stack.Children.Add(PrintRow(9, false, "Discount", $"Rs. {sale.DiscountAmount:F2}"));
            stack.Children.Add(PrintRow(9, false, "Tax", $"Rs. {sale.TaxAmount:F2}"));
            stack.Children.Add(PrintRow(11, true, "NET AMOUNT", $"Rs. {sale.NetAmount:F2}"));
            stack.Children.Add(PrintRow(9, false, $"Paid ({sale.PaymentMethod})", $"Rs. {sale.AmountPaid:F2}"));
            stack.Children.Add(PrintRow(9, false, "Change", $"Rs. {sale.ChangeAmount:F2}"));
            stack.Children.Add(PrintLine("═══════════════════════════════", 7.5));
            stack.Children.Add(PrintLine("Thank you!", 9));
            stack.Children.Add(PrintLine("Developed by Quavefen Solutions", 9));

            // Invoice barcode; if it cannot be drawn, only the barcode is left out.
            try
            {
                // The System.Drawing bitmap reaches WPF by way of a PNG in memory.
                using (var bmp = BarcodeService.GenerateInvoiceBarcodeImage(sale.InvoiceNumber))
                {
                    if (bmp != null)
                    {
                        using (var ms = new System.IO.MemoryStream())
                        {
                            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            ms.Position = 0;
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so the MemoryStream
                            // can be disposed when its using block ends; Freeze makes the image
                            // read-only.
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = ms;
                            bitmap.EndInit();
                            bitmap.Freeze();
                            stack.Children.Add(new Viewbox { Width = 200, Height = 56, Stretch = Stretch.Uniform, Child = new Image { Source = bitmap } });
                        }
                    }
                }
                // The number prints even when no barcode image came back; an exception earlier in
                // the block leaves it out too.
                stack.Children.Add(PrintLine(sale.InvoiceNumber, 8.5, true));
            }
            catch { }

            // The receipt is in no window, so it is laid out here; PrintVisual draws nothing of an
            // element that was never measured and arranged.
            var receipt = new Border { Width = 240, Padding = new Thickness(6, 4, 6, 4), Background = Brushes.White, Child = stack };
            // An infinite size lets the receipt take its natural height, whatever the number of
            // items.
            receipt.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            receipt.Arrange(new Rect(receipt.DesiredSize));
            return receipt;
        }

        private static TextBlock PrintLine(string text, double fontSize, bool bold = false)
        {
            return new TextBlock
            {
                Text = text ?? string.Empty,
                Width = 220,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Consolas"),
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// The first column takes what the others leave; the others are right-aligned. Four
        /// columns give the item table's 34/38/42 widths, two columns a 100-wide value.
        /// </summary>
        private static Grid PrintRow(double fontSize, bool bold, params string[] columns)
        {
            var row = new Grid { Width = 220, Margin = new Thickness(0, 1, 0, 1) };
            // Four columns add three fixed columns after the star column, leaving 220 - 34 - 38 -
            // 42 = 106 for the description; any other count adds one 100-wide column, which suits
            // two-column rows.
            double[] widths = columns.Length == 4 ? new double[] { 34, 38, 42 } : new double[] { 100 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foreach (var width in widths)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
            }
            for (int i = 0; i < columns.Length; i++)
            {
                var cell = new TextBlock
                {
                    Text = columns[i] ?? string.Empty,
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = fontSize,
                    FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
                    TextWrapping = i == 0 ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Margin = new Thickness(2, 0, 2, 0)
                };
                Grid.SetColumn(cell, i);
                row.Children.Add(cell);
            }
            return row;
        }

        private (string businessName, string address, string phone) LoadInvoiceHeaderSettings()
        {
            try
            {
                // A new connection is opened for each print.
                using (var connection = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    connection.Open();
                    // The newest matching row is used, by highest Id, among rows for the user's
                    // uuid and rows with no user_id.
                    using (var command = new MySqlCommand(@"
                        SELECT BusinessName, Address, PhoneNumber
                        FROM AppSettings
                        WHERE (user_uuid = @user_uuid OR user_id IS NULL)
                        ORDER BY Id DESC LIMIT 1", connection))
                    {
                        // With no user signed in, an empty uuid is passed.
                        command.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string businessName = reader["BusinessName"]?.ToString();
                                string address = reader["Address"]?.ToString();
                                string phone = reader["PhoneNumber"]?.ToString();
                                // Each blank field falls back on its own, so a row can mix stored
                                // values and defaults.
                                return (string.IsNullOrWhiteSpace(businessName) ? "Quavefen POS" : businessName,
                                    string.IsNullOrWhiteSpace(address) ? "Main Market, City Road" : address,
                                    string.IsNullOrWhiteSpace(phone) ? "Phone: 0300-1234567" : phone);
                            }
                        }
                    }
                }
            }
            catch { }

            // Defaults when AppSettings is missing or empty, as on the return receipt.
            return ("Quavefen POS", "Main Market, City Road", "Phone: 0300-1234567");
        }

        #endregion
    }
}
