/*
 * Code-behind for a WPF page that lists products with search and paging, adds products from an
 * inline form, edits them in a dialog built in code, deletes them, and imports products from CSV
 * or Excel files. On startup it fetches categories, active brands, active units and every product
 * (inactive ones included) in parallel, fills the three combo boxes and caches the products in
 * allProducts. Every later change to the view goes through RefreshProductPage, which filters and
 * sorts that cache, refills the bound Products collection for the current page, and updates the
 * summary figures and the pager. Each write (add, edit, delete, import) goes to a service and then
 * calls LoadProducts, which refetches the cache and returns to page one. The combo boxes share
 * placeholder strings at index 0, and validation and saving treat those strings as "nothing
 * chosen".
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBRENEX.Models;
using OBRENEX.Database;
using Microsoft.Win32;
using OBRENEX.Services;
using OBRENEX.Views;

namespace OBRENEX.Views
{
    public partial class ProductsPage : Page
    {
        /// <summary>
        /// Single service instance shared by every operation on the page: listing, lookup by id or
        /// barcode, add, update, delete and product-code generation.
        /// </summary>
        private ProductService ProductService;
        private CategoryService categoryService;
        private BrandService brandService;
        private UnitTypeService unitTypeService;
        private BatchImportExportService importExportService;
        /// <summary>
        /// Collection bound to ProductsGrid that holds only the rows of the current page;
        /// RefreshProductPage clears and refills it rather than replacing the grid's ItemsSource.
        /// </summary>
        private ObservableCollection<ProductListItem> Products;
        /// <summary>
        /// Cache of all products, inactive ones included, that search and paging work from; it
        /// stays null until the first load finishes, and GetFilteredProducts returns an empty list
        /// in that state.
        /// </summary>
        private List<Product> allProducts;
        /// <summary>
        /// Number of products that match the current search, not the size of the cache; the pager
        /// text and the page count are based on it.
        /// </summary>
        private int totalProductsCount;
        /// <summary>
        /// Public so that bindings can read them, because the page is its own DataContext; each
        /// read calls PermissionHelper again for the current user.
        /// </summary>
        public bool CanAddProductPermission => PermissionHelper.CanAddProduct(CurrentUser.Instance);
        public bool CanEditProductPermission => PermissionHelper.CanEditProduct(CurrentUser.Instance);
        public bool CanDeleteProductPermission => PermissionHelper.CanDeleteProduct(CurrentUser.Instance);
        /// <summary>
        /// A null tooltip means no tooltip is shown, so the message appears only when the user
        /// lacks the permission.
        /// </summary>
        public string EditProductTooltip => CanEditProductPermission ? null : "You dont have permission to edit product";
        public string DeleteProductTooltip => CanDeleteProductPermission ? null : "You dont have permission to delete product";

        /// <summary>
        /// currentPage is 1-based, and RefreshProductPage clamps it to totalPages; totalPages is
        /// never below 1, even when no product matches.
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 15;
        private int totalPages = 1;

        /// <summary>
        /// The named controls exist only after InitializeComponent, so it must run first; the
        /// services must be created before GenerateProductCode and before the load that starts at
        /// the end.
        /// </summary>
        public ProductsPage()
        {
            InitializeComponent();
            DataContext = this;
            ProductService = new ProductService();
            categoryService = new CategoryService();
            brandService = new BrandService();
            unitTypeService = new UnitTypeService();
            importExportService = new BatchImportExportService();

            // Demo mode: Hide import/export buttons if in demo mode
            DemoMode.ProtectImportExportButton(ProductCsvTemplateButton);
            DemoMode.ProtectImportExportButton(ProductCsvImportButton);
            DemoMode.ProtectImportExportButton(ProductExcelImportButton);

            // The grid is bound once, here, before any data arrives; later refreshes change this
            // same collection, so the grid picks up the rows without being bound again.
            Products = new ObservableCollection<ProductListItem>();
            ProductsGrid.ItemsSource = Products;
            // Pre-fills the add form with a fresh code; ClearForm asks for a new one after each
            // successful add.
            ProductCodeBox.Text = ProductService.GenerateProductCode();
            // Shows or hides the add form before the data is loaded.
            CheckProductPermissions();
            // The load runs without being awaited, so the constructor returns before the data
            // arrives; LoadInitialDataAsync catches and reports its own errors, so discarding the
            // task loses no exception.
            _ = LoadInitialDataAsync();
        }

        /// <summary>
        /// Runs four read queries on thread-pool threads at the same time and then fills the
        /// controls. The await resumes on the UI thread, so the assignments that follow may touch
        /// the controls. The loading scope stays open until the using block ends, which is after
        /// the await, so the loading indicator covers the whole fetch.
        /// </summary>
        private async System.Threading.Tasks.Task LoadInitialDataAsync()
        {
            using (LoadingService.BeginScope("Loading Products & Categories..."))
            {
                try
                {
                    // Categories are not filtered, but brands and unit types are limited to active
                    // entries, so an existing product may refer to a brand or unit that is missing
                    // from these lists.
                    var categoriesTask = System.Threading.Tasks.Task.Run(() =>
                        categoryService.GetAllCategories().Select(c => c.Name).ToList());
                    var brandsTask = System.Threading.Tasks.Task.Run(() =>
                        brandService.GetAllBrands().Where(b => b.IsActive).Select(b => b.Name).ToList());
                    var sizesTask = System.Threading.Tasks.Task.Run(() =>
                        unitTypeService.GetAllUnitTypes().Where(u => u.IsActive).Select(u => u.Name).ToList());
                    var productsTask = System.Threading.Tasks.Task.Run(() =>
                        ProductService.GetAllProducts(includeInactive: true));

                    // If any of the four queries throws, the await rethrows the exception, none of
                    // the combo boxes or the cache is filled, and the catch shows a message.
                    await System.Threading.Tasks.Task.WhenAll(categoriesTask, brandsTask, sizesTask, productsTask);

                    // Populate UI on main thread
                    var cats = categoriesTask.Result;
                    // The placeholder sits at index 0 and is selected at first;
                    // ValidateProductForm rejects index 0 for the category, and the unit and brand
                    // checks compare against these same literal strings.
                    cats.Insert(0, "Please select Category");
                    CategoryBox.ItemsSource = cats;
                    CategoryBox.SelectedIndex = 0;

                    var brs = brandsTask.Result;
                    brs.Insert(0, "Please select Brand");
                    BrandBox.ItemsSource = brs;
                    BrandBox.SelectedIndex = 0;

                    var szs = sizesTask.Result;
                    szs.Insert(0, "Please select Unit");
                    SizeBox.ItemsSource = szs;
                    SizeBox.SelectedIndex = 0;

                    // Replaces the cache and starts at page one; the current search text still
                    // applies, because GetFilteredProducts reads SearchBox directly.
                    allProducts = productsTask.Result;
                    currentPage = 1;
                    RefreshProductPage();
                }
                catch (System.Exception ex)
                {
                    System.Windows.MessageBox.Show("Error loading products: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Synchronous reload on the UI thread, called after every write. It refetches the whole
        /// cache and resets to page one, while the text in the search box keeps filtering the
        /// result.
        /// </summary>
        private void LoadProducts()
        {
            using (LoadingService.BeginScope("Loading Products..."))
            {
                try
                {
                    allProducts = ProductService.GetAllProducts(includeInactive: true);
                    currentPage = 1;
                    RefreshProductPage();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads only the add permission: without it the inline add form is disabled and collapsed.
        /// Edit and delete permissions are exposed through the properties above instead.
        /// </summary>
        private void CheckProductPermissions()
        {
            bool canAdd = PermissionHelper.CanAddProduct(CurrentUser.Instance);
            SaveProductButton.IsEnabled = canAdd;
            AddProductExpander.IsEnabled = canAdd;
            AddProductExpander.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
            SaveProductButton.ToolTip = null;
            AddProductExpander.ToolTip = null;
        }

        /// <summary>
        /// Totals cover the whole filtered list, not just the visible page, and use CostPrice and
        /// SellingPrice rather than PurchasePrice and SalePrice. For example, a cost of 100 and
        /// selling price of 120 with 3 in stock, plus a cost of 50 and selling price of 60 with 2
        /// in stock, give a purchase total of 400, a selling total of 480 and a profit of PKR
        /// 80.00.
        /// </summary>
        private void UpdateInventorySummary(List<Product> products)
        {
            try
            {
                int totalProducts = products.Count;
                decimal totalPurchaseValue = products.Sum(m => m.CostPrice * m.QuantityInStock);
                decimal totalSellingValue = products.Sum(m => m.SellingPrice * m.QuantityInStock);
                decimal estimatedProfit = totalSellingValue - totalPurchaseValue;

                TotalProductsText.Text = totalProducts.ToString();
                TotalPurchasePriceText.Text = $"PKR {totalPurchaseValue:F2}";
                TotalSellingPriceText.Text = $"PKR {totalSellingValue:F2}";
                EstimatedProfitText.Text = $"PKR {estimatedProfit:F2}";
            }
            catch (Exception)
            {
                TotalProductsText.Text = "0";
                TotalPurchasePriceText.Text = "PKR 0.00";
                TotalSellingPriceText.Text = "PKR 0.00";
                EstimatedProfitText.Text = "PKR 0.00";
            }
        }

        /// <summary>
        /// Checks the fields in a fixed order and returns false with the message for the first one
        /// that fails; brand, barcode, quantity and unit size are not checked here.
        /// </summary>
        private bool ValidateProductForm(out string validationMessage)
        {
            if (string.IsNullOrWhiteSpace(ProductNameBox.Text))
            {
                validationMessage = "Product Name is required.";
                return false;
            }

            // Index 0 is the placeholder and -1 means nothing is selected, so both fail the check.
            if (CategoryBox.SelectedIndex <= 0)
            {
                validationMessage = "Category is required.";
                return false;
            }

            // A selection that is not a string, or no selection at all, becomes an empty string
            // and fails, just as the placeholder does.
            var unitCandidate = SizeBox.SelectedItem as string ?? string.Empty;
            if (unitCandidate == "Please select Unit" || string.IsNullOrWhiteSpace(unitCandidate))
            {
                validationMessage = "Please select a Unit.";
                return false;
            }

            // TryParse uses the current culture, so an empty box, text that is not a number, zero
            // and negative values all give the same message.
            if (!decimal.TryParse(PurchasePriceBox.Text, out var purchasePrice) || purchasePrice <= 0m)
            {
                validationMessage = "Purchase Price must be greater than zero.";
                return false;
            }

            if (!decimal.TryParse(SalePriceBox.Text, out var salePrice) || salePrice <= 0m)
            {
                validationMessage = "Sale Price must be greater than zero.";
                return false;
            }

            validationMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Handles the add form in this order: validate, parse the numbers, register the category,
        /// check permission, check for a duplicate barcode, build the Product, save, clear the form
        /// and reload. An early return at any step leaves the form as the user filled it.
        /// </summary>
        private void AddProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Validate form
                if (!ValidateProductForm(out var validationMessage))
                {
                    MessageBox.Show(validationMessage);
                    return;
                }

                // Process Size combobox
                string size = (SizeBox.SelectedItem as string) ?? string.Empty;
                
                // Process UnitSize (integer)
                int unitSize = 0;
                // A unit size that is present but not a number stops the add with a message; an
                // empty box falls through to the branch below, where parsing the empty text fails
                // and gives 0.
                if (!string.IsNullOrWhiteSpace(UnitSizeBox.Text))
                {
                    if (!int.TryParse(UnitSizeBox.Text, out unitSize))
                    {
                        MessageBox.Show("Unit Size must be a number.");
                        return;
                    }
                }
                else
                {
                    // Default value if empty
                    unitSize = int.TryParse(UnitSizeBox.Text, out int us) ? us : 0;
                }

                // Process Quantity (integer)
                int quantity = int.TryParse(QuantityBox.Text, out int q) ? q : 0;

                // Process PurchasePrice (decimal)
                decimal purchasePrice = decimal.TryParse(PurchasePriceBox.Text, out decimal pp) ? pp : 0;

                // Process SalePrice (decimal)
                decimal salePrice = decimal.TryParse(SalePriceBox.Text, out decimal sp) ? sp : 0;

                // Default ReorderLevel
                int reorder = 0;

                // Category
                if (!string.IsNullOrWhiteSpace(CategoryBox.Text))
                {
                    // Makes sure the category, trimmed, exists in the category store before the
                    // product refers to it; the product itself stores CategoryBox.Text without
                    // trimming.
                    categoryService.AddCategoryIfNotExists(CategoryBox.Text.Trim());
                }

                // Add permission is read again when the button is clicked, independent of the
                // enabled state that CheckProductPermissions set earlier.
                if (!PermissionHelper.CanAddProduct(CurrentUser.Instance))
                {
                    MessageBox.Show("You do not have permission to add products.");
                    return;
                }

                // Check for duplicate barcode
                string productBarcode = (BarcodeBox.Text ?? string.Empty).Trim();
                // The duplicate check runs only for a barcode that is not empty. The user may
                // knowingly save a second product with the same barcode; answering No, or closing
                // the box, stops the add.
                if (!string.IsNullOrWhiteSpace(productBarcode))
                {
                    var existingProduct = ProductService.GetProductByBarcode(productBarcode);
                    if (existingProduct != null)
                    {
                        var result = MessageBox.Show(
                            $"A product with this barcode already exists:\n\n{existingProduct.ProductName}\n\nDo you want to continue and add another product with the same barcode?",
                            "Duplicate Barcode",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);
                        if (result != MessageBoxResult.Yes)
                            return;
                    }
                }

                // The placeholder means no brand was chosen.
                string brand = BrandBox.Text == "Please select Brand" ? string.Empty : BrandBox.Text;

                // Fills both the current fields and the older ones from the same inputs: the
                // product name is also stored as GenericName and TradeName, the brand as
                // Manufacturer, and the prices as CostPrice and SellingPrice. The inventory
                // summary and the grid's cost column read CostPrice and SellingPrice.
                // PiecesPerPack is fixed at 1. The manufacture date is set to now and the expiry
                // date to one year later. The status text comes from the selected ComboBoxItem,
                // and "Active" is used when nothing is selected. IsActive is true only when that
                // text equals "Active", ignoring case.
                var product = new Product
                {
                    ProductName = ProductNameBox.Text,
                    Category = CategoryBox.Text,
                    Size = size,
                    UnitSize = unitSize,
                    Brand = brand,
                    Barcode = productBarcode,
                    PiecesPerPack = 1,
                    QuantityInStock = quantity,
                    PurchasePrice = purchasePrice,
                    SalePrice = salePrice,
                    ProductCode = ProductCodeBox.Text,
                    ProductImage = Helpers.ProductImageHelper.ToDataUri(ProductImagePathBox.Text),
                    Status = (StatusBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Active",
                    IsActive = ((StatusBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "Active")
                                   .Equals("Active", StringComparison.OrdinalIgnoreCase),
                    AddedDate = DateTime.Now,
                    // Map to legacy/extended product fields
                    GenericName = ProductNameBox.Text,
                    TradeName = ProductNameBox.Text,
                    Manufacturer = brand,
                    PackageType = string.Empty,
                    CostPrice = purchasePrice,
                    SellingPrice = salePrice,
                    ReorderLevel = reorder,
                    ManufactureDate = DateTime.Now,
                    ExpiryDate = DateTime.Now.AddYears(1)
                };

                // After a successful save, the form is cleared, which also fetches a new product
                // code, and the list is reloaded so the new product appears in the cache.
                ProductService.AddProduct(product);
                MessageBox.Show("Product added successfully");
                ClearForm();
                LoadProducts();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks up a barcode when Enter ends the entry and, if a product with that barcode exists,
        /// copies its values into the add form. If none is found the form is left as it is.
        /// </summary>
        private void BarcodeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Barcode scanners typically send Enter as the final character.
            if (e.Key != System.Windows.Input.Key.Enter && e.Key != System.Windows.Input.Key.Return)
                return;

            // prevent the scan etc from bubbling up
            e.Handled = true;

            // Writes the trimmed value back to the box, so the lookup and a later AddProduct_Click
            // both use the same text.
            BarcodeBox.Text = BarcodeBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(BarcodeBox.Text))
                return;

            var product = ProductService.GetProductByBarcode(BarcodeBox.Text);
            if (product != null)
            {
                PopulateProductFieldsFromBarcode(product);
            }
        }

        /// <summary>
        /// Copies the name, quantity, prices, category, brand, unit and unit size of the found
        /// product into the add form. It does not change the product code, status, image or
        /// barcode. Prices use "0.##", so 250.50 shows as "250.5" and 200 shows as "200".
        /// </summary>
        private void PopulateProductFieldsFromBarcode(Product product)
        {
            if (product == null) return;

            // Fill basic fields
            ProductNameBox.Text = product.ProductName;
            QuantityBox.Text = product.QuantityInStock.ToString();
            PurchasePriceBox.Text = product.PurchasePrice.ToString("0.##");
            SalePriceBox.Text = product.SalePrice.ToString("0.##");

            // CATEGORY
            if (!string.IsNullOrWhiteSpace(product.Category))
            {
                // A value missing from the list, such as an inactive brand or unit, is appended to
                // the shared list. Because a List<string> sends no change notifications,
                // ItemsSource is cleared and set again so the combo box shows the new entry before
                // the selection is set. The appended value stays in the list for later use of the
                // form.
                if (CategoryBox.ItemsSource is IList<string> catList && !catList.Contains(product.Category))
                {
                    catList.Add(product.Category);
                    CategoryBox.ItemsSource = null;
                    CategoryBox.ItemsSource = catList;
                }
                // If ItemsSource is not a string list, for example before the initial load has
                // finished, the selection is attempted anyway and has no effect when the value is
                // not among the items.
                CategoryBox.SelectedItem = product.Category;
            }

            // BRAND
            if (!string.IsNullOrWhiteSpace(product.Brand))
            {
                if (BrandBox.ItemsSource is IList<string> brands && !brands.Contains(product.Brand))
                {
                    brands.Add(product.Brand);
                    BrandBox.ItemsSource = null;
                    BrandBox.ItemsSource = brands;
                }
                BrandBox.SelectedItem = product.Brand;
            }

            // SIZE
            if (!string.IsNullOrWhiteSpace(product.Size))
            {
                if (SizeBox.ItemsSource is IList<string> sizes && !sizes.Contains(product.Size))
                {
                    sizes.Add(product.Size);
                    SizeBox.ItemsSource = null;
                    SizeBox.ItemsSource = sizes;
                }
                SizeBox.SelectedItem = product.Size;
            }

            // Unit size
            UnitSizeBox.Text = product.UnitSize.ToString();
        }

        /// <summary>
        /// Every change to the search text goes back to page one and filters the cache again in
        /// memory; the database is not queried.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                currentPage = 1;
                RefreshProductPage();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the visible page from the cache and keeps the page fields consistent. For 31
        /// matches and a page size of 15, the page count is ceiling(31 / 15) = 3. On page 3, the
        /// skip is 30, only one row is taken, and numbering starts at 31, so serial numbers
        /// continue across pages. With 0 matches the page count is still 1.
        /// </summary>
        private void RefreshProductPage()
        {
            try
            {
                Products.Clear();
                var filteredProducts = GetFilteredProducts().ToList();

                totalProductsCount = filteredProducts.Count;
                totalPages = Math.Max(1, (int)Math.Ceiling(totalProductsCount / (double)pageSize));

                // Clamps a page that no longer exists, for example after a search shrinks the list
                // or after a deletion, to the last page that does.
                if (currentPage > totalPages)
                    currentPage = totalPages;

                var skip = (currentPage - 1) * pageSize;
                var pageData = filteredProducts.Skip(skip).Take(pageSize).ToList();

                int serialNo = skip + 1;
                foreach (var product in pageData)
                {
                    // Flattens each product into a grid row. Unit and Size both take product.Size.
                    // CostPrice and PurchasePrice each fall back to the other when they are zero,
                    // so a product that has only one of the two set shows the same value in both
                    // columns.
                    var dto = new ProductListItem
                    {
                        SerialNumber = serialNo++,
                        Id = product.Id,
                        ProductName = product.ProductName,
                        ProductCode = product.ProductCode,
                        Category = product.Category,
                        Brand = product.Brand,
                        Barcode = product.Barcode,
                        Size = product.Size,
                        Unit = product.Size,
                        UnitSize = product.UnitSize,
                        PiecesPerPack = product.PiecesPerPack,
                        QuantityInStock = product.QuantityInStock,
                        CostPrice = product.CostPrice != 0 ? product.CostPrice : product.PurchasePrice,
                        PurchasePrice = product.PurchasePrice != 0 ? product.PurchasePrice : product.CostPrice,
                        SalePrice = product.SalePrice,
                        PackageType = product.PackageType,
                        Status = product.Status,
                        ProductImage = product.ProductImage
                    };
                    Products.Add(dto);
                }

                // The summary is computed from all filtered products, not only pageData; the pager
                // is updated last, after totalPages and currentPage have settled.
                UpdateInventorySummary(filteredProducts);
                UpdatePaginationControls();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Matches the search text against name, code, category, size and package type, as a
        /// substring and ignoring case, with null fields treated as empty; brand and barcode are
        /// not searched. The result is always sorted by product name, and the default string
        /// comparer puts null names first.
        /// </summary>
        private IEnumerable<Product> GetFilteredProducts()
        {
            if (allProducts == null)
                return new List<Product>();

            var filtered = allProducts.AsEnumerable();
            string searchTerm = SearchBox.Text.Trim().ToLower();
            if (!string.IsNullOrEmpty(searchTerm))
            {
                filtered = filtered.Where(p =>
                    (p.ProductName ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (p.ProductCode ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (p.Category ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (p.Size ?? string.Empty).ToLower().Contains(searchTerm) ||
                    (p.PackageType ?? string.Empty).ToLower().Contains(searchTerm));
            }

            return filtered.OrderBy(p => p.ProductName).ToList();
        }

        /// <summary>
        /// Enables the previous and next buttons, rebuilds the page-number buttons, highlights the
        /// current page and writes the "Showing x to y" text. Each named control is checked for
        /// null before use, and any exception is swallowed, so a problem with the pager never
        /// interrupts a refresh.
        /// </summary>
        private void UpdatePaginationControls()
        {
            try
            {
                if (PrevPageBtn != null)
                    PrevPageBtn.IsEnabled = currentPage > 1;

                if (NextPageBtn != null)
                    NextPageBtn.IsEnabled = currentPage < totalPages;

                if (PageNumbersControl != null)
                {
                    // Creates one item per page, numbered 1 to totalPages; PageNumber_Click
                    // expects each generated button's Tag to carry that page number as an int.
                    PageNumbersControl.ItemsSource = Enumerable.Range(1, totalPages).ToList();
                    // Ensure ItemsControl updates
                    PageNumbersControl.UpdateLayout();
                    
                    // Highlight the current page button after items are generated
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var container = PageNumbersControl.ItemContainerGenerator.ContainerFromIndex(currentPage - 1) as ContentPresenter;
                        if (container != null)
                        {
                            var btn = container.ContentTemplate?.FindName("PageBtn", container) as Button;
                            if (btn != null)
                            {
                                ApplyActivePageButtonStyle(btn);
                            }
                        }
                    }), System.Windows.Threading.DispatcherPriority.Loaded);
                }

                if (ProductsCountText != null)
                {
                    if (totalProductsCount == 0)
                    {
                        ProductsCountText.Text = "Showing 0 of 0";
                    }
                    else
                    {
                        // For example, on page 3 with 31 matches the first row shown is 31 and the
                        // last is min(45, 31) = 31, giving "Showing 31 to 31 of 31".
                        int shownFrom = ((currentPage - 1) * pageSize) + 1;
                        int shownTo = Math.Min(currentPage * pageSize, totalProductsCount);
                        ProductsCountText.Text = $"Showing {shownFrom} to {shownTo} of {totalProductsCount}";
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets every page button whose container has been created to the inactive colours, then
        /// paints the given button as active. Buttons without a container, or without a PageBtn
        /// element in their template, are skipped. New brushes are created on every call.
        /// </summary>
        private void ApplyActivePageButtonStyle(Button btn)
        {
            if (btn == null || PageNumbersControl == null) return;
            
            // Reset all buttons to inactive state
            for (int i = 0; i < PageNumbersControl.Items.Count; i++)
            {
                var container = PageNumbersControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                if (container != null)
                {
                    var pageBtn = container.ContentTemplate?.FindName("PageBtn", container) as Button;
                    if (pageBtn != null)
                    {
                        pageBtn.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                        pageBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
                        pageBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
                    }
                }
            }
            
            // Set the active button style - blue background with white text
            btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
            btn.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            btn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
        }

        /// <summary>
        /// Jumps to the page stored in the button's Tag; a sender or Tag of another type is
        /// ignored, and a page beyond the last one is clamped by RefreshProductPage.
        /// </summary>
        private void PageNumber_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pageNum)
            {
                currentPage = pageNum;
                RefreshProductPage();
            }
        }

        /// <summary>
        /// Does nothing on the first page, so no refresh runs at that edge.
        /// </summary>
        private void PrevPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                currentPage--;
                RefreshProductPage();
            }
        }

        /// <summary>
        /// Does nothing on the last page, so no refresh runs at that edge.
        /// </summary>
        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                RefreshProductPage();
            }
        }

        /// <summary>
        /// Writes a sample CSV with twelve columns and three example rows to a file the user
        /// chooses. The column list is repeated in the confirmation message, so a change to the
        /// columns must be made in both places.
        /// </summary>
        private void DownloadCSVTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.BlockImportExport())
                return;

            try
            {
                var dialog = new SaveFileDialog
                {
                    Title = "Save CSV Template",
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = "Products_Template.csv",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                {
                    // Rows end in "\n" only. In the first sample row the image path is quoted, and
                    // the C# escapes produce single backslashes in the file.
                    string csv = "ProductName,ProductCode,Category,Brand,Barcode,Size,UnitSize,QuantityInStock,PurchasePrice,SalePrice,ProductImage,Status\n";
                    csv += "Coffee Beans,PRD-1001,Beverages,Acme,1234567890123,PCS,1,50,200.00,250.00,\"C:\\Images\\coffee.png\",Active\n";
                    csv += "BBQ Sauce,PRD-1002,Condiments,GrillMaster,1234567890124,PACK,6,30,150.00,190.00,,Active\n";
                    csv += "Mineral Water,PRD-1003,Beverages,ClearSpring,1234567890125,PCS,1,120,40.00,55.00,,Active\n";

                    // WriteAllText overwrites any existing file; the dialog handles the overwrite
                    // prompt before this call.
                    System.IO.File.WriteAllText(dialog.FileName, csv);
                    System.Windows.MessageBox.Show($"CSV template saved to: {dialog.FileName}\n\nColumns: ProductName, ProductCode, Category, Brand, Barcode, Size, UnitSize, QuantityInStock, PurchasePrice, SalePrice, ProductImage, Status\n\nYou can edit this file and import it back using the CSV Import button.",
                        "Template Downloaded", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating template: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Imports products from a CSV file through the batch service and reports the outcome. At
        /// most five errors are listed: with 8 errors, five are shown followed by "... and 3 more
        /// errors". The warning icon appears when any row failed.
        /// </summary>
        private void ImportCSV_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.BlockImportExport())
                return;

            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select CSV File",
                    Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                {
                    var result = importExportService.BulkImportProductsFromCSV(dialog.FileName);
                    string message = result.Message + "\n\n";
                    
                    if (result.SuccessCount > 0)
                        message += $"✅ {result.SuccessCount} Products imported successfully\n";
                    
                    if (result.FailureCount > 0)
                    {
                        message += $"❌ {result.FailureCount} Products failed to import\n";
                        if (result.Errors.Count > 0)
                        {
                            message += "\nErrors:\n" + string.Join("\n", result.Errors.Take(5));
                            if (result.Errors.Count > 5)
                                message += $"\n... and {result.Errors.Count - 5} more errors";
                        }
                    }

                    System.Windows.MessageBox.Show(message, "Import Result", MessageBoxButton.OK, 
                        result.FailureCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    
                    // The cache is reloaded after every import the user confirmed, even when every
                    // row failed, so any rows that were partly imported are shown.
                    LoadProducts();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Import error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same flow and reporting as the CSV import, but it accepts .xlsx or .xls files and calls
        /// BulkImportProducts instead.
        /// </summary>
        private void ImportExcel_Click(object sender, RoutedEventArgs e)
        {
            if (DemoMode.BlockImportExport())
                return;

            try
            {
                var dialog = new OpenFileDialog
                {
                    Title = "Select Excel File",
                    Filter = "Excel files (*.xlsx;*.xls)|*.xlsx;*.xls|All files (*.*)|*.*",
                    InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                };

                if (dialog.ShowDialog() == true)
                {
                    var result = importExportService.BulkImportProducts(dialog.FileName);
                    string message = result.Message + "\n\n";
                    
                    if (result.SuccessCount > 0)
                        message += $"✅ {result.SuccessCount} Products imported successfully\n";
                    
                    if (result.FailureCount > 0)
                    {
                        message += $"❌ {result.FailureCount} Products failed to import\n";
                        if (result.Errors.Count > 0)
                        {
                            message += "\nErrors:\n" + string.Join("\n", result.Errors.Take(5));
                            if (result.Errors.Count > 5)
                                message += $"\n... and {result.Errors.Count - 5} more errors";
                        }
                    }

                    System.Windows.MessageBox.Show(message, "Import Result", MessageBoxButton.OK, 
                        result.FailureCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
                    
                    LoadProducts();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Import error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Stores the chosen path in ProductImagePathBox, which AddProduct_Click passes to
        /// ProductImageHelper.ToDataUri when saving. If the file cannot be loaded as an image, the
        /// preview is cleared but the path is kept.
        /// </summary>
        private void BrowseImage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "Select Product Image",
                Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*"
            };
            if (dlg.ShowDialog() == true)
            {
                ProductImagePathBox.Text = dlg.FileName;
                try
                {
                    ProductImagePreview.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(dlg.FileName, UriKind.Absolute));
                }
                catch { ProductImagePreview.Source = null; }
            }
        }

        /// <summary>
        /// The button's Tag carries the grid row; the product is fetched again by Id so the dialog
        /// edits the stored record rather than the flattened row. A missing Tag or a product that
        /// no longer exists does nothing.
        /// </summary>
        private void EditProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = sender as Button;
                var dto = btn?.Tag as ProductListItem;
                if (dto != null)
                {
                    var product = ProductService.GetProductById(dto.Id);
                    if (product != null)
                    {
                        ShowEditProductDialog(product);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows only the name, category and sale price, with the price formatted to two decimals.
        /// </summary>
        private void ViewProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var btn = sender as Button;
                var item = btn?.Tag as ProductListItem;
                if (item != null)
                {
                    var product = ProductService.GetProductById(item.Id);
                    if (product != null)
                    {
                        MessageBox.Show(
                            $"Product: {product.ProductName}\nCategory: {product.Category}\nPrice: {product.SalePrice:F2}",
                            "Product Details",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// After the demo-mode check, it asks for confirmation and deletes by the row's Id;
        /// declining leaves everything unchanged, and a completed delete reloads the cache.
        /// </summary>
        private void DeleteProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Demo mode: Block delete in demo mode
                if (DemoMode.BlockEditOrDelete())
                    return;

                var btn = sender as Button;
                var item = btn?.Tag as ProductListItem;
                if (item != null)
                {
                    var result = MessageBox.Show("Are you sure you want to delete '" + item.ProductName + "'?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    if (result == MessageBoxResult.Yes)
                    {
                        ProductService.DeleteProduct(item.Id);
                        MessageBox.Show("Product deleted successfully");
                        LoadProducts();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a modal edit window entirely in code and blocks in ShowDialog until it closes.
        /// Only the Save handler writes to the passed Product, and it then calls UpdateProduct and
        /// reloads the list; Cancel closes the window without writing. Product code and barcode are
        /// shown read-only, so an edit never changes them.
        /// </summary>
        private void ShowEditProductDialog(Product Product)
        {
            try
            {
                var editWindow = new System.Windows.Window
                {
                    Title = "Edit Product",
                    Width = 620,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    ResizeMode = ResizeMode.NoResize
                };

                var scrollViewer = new System.Windows.Controls.ScrollViewer
                {
                    Padding = new Thickness(15, 20, 15, 15),
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(249, 249, 249))
                };

                var card = new System.Windows.Controls.Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(15)
                };

                var stack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical };
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "Edit Product",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.Black,
                    Margin = new Thickness(0, 0, 0, 18)
                });

                var grid = new System.Windows.Controls.Grid 
                { 
                    Background = System.Windows.Media.Brushes.Transparent
                };
                
                // Add column definitions first
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                
                // Add row definitions
                for (int i = 0; i < 20; i++)
                {
                    // Twenty auto-height rows leave room to spare: the twelve fields fill rows 0
                    // to 3 at three per row, and the buttons go in row 4; unused auto rows take no
                    // space.
                    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                }
                
                int row = 0, col = 0;

                // get theme brush for text
                var textBrush = Application.Current.FindResource("TextPrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Black;
                var borderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));

                // Create text boxes with borders
                var nameBox = new System.Windows.Controls.TextBox { Text = Product.ProductName, Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var nameBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                nameBorder.Child = nameBox;

                // Places a bold label and its control in the next grid cell, moving right and
                // wrapping after column 2. For example, after a field with span 1 at column 2, c
                // becomes 3, so it resets to 0 and r goes up by one. row and col are passed by ref
                // so the caller's position moves on after each field.
                void AddField(string labelText, System.Windows.FrameworkElement control, ref int r, ref int c, int columnSpan = 1)
                {
                    var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(4, 0, 4, 8) };
                    var lbl = new System.Windows.Controls.TextBlock { 
                        Text = labelText, 
                        FontSize = 12, 
                        FontWeight = FontWeights.Bold,
                        Foreground = System.Windows.Media.Brushes.Black, 
                        Margin = new Thickness(0, 0, 0, 3) 
                    };
                    panel.Children.Add(lbl);
                    panel.Children.Add(control);
                    System.Windows.Controls.Grid.SetRow(panel, r);
                    System.Windows.Controls.Grid.SetColumn(panel, c);
                    System.Windows.Controls.Grid.SetColumnSpan(panel, columnSpan);
                    grid.Children.Add(panel);
                    c += columnSpan;
                    if (c > 2) { c = 0; r = r + 1; }
                }

                AddField("Product Name:", nameBorder, ref row, ref col);

                // Category combobox with border
                var categoryBox = new System.Windows.Controls.ComboBox 
                { 
                    Height = 32, 
                    Padding = new Thickness(12,8,12,8), 
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center, 
                    IsEditable = false, 
                    IsTextSearchEnabled = true, 
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, 
                    Background = System.Windows.Media.Brushes.Transparent, 
                    BorderThickness = new Thickness(0), 
                    Foreground = textBrush, 
                    FontSize = 11 
                };
                try
                {
                    // The list holds every category. SelectedItem only takes effect when the
                    // product's category is in the list; otherwise no item is selected and Text
                    // stays empty, which the Save check then rejects.
                    var cats = categoryService.GetAllCategories().Select(c => c.Name).ToList();
                    cats.Insert(0, "Please select Category");
                    categoryBox.ItemsSource = cats;
                    categoryBox.SelectedItem = string.IsNullOrWhiteSpace(Product.Category) ? "Please select Category" : Product.Category;
                }
                catch
                {
                    // If the category query fails, the combo box offers only the product's own
                    // category, or the placeholder when it has none.
                    categoryBox.ItemsSource = new[] { Product.Category ?? "Please select Category" };
                    categoryBox.SelectedIndex = 0;
                }
                var categoryBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                categoryBorder.Child = categoryBox;
                
                AddField("Category:", categoryBorder, ref row, ref col);

                // Product Code read-only with border
                var codeBox = new System.Windows.Controls.TextBox { Text = Product.ProductCode, IsReadOnly = true, Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var codeBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                codeBorder.Child = codeBox;
                AddField("Product Code:", codeBorder, ref row, ref col);

                // Size combobox with border
                var sizeBox = new System.Windows.Controls.ComboBox
                {
                    Height = 32,
                    Padding = new Thickness(12, 8, 12, 8),
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    IsEditable = false,
                    IsTextSearchEnabled = true,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Background = System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = textBrush,
                    FontSize = 11
                };
                try
                {
                    // Only active unit types are listed, as in the add form; here the selection is
                    // set through Text rather than SelectedItem.
                    var sizeList = unitTypeService.GetAllUnitTypes()
                        .Where(u => u.IsActive)
                        .Select(u => u.Name)
                        .ToList();
                    sizeList.Insert(0, "Please select Unit");
                    sizeBox.ItemsSource = sizeList;
                    sizeBox.Text = string.IsNullOrWhiteSpace(Product.Size) ? "Please select Unit" : Product.Size;
                }
                catch
                {
                    // If the unit query fails, no ItemsSource is set and only Text is assigned.
                    sizeBox.Text = string.IsNullOrWhiteSpace(Product.Size) ? "Please select Unit" : Product.Size;
                }
                var sizeBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                sizeBorder.Child = sizeBox;
                AddField("Unit:", sizeBorder, ref row, ref col);

                // Unit Size textbox with border
                var unitSizeBox = new System.Windows.Controls.TextBox { Text = Product.UnitSize.ToString(), Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var unitSizeBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                unitSizeBorder.Child = unitSizeBox;
                AddField("Unit Size:", unitSizeBorder, ref row, ref col);

                // Brand combobox with border
                var brandBox = new System.Windows.Controls.ComboBox 
                { 
                    Height = 32, 
                    Padding = new Thickness(12,8,12,8), 
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center, 
                    IsEditable = false, 
                    IsTextSearchEnabled = true, 
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, 
                    Background = System.Windows.Media.Brushes.Transparent, 
                    BorderThickness = new Thickness(0), 
                    Foreground = textBrush, 
                    FontSize = 11 
                };
                try
                {
                    // Only active brands are listed, so a product with an inactive brand opens
                    // with no brand selected.
                    var brs = brandService.GetAllBrands().Where(b => b.IsActive).Select(b => b.Name).ToList();
                    brs.Insert(0, "Please select Brand");
                    brandBox.ItemsSource = brs;
                    brandBox.SelectedItem = string.IsNullOrWhiteSpace(Product.Brand) ? "Please select Brand" : Product.Brand;
                }
                catch
                {
                    // If the brand query fails, the combo box offers only the product's own brand,
                    // or the placeholder when it has none.
                    brandBox.ItemsSource = new[] { Product.Brand ?? "Please select Brand" };
                    brandBox.SelectedIndex = 0;
                }
                var brandBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                brandBorder.Child = brandBox;
                AddField("Brand:", brandBorder, ref row, ref col);

                // Barcode read-only with border
                var barcodeBox = new System.Windows.Controls.TextBox { Text = Product.Barcode ?? string.Empty, IsReadOnly = true, Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var barcodeBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                barcodeBorder.Child = barcodeBox;
                AddField("Barcode:", barcodeBorder, ref row, ref col);

                // Quantity textbox with border
                var quantityBox = new System.Windows.Controls.TextBox { Text = Product.QuantityInStock.ToString(), Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var quantityBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                quantityBorder.Child = quantityBox;
                AddField("Quantity:", quantityBorder, ref row, ref col);

                // Purchase Price textbox with border
                var purchasePriceBox = new System.Windows.Controls.TextBox { Text = Product.PurchasePrice.ToString("F2"), Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var purchasePriceBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                purchasePriceBorder.Child = purchasePriceBox;
                AddField("Purchase Price (PKR):", purchasePriceBorder, ref row, ref col);

                // Sale Price textbox with border
                var salePriceBox = new System.Windows.Controls.TextBox { Text = Product.SalePrice.ToString("F2"), Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                var salePriceBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                salePriceBorder.Child = salePriceBox;
                AddField("Sale Price (PKR):", salePriceBorder, ref row, ref col);

                // Status combobox with border
                var statusBox = new System.Windows.Controls.ComboBox { Height = 32, Padding = new Thickness(12,8,12,8), VerticalContentAlignment = System.Windows.VerticalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = textBrush, FontSize = 11 };
                // Plain strings are used here, unlike the ComboBoxItem entries read by
                // AddProduct_Click; a stored status that is neither "Active" nor "Inactive" leaves
                // nothing selected, and Save then reads an empty Text.
                statusBox.Items.Add("Active");
                statusBox.Items.Add("Inactive");
                statusBox.SelectedItem = string.IsNullOrWhiteSpace(Product.Status) ? "Active" : Product.Status;
                var statusBorder = new System.Windows.Controls.Border { CornerRadius = new CornerRadius(5), Background = System.Windows.Media.Brushes.White, BorderBrush = borderBrush, BorderThickness = new Thickness(1), Height = 38 };
                statusBorder.Child = statusBox;
                AddField("Status:", statusBorder, ref row, ref col);

                // Product Image controls
                string productImagePath = Product.ProductImage;
                var productImagePreview = new System.Windows.Controls.Image { Width = 48, Height = 48, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                // Turns the stored value into a preview through ProductImageConverter; an empty
                // value, an exception, or a null result all clear the preview.
                void LoadProductImage(string imagePath)
                {
                    if (!string.IsNullOrWhiteSpace(imagePath))
                    {
                        try
                        {
                            productImagePreview.Source = new Converters.ProductImageConverter().Convert(imagePath, typeof(System.Windows.Media.Imaging.BitmapSource), null, System.Globalization.CultureInfo.InvariantCulture) as System.Windows.Media.Imaging.BitmapSource;
                            if (productImagePreview.Source != null) return;
                        }
                        catch { }
                    }
                    productImagePreview.Source = null;
                }
                LoadProductImage(productImagePath);
                var imagePreviewBorder = new System.Windows.Controls.Border { Width = 48, Height = 48, Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)), CornerRadius = new CornerRadius(4), Padding = new Thickness(3), Margin = new Thickness(0,0,8,0) };
                imagePreviewBorder.Child = productImagePreview;

                // Style lookups are wrapped so that a missing resource leaves the default button
                // look instead of failing the dialog.
                var browseBtn = new System.Windows.Controls.Button { Content = "Browse", Width = 80, Height = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(8,4,8,4) }; try { browseBtn.Style = (Style)Application.Current.FindResource("OutlineButtonStyle"); } catch { }
                // Picking a file only changes the captured productImagePath and the preview;
                // nothing is written until Save, so Cancel discards the choice.
                browseBtn.Click += (s, e) =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog
                    {
                        Title = "Select Product Image",
                        Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*"
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        productImagePath = dlg.FileName;
                        LoadProductImage(productImagePath);
                    }
                };

                var imagePanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0,0,0,8) };
                imagePanel.Children.Add(imagePreviewBorder);
                imagePanel.Children.Add(browseBtn);
                AddField("Product Image:", imagePanel, ref row, ref col);

                // advance to new row for buttons
                if (col != 0) row += 1; 

                // Buttons - align right
                var btnPanel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(5) };
                // With twelve fields, col is back at 0 and row is 4 at this point, so the buttons
                // span all three columns of row 4.
                System.Windows.Controls.Grid.SetRow(btnPanel, row);
                System.Windows.Controls.Grid.SetColumn(btnPanel, 0);
                System.Windows.Controls.Grid.SetColumnSpan(btnPanel, 3);

                var saveBtn = new System.Windows.Controls.Button { Content = "✓ Save Product", Width = 160, Padding = new Thickness(8,6,8,6), Margin = new Thickness(15,0,0,0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Cursor = System.Windows.Input.Cursors.Hand };
                // Demo mode: Block edit save in demo mode
                DemoMode.ProtectUpdateButton(saveBtn);
                try { saveBtn.Style = (Style)Application.Current.FindResource("SaveButtonStyle"); } catch { }
                // Requires a name, category text and unit text; numbers that fail to parse are
                // saved as 0 without a warning. IsActive follows the status text, ignoring case.
                // If no new file was picked, the stored image value is passed through ToDataUri
                // again. The window closes and the list reloads only after UpdateProduct returns;
                // if it throws, the window stays open with the error shown.
                saveBtn.Click += (s, e) =>
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(categoryBox.Text) || string.IsNullOrWhiteSpace(sizeBox.Text))
                        {
                            MessageBox.Show("Please fill all required fields");
                            return;
                        }

                        Product.ProductName = nameBox.Text;
                        Product.Category = categoryBox.Text;
                        Product.Brand = brandBox.Text == "Please select Brand" ? string.Empty : brandBox.Text;
                        Product.Barcode = barcodeBox.Text;
                        Product.QuantityInStock = int.TryParse(quantityBox.Text, out int qty) ? qty : 0;
                        Product.Size = sizeBox.Text;
                        Product.UnitSize = int.TryParse(unitSizeBox.Text, out int unitSz) ? unitSz : 0;
                        Product.PurchasePrice = decimal.TryParse(purchasePriceBox.Text, out decimal p) ? p : 0;
                        Product.SalePrice = decimal.TryParse(salePriceBox.Text, out decimal sale) ? sale : 0;
                        Product.Status = statusBox.Text;
                        Product.IsActive = statusBox.Text.Equals("Active", StringComparison.OrdinalIgnoreCase);
                        Product.ProductImage = Helpers.ProductImageHelper.ToDataUri(productImagePath);

                        ProductService.UpdateProduct(Product);
                        MessageBox.Show("Product updated successfully");
                        editWindow.Close();
                        LoadProducts();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error: " + ex.Message);
                    }
                };

                var cancelBtn = new System.Windows.Controls.Button { Content = "✕ Cancel", Width = 120, Padding = new Thickness(8,6,8,6), Cursor = System.Windows.Input.Cursors.Hand };
                try { cancelBtn.Style = (Style)Application.Current.FindResource("DangerButtonStyle"); } catch { }
                // Closing without saving leaves the Product instance untouched, because its fields
                // are assigned only inside the Save handler.
                cancelBtn.Click += (s, e) => editWindow.Close();

                btnPanel.Children.Add(cancelBtn);
                btnPanel.Children.Add(saveBtn);
                grid.Children.Add(btnPanel);

                stack.Children.Add(grid);
                card.Child = stack;
                scrollViewer.Content = card;
                editWindow.Content = scrollViewer;
                // ShowDialog blocks until the window is closed by Save, Cancel or the title bar.
                editWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Resets the add form after a successful save and fetches a new product code for the next
        /// product. The prices return to "0", which ValidateProductForm rejects, so positive prices
        /// must be entered before the next add.
        /// </summary>
        private void ClearForm()
        {
            ProductNameBox.Clear();
            CategoryBox.Text = string.Empty;
            BrandBox.Text = string.Empty;
            BarcodeBox.Clear();
            // The unit goes back to the placeholder at index 0, while category and brand are
            // cleared only through their Text.
            SizeBox.SelectedIndex = 0;
            ProductCodeBox.Text = ProductService.GenerateProductCode();
            QuantityBox.Text = "0";
            UnitSizeBox.Text = "0";
            PurchasePriceBox.Text = "0";
            SalePriceBox.Text = "0";
            ProductImagePathBox.Clear();
            ProductImagePreview.Source = null;
            StatusBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Reloads the category combo box on the UI thread with the same placeholder and unfiltered
        /// list as the initial load, selecting the placeholder.
        /// </summary>
        private void LoadCategoryOptions()
        {
            try
            {
                var list = categoryService.GetAllCategories().Select(c => c.Name).ToList();
                list.Insert(0, "Please select Category");
                CategoryBox.ItemsSource = list;
                CategoryBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading categories: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the unit combo box with active unit types only, with the placeholder first and
        /// selected.
        /// </summary>
        private void LoadSizeOptions()
        {
            try
            {
                var list = unitTypeService.GetAllUnitTypes()
                    .Where(u => u.IsActive)
                    .Select(u => u.Name)
                    .ToList();
                list.Insert(0, "Please select Unit");
                SizeBox.ItemsSource = list;
                SizeBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading units: " + ex.Message);
            }
        }

        /// <summary>
        /// Reloads the brand combo box with active brands only, with the placeholder first and
        /// selected.
        /// </summary>
        private void LoadBrandOptions()
        {
            try
            {
                var list = brandService.GetAllBrands().Where(b => b.IsActive).Select(b => b.Name).ToList();
                list.Insert(0, "Please select Brand");
                BrandBox.ItemsSource = list;
                BrandBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading brands: " + ex.Message);
            }
        }

        /// <summary>
        /// Flat row model for the products grid, filled only by RefreshProductPage. Id is how the
        /// edit, view and delete handlers find the stored product through the button Tag, and
        /// SerialNumber is the row's position in the filtered, sorted list across all pages.
        /// </summary>
        private class ProductListItem
        {
            /// <summary>
            /// Starts at 1 on the first page and continues across pages, for example at 16 on page
            /// two with the page size of 15.
            /// </summary>
            public int SerialNumber { get; set; }
            public int Id { get; set; }
            public string ProductName { get; set; }
            public string ProductCode { get; set; }
            public string Category { get; set; }
            public string Brand { get; set; }
            public string Barcode { get; set; }
            /// <summary>
            /// Set from the same product.Size value as Size.
            /// </summary>
            public string Unit { get; set; }
            public string Size { get; set; }
            public int UnitSize { get; set; }
            public int PiecesPerPack { get; set; }
            public int QuantityInStock { get; set; }
            /// <summary>
            /// Falls back to PurchasePrice when the product's CostPrice is zero, and PurchasePrice
            /// falls back the same way, so both show a value when either is set.
            /// </summary>
            public decimal CostPrice { get; set; }
            public decimal PurchasePrice { get; set; }
            public decimal SalePrice { get; set; }
            public string Supplier { get; set; }
            public string PackageType { get; set; }
            public string Status { get; set; }
            public string ProductImage { get; set; }
        }
    }
}
