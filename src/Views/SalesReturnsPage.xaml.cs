/*
 * Runs a sales-return screen. The user picks a past invoice, and the page shows that sale's
 * products in a paged card grid. Chosen products go into a bound return list whose quantities are
 * capped by what is still returnable. Saving writes one SalesReturn row per line through
 * SalesReturnService: Approved adds stock back, while Pending is held under a shared group id that
 * can be reopened from a slide-in drawer and saved again. selectedSale, currentReturnItems and
 * currentLoadedReturnGroupId are the shared state that loading, saving and printing all read, and
 * ClearForm resets them together. Printing saves first, then builds an off-screen receipt visual
 * from the same lines and hands it to the WPF print dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MySql.Data.MySqlClient;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using OBRENEX.Config;

namespace OBRENEX.Views
{
    public partial class SalesReturnsPage : Page
    {
        /// <summary>
        /// Invoice suggestions filled by LoadInvoices. They are searched as the user types and used
        /// for exact-number matches on Enter and on losing focus. SelectInvoiceById also uses them
        /// to find the number it writes into the search box.
        /// </summary>
        private List<InvoiceSuggestion> allInvoices = new List<InvoiceSuggestion>();
        private List<Product> allAvailableProducts = new List<Product>();
        private SalesReturnService returnService;
        private SalesService salesService;
        private ProductService productService;
        private InvoiceService invoiceService;
        /// <summary>
        /// Lines on the return list. The constructor binds this collection to ReturnItemsControl,
        /// and its CollectionChanged handler keeps the total and the item count text in step.
        /// </summary>
        private ObservableCollection<ReturnItemDisplay> currentReturnItems;
        private bool _suppressInvoiceSelectionChange = false;
        /// <summary>
        /// While true, InvoiceNumberSearchBox_TextChanged and InvoiceNumberSearchBox_LostFocus
        /// return at once. SelectInvoiceById raises it around its own write to the search box, so
        /// that write does not start another lookup.
        /// </summary>
        private bool _suppressInvoiceTextChange = false;
        /// <summary>
        /// Raised while arrow keys move the suggestion selection in code, so
        /// InvoiceSuggestionsList_SelectionChanged returns early for those changes.
        /// </summary>
        private bool _suppressInvoiceAutoCommit = false;

        // Held returns (multiple per invoice)
        private bool _isEditingReturnNotes = false;
        /// <summary>
        /// Held groups listed in the drawer, loaded by LoadHeldReturnGroups. FilterHeldReturns
        /// narrows this list by search term and fetches it again from the service when it is empty.
        /// </summary>
        private List<OBRENEX.Models.SalesReturn> heldReturnGroups = new List<OBRENEX.Models.SalesReturn>();
        /// <summary>
        /// Group id of the held return now on screen, or empty. When set, the next save deletes
        /// that group's rows before writing new ones. ClearForm empties it, and so does choosing a
        /// different invoice.
        /// </summary>
        private string currentLoadedReturnGroupId = string.Empty;


        /// <summary>
        /// Zero-based page of the product grid. It goes back to 0 whenever the product list is
        /// rebuilt or filtered.
        /// </summary>
        private int currentPageIndex = 0;
        /// <summary>
        /// Cards per page. With 13 products there are (13 + 5) / 6 = 3 pages, and the last page
        /// holds a single card.
        /// </summary>
        private int productsPerPage = 6;
        /// <summary>
        /// The loaded sale. Null means no invoice is chosen: the grid then shows its empty state,
        /// and save and print refuse to run.
        /// </summary>
        private Sale selectedSale;
        /// <summary>
        /// The list the grid pages through: every product of the sale, or only those matching the
        /// product search.
        /// </summary>
        private List<Product> filteredProducts = new List<Product>();
        /// <summary>
        /// Unfiltered products built from the sale's lines. FilterAndDisplayProducts filters a copy
        /// of it, so clearing the search brings every product back.
        /// </summary>
        private List<Product> productsFromSelectedSale = new List<Product>();
        /// <summary>
        /// Quantity already returned per product id for the selected sale, read from the service.
        /// It feeds the "- n" card label and caps new return lines.
        /// </summary>
        private Dictionary<int, int> returnedQuantitiesForSelectedSale = new Dictionary<int, int>();

        /// <summary>
        /// Services and the return collection are created before the grid is refreshed, and with no
        /// sale selected that refresh shows the empty state. Invoices load only on Loaded, once the
        /// page is in the visual tree.
        /// </summary>
        public SalesReturnsPage()
        {
            InitializeComponent();
            returnService = new SalesReturnService();
            salesService = new SalesService();
            productService = new ProductService();
            invoiceService = new InvoiceService();
            currentReturnItems = new ObservableCollection<ReturnItemDisplay>();
            ReturnItemsControl.ItemsSource = currentReturnItems;
            currentReturnItems.CollectionChanged += CurrentReturnItems_CollectionChanged;
            Loaded += SalesReturnsPage_Loaded;
            PreviewKeyDown += SalesReturnsPage_PreviewKeyDown;
            RefreshProductGrid();
            UpdateReturnItemsTitle();
        }

        /// <summary>
        /// Page-level shortcuts: F1 focuses invoice search, F2 focuses product search, F3 saves as
        /// Approved, F4 holds as Pending, F5 saves and prints, and F6 empties the return list. As a
        /// Preview handler on the page, it runs before the focused control sees the key, and
        /// marking a key handled stops later handlers from receiving it. Any exception in these
        /// actions is swallowed here.
        /// </summary>
        private void SalesReturnsPage_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.F1)
                {
                    InvoiceNumberSearchBox?.Focus();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F2)
                {
                    ProductReturnSearchBox?.Focus();
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F3)
                {
                    SaveReturn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F4)
                {
                    HoldReturnAction_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F5)
                {
                    PrintReturn_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }

                if (e.Key == Key.F6)
                {
                    ClearReturnItems_Click(this, new RoutedEventArgs());
                    e.Handled = true;
                    return;
                }

                // Escape closes hold drawer if open
                if (e.Key == Key.Escape)
                {
                    if (HoldReturnsOverlay != null && HoldReturnsOverlay.Visibility == Visibility.Visible)
                    {
                        HideHoldDrawer();
                    }
                    // Handled is set even when the drawer was already closed, so Escape is
                    // consumed at page level in both cases.
                    e.Handled = true;
                }
            }
            catch { }
        }

        private void SalesReturnsPage_Loaded(object sender, RoutedEventArgs e)
        {
            LoadInvoices();
        }

        #region Invoice Loading & Selection

        /// <summary>
        /// Loads invoice suggestions inside a loading scope; the using block disposes the scope on
        /// return or error. With no signed-in user, the list is emptied and the header reset to
        /// dashes. Otherwise, invoices without a number are dropped and the rest are sorted newest
        /// first.
        /// </summary>
        private void LoadInvoices()
        {
            using (LoadingService.BeginScope("Loading Invoices..."))
            {
                try
                {
                    if (CurrentUser.Instance == null)
                    {
                        allInvoices = new List<InvoiceSuggestion>();
                        ClearInvoiceDetails();
                        return;
                    }

                    var invoices = invoiceService.GetAllInvoices();
                    // Display joins number, customer and a dd MMM yyyy date. The suggestion search
                    // matches against this text too, so typing part of a customer name or a date
                    // also finds invoices.
                    allInvoices = invoices
                        .Where(inv => !string.IsNullOrEmpty(inv.InvoiceNumber))
                        .OrderByDescending(inv => inv.InvoiceDate)
                        .Select(inv => new InvoiceSuggestion
                        {
                            SaleId = inv.SaleId,
                            InvoiceNumber = inv.InvoiceNumber,
                            CustomerName = inv.CustomerName,
                            InvoiceDate = inv.InvoiceDate,
                            Display = $"{inv.InvoiceNumber} - {inv.CustomerName} ({inv.InvoiceDate:dd MMM yyyy})"
                        })
                        .ToList();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading invoices: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fetches held groups from the service on every call, binds them to the drawer list,
        /// empties the drawer's search text and shows its placeholder, then opens the drawer.
        /// Emptying the text raises HoldSearchBox_TextChanged, which binds the full list again. A
        /// failed load shows a message and leaves the drawer closed.
        /// </summary>
        private void LoadHeldReturnGroups()
        {
            try
            {
                heldReturnGroups = returnService.GetHeldReturnGroups();
                HoldReturnsListBox.ItemsSource = heldReturnGroups;
                try
                {
                    HoldSearchBox.Text = string.Empty;
                    HoldSearchPlaceholder.Visibility = Visibility.Visible;
                }
                catch { }
                ShowHoldDrawer();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Could not load held returns: " + ex.Message, "Error");
            }
        }

        /// <summary>
        /// The placeholder shows only when the trimmed text is empty and the box has no keyboard
        /// focus. The list is filtered again on every change.
        /// </summary>
        private void HoldSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string term = HoldSearchBox.Text?.Trim() ?? string.Empty;
                HoldSearchPlaceholder.Visibility = (string.IsNullOrEmpty(term) && !HoldSearchBox.IsKeyboardFocusWithin)
                    ? Visibility.Visible : Visibility.Collapsed;
                FilterHeldReturns(term);
            }
            catch { }
        }

        /// <summary>
        /// Focus always hides the placeholder; LostFocus shows it again only when the box is empty.
        /// </summary>
        private void HoldSearchBox_GotFocus(object sender, RoutedEventArgs e)
        {
            HoldSearchPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void HoldSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            string term = HoldSearchBox.Text?.Trim() ?? string.Empty;
            HoldSearchPlaceholder.Visibility = string.IsNullOrEmpty(term) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A group is kept if any of invoice number, customer name or group id contains the term,
        /// ignoring case. An empty term binds the whole list. If the cached list is empty, it is
        /// fetched again first, so a search can pick up groups held after the drawer opened.
        /// </summary>
        private void FilterHeldReturns(string term)
        {
            try
            {
                if (heldReturnGroups == null || heldReturnGroups.Count == 0)
                {
                    heldReturnGroups = returnService.GetHeldReturnGroups();
                }

                if (string.IsNullOrEmpty(term))
                {
                    HoldReturnsListBox.ItemsSource = heldReturnGroups;
                    return;
                }

                var filtered = heldReturnGroups.Where(h =>
                        (!string.IsNullOrEmpty(h.InvoiceNumber) && h.InvoiceNumber.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrEmpty(h.CustomerName) && h.CustomerName.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0) ||
                        (!string.IsNullOrEmpty(h.ReturnGroupId) && h.ReturnGroupId.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0))
                    .ToList();

                HoldReturnsListBox.ItemsSource = filtered;
            }
            catch { }
        }

        /// <summary>
        /// The overlay is made visible and clickable first, then fades from opacity 0 to 1 over 200
        /// ms. If the panel's RenderTransform is a TranslateTransform, the panel also slides from X
        /// = 360 to 0 over 250 ms with an ease-out curve. A panel with any other transform appears
        /// without sliding.
        /// </summary>
        private void ShowHoldDrawer()
        {
            HoldReturnsOverlay.Visibility = Visibility.Visible;
            HoldReturnsOverlay.IsHitTestVisible = true;

            var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            HoldReturnsOverlay.BeginAnimation(OpacityProperty, opacityAnimation);

            if (HoldReturnsPanel.RenderTransform is System.Windows.Media.TranslateTransform transform)
            {
                var slideAnimation = new System.Windows.Media.Animation.DoubleAnimation(360, 0, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideAnimation);
            }
        }

        /// <summary>
        /// Reverses ShowHoldDrawer. The overlay is collapsed and stops taking clicks only in the
        /// fade's Completed handler, so the fade-out stays visible and the overlay keeps catching
        /// clicks until it ends.
        /// </summary>
        private void HideHoldDrawer()
        {
            var opacityAnimation = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200));
            opacityAnimation.Completed += (s, e) =>
            {
                HoldReturnsOverlay.Visibility = Visibility.Collapsed;
                HoldReturnsOverlay.IsHitTestVisible = false;
            };
            HoldReturnsOverlay.BeginAnimation(OpacityProperty, opacityAnimation);

            if (HoldReturnsPanel.RenderTransform is System.Windows.Media.TranslateTransform transform)
            {
                var slideAnimation = new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, slideAnimation);
            }
        }

        /// <summary>
        /// Reopens a held group. It fetches the group's rows, takes the sale id from the first row,
        /// loads that sale, then rebuilds the return list from the rows and restores the notes. If
        /// there are no rows or no sale, a message is shown and the screen is left as it was.
        /// </summary>
        private void LoadHeldReturnGroup(string returnGroupId)
        {
            try
            {
                var groupItems = returnService.GetReturnsByGroupId(returnGroupId);
                if (groupItems == null || groupItems.Count == 0)
                {
                    MessageBox.Show("Held return invoice not found", "Info");
                    return;
                }

                var first = groupItems.First();
                selectedSale = salesService.GetSaleById(first.SaleId);
                if (selectedSale == null)
                {
                    MessageBox.Show("Original sale not found for held return", "Error");
                    return;
                }

                // The group id is set before LoadSaleById, which does not reset it, so the next
                // save replaces this group's rows instead of adding a second group.
                currentLoadedReturnGroupId = returnGroupId;

                // LoadSaleById empties currentReturnItems, so the held rows must be added after
                // this call, not before.
                LoadSaleById(selectedSale.Id);

                currentReturnItems.Clear();
                foreach (var ret in groupItems)
                {
                    var product = productService.GetProductById(ret.ProductId);
                    // The unit price is recovered from the stored line refund: 450 refunded for 3
                    // units gives 150, and a zero-quantity row gets 0 instead of a division by
                    // zero. OriginalQuantity is set to the held quantity, so the up button cannot
                    // raise a line above what was held.
                    currentReturnItems.Add(new ReturnItemDisplay
                    {
                        ProductId = ret.ProductId,
                        ProductName = ret.ProductName,
                        ProductImage = product?.ProductImage ?? string.Empty,
                        Quantity = ret.QuantityReturned,
                        UnitPrice = ret.QuantityReturned > 0 ? (ret.RefundAmount / ret.QuantityReturned) : 0,
                        OriginalQuantity = ret.QuantityReturned
                    });
                }

                UpdateReturnTotal();

                // Notes are read from the first row only; SaveReturnWithStatus writes the same
                // notes to every row of a save. If the notes editor was open, it is closed so the
                // view shows the loaded text.
                ReturnNotesView.Text = first.Notes ?? string.Empty;
                ReturnNotesBox.Text = ReturnNotesView.Text;
                if (_isEditingReturnNotes)
                {
                    ReturnNotesBox.Visibility = Visibility.Collapsed;
                    ReturnNotesView.Visibility = Visibility.Visible;
                    ReturnNotesEditIcon.Text = "✎";
                    _isEditingReturnNotes = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading held return: " + ex.Message, "Error");
            }
        }

        private void LoadAllProducts()
        {
            try
            {
                allAvailableProducts = productService.GetAllProducts(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading products: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads a sale and rebuilds the grid's products from its lines, emptying the return list
        /// first. A line becomes a card only if its product id is positive and the catalog lookup
        /// finds the product. If the sale is missing, the whole form is cleared.
        /// </summary>
        private void LoadSaleById(int saleId)
        {
            try
            {
                selectedSale = salesService.GetSaleById(saleId);
                if (selectedSale == null)
                {
                    ClearForm();
                    return;
                }

                currentReturnItems.Clear();
                UpdateReturnTotal();

                if (selectedSale.SaleItems != null && selectedSale.SaleItems.Count > 0)
                {
                    // Fetched once per load. Both the cards and ReturnProductCard_Click read this
                    // snapshot, so returns saved later show up only after the sale is loaded
                    // again.
                    returnedQuantitiesForSelectedSale = returnService.GetReturnedQuantitiesForSale(selectedSale.Id);

                    // Only show products from the original sale
                    filteredProducts = new List<Product>();
                    foreach (var saleItem in selectedSale.SaleItems.Where(si => si.ProductId > 0))
                    {
                        var prod = productService.GetProductById(saleItem.ProductId);
                        if (prod != null)
                        {
                            int returnedQty = 0;
                            returnedQuantitiesForSelectedSale.TryGetValue(saleItem.ProductId, out returnedQty);
                            
                            // Card values come from the sale line, so SellingPrice is the price
                            // charged on this invoice and becomes the refund unit price. Only
                            // Category, and Size when the line has none, come from the catalog.
                            // For example, 5 bought with 2 already returned gives Manufacturer "5"
                            // and Status "- 2".
                            filteredProducts.Add(new Product
                            {
                                Id = saleItem.ProductId,
                                TradeName = saleItem.ProductName,
                                ProductName = saleItem.ProductName,
                                SellingPrice = saleItem.UnitPrice,
                                ProductImage = saleItem.ProductImage ?? "",
                                Size = saleItem.Size ?? prod.Size,
                                Category = prod.Category,
                                // Quantity purchased for this product in this sale
                                Manufacturer = saleItem.Quantity.ToString(),
                                // Quantity already returned
                                Status = returnedQty > 0 ? $"- {returnedQty}" : string.Empty
                            });
                        }
                    }
                }
                else
                {
                    filteredProducts = new List<Product>();
                }

                // A copy is kept as the unfiltered source for product search, and the grid
                // restarts at page one.
                productsFromSelectedSale = filteredProducts.ToList();
                currentPageIndex = 0;
                RefreshProductGrid();

                DisplayInvoiceDetails(selectedSale);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading invoice: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the invoice header. It prefers the invoice record and falls back field by field to
        /// the sale. If the invoice lookup throws or finds nothing, every field comes from the
        /// sale. A null sale resets the header to dashes.
        /// </summary>
        private void DisplayInvoiceDetails(Sale sale)
        {
            try
            {
                if (sale == null)
                {
                    ClearInvoiceDetails();
                    return;
                }

                // Try to display from Invoice table (authoritative invoice number)
                try
                {
                    var invoice = invoiceService.GetInvoiceBySaleId(sale.Id);
                    if (invoice != null)
                    {
                        InvoiceNumberDisplay.Text = invoice.InvoiceNumber ?? sale.InvoiceNumber ?? $"Sale #{sale.Id}";
                        CustomerNameDisplay.Text = string.IsNullOrEmpty(invoice.CustomerName) ? (sale.CustomerName ?? "Walk-in Customer") : invoice.CustomerName;
                        // DateTime.MinValue on the invoice is read as "no date", so the sale date
                        // is shown instead.
                        InvoiceDateDisplay.Text = invoice.InvoiceDate != DateTime.MinValue ? invoice.InvoiceDate.ToString("dd-MMM-yyyy") : sale.SaleDate.ToString("dd-MMM-yyyy");
                        OriginalAmountDisplay.Text = $"Rs {invoice.NetAmount:F2}";
                        PaymentMethodDisplay.Text = invoice.PaymentMethod ?? sale.PaymentMethod ?? "Cash";
                        return;
                    }
                }
                catch { }

                // Fallback to sale data
                InvoiceNumberDisplay.Text = sale.InvoiceNumber ?? $"Sale #{sale.Id}";
                CustomerNameDisplay.Text = sale.CustomerName ?? "Walk-in Customer";
                InvoiceDateDisplay.Text = sale.SaleDate.ToString("dd-MMM-yyyy");
                OriginalAmountDisplay.Text = $"Rs {sale.NetAmount:F2}";
                PaymentMethodDisplay.Text = sale.PaymentMethod ?? "Cash";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Dashes are the empty state shared by the no-user, no-sale and ClearForm paths.
        /// </summary>
        private void ClearInvoiceDetails()
        {
            InvoiceNumberDisplay.Text = "—";
            CustomerNameDisplay.Text = "—";
            InvoiceDateDisplay.Text = "—";
            OriginalAmountDisplay.Text = "—";
            PaymentMethodDisplay.Text = "—";
        }

        #endregion

        #region Invoice Search Suggestions

        /// <summary>
        /// Runs on every keystroke, and does nothing while suppressed or before any invoices have
        /// loaded. Empty text just closes the popup. Otherwise, the service is asked for an invoice
        /// whose number equals the term. If one is found, it is selected at once and the popup
        /// closes. If not, suggestions whose number, customer or display text contains the term are
        /// shown.
        /// </summary>
        private void InvoiceNumberSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_suppressInvoiceTextChange) return;
            
            if (allInvoices == null || allInvoices.Count == 0) return;

            string searchTerm = InvoiceNumberSearchBox.Text?.Trim() ?? "";

            if (string.IsNullOrEmpty(searchTerm))
            {
                try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
                return;
            }

            // Direct exact-match lookup by invoice number — bypasses suggestion filtering
            try
            {
                // Because this runs while typing, a term that is already a complete invoice number
                // selects that invoice without Enter being pressed.
                var exact = invoiceService.GetInvoiceByNumber(searchTerm);
                if (exact != null)
                {
                    SelectInvoiceById(exact.SaleId);
                    try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
                    return;
                }
            }
            catch { }

            var filtered = allInvoices
                .Where(inv => (!string.IsNullOrEmpty(inv.InvoiceNumber) && inv.InvoiceNumber.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                              (!string.IsNullOrEmpty(inv.CustomerName) && inv.CustomerName.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0) ||
                              (!string.IsNullOrEmpty(inv.Display) && inv.Display.IndexOf(searchTerm, StringComparison.OrdinalIgnoreCase) >= 0))
                .ToList();

            InvoiceSuggestionsList.ItemsSource = filtered;
            InvoiceSuggestionsPopup.IsOpen = filtered.Count > 0;
        }

        /// <summary>
        /// Enter tries, in order: the highlighted suggestion, or the first one if none is
        /// highlighted, while the popup is open; then an exact number match in allInvoices; then an
        /// exact match from the service. Up and Down move through the suggestions with wrap-around
        /// and move keyboard focus into the list. Escape closes the popup.
        /// </summary>
        private void InvoiceNumberSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                string searchTerm = InvoiceNumberSearchBox.Text?.Trim() ?? "";
                
                if (string.IsNullOrEmpty(searchTerm))
                {
                    return;
                }
                try
                {
                    if (InvoiceSuggestionsPopup.IsOpen && InvoiceSuggestionsList.Items.Count > 0)
                    {
                        var selectedInv = InvoiceSuggestionsList.SelectedItem as InvoiceSuggestion ?? InvoiceSuggestionsList.Items[0] as InvoiceSuggestion;
                        if (selectedInv != null)
                        {
                            SelectInvoiceById(selectedInv.SaleId);
                            e.Handled = true;
                            InvoiceSuggestionsPopup.IsOpen = false;
                            return;
                        }
                    }
                }
                catch { }

                var exactMatch = allInvoices.FirstOrDefault(inv => 
                    !string.IsNullOrEmpty(inv.InvoiceNumber) && 
                    string.Equals(inv.InvoiceNumber, searchTerm, StringComparison.OrdinalIgnoreCase));
                
                if (exactMatch != null)
                {
                    SelectInvoiceById(exactMatch.SaleId);
                    e.Handled = true;
                    return;
                }

                // fallback: try DB lookup and select if found
                try
                {
                    var invObj = invoiceService.GetInvoiceByNumber(searchTerm);
                    if (invObj != null)
                    {
                        SelectInvoiceById(invObj.SaleId);
                        e.Handled = true;
                    }
                }
                catch { }
            }
            else if (e.Key == Key.Down || e.Key == Key.Up)
            {
                try
                {
                    if (InvoiceSuggestionsPopup != null && InvoiceSuggestionsPopup.IsOpen && InvoiceSuggestionsList != null && InvoiceSuggestionsList.Items.Count > 0)
                    {
                        int total = InvoiceSuggestionsList.Items.Count;
                        int idx = InvoiceSuggestionsList.SelectedIndex;
                        if (e.Key == Key.Down)
                        {
                            // Down wraps around: with 4 suggestions, index 3 goes to 0, and so
                            // does -1 (nothing selected); any other index moves to the next one.
                            idx = (idx < 0 || idx >= total - 1) ? 0 : idx + 1;
                        }
                        else
                        {
                            // Up wraps the other way: index 0 or -1 goes to total - 1, so with 4
                            // items, 0 becomes 3.
                            idx = (idx <= 0) ? total - 1 : idx - 1;
                        }

                        // Raised only around the selection made in code, so SelectionChanged
                        // returns early for it.
                        _suppressInvoiceAutoCommit = true;
                        InvoiceSuggestionsList.SelectedIndex = idx;
                        InvoiceSuggestionsList.ScrollIntoView(InvoiceSuggestionsList.SelectedItem);

                        // focus list so keyboard continues to navigate
                        try { Keyboard.Focus(InvoiceSuggestionsList); } catch { }
                        _suppressInvoiceAutoCommit = false;
                        e.Handled = true;
                        return;
                    }

                    // Popup not open: show and select first
                    if (InvoiceSuggestionsPopup != null && InvoiceSuggestionsList != null && InvoiceSuggestionsList.Items.Count > 0)
                    {
                        // If the popup is closed but the list still holds earlier suggestions, an
                        // arrow key reopens it with the first entry selected.
                        InvoiceSuggestionsPopup.IsOpen = true;
                        _suppressInvoiceAutoCommit = true;
                        InvoiceSuggestionsList.SelectedIndex = 0;
                        InvoiceSuggestionsList.ScrollIntoView(InvoiceSuggestionsList.SelectedItem);
                        try { Keyboard.Focus(InvoiceSuggestionsList); } catch { }
                        _suppressInvoiceAutoCommit = false;
                        e.Handled = true;
                    }
                }
                catch { }
            }
            else if (e.Key == Key.Escape)
            {
                try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
            }
        }

        /// <summary>
        /// When focus leaves the box, a typed exact invoice number is selected, matched first
        /// against allInvoices and then through the service. Nothing happens if focus moved into
        /// the popup or the mouse is over the list, so a click on a suggestion is handled by the
        /// list rather than here.
        /// </summary>
        private void InvoiceNumberSearchBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressInvoiceTextChange) return;
            if (InvoiceSuggestionsPopup.IsKeyboardFocusWithin || InvoiceSuggestionsList.IsMouseOver) return;

            string searchTerm = InvoiceNumberSearchBox.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(searchTerm)) return;

            var exactMatch = allInvoices.FirstOrDefault(inv => 
                !string.IsNullOrEmpty(inv.InvoiceNumber) && 
                string.Equals(inv.InvoiceNumber, searchTerm, StringComparison.OrdinalIgnoreCase));

            if (exactMatch != null)
            {
                SelectInvoiceById(exactMatch.SaleId);
                try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
                return;
            }

            // Fallback: check the DB for an exact invoice number
            try
            {
                var invObj = invoiceService.GetInvoiceByNumber(searchTerm);
                if (invObj != null)
                {
                    SelectInvoiceById(invObj.SaleId);
                }
            }
            catch { }

            try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
        }

        private void InvoiceSuggestionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressInvoiceAutoCommit) return;
        }

        /// <summary>
        /// A click commits the selected suggestion and closes the popup.
        /// </summary>
        private void InvoiceSuggestionsList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var selectedInvoice = InvoiceSuggestionsList.SelectedItem as InvoiceSuggestion;
            if (selectedInvoice != null)
            {
                SelectInvoiceById(selectedInvoice.SaleId);
                InvoiceSuggestionsPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Enter in the list commits the highlighted suggestion and returns focus to the search
        /// box. Escape closes the popup and returns focus without selecting anything.
        /// </summary>
        private void InvoiceSuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                var selectedInvoice = InvoiceSuggestionsList.SelectedItem as InvoiceSuggestion;
                if (selectedInvoice != null)
                {
                    SelectInvoiceById(selectedInvoice.SaleId);
                    try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
                    try { InvoiceNumberSearchBox.Focus(); } catch { }
                    e.Handled = true;
                    return;
                }
            }
            else if (e.Key == Key.Escape)
            {
                try { InvoiceSuggestionsPopup.IsOpen = false; } catch { }
                try { InvoiceNumberSearchBox.Focus(); } catch { }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Every invoice selection ends here. The invoice number is written into the search box
        /// with text handling suppressed, then the sale is loaded. If the id is not in allInvoices,
        /// the text is left as it is but the sale still loads.
        /// </summary>
        private void SelectInvoiceById(int saleId)
        {
            try
            {
                _suppressInvoiceSelectionChange = true;
                _suppressInvoiceTextChange = true;

                var selectedInvoice = allInvoices.FirstOrDefault(inv => inv.SaleId == saleId);
                if (selectedInvoice != null)
                {
                    InvoiceNumberSearchBox.Text = selectedInvoice.InvoiceNumber;
                }

                _suppressInvoiceTextChange = false;
                _suppressInvoiceSelectionChange = false;

                // A held group loaded for another invoice is let go, as ClearForm does, so Save
                // cannot delete or reuse it.
                if (selectedSale?.Id != saleId) currentLoadedReturnGroupId = string.Empty;
                LoadSaleById(saleId);
            }
            catch { }
        }

        #endregion

        #region Product Search & Grid

        private void ProductReturnSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            FilterAndDisplayProducts();
        }

        /// <summary>
        /// Filters a copy of productsFromSelectedSale by a lower-cased substring of trade, product
        /// or generic name, then resets to page one. With no sale selected, the grid's empty state
        /// is shown instead.
        /// </summary>
        private void FilterAndDisplayProducts()
        {
            try
            {
                if (selectedSale == null)
                {
                    RefreshProductGrid();
                    return;
                }

                string searchTerm = ProductReturnSearchBox.Text?.ToLower().Trim() ?? "";

                List<Product> source = productsFromSelectedSale.ToList();

                if (string.IsNullOrEmpty(searchTerm))
                {
                    filteredProducts = source;
                }
                else
                {
                    filteredProducts = source.Where(p =>
                        (p.TradeName != null && p.TradeName.ToLower().Contains(searchTerm)) ||
                        (p.ProductName != null && p.ProductName.ToLower().Contains(searchTerm)) ||
                        (p.GenericName != null && p.GenericName.ToLower().Contains(searchTerm))
                    ).ToList();
                }

                currentPageIndex = 0;
                RefreshProductGrid();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error filtering products: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows one page as Skip(currentPageIndex × productsPerPage).Take(productsPerPage). The
        /// page count is a ceiling division: 13 products give (13 + 5) / 6 = 3 pages, and page
        /// index 2 shows the 13th product alone. An empty list still counts as one page, so the
        /// page strip shows "1". Prev is enabled after the first page and Next before the last.
        /// </summary>
        private void RefreshProductGrid()
        {
            try
            {
                if (selectedSale == null)
                {
                    ReturnProductCardsItemsControl.ItemsSource = new List<Product>();
                    ReturnProductsCountText.Text = "Select an invoice to see products";
                    ReturnPageNumbersControl.ItemsSource = new List<int>();
                    ReturnPrevPageBtn.IsEnabled = false;
                    ReturnNextPageBtn.IsEnabled = false;
                    return;
                }

                var productsToDisplay = filteredProducts
                    .Skip(currentPageIndex * productsPerPage)
                    .Take(productsPerPage)
                    .ToList();

                ReturnProductCardsItemsControl.ItemsSource = productsToDisplay;

                int totalPages = (filteredProducts.Count + productsPerPage - 1) / productsPerPage;
                if (totalPages == 0) totalPages = 1;

                ReturnProductsCountText.Text = $"Products from sale ({productsToDisplay.Count} of {filteredProducts.Count})";

                var pageNumbers = new List<PageNumberItem>();
                for (int i = 1; i <= totalPages; i++)
                {
                    // IsActive marks the button whose 1-based number matches the zero-based index
                    // plus one.
                    pageNumbers.Add(new PageNumberItem { Number = i, IsActive = (i - 1) == currentPageIndex });
                }
                ReturnPageNumbersControl.ItemsSource = pageNumbers;
                ReturnPrevPageBtn.IsEnabled = currentPageIndex > 0;
                ReturnNextPageBtn.IsEnabled = currentPageIndex + 1 < totalPages;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error refreshing grid: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the clicked card's product with quantity 1 at the sold unit price, and refuses a
        /// product already on the list. When the sale line is found, OriginalQuantity becomes the
        /// bought quantity minus what was already returned: 5 bought and 2 returned gives 3. A
        /// product with nothing left to return is refused.
        /// </summary>
        private void ReturnProductCard_Click(object sender, RoutedEventArgs e)
        {
            var product = (sender as Button)?.Tag;
            if (product is Product p)
            {
                if (currentReturnItems.Any(x => x.ProductId == p.Id))
                {
                    MessageBox.Show("This product is already in the return list", "Info");
                    return;
                }

                var returnItem = new ReturnItemDisplay
                {
                    ProductId = p.Id,
                    ProductName = p.TradeName,
                    ProductImage = p.ProductImage,
                    Quantity = 1,
                    UnitPrice = p.SellingPrice
                };

                // set original purchased quantity from current sale
                try
                {
                    var saleItem = selectedSale?.SaleItems?.FirstOrDefault(si => si.ProductId == p.Id);
                    if (saleItem != null)
                    {
                        int returnedQty = 0;
                        if (returnedQuantitiesForSelectedSale != null) returnedQuantitiesForSelectedSale.TryGetValue(p.Id, out returnedQty);
                        int remaining = saleItem.Quantity - returnedQty;
                        // A negative remainder is floored at 0, which the next check then rejects.
                        returnItem.OriginalQuantity = remaining > 0 ? remaining : 0;
                        // don't allow creating a new return item with zero remaining
                        if (returnItem.OriginalQuantity <= 0)
                        {
                            MessageBox.Show("No remaining quantity to return for this product", "Info");
                            return;
                        }
                    }
                }
                catch { }

                currentReturnItems.Add(returnItem);
                UpdateReturnTotal();
            }
        }

        private void ReturnPrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPageIndex > 0)
            {
                currentPageIndex--;
                RefreshProductGrid();
            }
        }

        /// <summary>
        /// Computes the page count the same way RefreshProductGrid does, and moves only while
        /// another page exists.
        /// </summary>
        private void ReturnNextPage_Click(object sender, RoutedEventArgs e)
        {
            int totalPages = (filteredProducts.Count + productsPerPage - 1) / productsPerPage;
            if (currentPageIndex + 1 < totalPages)
            {
                currentPageIndex++;
                RefreshProductGrid();
            }
        }

        /// <summary>
        /// Page buttons carry their 1-based number in Tag, so button 2 selects index 1.
        /// </summary>
        private void ReturnPageNumber_Click(object sender, RoutedEventArgs e)
        {
            var tag = (sender as Button)?.Tag;
            if (tag is int page)
            {
                currentPageIndex = page - 1;
                RefreshProductGrid();
            }
        }

        /// <summary>
        /// The remove button's Tag is the return line itself.
        /// </summary>
        private void ReturnDeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            var p = (sender as Button)?.Tag as ReturnItemDisplay;
            if (p != null)
            {
                currentReturnItems.Remove(p);
                UpdateReturnTotal();
            }
        }

        /// <summary>
        /// Raises a line by one up to OriginalQuantity. A cap of zero or less is not enforced.
        /// </summary>
        private void ReturnQtyUp_Click(object sender, RoutedEventArgs e)
        {
            var p = (sender as Button)?.DataContext as ReturnItemDisplay;
            if (p != null)
            {
                if (p.OriginalQuantity > 0 && p.Quantity >= p.OriginalQuantity)
                {
                    MessageBox.Show($"Cannot return more than purchased quantity ({p.OriginalQuantity})", "Info");
                    return;
                }
                p.Quantity++;
            }
        }

        /// <summary>
        /// Lowering stops at 1; a line leaves the list only through the delete button.
        /// </summary>
        private void ReturnQtyDown_Click(object sender, RoutedEventArgs e)
        {
            var p = (sender as Button)?.DataContext as ReturnItemDisplay;
            if (p != null && p.Quantity > 1)
            {
                p.Quantity--;
            }
        }

        #endregion

        #region Hold and Receipt Management

        /// <summary>
        /// Opens the held-returns drawer. Holding the current return is done by
        /// HoldReturnAction_Click and F4, not here.
        /// </summary>
        private void HoldReturn_Click(object sender, RoutedEventArgs e)
        {
            LoadHeldReturnGroups();
        }

        /// <summary>
        /// Drawer row buttons carry the group id in Tag. The group is loaded first, then the drawer
        /// closes.
        /// </summary>
        private void LoadHoldReturn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button != null)
            {
                string returnGroupId = (button.Tag as string);
                if (returnGroupId != null)
                {
                    LoadHeldReturnGroup(returnGroupId);
                    HideHoldDrawer();
                }
            }
        }
        
        /// <summary>
        /// Empties the search text, then fetches the groups again and reopens the drawer.
        /// </summary>
        private void RefreshHeldReturns_Click(object sender, RoutedEventArgs e)
        {
            try { HoldSearchBox.Text = string.Empty; } catch { }
            LoadHeldReturnGroups();
        }

        private void CloseHeldReturnsBtn_Click(object sender, RoutedEventArgs e)
        {
            HideHoldDrawer();
        }

        private void HoldReturnsOverlayBackground_Click(object sender, RoutedEventArgs e)
        {
            HideHoldDrawer();
        }

        /// <summary>
        /// Reprints the sale's latest return group from its stored rows, rebuilding each unit price
        /// as refund divided by quantity. Nothing is saved, and cancelling the print dialog shows
        /// no message.
        /// </summary>
        private void ReprintReturnReceipt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (selectedSale == null)
                {
                    MessageBox.Show("Please select an invoice first", "Warning");
                    return;
                }

                // Load the most recent return group for this sale
                var last = returnService.GetLatestReturnGroupForSale(selectedSale.Id);
                if (last == null || last.Count == 0)
                {
                    MessageBox.Show("No return receipt available for reprint.", "Info");
                    return;
                }

                // Map returned records to ReturnItemDisplay for printing
                var printItems = last.Select(ret => new ReturnItemDisplay
                {
                    ProductId = ret.ProductId,
                    ProductName = ret.ProductName,
                    Quantity = ret.QuantityReturned,
                    UnitPrice = ret.QuantityReturned > 0 ? (ret.RefundAmount / ret.QuantityReturned) : 0,
                    OriginalQuantity = ret.QuantityReturned,
                    ProductImage = string.Empty
                }).ToList();

                PrintDialog printDialog = new PrintDialog();
                if (printDialog.ShowDialog() == true)
                {
                    var printVisual = CreateReturnReceiptPrint(printItems, selectedSale);
                    printDialog.PrintVisual(printVisual, "Return Receipt");
                    MessageBox.Show("Return receipt reprinted successfully", "Success");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reprinting return receipt: " + ex.Message, "Error");
            }
        }

        #endregion

        #region Return Items List

        /// <summary>
        /// Total and net show the same sum of LineTotal; nothing is added or subtracted between
        /// them here.
        /// </summary>
        private void UpdateReturnTotal()
        {
            decimal total = currentReturnItems.Sum(x => x.LineTotal);
            ReturnTotalAmountText.Text = $"Rs {total:F2}";
            ReturnNetAmountText.Text = $"Rs {total:F2}";
        }

        /// <summary>
        /// New lines get a PropertyChanged subscription so edits to a line refresh the total. Clear
        /// raises a Reset with no NewItems, so in that case only the total and count are updated.
        /// </summary>
        private void CurrentReturnItems_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ReturnItemDisplay item in e.NewItems)
                {
                    item.PropertyChanged += (s, args) => { UpdateReturnTotal(); };
                }
            }
            UpdateReturnTotal();
            UpdateReturnItemsTitle();
        }

        private void UpdateReturnItemsTitle()
        {
            ItemsToReturnCountText.Text = $"({currentReturnItems.Count})";
        }

        /// <summary>
        /// Empties only the return list. The chosen invoice, its grid and any loaded held group id
        /// stay, so a following save still replaces that group.
        /// </summary>
        private void ClearReturnItems_Click(object sender, RoutedEventArgs e)
        {
            currentReturnItems.Clear();
            UpdateReturnTotal();
            UpdateReturnItemsTitle();
        }

        #endregion Return Items List

        #region Save and Print Return

        /// <summary>
        /// F3 path: the return is saved as Approved, which adds stock back.
        /// </summary>
        private void SaveReturn_Click(object sender, RoutedEventArgs e)
        {
            SaveReturnWithStatus("Approved");
        }

        /// <summary>
        /// F4 path: status Pending leaves stock untouched and gives the rows a group id, so they
        /// appear as a held return in the drawer.
        /// </summary>
        private void HoldReturnAction_Click(object sender, RoutedEventArgs e)
        {
            SaveReturnWithStatus("Pending");
        }

        /// <summary>
        /// Writes one SalesReturn per return line with the given status and reports whether it got
        /// through; with no sale or no lines it warns and returns false. Notes come from whichever
        /// notes control is visible. The two flags let PrintReturn save silently while keeping the
        /// lines on screen for the receipt.
        /// </summary>
        private bool SaveReturnWithStatus(string status, bool clearFormAfterSave = true, bool showMessage = true)
        {
            try
            {
                if (selectedSale == null || currentReturnItems.Count == 0)
                {
                    MessageBox.Show("Please select an invoice and add at least one item to return", "Warning");
                    return false;
                }

                string notes = GetReturnNotes();

                // If editing an existing held group, remove prior rows first.
                // When holding again, keep the same group id so the receipt stays grouped.
                string returnGroupIdToUse;
                if (!string.IsNullOrWhiteSpace(currentLoadedReturnGroupId))
                {
                    // A loaded group's old rows are deleted before any new row is written. Holding
                    // it again reuses its id; approving it writes rows with an empty group id.
                    returnService.DeleteReturnsByGroupId(currentLoadedReturnGroupId);
                    returnGroupIdToUse = status.Equals("Pending", StringComparison.OrdinalIgnoreCase)
                        ? currentLoadedReturnGroupId
                        : string.Empty;
                }
                else
                {
                    // A new hold gets a fresh Guid in "N" format, 32 hex digits with no hyphens,
                    // shared by every row of this save. An approval gets an empty group id.
                    returnGroupIdToUse = status.Equals("Pending", StringComparison.OrdinalIgnoreCase)
                        ? Guid.NewGuid().ToString("N")
                        : string.Empty;
                }

                // The loop works on a snapshot of the items, not the live bound collection. Every
                // row of one save carries the same date, so the return stays one batch.
                var items = currentReturnItems.ToList();
                var returnDate = DateTime.Now;
                foreach (var item in items)
                {
                    var returnRecord = new OBRENEX.Models.SalesReturn
                    {
                        SaleId = selectedSale.Id,
                        ProductId = item.ProductId,
                        ProductName = item.ProductName,
                        QuantityReturned = item.Quantity,
                        RefundAmount = item.LineTotal,
                        Reason = "",
                        ReturnDate = returnDate,
                        Status = status,
                        Notes = notes,
                        ReturnGroupId = returnGroupIdToUse
                    };
                    // Each row is created on its own. An exception here ends the loop, earlier
                    // rows stay written, and the catch below reports it and returns false.
                    returnService.CreateReturn(returnRecord);

                    // Add returned quantity back to inventory ONLY for Approved returns (do not restock on hold/pending)
                    if (status == "Approved")
                    {
                        try
                        {
                            // Restocking reads the current stock and writes stock plus the
                            // returned quantity: 10 in stock and 3 returned gives 13. A failure
                            // for one product is swallowed, so the remaining lines still restock.
                            var product = productService.GetProductById(item.ProductId);
                            if (product != null)
                            {
                                int newStock = product.QuantityInStock + item.Quantity;
                                productService.UpdateProductStock(item.ProductId, newStock);
                            }
                        }
                        catch (Exception)
                        {
                            // do not abort other items
                        }
                    }
                }

                if (showMessage)
                {
                    if (status == "Pending")
                    {
                        MessageBox.Show("Return held successfully", "Success");
                    }
                    else
                    {
                        MessageBox.Show("Return saved successfully", "Success");
                    }
                }
                if (clearFormAfterSave)
                {
                    ClearForm();
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Saves as Approved without clearing or messaging, then prints from the lines and sale
        /// still on screen. If the save fails, nothing is printed. Once saved, the form is cleared
        /// whether or not the dialog was cancelled, and the message says whether a receipt was
        /// printed.
        /// </summary>
        private void PrintReturn_Click(object sender, RoutedEventArgs e)
        {
            if (currentReturnItems.Count == 0 || selectedSale == null)
            {
                MessageBox.Show("Please select an invoice and add at least one item to return", "Warning");
                return;
            }

            // Ensure data persisted before printing
            if (!SaveReturnWithStatus("Approved", clearFormAfterSave: false, showMessage: false)) return;

            try
            {
                PrintDialog printDialog = new PrintDialog();
                bool printed = false;
                if (printDialog.ShowDialog() == true)
                {
                    // currentReturnItems is still filled because the save above ran with
                    // clearFormAfterSave set to false.
                    var printVisual = CreateReturnReceiptPrint(currentReturnItems.ToList(), selectedSale);
                    printDialog.PrintVisual(printVisual, "Return Receipt");
                    printed = true;
                }

                if (printed)
                {
                    MessageBox.Show("Return saved and receipt printed successfully", "Success");
                }
                else
                {
                    MessageBox.Show("Return saved successfully", "Success");
                }
                ClearForm();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a receipt 240 units wide entirely in code. It contains: a header from app
        /// settings, a title, the order number and time, an optional customer row, the item table,
        /// the totals, a footer and an invoice-number barcode. The refund total is the sum of
        /// LineTotal over the lines passed in.
        /// </summary>
        private System.Windows.FrameworkElement CreateReturnReceiptPrint(List<ReturnItemDisplay> returnItems, Sale currentSale)
        {
            decimal totalRefund = returnItems.Sum(x => x.LineTotal);

            // Load invoice header settings
            var headerInfo = LoadInvoiceHeaderSettings();

            // Create receipt border for better visibility
            var receiptBorder = new Border
            {
                Width = 240,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(6, 4, 6, 4),
                Background = Brushes.White
            };

            // The inner stack is 228 wide, and rows and text are fixed at 220 so they centre
            // inside it.
            var printStack = new StackPanel { Margin = new Thickness(0, 8, 0, 8), Width = 228, HorizontalAlignment = HorizontalAlignment.Center };

            // Header
            printStack.Children.Add(new TextBlock { Text = headerInfo.businessName, Width = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            printStack.Children.Add(new TextBlock { Text = headerInfo.address, Width = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(headerInfo.phone))
            {
                printStack.Children.Add(new TextBlock { Text = headerInfo.phone, Width = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
            }
            // separator under address / phone
            printStack.Children.Add(new TextBlock { Text = "───────────────────────────────", Width = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center });

            // Title
            printStack.Children.Add(new TextBlock { Text = "RETURN INVOICE", Width = 220, TextAlignment = TextAlignment.Center, FontFamily = new FontFamily("Consolas"), FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 6) });

            // Order / Date row
            var meta = new Grid { Margin = new Thickness(0, 0, 0, 2), Width = 220 };
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            // The order line shows the invoice number stored on the Sale. The date is the time of
            // printing, also on reprints.
            var orderL = new TextBlock { Text = currentSale != null ? "Order#: " + currentSale.InvoiceNumber : "Order#: —", FontFamily = new FontFamily("Consolas"), FontSize = 10, Width = 125 };
            var dateR = new TextBlock { Text = $"Date: {DateTime.Now:dd/MM/yyyy HH:mm}", FontFamily = new FontFamily("Consolas"), FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Width = 90 };
            Grid.SetColumn(orderL, 0); Grid.SetColumn(dateR, 1);
            meta.Children.Add(orderL); meta.Children.Add(dateR);
            printStack.Children.Add(meta);

            // Customer (if present)
            if (currentSale != null && !string.IsNullOrWhiteSpace(currentSale.CustomerName) && !currentSale.CustomerName.Equals("Walk-in Customer", StringComparison.OrdinalIgnoreCase))
            {
                // The customer row appears only for a named customer other than "Walk-in
                // Customer". Its phone text is empty when the sale has no phone.
                var custRow = new Grid { Width = 220, Margin = new Thickness(0, 0, 0, 4) };
                custRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
                custRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
                var custL = new TextBlock { Text = "Customer: " + currentSale.CustomerName, FontFamily = new FontFamily("Consolas"), FontSize = 9, Margin = new Thickness(2, 0, 6, 0) };
                var custR = new TextBlock { Text = !string.IsNullOrWhiteSpace(currentSale.CustomerPhone) ? "Phone: " + currentSale.CustomerPhone : string.Empty, FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right };
                Grid.SetColumn(custL, 0); Grid.SetColumn(custR, 1);
                custRow.Children.Add(custL); custRow.Children.Add(custR);
                printStack.Children.Add(custRow);
            }

            // Separator
            printStack.Children.Add(new TextBlock { Text = "─────────────────────────────────────────────────────", FontFamily = new FontFamily("Consolas"), FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Width = 220 });

            // Table header
            var tableHeader = new Grid { Width = 220 };
            // Description takes the remaining width, followed by 34, 38 and 42 for quantity, price
            // and refund. Every item row repeats these widths so the columns line up under the
            // header.
            tableHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            tableHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            tableHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            tableHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            tableHeader.Children.Add(new TextBlock { Text = "Description", FontFamily = new FontFamily("Consolas"), FontSize = 9, FontWeight = FontWeights.Bold, Margin = new Thickness(3, 0, 3, 0) });
            tableHeader.Children.Add(new TextBlock { Text = "Qty", FontFamily = new FontFamily("Consolas"), FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(3, 0, 3, 0) });
            tableHeader.Children.Add(new TextBlock { Text = "Price", FontFamily = new FontFamily("Consolas"), FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(3, 0, 3, 0) });
            tableHeader.Children.Add(new TextBlock { Text = "Refund", FontFamily = new FontFamily("Consolas"), FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(3, 0, 3, 0) });
            // Header cells are placed by the order they were added: 0 Description, 1 Qty, 2 Price,
            // 3 Refund.
            Grid.SetColumn(tableHeader.Children[0], 0);
            Grid.SetColumn(tableHeader.Children[1], 1);
            Grid.SetColumn(tableHeader.Children[2], 2);
            Grid.SetColumn(tableHeader.Children[3], 3);
            printStack.Children.Add(tableHeader);

            printStack.Children.Add(new TextBlock { Text = "─────────────────────────────────────────────────────", FontFamily = new FontFamily("Consolas"), FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Width = 220 });

            // Items
            foreach (var item in returnItems)
            {
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2), Width = 220 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });

                // Long names wrap within the description column instead of being cut off.
                var nameBlock = new TextBlock { Text = item.ProductName ?? "", FontFamily = new FontFamily("Consolas"), FontSize = 9, Margin = new Thickness(3, 0, 3, 0), TextWrapping = TextWrapping.Wrap };
                var qtyBlock = new TextBlock { Text = item.Quantity.ToString(), FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right };
                var priceBlock = new TextBlock { Text = item.UnitPrice.ToString("F2"), FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right };
                var totalBlock = new TextBlock { Text = item.LineTotal.ToString("F2"), FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Right };

                Grid.SetColumn(nameBlock, 0);
                Grid.SetColumn(qtyBlock, 1);
                Grid.SetColumn(priceBlock, 2);
                Grid.SetColumn(totalBlock, 3);

                row.Children.Add(nameBlock);
                row.Children.Add(qtyBlock);
                row.Children.Add(priceBlock);
                row.Children.Add(totalBlock);
                printStack.Children.Add(row);
            }

            printStack.Children.Add(new TextBlock { Text = "─────────────────────────────────────────────────────", FontFamily = new FontFamily("Consolas"), FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center, Width = 220, Margin = new Thickness(0, 4, 0, 2) });

            // Totals row
            var totalRow = new Grid { Margin = new Thickness(0, 2, 0, 2), Width = 220 };
            totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            totalRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(72) });
            var totalLeft = new StackPanel();
            totalLeft.Children.Add(new TextBlock { Text = "Total Refund", FontFamily = new FontFamily("Consolas"), FontSize = 10 });
            var totalRight = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            totalRight.Children.Add(new TextBlock { Text = $"Rs. {totalRefund:F2}", FontFamily = new FontFamily("Consolas"), FontSize = 10 });
            Grid.SetColumn(totalLeft, 0); Grid.SetColumn(totalRight, 1);
            totalRow.Children.Add(totalLeft);
            totalRow.Children.Add(totalRight);
            printStack.Children.Add(totalRow);

            // Prominent total box (copy of sales receipt style)
            try
            {
                // The boxed total repeats the same amount in larger type. Any exception while
                // building it is swallowed, and the receipt is produced without the box.
                var totalBox = new Border
                {
                    Width = 220,
                    BorderBrush = Brushes.Black,
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(6),
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 6, 0, 6),
                    Padding = new Thickness(6)
                };

                var boxContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                boxContent.Children.Add(new TextBlock { Text = "TOTAL REFUND", FontFamily = new FontFamily("Consolas"), FontSize = 11, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
                boxContent.Children.Add(new TextBlock { Text = $"Rs. {totalRefund:F2}", FontFamily = new FontFamily("Consolas"), FontSize = 14, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
                totalBox.Child = boxContent;
                printStack.Children.Add(totalBox);
            }
            catch { }

            // Separator + Footer
            printStack.Children.Add(new TextBlock { Text = "═══════════════════════════════", FontFamily = new FontFamily("Consolas"), FontSize = 7.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 3) });

            printStack.Children.Add(new TextBlock { Text = "Thank you!", FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
            printStack.Children.Add(new TextBlock { Text = "Developed by Quavefen Solutions", FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center });
            printStack.Children.Add(new TextBlock { Text = "Contact: (+00)555-0100000", FontFamily = new FontFamily("Consolas"), FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 0) });

            // Invoice barcode (Code 128) — scans back to the original invoice number
            try
            {
                // The barcode and number print only when the sale has an invoice number. The
                // System.Drawing image is saved as PNG to memory and read back into a BitmapImage
                // with OnLoad caching, so it is decoded before the stream is disposed. It is then
                // frozen.
                if (currentSale != null && !string.IsNullOrWhiteSpace(currentSale.InvoiceNumber))
                {
                    using (var bmp = OBRENEX.Services.BarcodeService.GenerateInvoiceBarcodeImage(currentSale.InvoiceNumber))
                    {
                        if (bmp != null)
                        {
                            using (var ms = new System.IO.MemoryStream())
                            {
                                bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                ms.Position = 0;
                                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                                bitmap.BeginInit();
                                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                                bitmap.StreamSource = ms;
                                bitmap.EndInit();
                                bitmap.Freeze();

                                // The Viewbox scales the barcode uniformly to fit 200 by 56.
                                var vb = new Viewbox { Width = 200, Height = 56, Stretch = System.Windows.Media.Stretch.Uniform };
                                var img = new Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = 200, MaxHeight = 56 };
                                vb.Child = img;
                                printStack.Children.Add(vb);
                            }
                        }
                    }

                    printStack.Children.Add(new TextBlock { Text = currentSale.InvoiceNumber, FontFamily = new FontFamily("Consolas"), FontSize = 8.5, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, Width = 200 });
                }
            }
            catch { }

            receiptBorder.Child = printStack;

            // The receipt is in no window, so it is laid out here; PrintVisual draws nothing of an
            // element that was never measured and arranged.
            receiptBorder.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            receiptBorder.Arrange(new Rect(receiptBorder.DesiredSize));
            return receiptBorder;
        }

        /// <summary>
        /// Returns the business name, address and phone for the receipt header. It creates
        /// AppSettings if the table is missing, then reads the newest row (highest Id) that matches
        /// the signed-in user's uuid or has a NULL user_id. user_id itself is bound as DBNull. Each
        /// empty field gets its own default, and a database error or no matching row returns all
        /// defaults.
        /// </summary>
        private (string businessName, string address, string phone) LoadInvoiceHeaderSettings()
        {
            try
            {
                using (var conn = new MySqlConnection(DatabaseConfig.ConnectionString))
                {
                    conn.Open();

                    // Ensure AppSettings table exists
                    using (var createCmd = new MySqlCommand(@"
                        CREATE TABLE IF NOT EXISTS AppSettings (
                            Id INTEGER PRIMARY KEY AUTO_INCREMENT,
                            BusinessName TEXT,
                            Address TEXT,
                            PhoneNumber TEXT,
                            user_id INTEGER,
                            user_uuid TEXT,
                            CreatedDate TEXT
                        )", conn))
                    {
                        createCmd.ExecuteNonQuery();
                    }

                    using (var cmd = new MySqlCommand(@"
                        SELECT BusinessName, Address, PhoneNumber
                        FROM AppSettings
                        WHERE (user_id = @user_id OR user_uuid = @user_uuid OR user_id IS NULL)
                        ORDER BY Id DESC LIMIT 1", conn))
                    {
                        cmd.Parameters.AddWithValue("@user_id", DBNull.Value);
                        cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                string businessName = reader["BusinessName"]?.ToString();
                                string address = reader["Address"]?.ToString();
                                string phone = reader["PhoneNumber"]?.ToString();

                                if (string.IsNullOrWhiteSpace(businessName))
                                    businessName = "Quavefen POS";
                                if (string.IsNullOrWhiteSpace(address))
                                    address = "Main Market, City Road";
                                if (string.IsNullOrWhiteSpace(phone))
                                    phone = "Phone: 0300-1234567";

                                return (businessName, address, phone);
                            }
                        }
                    }
                }
            }
            catch { }

            // Default values if loading fails
            return ("Quavefen POS", "Main Market, City Road", "Phone: 0300-1234567");
        }


        /// <summary>
        /// Resets all per-return state: both search boxes, the return list, the notes (closing the
        /// editor), the loaded group id and the selected sale. It then shows the empty grid and
        /// header. Clearing the invoice box raises its TextChanged, which closes the suggestion
        /// popup.
        /// </summary>
        private void ClearForm()
        {
            InvoiceNumberSearchBox.Clear();
            ProductReturnSearchBox.Clear();
            currentReturnItems.Clear();
            ReturnNotesBox.Clear();
            ReturnNotesView.Text = string.Empty;
            ReturnNotesBox.Visibility = Visibility.Collapsed;
            ReturnNotesView.Visibility = Visibility.Visible;
            _isEditingReturnNotes = false;
            currentLoadedReturnGroupId = string.Empty;
            selectedSale = null;
            filteredProducts = new List<Product>();
            RefreshProductGrid();
            ClearInvoiceDetails();
            UpdateReturnTotal();
        }

        #endregion

        #region Notes editing

        /// <summary>
        /// Reads the editor while it is open, so notes typed but not yet confirmed with the check
        /// button are still saved.
        /// </summary>
        private string GetReturnNotes()
        {
            if (ReturnNotesBox.Visibility == Visibility.Visible)
            {
                return ReturnNotesBox.Text ?? string.Empty;
            }

            return ReturnNotesView.Text ?? string.Empty;
        }

        /// <summary>
        /// Toggles between view and edit. Entering copies the view text into the editor and focuses
        /// it; leaving copies the edited text back. The icon shows ✔ while editing and ✎ otherwise.
        /// </summary>
        private void ReturnNotesEditBtn_Click(object sender, RoutedEventArgs e)
        {
            _isEditingReturnNotes = !_isEditingReturnNotes;

            if (_isEditingReturnNotes)
            {
                ReturnNotesBox.Visibility = Visibility.Visible;
                ReturnNotesView.Visibility = Visibility.Collapsed;
                ReturnNotesBox.Text = ReturnNotesView.Text ?? string.Empty;
                ReturnNotesBox.Focus();
                ReturnNotesEditIcon.Text = "✔";
            }
            else
            {
                ReturnNotesBox.Visibility = Visibility.Collapsed;
                ReturnNotesView.Visibility = Visibility.Visible;
                ReturnNotesView.Text = ReturnNotesBox.Text ?? string.Empty;
                ReturnNotesEditIcon.Text = "✎";
            }
        }
        #endregion
        /// <summary>
        /// Reloads the invoice suggestions and redraws the product grid, keeping the selected sale
        /// and the return list.
        /// </summary>
        private void LoadReturns(object sender, RoutedEventArgs e)
        {
            LoadInvoices();
            RefreshProductGrid();
        }
    }
}
