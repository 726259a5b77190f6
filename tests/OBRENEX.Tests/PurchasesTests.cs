/*
 * Checks purchase recording end to end against the test database. A helper saves one-item
 * purchases through PurchaseService. The two tests read those purchases back by id, by supplier
 * and by page, change their payment status, delete one, and total amounts and expiry counts for
 * the dashboard. Product and supplier names come from TestDatabase.Unique, so rows left by other
 * tests don't match the lookups. The second test swaps CurrentUser.Instance for a new owner and
 * puts the old user back in a finally block.
 */
using System;
using System.Linq;
using OBRENEX.Database;
using OBRENEX.Models;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// xUnit runs tests in the same "db" collection one at a time, so these tests never write to
    /// the database in parallel with the other classes in the collection.
    /// </summary>
    [Collection("db")]
    public class PurchasesTests
    {
        /// <summary>
        /// Saves a purchase with one item at unit price 5 and returns it with the id AddPurchase
        /// gave back. Both totals are quantity × 5, so quantity 4 gives 20.
        /// </summary>
        private static Purchase NewPurchase(string supplier, Product product, int quantity, DateTime? expiry)
        {
            var purchase = new Purchase { PurchaseDate = DateTime.Now, Supplier = supplier, SupplierPhone = "0322", TotalAmount = quantity * 5m, DueDate = DateTime.Today.AddDays(30), Notes = "Invoice #778, 2 cartons damaged" };
            purchase.PurchaseItems.Add(new PurchaseItem { ProductId = product.Id, ProductName = "as typed", Quantity = quantity, UnitPrice = 5m, TotalPrice = quantity * 5m, BatchNumber = "B1", ExpiryDate = expiry });
            purchase.Id = new PurchaseService().AddPurchase(purchase);
            return purchase;
        }

        [Fact]
        public void PurchaseIsRecordedWithItemsCarryingTheirProductAndIsPagedPaidAndDeleted()
        {
            var service = new PurchaseService();
            var supplier = TestDatabase.Unique("Supplier ");
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Flour "));
            var first = NewPurchase(supplier, product, 4, DateTime.Today.AddDays(200));
            var second = NewPurchase(supplier, product, 2, null);

            var read = service.GetPurchaseById(first.Id);
            // NewPurchase never sets PaymentStatus, so "Pending" is what the service is expected
            // to give a new purchase.
            Assert.Equal((supplier, "0322", 20m, "Pending"), (read.Supplier, read.SupplierPhone, read.TotalAmount, read.PaymentStatus));
            var item = read.PurchaseItems.Single();
            // The item's name is expected back as the product's name, not the "as typed" text it
            // was saved with. The category "Grocery", purchase price 6 and selling price 10 are
            // expected from the product row as well.
            Assert.Equal((product.ProductName, "Grocery", 6m, 10m, 4, 20m, "B1"), (item.ProductName, item.Category, item.PurchasePrice, item.SellingPrice, item.Quantity, item.TotalPrice, item.BatchNumber));
            Assert.Equal(DateTime.Today.AddDays(200), item.ExpiryDate);

            // The ids are sorted here, so the order GetPurchasesBySupplier returns in doesn't
            // matter. The later purchase is expected to have the larger id.
            Assert.Equal(new[] { second.Id, first.Id }, service.GetPurchasesBySupplier(supplier).Select(p => p.Id).OrderByDescending(id => id));
            Assert.Equal(product.ProductName, service.GetPurchasesBySupplier(supplier).First().PurchaseItems.Single().ProductName);
            Assert.Equal("Invoice #778, 2 cartons damaged", service.GetPurchasesBySupplier(supplier).First().Notes);
            // Page 1 with a page size of 1 holds exactly one purchase, and page 2 must not repeat
            // it.
            var pageOne = service.GetAllPurchases(1, 1);
            Assert.Single(pageOne);
            Assert.DoesNotContain(service.GetAllPurchases(2, 1), p => p.Id == pageOne[0].Id);

            service.UpdatePaymentStatus(first.Id, "Paid");
            Assert.Equal("Paid", service.GetPurchaseById(first.Id).PaymentStatus);
            service.DeletePurchase(first.Id);
            Assert.Null(service.GetPurchaseById(first.Id));
            // Deleting a purchase is expected to remove its PurchaseItems rows as well. This is
            // checked in SQL because GetPurchaseById already returns null.
            Assert.Equal(0L, Convert.ToInt64(TestDatabase.Scalar("SELECT COUNT(*) FROM PurchaseItems WHERE PurchaseId = @id", ("@id", first.Id))));
        }

        /// <summary>DashboardPage: the month's purchase total, and items expiring within 5 days or already expired.</summary>
        [Fact]
        public void DashboardPurchaseTotalAndExpiryCounts()
        {
            var owner = CurrentUser.Instance;
            // Under the new owner, the totals below are expected to count only this test's three
            // purchases: 5 + 10 + 15 = 30 today and nothing tomorrow.
            TestDatabase.SignInNewOwner();
            try
            {
                var product = ProductsTests.NewProduct(TestDatabase.Unique("Yogurt "));
                NewPurchase("Dairy", product, 1, DateTime.Today.AddDays(5));
                NewPurchase("Dairy", product, 2, DateTime.Today.AddDays(-1));
                NewPurchase("Dairy", product, 3, DateTime.Today.AddDays(6));
                var service = new PurchaseService();

                Assert.Equal(30m, service.GetTotalPurchaseAmount(DateTime.Today, DateTime.Today.AddDays(1)));
                Assert.Equal(0m, service.GetTotalPurchaseAmount(DateTime.Today.AddDays(1), DateTime.Today.AddDays(2)));
                // Expiry at today + 5 counts as expiring, today − 1 counts as expired, and today +
                // 6 counts as neither, so each count is 1.
                Assert.Equal(1, service.GetExpiringPurchaseItemsCount());
                Assert.Equal(1, service.GetExpiredPurchaseItemsCount());
            }
            finally
            {
                // Restoring the previous user keeps later tests in the collection from running as
                // the throwaway owner.
                CurrentUser.Instance = owner;
            }
        }
    }
}
