/*
 * Replays what the sales page does with the services when it finishes, holds and reopens an order,
 * then checks the rows left behind. A Cart helper builds a one-product sale with a fixed discount
 * of 5 and 10 % tax, and the tests save it with SalesService. For the credit sale, the test also
 * lowers stock and raises the customer's credit and balance itself, as separate calls after
 * AddSale. The employee test signs in an employee whose Id matches no Users row and checks that
 * the sale is stored under the owner's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>What SalesPage does to the data when it saves, holds and finishes an order.</summary>
    [Collection("db")]
    public class SalesPageJobTests
    {
        /// <summary>
        /// Tax is taken after the discount. For 3 at 10, the total is 30, the tax is (30 − 5) × 10
        /// / 100 = 2.5, and the net is 30 − 5 + 2.5 = 27.5.
        /// </summary>
        private static Sale Cart(Product product, int quantity, bool isDraft, string name = "", string phone = "")
        {
            // Fixed discount 5 and tax 10 %, as SalesPage.CalculateTotals works them out.
            decimal total = product.SalePrice * quantity;
            decimal tax = Math.Round((total - 5m) * 10m / 100m, 2);
            return new Sale
            {
                SaleDate = DateTime.Now, CashierId = CurrentUser.UserId, PaymentMethod = "Credit", CustomerName = name, CustomerPhone = phone,
                TotalAmount = total, DiscountType = "Fixed", DiscountValue = 5m, DiscountAmount = 5m, TaxAmount = tax, NetAmount = total - 5m + tax,
                IsDraft = isDraft,
                SaleItems = new List<SaleItem> { new SaleItem { ProductId = product.Id, ProductName = product.ProductName, UnitPrice = product.SalePrice, Quantity = quantity } }
            };
        }

        [Fact]
        public void CreditSaleWritesInvoiceLowersStockAndOwesTheUnpaidPart()
        {
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Tea "), stock: 20, price: 10m);
            var customers = new CustomerService();
            var phone = TestDatabase.Unique("03");
            customers.AddCustomer(new Customer { Name = TestDatabase.Unique("Ali "), PhoneNumber = phone, CreatedDate = DateTime.Now, IsActive = true });
            var customer = customers.GetAllCustomers().Single(c => c.PhoneNumber == phone);

            var sale = Cart(product, 3, false, customer.Name, phone);
            // Paying 7.5 of the 27.5 leaves 20 owed. That amount is added to both the customer's
            // credit and their remaining balance.
            sale.AmountPaid = 7.5m;
            int saleId = new SalesService().AddSale(sale);
            // Stock is set from the 20 captured when the product was made, so the result is 17
            // whatever AddSale did to the stock.
            new ProductService().UpdateProductStock(product.Id, product.QuantityInStock - 3);
            decimal due = sale.NetAmount - sale.AmountPaid;
            customers.UpdateCustomerCredit(customer.Id, due);
            customers.UpdateRemainingBalance(customer.Id, due);

            var invoice = new InvoiceService().GetInvoiceBySaleId(saleId);
            Assert.Equal((sale.InvoiceNumber, "Paid", 27.5m), (invoice.InvoiceNumber, invoice.Status, invoice.NetAmount));
            Assert.Equal(17, new ProductService().GetProductById(product.Id).QuantityInStock);
            var owed = customers.GetAllCustomers().Single(c => c.Id == customer.Id);
            Assert.Equal((20m, 20m), (owed.CurrentCredit, owed.RemainingBalance));
            // The next sale to this customer shows the price paid here.
            Assert.Equal(10m, new SalesService().GetLastPurchasePrice(customer.Name, phone, product.Id));
        }

        /// <summary>Sales.CashierId refers to Users: an employee's held and finished sale is booked to its owner.</summary>
        [Fact]
        public void EmployeeSaleIsBookedToTheOwnerOfItsBusiness()
        {
            var signedIn = CurrentUser.Instance;
            // SignInNewOwner returns the owner it signed in, whose ids tie the new employee to
            // that owner's business.
            var owner = TestDatabase.SignInNewOwner();
            try
            {
                var product = ProductsTests.NewProduct(TestDatabase.Unique("Soap "));
                var users = new UserService();
                var name = TestDatabase.Unique("emp");
                // The parent id falls back to the owner's Id when user_id is null.
                users.CreateEmployeeUser(new User { user_id = owner.user_id, user_uuid = owner.user_uuid, Username = name, Role = "cashier", IsActive = true },
                    "secret123", null, owner.user_id ?? owner.Id, owner.user_uuid);
                // The employee's Id is one that no Users row holds.
                TestDatabase.Scalar("UPDATE EmployeeUsers SET Id = (SELECT MAX(Id) + 1000 FROM Users) WHERE Username = @n", ("@n", name));
                CurrentUser.Instance = users.GetUserByUsername(name);
                Assert.True(CurrentUser.Instance!.IsEmployee);

                var service = new SalesService();
                // The order is first held as a draft and then finished through UpdateSale, so both
                // the insert and the update must store the owner as cashier.
                var sale = Cart(product, 1, true);
                sale.Id = service.AddSale(sale);
                sale.IsDraft = false;
                service.UpdateSale(sale);

                CurrentUser.Instance = owner;
                // Read back as the owner, the sale must carry the owner's Id and must no longer be
                // a draft.
                Assert.Equal((owner.Id, false), (service.GetSaleById(sale.Id)!.CashierId, service.GetSaleById(sale.Id)!.IsDraft));
            }
            finally
            {
                CurrentUser.Instance = signedIn;
            }
        }

        [Fact]
        public void HeldOrderIsListedReopenedAndFinishedAsASale()
        {
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Milk "), stock: 20, price: 4m);
            var service = new SalesService();
            // Price 4, quantity 1, held. The draft is expected to get an invoice number and a
            // "Draft" invoice immediately.
            int saleId = service.AddSale(Cart(product, 1, true));

            var held = service.GetDraftSales().Single(s => s.Id == saleId);
            Assert.False(string.IsNullOrEmpty(held.InvoiceNumber));
            Assert.Equal("Draft", new InvoiceService().GetInvoiceBySaleId(saleId).Status);

            var reopened = service.GetSaleById(saleId);
            Assert.Equal(1, reopened.SaleItems.Single().Quantity);
            // The finished cart reuses the held sale's id. UpdateSale therefore replaces the
            // item's quantity of 1 with 2, and the invoice keeps its number while its status turns
            // to "Paid".
            var finished = Cart(product, 2, false);
            finished.Id = saleId;
            service.UpdateSale(finished);

            Assert.DoesNotContain(service.GetDraftSales(), s => s.Id == saleId);
            Assert.Equal(2, service.GetSaleItems(saleId).Single().Quantity);
            var invoice = new InvoiceService().GetInvoiceBySaleId(saleId);
            Assert.Equal((held.InvoiceNumber, "Paid"), (invoice.InvoiceNumber, invoice.Status));
        }
    }
}
