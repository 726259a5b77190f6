/*
 * Turns lists of sales, returns, sale items and products into summary figures and a fixed-width
 * text report. Three generator methods each take raw lists, filter or group them with LINQ, and
 * fill a fresh result object. None of them keeps state between calls, so they can be called in any
 * order. GetAnalyticsReport only reads the three results and formats them, showing the first five
 * entries of each ranked list. Every division is guarded, so empty input yields zero instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    /// <summary>
    /// One row of the customer ranking built by GenerateCustomerAnalytics, aggregated per customer
    /// name string.
    /// </summary>
    public class TopCustomer
    {
        public string Name { get; set; }
        public string Phone { get; set; }
        public decimal TotalSpent { get; set; }
        public int PurchaseCount { get; set; }
    }

    /// <summary>
    /// Stock-wide totals and counts plus a revenue ranking of products, filled by
    /// GenerateInventoryAnalytics from current stock and sale items.
    /// </summary>
    public class InventoryAnalytics
    {
        public decimal TotalInventoryValue { get; set; }
        public decimal TotalInventoryCost { get; set; }
        public int TotalSKU { get; set; }
        public int LowStockItems { get; set; }
        public int OutOfStockItems { get; set; }
        public int ExpiredItems { get; set; }
        /// <summary>
        /// A ratio, not money: the cost of all sold quantities divided by the cost of current
        /// stock, or zero when stock cost is zero.
        /// </summary>
        public decimal InventoryTurnover { get; set; }
        public List<ProductPerformance> TopSellingProducts { get; set; } = new();
    }

    /// <summary>
    /// Per-product totals accumulated from sale items; ProfitMargin is a percentage and is filled
    /// only for products that make the top-ten list.
    /// </summary>
    public class ProductPerformance
    {
        public string ProductName { get; set; }
        public int QuantitySold { get; set; }
        public decimal Revenue { get; set; }
        public decimal Profit { get; set; }
        public decimal ProfitMargin { get; set; }
    }

    public class AnalyticsService
    {
        /// <summary>
        /// Both date bounds are inclusive and compare full date-time values, so the time of day of
        /// startDate and endDate matters.
        /// </summary>
        public SalesAnalytics GenerateSalesAnalytics(List<Sale> sales, List<SalesReturn> returns, DateTime startDate, DateTime endDate)
        {
            var analytics = new SalesAnalytics();
            
            // Filter by date range
            var filteredSales = sales.Where(s => s.SaleDate >= startDate && s.SaleDate <= endDate).ToList();
            var filteredReturns = returns.Where(r => r.ReturnDate >= startDate && r.ReturnDate <= endDate).ToList();

            // Calculate metrics
            analytics.TotalTransactions = filteredSales.Count;
            analytics.TotalSales = filteredSales.Sum(s => s.TotalAmount);
            analytics.TotalDiscount = filteredSales.Sum(s => s.DiscountAmount);
            analytics.TotalReturns = filteredReturns.Sum(r => r.RefundAmount);
            // Subtracts discounts and refunds from gross TotalAmount: sales of 10,000 with 500
            // discount and 700 refunded give 8,800.
            analytics.NetProfit = analytics.TotalSales - analytics.TotalDiscount - analytics.TotalReturns;
            analytics.AverageSaleValue = analytics.TotalTransactions > 0 ? analytics.TotalSales / analytics.TotalTransactions : 0;

            // Top payment method
            if (filteredSales.Count > 0)
            {
                // Picks the most frequent method by transaction count, not by amount; GroupBy
                // keeps first-occurrence order and OrderByDescending is stable, so on a tie the
                // method seen first in the list wins.
                analytics.TopPaymentMethod = filteredSales
                    .GroupBy(s => s.PaymentMethod)
                    .OrderByDescending(g => g.Count())
                    .First().Key;
            }

            // Daily sales data
            for (var date = startDate; date <= endDate; date = date.AddDays(1))
            {
                // The loop steps one day at a time from startDate and matches sales by calendar
                // date; days without sales get no entry, so the daily list can have gaps.
                var daysSales = filteredSales.Where(s => s.SaleDate.Date == date.Date).ToList();
                if (daysSales.Count > 0)
                {
                    analytics.DailySalesData.Add(new DailySales
                    {
                        Date = date,
                        TotalSales = daysSales.Sum(s => s.TotalAmount),
                        TransactionCount = daysSales.Count,
                        AverageSale = daysSales.Sum(s => s.TotalAmount) / daysSales.Count
                    });
                }
            }

            return analytics;
        }

        /// <summary>
        /// TotalCustomers counts distinct names over the whole sales list, while revenue, average
        /// and ranking use only sales inside the inclusive date range.
        /// </summary>
        public CustomerAnalytics GenerateCustomerAnalytics(List<Sale> sales, DateTime startDate, DateTime endDate)
        {
            var analytics = new CustomerAnalytics();

            // Get unique customers
            var uniqueCustomers = sales.Select(s => s.CustomerName).Distinct().Count();
            analytics.TotalCustomers = uniqueCustomers;

            var filteredSales = sales.Where(s => s.SaleDate >= startDate && s.SaleDate <= endDate).ToList();
            analytics.TotalCustomerRevenue = filteredSales.Sum(s => s.NetAmount);
            var periodCustomers = filteredSales.Select(s => s.CustomerName).Distinct().Count();
            // Average per distinct customer name in the period: 9,000 of net amount across 3 names
            // gives 3,000.
            analytics.AverageCustomerValue = periodCustomers > 0 ? analytics.TotalCustomerRevenue / periodCustomers : 0;

            // Top customers
            var topCustomerList = filteredSales
                .GroupBy(s => s.CustomerName)
                .OrderByDescending(g => g.Sum(s => s.NetAmount))
                .Take(10)
                .ToList();

            // Up to ten name groups ranked by net amount; Phone is taken from the group's first
            // sale in list order.
            foreach (var customer in topCustomerList)
            {
                analytics.TopCustomers.Add(new TopCustomer
                {
                    Name = customer.Key,
                    Phone = customer.First().CustomerPhone,
                    TotalSpent = customer.Sum(s => s.NetAmount),
                    PurchaseCount = customer.Count()
                });
            }

            return analytics;
        }

        /// <summary>
        /// Counts and values describe current stock, while sale items feed turnover and the
        /// ranking, matched to products by ProductId.
        /// </summary>
        public InventoryAnalytics GenerateInventoryAnalytics(List<Product> Products, List<SaleItem> saleItems)
        {
            var analytics = new InventoryAnalytics();

            analytics.TotalSKU = Products.Count;
            analytics.TotalInventoryValue = Products.Sum(m => m.QuantityInStock * m.SellingPrice);
            analytics.TotalInventoryCost = Products.Sum(m => m.QuantityInStock * m.CostPrice);
            // A product with zero stock is counted here as well as in OutOfStockItems whenever its
            // reorder level is zero or more.
            analytics.LowStockItems = Products.Count(m => m.QuantityInStock <= m.ReorderLevel);
            analytics.OutOfStockItems = Products.Count(m => m.QuantityInStock == 0);
            // Expiry is compared with the local current time, time of day included.
            analytics.ExpiredItems = Products.Count(m => m.ExpiryDate < DateTime.Now);

            // Inventory turnover
            decimal inventoryValue = Products.Sum(m => m.QuantityInStock * m.CostPrice);
            // Cost of goods sold over current stock cost: items costing 2,000 against stock worth
            // 500 at cost give 4. Sale items whose product is not found add zero cost.
            analytics.InventoryTurnover = inventoryValue > 0 ? saleItems.Sum(s => s.Quantity * (Products.FirstOrDefault(m => m.Id == s.ProductId)?.CostPrice ?? 0m)) / inventoryValue : 0;

            // Product performance
            var productPerformance = new Dictionary<int, ProductPerformance>();
            // One entry per ProductId; the name comes from the first sale item seen for that id.
            foreach (var item in saleItems)
            {
                if (!productPerformance.ContainsKey(item.ProductId))
                {
                    productPerformance[item.ProductId] = new ProductPerformance
                    {
                        ProductName = item.ProductName,
                        QuantitySold = 0,
                        Revenue = 0,
                        Profit = 0
                    };
                }

                productPerformance[item.ProductId].QuantitySold += item.Quantity;
                productPerformance[item.ProductId].Revenue += item.TotalPrice;

                // When no product matches, the item's revenue still counts but adds nothing to
                // Profit.
                var productObj = Products.FirstOrDefault(m => m.Id == item.ProductId);
                if (productObj != null)
                {
                    decimal costOfGoods = item.Quantity * productObj.CostPrice;
                    productPerformance[item.ProductId].Profit += item.TotalPrice - costOfGoods;
                }
            }

            // Top 10 products by revenue
            analytics.TopSellingProducts = productPerformance.Values
                .OrderByDescending(m => m.Revenue)
                .Take(10)
                .ToList();

            // Calculate profit margins
            foreach (var product in analytics.TopSellingProducts)
            {
                // Margin as a percentage of revenue: profit 250 on revenue 1,000 gives 25; zero
                // revenue gives 0.
                product.ProfitMargin = product.Revenue > 0 ? (product.Profit / product.Revenue) * 100 : 0;
            }

            return analytics;
        }

        /// <summary>
        /// Builds the report by string concatenation with local time in day/month/year form; in
        /// product lines the label Profit shows the margin percentage, not an amount.
        /// </summary>
        public string GetAnalyticsReport(SalesAnalytics sales, CustomerAnalytics customers, InventoryAnalytics inventory)
        {
            string report = $@"
═══════════════════════════════════════════════════════════
        ADVANCED PHARMACY ANALYTICS REPORT
        Generated: {DateTime.Now:dd/MM/yyyy HH:mm}
═══════════════════════════════════════════════════════════

╔═══════════════════════════════════════════════════════════╗
║                    SALES ANALYTICS                        ║
╚═══════════════════════════════════════════════════════════╝
Total Sales:              PKR {sales.TotalSales:F2}
Total Discount:           PKR {sales.TotalDiscount:F2}
Total Returns:            PKR {sales.TotalReturns:F2}
Net Profit:               PKR {sales.NetProfit:F2}
Total Transactions:       {sales.TotalTransactions}
Average Sale Value:       PKR {sales.AverageSaleValue:F2}
Top Payment Method:       {sales.TopPaymentMethod}

╔═══════════════════════════════════════════════════════════╗
║                 CUSTOMER ANALYTICS                        ║
╚═══════════════════════════════════════════════════════════╝
Total Customers:          {customers.TotalCustomers}
New Customers:            {customers.NewCustomersThisPeriod}
Total Customer Revenue:   PKR {customers.TotalCustomerRevenue:F2}
Average Customer Value:   PKR {customers.AverageCustomerValue:F2}

Top 5 Customers:
";

            int rank = 1;
            // Shows only the first five of the stored ranking, even when ten customers were
            // computed.
            foreach (var customer in customers.TopCustomers.Take(5))
            {
                report += $"  {rank}. {customer.Name} - PKR {customer.TotalSpent:F2} ({customer.PurchaseCount} purchases)\n";
                rank++;
            }

            report += $@"

╔═══════════════════════════════════════════════════════════╗
║               INVENTORY ANALYTICS                         ║
╚═══════════════════════════════════════════════════════════╝
Total SKU:                {inventory.TotalSKU}
Inventory Value:          PKR {inventory.TotalInventoryValue:F2}
Inventory Cost:           PKR {inventory.TotalInventoryCost:F2}
Low Stock Items:          {inventory.LowStockItems}
Out of Stock Items:       {inventory.OutOfStockItems}
Expired Items:            {inventory.ExpiredItems}
Inventory Turnover:       {inventory.InventoryTurnover:F2}x

Top 5 Selling Products:
";

            // Ranks restart at 1 for the product section.
            rank = 1;
            foreach (var product in inventory.TopSellingProducts.Take(5))
            {
                report += $"  {rank}. {product.ProductName}\n";
                report += $"     Qty Sold: {product.QuantitySold} | Revenue: PKR {product.Revenue:F2} | Profit: {product.ProfitMargin:F2}%\n";
                rank++;
            }

            report += "\n═══════════════════════════════════════════════════════════\n";

            return report;
        }
    }
}
