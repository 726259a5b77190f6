/*
 * Service-level tests for suppliers, purchases and customer invoices on the shared test database.
 * Each test creates rows under unique names and finds its own rows by them, so rows left by other
 * tests don't disturb the counts and lookups. The scoping test switches CurrentUser.Instance to a
 * new owner and restores it in finally, because the services read that shared static.
 */
using System;
using System.Linq;
using OBRENEX.Database;
using OBRENEX.Models;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class CatalogueTests
    {
        [Fact]
        public void SupplierIsAddedListedCountedUpdatedAndDeleted()
        {
            var service = new SupplierService();
            // Taken as a baseline, so other active suppliers don't affect the assertions.
            var count = service.GetActiveSupplierCount();
            var name = TestDatabase.Unique("sup");
            service.AddSupplier(new Supplier { Name = name, Phone = "0300", City = "Lahore", IsActive = true });

            // Single fails unless exactly one supplier has this name.
            var supplier = service.GetAllSuppliers().Single(s => s.Name == name);
            Assert.Equal(count + 1, service.GetActiveSupplierCount());

            supplier.City = "Karachi";
            service.UpdateSupplier(supplier);
            // The supplier is read back through the service rather than trusted from the edited
            // object.
            Assert.Equal("Karachi", service.GetAllSuppliers().Single(s => s.Id == supplier.Id).City);

            service.DeleteSupplier(supplier.Id);
            Assert.DoesNotContain(service.GetAllSuppliers(), s => s.Id == supplier.Id);
            Assert.Equal(count, service.GetActiveSupplierCount());
        }

        /// <summary>Another account neither sees nor changes nor deletes this account's supplier.</summary>
        [Fact]
        public void SuppliersAreScopedToTheirOwner()
        {
            // Kept so the original owner is signed in again even if an assertion below fails.
            var owner = CurrentUser.Instance;
            var service = new SupplierService();
            var name = TestDatabase.Unique("sup");
            service.AddSupplier(new Supplier { Name = name, City = "Lahore", IsActive = true });
            var supplier = service.GetAllSuppliers().Single(s => s.Name == name);
            try
            {
                TestDatabase.SignInNewOwner();
                Assert.DoesNotContain(service.GetAllSuppliers(), s => s.Id == supplier.Id);
                service.UpdateSupplier(new Supplier { Id = supplier.Id, Name = name, City = "Quetta", IsActive = true });
                service.DeleteSupplier(supplier.Id);
            }
            finally
            {
                CurrentUser.Instance = owner;
            }
            // "Lahore" proves the other account's update did nothing. Finding the row with Single
            // proves its delete did nothing.
            Assert.Equal("Lahore", service.GetAllSuppliers().Single(s => s.Id == supplier.Id).City);
        }

        /// <summary>
        /// PurchasePage saves through AddPurchase and then raises each product's stock with
        /// GetProductById and UpdateProductStock; the page cannot run here, so its two calls are made directly.
        /// </summary>
        [Fact]
        public void PurchaseWithTwoItemsIsSavedReadBackAndRaisesStock()
        {
            var products = new ProductService();
            // Two products with stock 5 and 0, with their ids in that order.
            var ids = new[] { 5, 0 }.Select(stock =>
            {
                var productName = TestDatabase.Unique("prod");
                products.AddProduct(new Product { ProductName = productName, QuantityInStock = stock, IsActive = true });
                return products.GetAllProducts().Single(p => p.ProductName == productName).Id;
            }).ToList();

            var purchase = new Purchase
            {
                PurchaseDate = DateTime.Now,
                Supplier = TestDatabase.Unique("sup"),
                TotalAmount = 70m,
                PaymentStatus = "Pending",
                DueDate = DateTime.Today.AddDays(7),
                PurchaseItems =
                {
                    new PurchaseItem { ProductId = ids[0], ProductName = "A", Quantity = 3, UnitPrice = 10m, TotalPrice = 30m, BatchNumber = "B1", ExpiryDate = DateTime.Today.AddDays(90) },
                    new PurchaseItem { ProductId = ids[1], ProductName = "B", Quantity = 4, UnitPrice = 10m, TotalPrice = 40m }
                }
            };
            var service = new PurchaseService();
            // AddPurchase returns the new id, and the purchase is read back from the database by
            // it.
            var saved = service.GetPurchaseById(service.AddPurchase(purchase));

            Assert.Equal(70m, saved.TotalAmount);
            // Sorted by quantity, so the read-back order of the items doesn't matter.
            Assert.Equal(new[] { 3, 4 }, saved.PurchaseItems.OrderBy(i => i.Quantity).Select(i => i.Quantity));
            Assert.Equal("B1", saved.PurchaseItems.Single(i => i.Quantity == 3).BatchNumber);

            foreach (var item in purchase.PurchaseItems)
            {
                // Stock goes 5 + 3 = 8 and 0 + 4 = 4, checked below.
                products.UpdateProductStock(item.ProductId, products.GetProductById(item.ProductId).QuantityInStock + item.Quantity);
            }
            Assert.Equal(8, products.GetProductById(ids[0]).QuantityInStock);
            Assert.Equal(4, products.GetProductById(ids[1]).QuantityInStock);
        }

        [Fact]
        public void CustomerInvoicesAreFoundByNameAndPhone()
        {
            var name = TestDatabase.Unique("cust");
            // Four sales: two match both the name and 0301, one has the name with another phone,
            // one has the phone under another name. Only the first two should be found.
            foreach (var (customer, phone) in new[] { (name, "0301"), (name, "0301"), (name, "0399"), (TestDatabase.Unique("cust"), "0301") })
            {
                new SalesService().AddSale(new Sale { SaleDate = DateTime.Now, CashierId = CurrentUser.Instance.Id, NetAmount = 10m, CustomerName = customer, CustomerPhone = phone });
            }

            var found = new InvoiceService().GetInvoicesByCustomer(name, "0301");
            Assert.Equal(2, found.Count);
            Assert.All(found, i => Assert.Equal("0301", i.CustomerPhone));
        }
    }
}
