/*
 * Loads low-stock products from ProductService and turns each one into an anonymous row object. It
 * shows those rows in a grid with a text filter and paging. lowStockProducts holds everything from
 * the last load, and filteredProducts holds the current search result. Paging, the summary totals
 * and the CSV export all read filteredProducts. Every load, search or page change sets currentPage
 * and calls DisplayCurrentPage, which binds the page slice, rebuilds the page-number buttons and
 * refreshes the summary. Rows are read back through dynamic, so the property names in the
 * projection must match the names used in the filter, the summary and the export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class LowStockPage : Page
    {
        private ProductService ProductService;
        /// <summary>
        /// Full projected list from the last successful load, and null until one succeeds; the
        /// search handler and the summary test it for null.
        /// </summary>
        private List<object> lowStockProducts;
        /// <summary>
        /// Rows that match the current search, starting as a copy of the full list; everything that
        /// displays or exports reads this list.
        /// </summary>
        private List<object> filteredProducts;
        private int currentPage = 1;
        private int pageSize = 10;
        /// <summary>
        /// Kept at 1 or more after any load or search, even for an empty list, so the Next button
        /// stays disabled on page 1.
        /// </summary>
        private int totalPages;

        public LowStockPage()
        {
            InitializeComponent();
            ProductService = new ProductService();
            LoadLowStockProducts();
        }

        private void LoadLowStockProducts()
        {
            // The try/catch sits inside the using block, so the loading scope is disposed whether
            // the load succeeds or fails.
            using (LoadingService.BeginScope("Loading Low Stock Products...")) {
            try
            {
                // Rank is the 1-based position in the order the service returns, so it stays fixed
                // when a search hides rows. PurchasePrice and CostPrice each fall back to the
                // other when zero: purchase 0 and cost 50 gives 50 for both. TotalSold and
                // TotalRevenue are always 0 in the rows.
                var products = ProductService.GetLowStockProducts();
                
                // Convert Products to objects with display properties
                lowStockProducts = products.Select((p, index) => new
                {
                    ProductId = p.Id,
                    Rank = index + 1,
                    ProductImage = p.ProductImage,
                    ProductName = p.ProductName,
                    Category = p.Category,
                    Brand = p.Brand,
                    Unit = p.Size,
                    UnitSize = p.UnitSize,
                    Stock = p.QuantityInStock,
                    SalePrice = p.SalePrice,
                    PurchasePrice = p.PurchasePrice != 0 ? p.PurchasePrice : p.CostPrice,
                    CostPrice = p.CostPrice != 0 ? p.CostPrice : p.PurchasePrice,
                    TotalSold = 0,
                    TotalRevenue = 0m
                }).ToList<object>();

                // A separate copy, so replacing the filtered list never alters the loaded list.
                filteredProducts = new List<object>(lowStockProducts);
                // For example, 23 rows with pageSize 10 gives Ceiling(2.3) = 3 pages, and 0 rows
                // gives 0, which is raised to 1.
                totalPages = (int)Math.Ceiling(filteredProducts.Count / (double)pageSize);
                if (totalPages == 0) totalPages = 1;

                // Reset because the earlier page number may not exist in the newly loaded data.
                currentPage = 1;
                DisplayCurrentPage();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading low stock products: {ex.Message}");
                // The fields keep whatever the previous load left in them, so the grid and search
                // may still show older data.
                StatusText.Text = "Error: Could not load data";
            }
            } // LoadingService scope
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Nothing is filtered until a load has filled the list.
            if (lowStockProducts == null)
                return;

            // Both sides are lowercased for a case-insensitive match, and trimming makes a
            // spaces-only search show every row.
            string searchTerm = SearchBox.Text.Trim().ToLower();
            
            if (string.IsNullOrEmpty(searchTerm))
            {
                filteredProducts = new List<object>(lowStockProducts);
            }
            else
            {
                // A row matches if its name, category or unit contains the term; a null field
                // counts as no match through the ?. and == true checks.
                filteredProducts = lowStockProducts.Where(m =>
                    (((dynamic)m).ProductName as string)?.ToLower().Contains(searchTerm) == true ||
                    (((dynamic)m).Category as string)?.ToLower().Contains(searchTerm) == true ||
                    (((dynamic)m).Unit as string)?.ToLower().Contains(searchTerm) == true
                ).ToList<object>();
            }

            totalPages = (int)Math.Ceiling(filteredProducts.Count / (double)pageSize);
            if (totalPages == 0) totalPages = 1;

            currentPage = 1;
            DisplayCurrentPage();
        }

        private void UpdateLowStockSummary()
        {
            if (filteredProducts == null)
            {
                LowStockCountText.Text = "0";
                TotalStockText.Text = "0";
                TotalReorderText.Text = "0";
                TotalValueText.Text = "PKR 0.00";
                TotalProfitText.Text = "PKR 0.00";
                return;
            }

            // The count always reflects the full loaded list, while the stock, profit and sales
            // totals below use only the filtered rows.
            LowStockCountText.Text = lowStockProducts?.Count.ToString() ?? "0";
            TotalStockText.Text = filteredProducts.Sum(p => (int)((dynamic)p).Stock).ToString();
            // Potential profit on stock on hand: 4 units at sale 120 and cost 100 add 4 × 20 = 80,
            // shown as "PKR 80.00".
            decimal totalProfit = filteredProducts.Sum(p => (decimal)((dynamic)p).Stock * ((decimal)((dynamic)p).SalePrice - (decimal)((dynamic)p).CostPrice));
            TotalProfitText.Text = $"PKR {totalProfit:F2}";

            // Compute total sold/revenue across filtered products in one query
            var productIds = filteredProducts.Select(p => (int)((dynamic)p).ProductId).Distinct().ToList();
            // An empty filter result skips the sales query and shows zeros.
            if (productIds.Count > 0)
            {
                var salesService = new SalesService();
                var (totalSold, totalRevenue) = salesService.GetTotalSoldAndRevenueForProducts(productIds);
                // Units sold go into the reorder field and revenue into the value field.
                TotalReorderText.Text = totalSold.ToString();
                TotalValueText.Text = $"PKR {totalRevenue:F2}";
            }
            else
            {
                TotalReorderText.Text = "0";
                TotalValueText.Text = "PKR 0.00";
            }
        }

        private void DisplayCurrentPage()
        {
            if (filteredProducts == null)
                return;

            // Display current page items
            var pageItems = filteredProducts.Skip((currentPage - 1) * pageSize).Take(pageSize).ToList<object>();
            LowStockGrid.ItemsSource = pageItems;

            // Update pagination text
            if (filteredProducts.Count == 0)
            {
                PaginationStatusText.Text = "Showing 0 of 0";
            }
            else
            {
                // With 23 rows on page 3, start is 21 and end is Min(30, 23) = 23.
                int start = (currentPage - 1) * pageSize + 1;
                int end = Math.Min(currentPage * pageSize, filteredProducts.Count);
                PaginationStatusText.Text = $"Showing {start} to {end} of {filteredProducts.Count}";
            }

            // Update pagination info display
            if (PrevPageBtn != null) PrevPageBtn.IsEnabled = currentPage > 1;
            if (NextPageBtn != null) NextPageBtn.IsEnabled = currentPage < totalPages;

            // Update page number buttons
            if (PageNumbersControl != null)
            {
                var pageNumbers = new List<int>();
                // One button per page, listing every page from 1 to totalPages.
                for (int i = 1; i <= totalPages; i++)
                {
                    pageNumbers.Add(i);
                }
                PageNumbersControl.ItemsSource = pageNumbers;
                // UpdateLayout and the Loaded-priority dispatch give the ItemsControl a chance to
                // create the button containers before UpdatePageNumberSelection looks them up.
                PageNumbersControl.UpdateLayout();

                // Highlight active page button and reset others
                Dispatcher.BeginInvoke(new Action(UpdatePageNumberSelection), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Runs on every page change, so each page click also queries SalesService again.
            UpdateLowStockSummary();
        }

        private void UpdatePageNumberSelection()
        {
            if (PageNumbersControl == null)
                return;

            // Page numbers are 1-based and item indexes 0-based; the button is found by the name
            // PageBtn inside each item's template.
            var container = PageNumbersControl.ItemContainerGenerator.ContainerFromIndex(currentPage - 1) as System.Windows.Controls.ContentPresenter;
            if (container != null)
            {
                var button = container.ContentTemplate?.FindName("PageBtn", container) as Button;
                if (button != null)
                {
                    ApplyActivePageButtonStyle(button);
                }
            }
        }

        private void ApplyActivePageButtonStyle(Button btn)
        {
            // Before the active button is coloured, every generated page button is reset, so only
            // one button stays highlighted.
            if (btn == null || PageNumbersControl == null)
                return;

            // Reset all buttons first
            foreach (var item in PageNumbersControl.Items)
            {
                var container = PageNumbersControl.ItemContainerGenerator.ContainerFromItem(item) as System.Windows.Controls.ContentPresenter;
                if (container != null)
                {
                    var pageBtn = container.ContentTemplate?.FindName("PageBtn", container) as Button;
                    if (pageBtn != null)
                    {
                        pageBtn.Background = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                        pageBtn.Foreground = new SolidColorBrush(Color.FromRgb(17, 24, 39));
                        pageBtn.BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219));
                    }
                }
            }

            // Highlight the active button
            btn.Background = new SolidColorBrush(Color.FromRgb(26, 98, 232));
            btn.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(26, 98, 232));
        }

        private void PreviousPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage > 1)
            {
                currentPage--;
                DisplayCurrentPage();
            }
        }

        private void NextPage_Click(object sender, RoutedEventArgs e)
        {
            if (currentPage < totalPages)
            {
                currentPage++;
                DisplayCurrentPage();
            }
        }

        private void PageNumber_Click(object sender, RoutedEventArgs e)
        {
            // The page number comes from the button's Tag and is used only if it holds a boxed
            // int.
            if (sender is Button btn && btn.Tag is int pageNum)
            {
                currentPage = pageNum;
                DisplayCurrentPage();
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the search text raises TextChanged, which filters the old list before the
            // reload replaces both lists.
            SearchBox.Text = "";
            LoadLowStockProducts();
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The timestamp goes down to seconds, so exports made in separate seconds get
                // separate files on the Desktop.
                string fileName = $"TopSellingProducts_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    fileName
                );

                // Exports all filtered rows, not only the current page.
                ExportToCsv(filteredProducts, filePath);
                StatusText.Text = "Data exported: " + fileName;
                MessageBox.Show("Data exported successfully to Desktop/" + fileName, "Success");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}");
                StatusText.Text = "Error: Export failed";
            }
        }

        private void ExportToCsv(List<object> rows, string path)
        {
            using (var writer = new StreamWriter(path))
            {
                writer.WriteLine("Rank,Product Name,Category,Unit,UnitSize,Qty,Sale Price,Total Sold,Total Revenue");
                
                foreach (var row in rows)
                {
                    // Each field carries its own trailing comma except the last, and the parts are
                    // joined with no separator. Only text fields are quoted. TotalSold and
                    // TotalRevenue come from the rows, where they are always 0.
                    var line = new[] {
                        $"{((dynamic)row).Rank},",
                        $"\"{EscapeCsv(((dynamic)row).ProductName)}\",",
                        $"\"{EscapeCsv(((dynamic)row).Category)}\",",
                        $"\"{EscapeCsv(((dynamic)row).Unit)}\",",
                        $"{((dynamic)row).UnitSize},",
                        $"{((dynamic)row).Stock},",
                        $"{((dynamic)row).SalePrice:0.00},",
                        $"{((dynamic)row).TotalSold},",
                        $"{((dynamic)row).TotalRevenue:0.00}"
                    };
                    writer.WriteLine(string.Concat(line));
                }
            }
        }

        private string EscapeCsv(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // Embedded quotes are doubled for CSV, so a"b becomes a""b; null or empty input gives
            // an empty field.
            return value.Replace("\"", "\"\"");
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // GoBack is called only when the page is hosted in a navigation container.
            if (NavigationService != null)
                NavigationService.GoBack();
        }
    }
}
