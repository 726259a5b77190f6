/*
 * Fills a dashboard page with sales, profit, purchase, stock and expiry figures, draws four
 * OxyPlot charts and a top-sellers grid, and opens detail pages when a metric card is clicked. The
 * constructor queues LoadDashboardDataAsync at background priority. That method runs eleven
 * service queries in parallel on thread-pool threads, waits for all of them, and writes the
 * results to text blocks on the UI thread. It keeps products, recent sales and their sale items in
 * fields, which the category and supplier charts then read. A flag guarded by a lock makes a
 * second call return at once while a load is underway.
 */
using OBRENEX.Database;
using OBRENEX.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBRENEX.Views
{
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// The lock and the in-progress flag belong to each DashboardPage instance, so a load on
        /// one page does not stop another page from loading its own data.
        /// </summary>
        private readonly object DashboardLoadLock = new object();
        /// <summary>
        /// Services are created once in the constructor and shared by the load and chart methods,
        /// including calls made from thread-pool tasks.
        /// </summary>
        private ProductService ProductService;
        private SupplierService SupplierService;
        private SalesService salesService;
        /// <summary>
        /// True from the moment a load claims the page until its finally block runs; read and
        /// written only inside DashboardLoadLock.
        /// </summary>
        private bool dashboardLoadInProgress;
        /// <summary>
        /// Caches start as empty lists, so the chart methods find no data instead of null if they
        /// run before a load has filled them.
        /// </summary>
        private List<Sale> monthlySalesCache = new List<Sale>();
        private List<Product> productsCache = new List<Product>();
        /// <summary>
        /// Sale items for the sales in monthlySalesCache, fetched in a second step; the category
        /// and supplier charts total their TotalPrice values.
        /// </summary>
        private List<SaleItem> saleItemsCache = new List<SaleItem>();

        public DashboardPage()
        {
            // InitializeComponent must run first, because it creates the named text blocks, charts
            // and list that the load writes to.
            InitializeComponent();
            ProductService = new ProductService();
            SupplierService = new SupplierService();
            salesService = new SalesService();

            // Load data in background to avoid blocking UI
            Dispatcher.BeginInvoke(new Action(() => LoadDashboardDataAsync()), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Any exception from the queries or the UI updates ends in the catch below, which appends
        /// it to AlertsList. Text blocks already updated keep their new values, and the others keep
        /// their old ones.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            // Checking and setting the flag under one lock means that when two calls overlap, only
            // one sees it clear and goes on.
            lock (DashboardLoadLock)
            {
                if (dashboardLoadInProgress)
                    return;

                dashboardLoadInProgress = true;
            }

            // The scope is disposed when the method returns, including on the early-return path
            // above.
            using var scope = OBRENEX.Services.LoadingService.BeginScope("Loading Dashboard metrics...");

            try
            {
                DateTime today = DateTime.Today;
                DateTime tomorrow = today.AddDays(1);

                // The monthly window starts 30 days before today and ends at tomorrow's midnight,
                // so it covers today as well.
                DateTime monthStart = today.AddDays(-30);

                // One PurchaseService instance is shared by the three purchase queries running in
                // parallel.
                var purchaseService = new PurchaseService();

                // Start all database queries in parallel
                var todaysSales = Task.Run(() => salesService.GetTodaysSales());
                // The full product list is kept in productsCache, which serves both the product
                // count and the product-to-category and product-to-supplier lookups used by the
                // charts.
                var products = Task.Run(() => ProductService.GetAllProducts(false));
                var customers = Task.Run(() => new OBRENEX.Services.CustomerService().GetActiveCustomerCount());
                var suppliers = Task.Run(() => SupplierService.GetActiveSupplierCount());
                var monthlySales = Task.Run(() => salesService.GetSalesByDate(monthStart, tomorrow, false));
                var todaysProfit = Task.Run(() => salesService.GetTotalProfitByDate(today, tomorrow));
                var monthlyProfit = Task.Run(() => salesService.GetTotalProfitByDate(monthStart, tomorrow));
                var totalPurchases = Task.Run(() => purchaseService.GetTotalPurchaseAmount(monthStart, tomorrow));
                var lowStock = Task.Run(() => ProductService.GetLowStockProductCount());
                var expiringSoon = Task.Run(() => purchaseService.GetExpiringPurchaseItemsCount());
                var expired = Task.Run(() => purchaseService.GetExpiredPurchaseItemsCount());

                // Wait for all critical tasks
                await Task.WhenAll(todaysSales, products, customers, suppliers, 
                                   monthlySales, todaysProfit, monthlyProfit, 
                                   totalPurchases, lowStock, expiringSoon, expired);

                // Update UI with results immediately
                decimal todaysSalesAmount = await todaysSales;
                // F2 always shows two decimals: a total of 1234.5 is shown as "PKR 1234.50".
                TodaysSalesText.Text = $"PKR {todaysSalesAmount:F2}";

                // Every task is already complete after WhenAll, so these awaits return at once and
                // the code after them stays on the UI thread.
                productsCache = await products;
                TotalProductsText.Text = productsCache.Count.ToString();

                TotalCustomersText.Text = (await customers).ToString();
                TotalSuppliersText.Text = (await suppliers).ToString();

                monthlySalesCache = await monthlySales;
                // The monthly figure is summed on this page from the fetched sales' NetAmount
                // values rather than returned by the service.
                decimal monthlySalesAmount = monthlySalesCache.Sum(s => s.NetAmount);
                MonthlySalesText.Text = $"PKR {monthlySalesAmount:F2}";

                decimal todaysProfitAmount = await todaysProfit;
                decimal monthlyProfitAmount = await monthlyProfit;

                TodaysProfitText.Text = $"PKR {todaysProfitAmount:F2}";
                MonthlyProfitText.Text = $"PKR {monthlyProfitAmount:F2}";

                decimal totalPurchasesAmount = await totalPurchases;
                TotalPurchasesText.Text = $"PKR {totalPurchasesAmount:F2}";

                // Load charts in a separate task after main UI is responsive
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    // This delegate runs later on the dispatcher at background priority, after the
                    // rest of this method has finished.
                    try
                    {
                        // Sale items are fetched in one call for every sale Id in the monthly
                        // window, then shared by the category and supplier charts.
                        saleItemsCache = await Task.Run(() => salesService.GetSaleItemsForSales(monthlySalesCache.Select(s => s.Id)));
                    }
                    catch (Exception chartEx)
                    {
                        // Because the rest of the load has already cleared and refilled AlertsList
                        // by this point, this error line is appended after the status lines. The
                        // return skips every chart and the grid.
                        AlertsList.Items.Add("Error: " + chartEx.Message);
                        return;
                    }
                    // Each chart method catches its own exceptions, so one failing chart does not
                    // stop the ones after it.
                    LoadSalesTrendChart(monthlySalesCache);
                    LoadCategoryChart();
                    LoadTopProductsChart();
                    LoadSuppliersChart();
                    LoadTopSellingProducts();
                }), System.Windows.Threading.DispatcherPriority.Background);

                // Load additional data
                int lowStockCount = await lowStock;
                // The counts are produced by the services. Each alert below appears only when its
                // count is above zero.
                LowStockCountText.Text = lowStockCount.ToString();

                int expiringSoonCount = await expiringSoon;
                int expiredCount = await expired;
                ExpiringSoonText.Text = expiringSoonCount.ToString();
                ExpiredText.Text = expiredCount.ToString();

                // The list is cleared here so that repeated loads replace old alerts instead of
                // adding to them.
                AlertsList.Items.Clear();
                if (lowStockCount > 0)
                {
                    AlertsList.Items.Add($"⚠\uFE0F {lowStockCount} products have low stock (qty < 10)");
                }
                if (expiringSoonCount > 0)
                {
                    AlertsList.Items.Add($"⚠\uFE0F {expiringSoonCount} purchase items are expiring soon");
                }
                if (expiredCount > 0)
                {
                    AlertsList.Items.Add($"⚠\uFE0F {expiredCount} purchase items are expired");
                }
                // This line is added on every load that gets this far, even after warnings above
                // it.
                AlertsList.Items.Add("✓ System is running fine");
            }
            catch (Exception ex)
            {
                // The error is appended without clearing, so it follows any alerts already in the
                // list.
                AlertsList.Items.Add("Error: " + ex.Message);
            }
            finally
            {
                // Resetting the flag in finally lets the next load start even when this one threw.
                // The chart delegate queued above may still be pending at this point.
                lock (DashboardLoadLock)
                {
                    dashboardLoadInProgress = false;
                }
            }
        }

        /// <summary>
        /// Draws one point per calendar day that has sales, using the sales passed in.
        /// </summary>
        private void LoadSalesTrendChart(List<Sale> monthlySales)
        {
            try
            {
                var model = new PlotModel
                {
                    Title = "",
                    Background = OxyColors.White,
                    TextColor = OxyColor.FromRgb(51, 51, 51),
                    PlotAreaBorderColor = OxyColors.LightGray,
                    PlotAreaBorderThickness = new OxyThickness(1)
                };

                // Group sales by date and sum them
                var dailySales = monthlySales
                    .GroupBy(s => s.SaleDate.Date)
                    .OrderBy(g => g.Key)
                    .ToList();

                // Create trend line series
                var trendSeries = new LineSeries
                {
                    Title = "Daily Sales",
                    Color = OxyColor.FromRgb(29, 78, 216),
                    MarkerType = MarkerType.Circle,
                    MarkerSize = 4,
                    MarkerFill = OxyColor.FromRgb(29, 78, 216),
                    StrokeThickness = 2.5,
                    TrackerFormatString = "Day {2:0}\nSales: PKR {4:0.00}"
                };

                // X values are positions among the days that have sales, not day-of-month numbers.
                // Days without sales are skipped rather than plotted as zero, so three sales days
                // give points at 0, 1 and 2.
                int dayCounter = 0;
                foreach (var day in dailySales)
                {
                    var dailyTotal = day.Sum(s => s.NetAmount);
                    // The decimal total is cast to double because DataPoint holds doubles.
                    trendSeries.Points.Add(new DataPoint(dayCounter, (double)dailyTotal));
                    dayCounter++;
                }

                // With no sales, a single point at (0, 0) is plotted so the series is not empty.
                if (trendSeries.Points.Count == 0)
                {
                    trendSeries.Points.Add(new DataPoint(0, 0));
                }

                model.Series.Add(trendSeries);

                // The axis extends half a unit beyond the first and last points. With three sales
                // days, dayCounter is 3 and the range is -0.5 to 2.5. With none, the Math.Max
                // floor gives -0.5 to 0.5 around the placeholder point.
                var xAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "Days",
                    Minimum = -0.5,
                    Maximum = Math.Max(dayCounter - 0.5, 0.5),
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                    MinorGridlineStyle = LineStyle.None,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(xAxis);

                var yAxis = new LinearAxis
                {
                    Position = AxisPosition.Left,
                    Title = "Amount (PKR)",
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                    MinorGridlineStyle = LineStyle.None,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(yAxis);

                SalesTrendChart.Model = model;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading sales trend: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a pie of revenue per product category from saleItemsCache and productsCache, so
        /// it depends on both having been filled by the load.
        /// </summary>
        private void LoadCategoryChart()
        {
            try
            {
                var model = new PlotModel
                {
                    Title = "",
                    Background = OxyColors.White,
                    TextColor = OxyColor.FromRgb(51, 51, 51)
                };

                var categorySales = new Dictionary<string, double>();

                // ToDictionary throws if two products share an Id; the exception goes to the catch
                // below and is shown in a message box.
                var productCatMap = productsCache.ToDictionary(p => p.Id, p => p.Category);

                // Group by category
                foreach (var item in saleItemsCache)
                {
                    // Sale items whose ProductId is not among the loaded products are left out of
                    // every category total.
                    if (productCatMap.TryGetValue(item.ProductId, out string category))
                    {
                        if (categorySales.ContainsKey(category))
                            categorySales[category] += (double)item.TotalPrice;
                        else
                            categorySales[category] = (double)item.TotalPrice;
                    }
                }

                var pieSeries = new PieSeries
                {
                    StrokeThickness = 2,
                    InsideLabelPosition = 0.5,
                    AngleSpan = 360,
                    StartAngle = 0,
                    TrackerFormatString = "{0}\nRevenue: PKR {2:0.00}"
                };

                // There are six colours. colorIndex % 6 reuses them in order, so the seventh
                // category gets the first colour again.
                var colors = new[] { 
                    OxyColor.FromRgb(29, 78, 216),    // Primary blue
                    OxyColor.FromRgb(244, 67, 54),    // Red
                    OxyColor.FromRgb(76, 175, 80),    // Green
                    OxyColor.FromRgb(255, 152, 0),    // Orange
                    OxyColor.FromRgb(156, 39, 176),   // Purple
                    OxyColor.FromRgb(0, 188, 212)     // Cyan
                };
                int colorIndex = 0;

                // Slices are added from the largest revenue to the smallest, so the colours follow
                // the revenue ranking.
                foreach (var cat in categorySales.OrderByDescending(x => x.Value))
                {
                    pieSeries.Slices.Add(new PieSlice(cat.Key, cat.Value)
                    {
                        Fill = colors[colorIndex % colors.Length]
                    });
                    colorIndex++;
                }

                if (pieSeries.Slices.Count == 0)
                {
                    // When there is no category revenue, one grey slice with value 1 fills the
                    // whole circle as a placeholder.
                    pieSeries.Slices.Add(new PieSlice("No Data", 1) { Fill = OxyColors.LightGray });
                }

                model.Series.Add(pieSeries);
                CategoryChart.Model = model;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading category chart: " + ex.Message);
            }
        }

        /// <summary>
        /// Queries the service directly on the UI thread for the five best sellers instead of using
        /// the cached sale items.
        /// </summary>
        private void LoadTopProductsChart()
        {
            try
            {
                var model = new PlotModel
                {
                    Title = "",
                    Background = OxyColors.White,
                    TextColor = OxyColor.FromRgb(51, 51, 51),
                    PlotAreaBorderColor = OxyColors.LightGray,
                    PlotAreaBorderThickness = new OxyThickness(1)
                };

                // Get top 5 selling products
                var topProducts = salesService.GetTopSellingProducts(5);

                var barSeries = new BarSeries
                {
                    Title = "Revenue",
                    FillColor = OxyColor.FromRgb(76, 175, 80),     // Green
                    StrokeColor = OxyColor.FromRgb(56, 142, 60),    // Darker green
                    StrokeThickness = 1,
                    TrackerFormatString = "{0}\nRevenue: PKR {1:0.00}"
                };

                // The element type is not fixed here, so TotalRevenue and ProductName are resolved
                // through dynamic at run time; a missing member raises an exception that the catch
                // below reports.
                foreach (dynamic product in topProducts.OrderByDescending(p => ((dynamic)p).TotalRevenue))
                {
                    barSeries.Items.Add(new BarItem { Value = (double)product.TotalRevenue });
                }

                if (barSeries.Items.Count == 0)
                {
                    barSeries.Items.Add(new BarItem { Value = 0 });
                }

                model.Series.Add(barSeries);

                // Labels come from a second sort of the same list by the same key.
                // OrderByDescending is stable, so tied items keep the same order and each label
                // matches its bar.
                var yAxis = new CategoryAxis
                {
                    Position = AxisPosition.Left,
                    ItemsSource = topProducts.OrderByDescending(p => ((dynamic)p).TotalRevenue)
                        .Select(p => (object)((dynamic)p).ProductName.Substring(0, Math.Min(12, ((dynamic)p).ProductName.Length)))
                        .ToList(),
                    GapWidth = 0.1,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(yAxis);

                var xAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "Revenue (PKR)",
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                    MinorGridlineStyle = LineStyle.None,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(xAxis);

                TopProductsChart.Model = model;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading top products chart: " + ex.Message);
            }
        }

        /// <summary>
        /// Totals revenue per supplier string from saleItemsCache and productsCache, then plots the
        /// five highest totals.
        /// </summary>
        private void LoadSuppliersChart()
        {
            try
            {
                var model = new PlotModel
                {
                    Title = "",
                    Background = OxyColors.White,
                    TextColor = OxyColor.FromRgb(51, 51, 51),
                    PlotAreaBorderColor = OxyColors.LightGray,
                    PlotAreaBorderThickness = new OxyThickness(1)
                };

                var supplierSales = new Dictionary<string, double>();

                // Sale items are matched to suppliers through the product Id. ToDictionary throws
                // on duplicate Ids, which the catch below reports.
                var productSupMap = productsCache.ToDictionary(p => p.Id, p => p.Supplier);

                // Group by supplier
                foreach (var item in saleItemsCache)
                {
                    if (productSupMap.TryGetValue(item.ProductId, out string supplier))
                    {
                        if (supplierSales.ContainsKey(supplier))
                            supplierSales[supplier] += (double)item.TotalPrice;
                        else
                            supplierSales[supplier] = (double)item.TotalPrice;
                    }
                }

                var barSeries = new BarSeries
                {
                    Title = "Revenue",
                    FillColor = OxyColor.FromRgb(244, 67, 54),       // Red
                    StrokeColor = OxyColor.FromRgb(211, 47, 47),      // Darker red
                    StrokeThickness = 1,
                    TrackerFormatString = "{0}\nRevenue: PKR {1:0.00}"
                };

                // Take(5) keeps the five largest totals; with fewer suppliers, every supplier is
                // shown.
                foreach (var sup in supplierSales.OrderByDescending(x => x.Value).Take(5))
                {
                    barSeries.Items.Add(new BarItem { Value = sup.Value });
                }

                if (barSeries.Items.Count == 0)
                {
                    barSeries.Items.Add(new BarItem { Value = 0 });
                }

                model.Series.Add(barSeries);

                var yAxis = new CategoryAxis
                {
                    Position = AxisPosition.Left,
                    ItemsSource = supplierSales.OrderByDescending(x => x.Value).Take(5)
                        .Select(x => x.Key.Substring(0, Math.Min(12, x.Key.Length)))
                        .ToList(),
                    GapWidth = 0.1,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(yAxis);

                var xAxis = new LinearAxis
                {
                    Position = AxisPosition.Bottom,
                    Title = "Revenue (PKR)",
                    MajorGridlineStyle = LineStyle.Solid,
                    MajorGridlineColor = OxyColor.FromRgb(230, 230, 230),
                    MinorGridlineStyle = LineStyle.None,
                    TextColor = OxyColor.FromRgb(100, 100, 100)
                };
                model.Axes.Add(xAxis);

                SuppliersChart.Model = model;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading suppliers chart: " + ex.Message);
            }
        }

        /// <summary>
        /// Binds the ten best sellers to the grid, calling the service on the UI thread.
        /// </summary>
        private void LoadTopSellingProducts()
        {
            try
            {
                var topProducts = salesService.GetTopSellingProducts(10);
                TopSellingProductsGrid.ItemsSource = topProducts;
            }
            catch
            {
                // On any failure the grid is emptied instead of showing an error.
                TopSellingProductsGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// Each card click navigates the page's host to a new detail page instance.
        /// </summary>
        private void TodaysSalesCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new TodaySalesPage());
        }

        private void TotalProductsCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new ProductsPage());
        }

        private void LowStockCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new LowStockPage());
        }

        private void TotalCustomersCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new CustomersPage());
        }

        private void ExpiringSoonCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The same page serves both expiry cards: false is passed for the expiring-soon card,
            // and true for the expired card below.
            NavigationService.Navigate(new ExpiringProductsPage(false));
        }

        private void ExpiredCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new ExpiringProductsPage(true));
        }

        private void MonthlySalesCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new OBRENEX.Views.MonthlySalesPage());
        }
    }
}
