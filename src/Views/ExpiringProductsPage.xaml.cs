/*
 * Lists product batches that are already expired, or that expire within five days, for the
 * signed-in user. Rows come straight from purchase line items and are merged with the product
 * catalogue for display details and prices. The constructor picks the mode and calls
 * LoadExpiringProducts, which builds the full ranked list. The search box narrows that list into a
 * filtered one, and DisplayCurrentPage slices it into pages of ten, rebuilds the page-number
 * buttons and refreshes the summary figures. Paging handlers only move currentPage and redraw,
 * while Refresh clears the search and reloads from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views;

/// <summary>
/// One grid row: a single purchase batch merged with its catalogue product. QuantityInStock holds
/// the batch quantity, DaysUntilExpiry is negative for expired batches, and Rank is the 1-based
/// position after sorting by days left.
/// </summary>
public class ExpiringProductItem
{
    public int Rank { get; set; }
    public int Id { get; set; }
    public string GenericName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string PackageType { get; set; } = string.Empty;
    public decimal SellingPrice { get; set; }
    public int QuantityInStock { get; set; }
    public int ReorderLevel { get; set; }
    public DateTime ManufactureDate { get; set; }
    public DateTime ExpiryDate { get; set; }
    public string Category { get; set; } = string.Empty;
    public DateTime AddedDate { get; set; }
    public bool IsActive { get; set; }
    public int DaysUntilExpiry { get; set; }
    public string ProductImage { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string Brand { get; set; } = string.Empty;
    public string Size { get; set; } = string.Empty;
    public int UnitSize { get; set; }
    public decimal SalePrice { get; set; }
    public decimal PurchasePrice { get; set; }
    public decimal CostPrice { get; set; }
}

public partial class ExpiringProductsPage : Page
{
    private ProductService ProductService;
    /// <summary>
    /// Every loaded row in rank order. Searches leave it unchanged, so clearing the search restores
    /// it in full.
    /// </summary>
    private List<ExpiringProductItem>? allExpiringProducts;
    /// <summary>
    /// Rows matching the current search. Paging, the summary figures and export all read from this
    /// list.
    /// </summary>
    private List<ExpiringProductItem>? filteredProducts;
    /// <summary>
    /// currentPage is 1-based. After a load or a search, totalPages is kept at 1 or more, so the
    /// page-number strip always has a button.
    /// </summary>
    private int currentPage = 1, pageSize = 10, totalPages = 0;
    /// <summary>
    /// True lists batches that have already expired; false lists batches expiring from today
    /// through five days ahead.
    /// </summary>
    private bool showExpiredMode = false;

    /// <summary>
    /// The mode is fixed for each page instance. Data loads immediately, so opening the page runs
    /// the database query.
    /// </summary>
    public ExpiringProductsPage(bool showExpired = false)
    {
        InitializeComponent();
        ProductService = new ProductService();
        showExpiredMode = showExpired;
        PageTitleText.Text = showExpiredMode ? "Expired Products" : "Expiring Soon Products";
        LoadExpiringProducts();
    }

    private void LoadExpiringProducts()
    {
        // The loading scope stays open across both the catalogue fetch and the query, and it is
        // disposed even when an error is caught below.
        using (LoadingService.BeginScope(showExpiredMode ? "Loading Expired Products..." : "Loading Expiring Soon Products..."))
        {
            try
            {
                // Catalogue products keyed by Id, used to enrich each batch row. A duplicate Id
                // makes ToDictionary throw, which lands in the outer catch and shows the error
                // message.
                var productMap = ProductService.GetAllProducts(false)
                    .Where(p => p != null)
                    .ToDictionary(p => p.Id, p => p);

                var items = new List<ExpiringProductItem>();

                using (var connection = new MySql.Data.MySqlClient.MySqlConnection(OBRENEX.Config.DatabaseConfig.ConnectionString))
                {
                    connection.Open();

                    try
                    {
                        string query;
                        if (showExpiredMode)
                        {
                            // Expired mode: batches whose expiry date falls before today.
                            query = @"
                                SELECT pi.ProductId,
                                       pi.ProductName AS PurchaseProductName,
                                       pi.Quantity,
                                       pi.UnitPrice,
                                       pi.TotalPrice,
                                       pi.ExpiryDate
                                FROM PurchaseItems pi
                                WHERE pi.user_uuid = @user_uuid
                                  AND pi.ExpiryDate IS NOT NULL
                                  AND date(pi.ExpiryDate) < date(@today)";
                        }
                        else
                        {
                            // Expiring mode: an inclusive window from today to the limit set
                            // below, five days ahead.
                            query = @"
                                SELECT pi.ProductId,
                                       pi.ProductName AS PurchaseProductName,
                                       pi.Quantity,
                                       pi.UnitPrice,
                                       pi.TotalPrice,
                                       pi.ExpiryDate
                                FROM PurchaseItems pi
                                WHERE pi.user_uuid = @user_uuid
                                  AND pi.ExpiryDate IS NOT NULL
                                  AND date(pi.ExpiryDate) >= date(@today)
                                  AND date(pi.ExpiryDate) <= date(@expiryLimit)";
                        }

                        using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(query, connection))
                        {
                            // Dates are passed as yyyy-MM-dd text and compared through date() on
                            // both sides, so any time-of-day part is ignored.
                            cmd.Parameters.AddWithValue("@today", DateTime.Today.ToString("yyyy-MM-dd"));
                            cmd.Parameters.AddWithValue("@user_uuid", CurrentUser.Instance?.user_uuid ?? "");
                            if (!showExpiredMode)
                                cmd.Parameters.AddWithValue("@expiryLimit", DateTime.Today.AddDays(5).ToString("yyyy-MM-dd"));

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    // ExpiryDate is read as text and parsed. A null or unparsable
                                    // value becomes DateTime.MinValue.
                                    var expiry = reader["ExpiryDate"] != DBNull.Value && DateTime.TryParse(reader["ExpiryDate"].ToString(), out var pdExpiry)
                                        ? pdExpiry : DateTime.MinValue;

                                    // Whole days from today to expiry: expiry tomorrow gives 1,
                                    // today gives 0 and yesterday gives -1. A MinValue expiry
                                    // gives 0.
                                    var days = expiry != DateTime.MinValue ? (expiry.Date - DateTime.Today).Days : 0;

                                    // Repeats the SQL window in code on the parsed date: days
                                    // below 0 in expired mode, 0 to 5 inclusive otherwise. A row
                                    // with a MinValue expiry has days 0, so it passes only in
                                    // expiring mode.
                                    if ((showExpiredMode && days < 0) || (!showExpiredMode && days >= 0 && days <= 5))
                                    {
                                        // A null ProductId becomes 0, which is then looked up in
                                        // the catalogue map like any other key.
                                        var productId = reader["ProductId"] != DBNull.Value
                                            ? Convert.ToInt32(reader["ProductId"]) : 0;

                                        var purchaseName = reader["PurchaseProductName"]?.ToString() ?? "Unknown";
                                        var product = productMap.ContainsKey(productId) ? productMap[productId] : null;

                                        // Sale and purchase prices come from the catalogue product
                                        // when one matches. With no match, both fall back to the
                                        // batch's UnitPrice, or to 0 when that is null.
                                        var sp = product?.SalePrice ?? (reader["UnitPrice"] != DBNull.Value ? Convert.ToDecimal(reader["UnitPrice"]) : 0m);
                                        var pp = product?.PurchasePrice ?? (reader["UnitPrice"] != DBNull.Value ? Convert.ToDecimal(reader["UnitPrice"]) : 0m);
                                        // Cost price is the product's CostPrice when a product
                                        // matches and that value is non-zero; otherwise it equals
                                        // pp. For example, CostPrice 0 with PurchasePrice 80 gives
                                        // 80.
                                        var cp = (product != null && product.CostPrice != 0) ? product?.CostPrice ?? pp : pp;
                                        // Quantity is the batch's own quantity.
                                        var qty = reader["Quantity"] != DBNull.Value ? Convert.ToInt32(reader["Quantity"]) : 0;

                                        // Name fields fall back to the purchase line's own product
                                        // name when no catalogue product matches. ProductName
                                        // always uses the purchase name.
                                        items.Add(new ExpiringProductItem
                                        {
                                            Id = productId,
                                            GenericName = product?.GenericName ?? purchaseName,
                                            TradeName = product?.TradeName ?? purchaseName,
                                            Manufacturer = product?.Manufacturer ?? string.Empty,
                                            PackageType = product?.PackageType ?? string.Empty,
                                            SellingPrice = sp,
                                            QuantityInStock = qty,
                                            ReorderLevel = product?.ReorderLevel ?? 0,
                                            ManufactureDate = DateTime.MinValue,
                                            ExpiryDate = expiry,
                                            Category = product?.Category ?? string.Empty,
                                            AddedDate = product?.AddedDate ?? DateTime.MinValue,
                                            IsActive = product?.IsActive ?? true,
                                            DaysUntilExpiry = days,
                                            ProductImage = product?.ProductImage ?? string.Empty,
                                            ProductName = purchaseName,
                                            Brand = product?.Brand ?? string.Empty,
                                            Size = product?.Size ?? string.Empty,
                                            UnitSize = product?.UnitSize ?? 0,
                                            SalePrice = sp,
                                            PurchasePrice = pp,
                                            CostPrice = cp
                                        });
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (items.Count == 0)
                {
                    items = new List<ExpiringProductItem>();
                }

                // Rows are sorted ascending by days left, so the soonest-expiring batch gets Rank
                // 1, or in expired mode the batch that expired longest ago. Ranks are set once
                // here and kept through later searches.
                allExpiringProducts = items.OrderBy(m => m.DaysUntilExpiry).Select((m, index) =>
                {
                    m.Rank = index + 1;
                    return m;
                }).ToList();

                filteredProducts = new List<ExpiringProductItem>(allExpiringProducts);
                // For example, 23 rows at 10 per page gives ceil(2.3) = 3 pages. An empty list is
                // forced to 1 page.
                totalPages = (int)Math.Ceiling((double)filteredProducts.Count / pageSize);
                if (totalPages == 0) totalPages = 1;
                currentPage = 1;
                DisplayCurrentPage();
            }
            catch (Exception ex)
            {
                // Failures in the catalogue fetch or the map build are reported here. The grid is
                // not redrawn, so it keeps whatever it showed before.
                MessageBox.Show($"Error loading expiring products: {ex.Message}");
                StatusText.Text = "Error: Could not load data";
            }
        }
    }

    /// <summary>
    /// Does a case-insensitive substring match on generic name, trade name, manufacturer, category
    /// and size, always against the full list. Any text change returns to page 1. It does nothing
    /// before the first successful load.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (allExpiringProducts == null) return;
        string searchTerm = SearchBox.Text.Trim().ToLower();

        filteredProducts = string.IsNullOrEmpty(searchTerm)
            ? new List<ExpiringProductItem>(allExpiringProducts)
            : allExpiringProducts.Where(m =>
                (m.GenericName ?? string.Empty).ToLower().Contains(searchTerm) ||
                (m.TradeName ?? string.Empty).ToLower().Contains(searchTerm) ||
                (m.Manufacturer ?? string.Empty).ToLower().Contains(searchTerm) ||
                (m.Category ?? string.Empty).ToLower().Contains(searchTerm) ||
                (m.Size ?? string.Empty).ToLower().Contains(searchTerm)
            ).ToList();

        totalPages = (int)Math.Ceiling((double)filteredProducts.Count / pageSize);
        if (totalPages == 0) totalPages = 1;
        currentPage = 1;
        DisplayCurrentPage();
    }

    /// <summary>
    /// The expiring count uses the full list, while stock, value and profit follow the search
    /// filter. Value is quantity times sale price. Profit is quantity times (sale price minus cost
    /// price): 10 units at 120 with a cost of 80 gives 400.
    /// </summary>
    private void UpdateSummary()
    {
        if (filteredProducts == null)
        {
            ExpiringCountText.Text = "0";
            TotalStockText.Text = "0";
            Within30DaysText.Text = "0";
            TotalValueText.Text = "PKR 0.00";
            TotalProfitText.Text = "PKR 0.00";
            return;
        }
        ExpiringCountText.Text = allExpiringProducts?.Count.ToString() ?? "0";
        TotalStockText.Text = filteredProducts.Sum(p => p.QuantityInStock).ToString();
        Within30DaysText.Text = filteredProducts.Count(p => p.DaysUntilExpiry <= 30).ToString();
        var totalValue = filteredProducts.Sum(p => p.QuantityInStock * p.SalePrice);
        var totalProfit = filteredProducts.Sum(p => p.QuantityInStock * (p.SalePrice - p.CostPrice));
        TotalValueText.Text = $"PKR {totalValue:F2}";
        TotalProfitText.Text = $"PKR {totalProfit:F2}";
    }

    /// <summary>
    /// Shows the slice for currentPage and refreshes every dependent control, so callers must set
    /// currentPage and totalPages first.
    /// </summary>
    private void DisplayCurrentPage()
    {
        if (filteredProducts == null) return;
        // Page 3 at 10 per page skips 20 rows and takes up to 10.
        var current = filteredProducts.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList();
        ExpiringProductsGrid.ItemsSource = current;

        // For example, page 3 of 23 rows reads "Showing 21 to 23 of 23".
        PaginationStatusText.Text = filteredProducts.Count == 0
            ? "Showing 0 of 0"
            : $"Showing {(currentPage - 1) * pageSize + 1} to {Math.Min(currentPage * pageSize, filteredProducts.Count)} of {filteredProducts.Count}";

        // The null checks skip any of these controls that the markup has not created.
        if (PrevPageBtn != null) PrevPageBtn.IsEnabled = currentPage > 1;
        if (NextPageBtn != null) NextPageBtn.IsEnabled = currentPage < totalPages;
        if (PageNumbersControl != null)
        {
            // Rebuilds one item per page, numbered from 1, on every redraw.
            PageNumbersControl.ItemsSource = Enumerable.Range(1, totalPages).ToList();
            // Force update the layout so buttons are generated immediately
            PageNumbersControl.UpdateLayout();
            // After buttons are generated, set the active state
            Dispatcher.BeginInvoke(new Action(UpdatePageNumberSelection), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        UpdateSummary();
    }

    /// <summary>
    /// Finds the button for currentPage by index. This works because the items run from 1 to
    /// totalPages, so page n sits at index n-1. If the container or the template's PageBtn is not
    /// found, no highlight is applied.
    /// </summary>
    private void UpdatePageNumberSelection()
    {
        if (PageNumbersControl == null) return;

        // Get the ContentPresenter for the current page
        var container = PageNumbersControl.ItemContainerGenerator.ContainerFromIndex(currentPage - 1) as ContentPresenter;
        if (container != null)
        {
            // Find the Button inside the ContentPresenter
            var btn = container.ContentTemplate?.FindName("PageBtn", container) as Button;
            if (btn != null)
            {
                // Apply active page button style
                ApplyActivePageButtonStyle(btn);
            }
        }
    }

    /// <summary>
    /// Depends on each item's template holding an element named PageBtn. Items whose container has
    /// not been generated are skipped during the reset.
    /// </summary>
    private void ApplyActivePageButtonStyle(Button btn)
    {
        if (btn == null || PageNumbersControl == null)
            return;

        // First, reset all page buttons to their normal style
        foreach (var item in PageNumbersControl.Items)
        {
            var container = PageNumbersControl.ItemContainerGenerator.ContainerFromItem(item) as ContentPresenter;
            if (container != null)
            {
                var otherBtn = container.ContentTemplate?.FindName("PageBtn", container) as Button;
                if (otherBtn != null)
                {
                    otherBtn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
                    otherBtn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39));
                    otherBtn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209, 213, 219));
                }
            }
        }

        // Then apply active style to clicked button
        btn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
        btn.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 255, 255));
        btn.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 98, 232));
    }

    /// <summary>
    /// Clicks that would go below page 1 do nothing.
    /// </summary>
    private void PreviousPage_Click(object sender, RoutedEventArgs e)
    {
        if (currentPage > 1)
        {
            currentPage--;
            DisplayCurrentPage();
        }
    }

    /// <summary>
    /// Clicks that would go past totalPages do nothing.
    /// </summary>
    private void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (currentPage < totalPages)
        {
            currentPage++;
            DisplayCurrentPage();
        }
    }

    /// <summary>
    /// Acts only when the clicked button's Tag holds an int page number. That value is not
    /// range-checked here.
    /// </summary>
    private void PageNumber_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is int pageNum)
        {
            currentPage = pageNum;
            DisplayCurrentPage();
        }
    }

    /// <summary>
    /// When the box held text, clearing it first fires SearchBox_TextChanged against the old list,
    /// and the reload then replaces that list.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        LoadExpiringProducts();
    }

    /// <summary>
    /// Exports every filtered row, not just the current page, as CSV to a timestamped file on the
    /// Desktop. WriteAllText overwrites any existing file with the same name.
    /// </summary>
    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (filteredProducts == null || filteredProducts.Count == 0)
            {
                MessageBox.Show("No data available for export");
                return;
            }

            string csv = "Rank,Product Name,Category,Brand,Unit,UnitSize,Qty,Expiry Date,Days Left,Sale Price\n";
            foreach (var product in filteredProducts)
            {
                // Text fields are quoted, with inner quotes doubled. Rank, quantity, days and
                // price are written as unquoted numbers, and expiry uses dd/MM/yyyy.
                csv += $"{product.Rank}," +
                       $"\"{EscapeCsv(product.ProductName)}\"," +
                       $"\"{EscapeCsv(product.Category)}\"," +
                       $"\"{EscapeCsv(product.Brand)}\"," +
                       $"\"{EscapeCsv(product.Size)}\"," +
                       $"\"{EscapeCsv(product.UnitSize.ToString())}\"," +
                       $"{product.QuantityInStock}," +
                       $"\"{product.ExpiryDate:dd/MM/yyyy}\"," +
                       $"{product.DaysUntilExpiry}," +
                       $"{product.SalePrice:0.00}\n";
            }

            // A timestamp to the second keeps repeated exports apart unless two run within the
            // same second.
            string fileName = $"ExpiringProducts_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            System.IO.File.WriteAllText(
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), fileName), csv);
            StatusText.Text = $"Data exported: {fileName}";
            MessageBox.Show($"Data exported successfully to Desktop/{fileName}", "Success");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Export failed: {ex.Message}");
            StatusText.Text = "Error: Export failed";
        }
    }

    /// <summary>
    /// Doubles each double quote, so a"b becomes a""b. Null or empty input returns an empty string.
    /// </summary>
    private string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace("\"", "\"\"");
    }

    /// <summary>
    /// Goes back only when the hosting navigation has history; otherwise the click does nothing.
    /// </summary>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationService != null && NavigationService.CanGoBack)
            NavigationService.GoBack();
    }
}
