/*
 * Checks that a sale, its items and its invoice are stored and read back, that invoice numbers run
 * on, that printing ends a draft, and that the HTML and PDF invoices show the sale. NewSale, which
 * the other test classes also call, saves a one-product sale with no discount or tax. Its total,
 * net and paid amounts are therefore all quantity × price. The PDF test writes to a temporary file
 * and reads the first page's raw content with iTextSharp.
 */
using System;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class SalesTests
    {
        /// <summary>Saves a sale of one product for the signed-in user, as SalesPage does.</summary>
        internal static Sale NewSale(Product product, int quantity, bool draft = false, string customer = "Walk-in Customer", DateTime? date = null)
        {
            // The cashier is whoever CurrentUser.Instance holds at call time, so tests that swap
            // the user get sales under that user.
            var sale = new Sale { SaleDate = date ?? DateTime.Now, CashierId = CurrentUser.Instance.Id, CustomerName = customer, CustomerPhone = "0311", PaymentMethod = "Cash", IsDraft = draft };
            sale.SaleItems.Add(new SaleItem { ProductId = product.Id, ProductName = product.ProductName, Quantity = quantity, UnitPrice = product.SalePrice });
            // All three amounts are the same figure, for example 3 × 10 = 30.
            sale.TotalAmount = sale.NetAmount = sale.AmountPaid = quantity * product.SalePrice;
            sale.Id = new SalesService().AddSale(sale);
            return sale;
        }

        [Fact]
        public void SaleIsSavedWithItsInvoiceAndReadBack()
        {
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Milk "));
            var customer = TestDatabase.Unique("Cust ");
            var sale = NewSale(product, 3, customer: customer);
            // A generated invoice number is today's date as yyMMdd followed by four more digits.
            Assert.Matches($"^{DateTime.Now:yyMMdd}\\d{{4}}$", sale.InvoiceNumber);

            var service = new SalesService();
            var saved = service.GetSaleById(sale.Id);
            Assert.Equal((sale.InvoiceNumber, 30m, 30m, false), (saved.InvoiceNumber, saved.NetAmount, saved.AmountPaid, saved.IsDraft));
            var item = saved.SaleItems.Single();
            // The item total and category are expected back even though NewSale set neither: 3 ×
            // 10 = 30 and the product's "Grocery".
            Assert.Equal((product.Id, 3, 10m, 30m, "Grocery"), (item.ProductId, item.Quantity, item.UnitPrice, item.TotalPrice, item.Category));
            Assert.Equal((3, 30m), (service.GetSaleItems(sale.Id).Single().Quantity, service.GetSaleItems(sale.Id).Single().TotalPrice));

            var invoices = new InvoiceService();
            var invoice = invoices.GetInvoiceByNumber(sale.InvoiceNumber);
            Assert.Equal((sale.Id, "Paid", 30m, customer), (invoice.SaleId, invoice.Status, invoice.NetAmount, invoice.CustomerName));
            Assert.Equal(invoice.Id, invoices.GetInvoiceBySaleId(sale.Id).Id);
            Assert.Contains(invoices.GetAllInvoices(), i => i.InvoiceNumber == sale.InvoiceNumber);
            // A tag added to the customer name must come out HTML-escaped as &lt;b&gt;.
            invoice.CustomerName = "<b>" + customer;
            var html = invoices.GenerateInvoiceHTML(invoice, service.GetSaleItems(sale.Id));
            Assert.Contains(sale.InvoiceNumber, html);
            Assert.Contains(product.ProductName, html);
            Assert.Contains("&lt;b&gt;" + customer, html);
            // Amounts are expected to print with two decimals after "Rs. ".
            Assert.Contains("Rs. 30.00", html);
        }

        [Fact]
        public void InvoiceNumbersFollowOnAndAGivenNumberIsKept()
        {
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Bread "));
            var first = NewSale(product, 1);
            var second = NewSale(product, 1);
            // Consecutive sales get invoice numbers exactly one apart when read as numbers.
            Assert.Equal(long.Parse(first.InvoiceNumber) + 1, long.Parse(second.InvoiceNumber));

            // A sale that already has an invoice number keeps it, and both the invoice and the
            // sale can then be found by that number.
            var given = new Sale { SaleDate = DateTime.Now, CashierId = CurrentUser.Instance.Id, InvoiceNumber = TestDatabase.Unique("INV"), IsDraft = false };
            var id = new SalesService().AddSale(given);
            Assert.Equal(id, new InvoiceService().GetInvoiceByNumber(given.InvoiceNumber).SaleId);
            Assert.Equal(id, new SalesService().GetSaleByInvoiceNumber(given.InvoiceNumber).Id);
        }

        /// <summary>SalesPage marks a sale printed after printing its invoice; it then leaves the held list.</summary>
        [Fact]
        public void PrintedDraftLeavesTheHeldListAndAnUpdateNeedsASavedSale()
        {
            var service = new SalesService();
            var draft = NewSale(ProductsTests.NewProduct(TestDatabase.Unique("Eggs ")), 1, draft: true);
            // Marking the draft as printed clears IsDraft, which takes it off the held list.
            service.MarkSaleAsPrinted(draft.Id);
            Assert.DoesNotContain(service.GetDraftSales(), s => s.Id == draft.Id);
            Assert.False(service.GetSaleById(draft.Id).IsDraft);
            // UpdateSale refuses a null sale with ArgumentNullException and a new, unsaved Sale
            // with ArgumentException.
            Assert.Throws<ArgumentNullException>(() => service.UpdateSale(null));
            Assert.Throws<ArgumentException>(() => service.UpdateSale(new Sale()));
        }

        [Fact]
        public void PdfInvoiceHoldsItsNumberAndItems()
        {
            var product = ProductsTests.NewProduct(TestDatabase.Unique("Soap"));
            var sale = NewSale(product, 2);
            var path = ProductsTests.TempFile(".pdf");

            Assert.True(new AdvancedPdfInvoiceService().GenerateInvoicePdf(new InvoiceService().GetInvoiceBySaleId(sale.Id), new SalesService().GetSaleItems(sale.Id), path));

            // Strings drawn on a PDF page sit in parentheses in its content stream. The product
            // name and the 2 × 10 = 20.00 total are therefore searched for with their parentheses.
            var text = Encoding.ASCII.GetString(new PdfReader(path).GetPageContent(1));
            Assert.Contains("Invoice # " + sale.InvoiceNumber, text);
            Assert.Contains("(" + product.ProductName + ")", text);
            Assert.Contains("(20.00)", text);
        }
    }
}
