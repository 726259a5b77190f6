/*
 * Declares plain data holders for sales and customer analytics: sales totals with per-category and
 * per-day breakdowns, and customer counts and revenue. The classes hold no logic, only settable
 * properties.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;

namespace OBRENEX.Services
{
    public class SalesAnalytics
    {
        public decimal TotalSales { get; set; }
        public decimal TotalDiscount { get; set; }
        public decimal TotalReturns { get; set; }
        public decimal NetProfit { get; set; }
        public int TotalTransactions { get; set; }
        public decimal AverageSaleValue { get; set; }
        public string TopPaymentMethod { get; set; }
        /// <summary>
        /// Both breakdown lists start empty rather than null, so a result with no rows can be
        /// enumerated without a null check.
        /// </summary>
        public List<CategorySales> CategoryBreakdown { get; set; } = new();
        public List<DailySales> DailySalesData { get; set; } = new();
    }

    public class CategorySales
    {
        public string Category { get; set; }
        public decimal TotalSales { get; set; }
        public int ItemsCount { get; set; }
        public decimal PercentageOfTotal { get; set; }
    }

    public class DailySales
    {
        public DateTime Date { get; set; }
        public decimal TotalSales { get; set; }
        public int TransactionCount { get; set; }
        public decimal AverageSale { get; set; }
    }

    public class CustomerAnalytics
    {
        public int TotalCustomers { get; set; }
        public int NewCustomersThisPeriod { get; set; }
        public decimal AverageCustomerValue { get; set; }
        public decimal TotalCustomerRevenue { get; set; }
        /// <summary>
        /// This list also starts empty rather than null.
        /// </summary>
        public List<TopCustomer> TopCustomers { get; set; } = new();
    }
}
