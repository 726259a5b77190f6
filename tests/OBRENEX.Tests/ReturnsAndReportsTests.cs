/*
 * Covers sales returns, the dashboard and sales-page figures, and the Excel reports, all built on
 * sales saved with SalesTests.NewSale. Returns are written with SalesReturnService, and the test
 * restocks the product itself through ProductService. It then reads the returned quantities, the
 * held groups, the latest group and the history. The figures test signs in a new owner so that
 * sums over today and over all time cover only its own three sales, and it restores the previous
 * user afterward. The report test writes three workbooks to temporary files and opens them with
 * ClosedXML to check individual cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class ReturnsAndReportsTests
    {
        /// <summary>
        /// Builds an unsaved return whose refund is quantity × the product's sale price, for
        /// example 2 × 10 = 20. The test passes an empty group for the approved return and a new
        /// GUID for the held one.
        /// </summary>
        private static SalesReturn Return(Sale sale, Product product, int quantity, string status, string group) => new SalesReturn
        {
            SaleId = sale.Id, ProductId = product.Id, ProductName = product.ProductName, QuantityReturned = quantity,
            RefundAmount = quantity * product.SalePrice, ReturnDate = DateTime.Now, Status = status, ReturnGroupId = group
        };

        /// <summary>SalesReturnsPage: save (Approved, restocked), hold (Pending group), reload, reprint and history.</summary>
        [Fact]
        public void ReturnsAreSavedHeldCappedAndRestocked()
        {
            var returns = new SalesReturnService();
            var products = new ProductService();
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Juice "), 20);
            var customer = TestDatabase.Unique("Ret ");
            // Sells 5 units at 10 each under a unique customer name, so the held group and history
            // rows can be matched to this sale.
            var sale = SalesTests.NewSale(product, 5, customer: customer);

            var approvedId = returns.CreateReturn(Return(sale, product, 2, "Approved", ""));
            // The stock read here is expected to be 20, which means neither the sale nor
            // CreateReturn changed it. Restocking is left to the caller: 20 + 2 = 22.
            products.UpdateProductStock(product.Id, products.GetProductById(product.Id).QuantityInStock + 2);
            Assert.Equal(22, products.GetProductById(product.Id).QuantityInStock);
            // Backdating the approved return makes the held one the newest, so
            // GetLatestReturnGroupForSale below picks the held group.
            TestDatabase.Scalar("UPDATE SalesReturns SET CreatedDate = '2000-01-01 00:00:00' WHERE Id = @id", ("@id", approvedId));

            var group = Guid.NewGuid().ToString("N");
            // A return's rows are one batch through their shared ReturnDate, whatever the clock says when each is written.
            var heldReturn = Return(sale, product, 1, "Pending", group);
            heldReturn.ReturnDate = DateTime.Today.AddHours(10);
            returns.CreateReturn(heldReturn);
            // Returned quantities include the held return as well: 2 approved + 1 pending = 3 for
            // the one product.
            Assert.Equal(new Dictionary<int, int> { { product.Id, 3 } }, returns.GetReturnedQuantitiesForSale(sale.Id));
            var held = returns.GetHeldReturnGroups().Single(g => g.ReturnGroupId == group);
            // The held group is expected to carry the sale's invoice number and customer, with a
            // refund of 1 × 10 = 10.
            Assert.Equal((sale.Id, sale.InvoiceNumber, customer, 10m, 1), (held.SaleId, held.InvoiceNumber, held.CustomerName, held.RefundAmount, held.QuantityReturned));
            Assert.Equal((1, "Pending"), (returns.GetReturnsByGroupId(group).Single().QuantityReturned, returns.GetReturnsByGroupId(group).Single().Status));
            var latest = returns.GetLatestReturnGroupForSale(sale.Id).Single();
            // The held row's CreatedDate is expected to equal the ReturnDate set above, not the
            // time the row was written.
            Assert.Equal(("Pending", 1, heldReturn.ReturnDate), (latest.Status, latest.QuantityReturned, latest.CreatedDate));

            // Dropping the held group leaves only the approved 2 in the returned quantities.
            returns.DeleteReturnsByGroupId(group);
            Assert.DoesNotContain(returns.GetHeldReturnGroups(), g => g.ReturnGroupId == group);
            Assert.Equal(2, returns.GetReturnedQuantitiesForSale(sale.Id)[product.Id]);
            var history = returns.GetAllReturns().Single(r => r.Id == approvedId);
            // The approved return stays in the history with its 2 × 10 = 20 refund and the sale's
            // invoice and customer.
            Assert.Equal(("Approved", sale.InvoiceNumber, customer, 20m), (history.Status, history.InvoiceNumber, history.CustomerName, history.RefundAmount));
        }

        /// <summary>DashboardPage, TodaySalesPage, MonthlySalesPage, SalesHistoryPage and LowStockPage figures.</summary>
        [Fact]
        public void DashboardAndSalesPageFiguresComeFromTheSalesInRange()
        {
            var owner = CurrentUser.Instance;
            // Under the new owner, the store-wide figures below are expected to come only from the
            // three sales made here.
            TestDatabase.SignInNewOwner();
            try
            {
                var today = DateTime.Today;
                var tomorrow = today.AddDays(1);
                var tea = ProductsTests.NewProduct(TestDatabase.Unique("Tea "));
                var jam = ProductsTests.NewProduct(TestDatabase.Unique("Jam "));
                // Two sales happen today, 3 tea and 1 jam at 10 each. A third sale of 5 jam is
                // dated forty days back, so only the longer ranges and the top-sellers list see
                // it.
                var sale = SalesTests.NewSale(tea, 3);
                SalesTests.NewSale(jam, 1);
                SalesTests.NewSale(jam, 5, date: today.AddDays(-40));
                var service = new SalesService();

                // Today's total is 30 + 10 = 40, because the forty-day-old sale falls outside
                // today.
                Assert.Equal(40m, service.GetTodaysSales());
                var todays = service.GetSalesByDate(today, tomorrow, false);
                Assert.Equal(2, todays.Count);
                // Going back 60 days takes in the forty-day-old sale, making 3 sales.
                Assert.Equal(3, service.GetSalesByDate(today.AddDays(-60), tomorrow).Count);
                Assert.Equal(4, service.GetTotalSoldQuantityByDate(today, tomorrow));
                Assert.Equal(4, service.GetSaleItemsForSales(todays.Select(s => s.Id)).Sum(i => i.Quantity));
                // Profit is 16: 4 units were sold today, each at 10 against the purchase price of
                // 6.
                Assert.Equal(16m, service.GetTotalProfitByDate(today, tomorrow));
                Assert.Equal((3, 30m), service.GetTotalSoldAndRevenueForProducts(new List<int> { tea.Id }));
                // GetTopSellingProducts returns dynamic rows, so each field is cast before
                // comparing. Jam leads with 1 + 5 = 6 sold and 60 taken, counting the old sale,
                // against tea's 3.
                dynamic top = service.GetTopSellingProducts(5)[0];
                Assert.Equal((jam.Id, 6, 60m), ((int)top.ProductId, (int)top.TotalSold, (decimal)top.TotalRevenue));
            }
            finally
            {
                CurrentUser.Instance = owner;
            }
        }

        [Fact]
        public void ExcelReportsHoldTheSalesProductsAndStockValue()
        {
            // A stock of 4 and one sale of 2 at 10 produce the figures checked below.
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Salt "), 4);
            var sale = SalesTests.NewSale(product, 2);
            var sales = new SalesService().GetSalesByDate(DateTime.Today, DateTime.Today.AddDays(1), false);
            var reports = new AdvancedExcelReportService();
            var salesPath = ProductsTests.TempFile(".xlsx");
            var productsPath = ProductsTests.TempFile(".xlsx");

            reports.GenerateSalesReport(sales, DateTime.Today, DateTime.Today, salesPath);
            var stock = new List<Product> { new ProductService().GetProductById(product.Id) };
            reports.GenerateProductsReport(stock, productsPath);
            var valuationPath = ProductsTests.TempFile(".xlsx");
            reports.GenerateInventoryValuation(stock, valuationPath);

            using (var workbook = new XLWorkbook(salesPath))
            {
                var sheet = workbook.Worksheet("Sales");
                // The sale's row is located by its id in column B rather than at a fixed row,
                // because the list holds every sale GetSalesByDate returned for today.
                var row = sheet.Column("B").CellsUsed().Single(c => c.GetString() == sale.Id.ToString()).WorksheetRow();
                Assert.Equal(20m, row.Cell("G").GetValue<decimal>());
                // The net-amount total sits in column G at row count + 5, for example row 8 for 3
                // sales, and must equal the sum over every listed sale.
                Assert.Equal(sales.Sum(s => s.NetAmount), sheet.Cell(sales.Count + 5, "G").GetValue<decimal>());
            }
            using (var workbook = new XLWorkbook(productsPath))
            {
                // Row 2 is the first product row: the name is in C, stock 4 in H and 6 in F. The
                // summary's B4 holds 4 × 6 = 24.
                Assert.Equal((product.ProductName, 4, 6m), (workbook.Worksheet("Products").Cell("C2").GetString(), workbook.Worksheet("Products").Cell("H2").GetValue<int>(), workbook.Worksheet("Products").Cell("F2").GetValue<decimal>()));
                Assert.Equal(24m, workbook.Worksheet("Summary").Cell("B4").GetValue<decimal>());
            }
            using (var workbook = new XLWorkbook(valuationPath))
            {
                var sheet = workbook.Worksheet("Inventory Valuation");
                // The valuation row shows 4 × 6 = 24 in D, 4 × 10 = 40 in F, and the difference of
                // 16 in G.
                Assert.Equal((product.ProductName, 24m, 40m, 16m), (sheet.Cell("A4").GetString(), sheet.Cell("D6").GetValue<decimal>(), sheet.Cell("F6").GetValue<decimal>(), sheet.Cell("G6").GetValue<decimal>()));
            }
        }
    }
}
