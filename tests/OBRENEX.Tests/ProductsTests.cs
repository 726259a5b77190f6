/*
 * Calls ProductService, BatchImportExportService and the brand, category, unit type and customer
 * services against the shared test database, in the way the product and customer pages use them.
 * NewProduct adds a product and reads it back by barcode, which gives callers the stored Id and
 * the derived fields. TempFile makes unique paths for the CSV and Excel files. Tests that need an
 * empty data set sign in a new owner and restore CurrentUser.Instance afterwards, since reads only
 * return the signed-in owner's rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, so these tests never share the
    /// database concurrently.
    /// </summary>
    [Collection("db")]
    public class ProductsTests
    {
        /// <summary>Adds a product as AddProductWindow does and reads it back.</summary>
        internal static Product NewProduct(string name, int stock = 20, decimal cost = 6m, decimal price = 10m)
        {
            var service = new ProductService();
            // The unique barcode lets the read-back below find exactly this product. PurchasePrice
            // and SalePrice come back as CostPrice and SellingPrice.
            var product = new Product { ProductName = name, Category = "Grocery", Barcode = TestDatabase.Unique("bc"), QuantityInStock = stock, PurchasePrice = cost, SalePrice = price, IsActive = true };
            service.AddProduct(product);
            return service.GetProductByBarcode(product.Barcode);
        }

        /// <summary>
        /// A unique file name in the system temp folder, so runs never overwrite each other's
        /// files.
        /// </summary>
        internal static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), TestDatabase.Unique("obrenex") + extension);

        [Fact]
        public void ProductIsAddedFoundEditedAndDeleted()
        {
            var service = new ProductService();
            var name = TestDatabase.Unique("Rice ");
            var product = NewProduct(name);
            // No ProductCode was set, so the stored code was generated with the PRD- prefix.
            // TradeName mirrors ProductName.
            Assert.StartsWith("PRD-", product.ProductCode);
            Assert.Equal((name, 6m, 10m), (product.TradeName, product.CostPrice, product.SellingPrice));
            // Substring(5) drops the "Rice " prefix, so the search uses only the unique part of
            // the name.
            Assert.Contains(service.SearchProducts(name.Substring(5)), p => p.Id == product.Id);
            // A blank barcode finds nothing instead of matching some product.
            Assert.Null(service.GetProductByBarcode(" "));

            product.SalePrice = 12m;
            // An Inactive status hides the product from GetAllProducts(), while
            // GetAllProducts(true) still lists it.
            product.Status = "Inactive";
            product.ProductImage = "data:image/png;base64,AAAA";
            service.UpdateProduct(product);
            var edited = service.GetProductById(product.Id);
            Assert.Equal((12m, "data:image/png;base64,AAAA"), (edited.SellingPrice, edited.ProductImage));
            Assert.DoesNotContain(service.GetAllProducts(), p => p.Id == product.Id);
            Assert.Contains(service.GetAllProducts(true), p => p.Id == product.Id);

            var owner = CurrentUser.Instance;
            // A different owner cannot read the product by its Id.
            TestDatabase.SignInNewOwner();
            Assert.Null(service.GetProductById(product.Id));
            // The original owner is restored before the delete, so the delete runs as the
            // product's owner.
            CurrentUser.Instance = owner;

            service.DeleteProduct(product.Id);
            Assert.Null(service.GetProductById(product.Id));
        }

        /// <summary>ProductsPage's edit dialog: an Inactive product saved as Active with a new purchase price.</summary>
        [Fact]
        public void ProductEditedBackToActiveIsSellableAtItsNewPurchasePrice()
        {
            var service = new ProductService();
            var name = TestDatabase.Unique("Oil ");
            var product = new Product { ProductName = name, Category = "Grocery", Barcode = TestDatabase.Unique("bc"), QuantityInStock = 5, PurchasePrice = 6m, SalePrice = 10m, Status = "Inactive", IsActive = false };
            service.AddProduct(product);
            product = service.GetProductByBarcode(product.Barcode);
            // While inactive, the product is missing from search results.
            Assert.Empty(service.SearchProducts(name));

            product.PurchasePrice = 8m;
            product.Status = "Active";
            product.IsActive = true;
            service.UpdateProduct(product);
            Assert.Contains(service.SearchProducts(name), p => p.Id == product.Id);
            Assert.Contains(service.GetAllProducts(), p => p.Id == product.Id);
            var edited = service.GetProductById(product.Id);
            // The update copies the new purchase price of 8 into CostPrice as well.
            Assert.Equal((8m, 8m), (edited.PurchasePrice, edited.CostPrice));
        }

        [Fact]
        public void LowStockListsActiveProductsBelowTen()
        {
            var owner = CurrentUser.Instance;
            // A new owner owns only the two products below. A stock of 9 counts as low and 10 does
            // not, so the limit is strictly below ten.
            TestDatabase.SignInNewOwner();
            try
            {
                var low = NewProduct(TestDatabase.Unique("Low"), 9);
                NewProduct(TestDatabase.Unique("Full"), 10);
                var service = new ProductService();
                Assert.Equal(new[] { low.Id }, service.GetLowStockProducts().Select(p => p.Id));
                Assert.Equal(1, service.GetLowStockProductCount());
            }
            finally
            {
                CurrentUser.Instance = owner;
            }
        }

        /// <summary>The CSV template of ProductsPage imports into the current Products columns.</summary>
        [Fact]
        public void CsvTemplateRowsImportIntoProducts()
        {
            var code = TestDatabase.Unique("PRD-");
            var path = TempFile(".csv");
            File.WriteAllText(path, "ProductName,ProductCode,Category,Brand,Barcode,Size,UnitSize,QuantityInStock,PurchasePrice,SalePrice,ProductImage,Status\n"
                + $"Coffee Beans,{code},Beverages,Acme,{code}bc,PCS,1,50,200.00,250.00,\"C:\\Images\\coffee.png\",Active\n\nBBQ Sauce,PRD-1002\n"
                + $"\"Tea, Green\",{code}t,Beverages,Acme,{code}tbc,PCS,1,5,1.00,2.00,,\n");
            var service = new BatchImportExportService();

            var result = service.BulkImportProductsFromCSV(path);

            Assert.Equal((2, 1), (result.SuccessCount, result.FailureCount));
            Assert.StartsWith("Row 4: Insufficient columns", result.Errors.Single());
            var p = new ProductService().GetProductByBarcode(code + "bc");
            Assert.Equal(("Coffee Beans", code, "Beverages", "Acme", "PCS", 1, 50), (p.ProductName, p.ProductCode, p.Category, p.Brand, p.Size, p.UnitSize, p.QuantityInStock));
            // CostPrice takes the purchase price of 200, and the surrounding quotes are stripped
            // from the image path.
            Assert.Equal((200m, 250m, 200m, "Active", @"C:\Images\coffee.png"), (p.PurchasePrice, p.SalePrice, p.CostPrice, p.Status, p.ProductImage));
            var tea = new ProductService().GetProductByBarcode(code + "tbc");
            // The comma inside the quotes stays part of the name, and the empty Status still
            // imports as active.
            Assert.Equal(("Tea, Green", 2m, true), (tea.ProductName, tea.SalePrice, tea.IsActive));

            // A header with no data row is refused with this message.
            File.WriteAllText(path, "ProductName\n");
            Assert.Equal("CSV file must have at least a header row and one data row", service.BulkImportProductsFromCSV(path).Message);
        }

        /// <summary>The Excel imports read the layouts BulkExportProducts and BulkExportSales write.</summary>
        [Fact]
        public void ExcelSheetsImportIntoProductsAndSales()
        {
            var name = TestDatabase.Unique("Tea ");
            var path = TempFile(".xlsx");
            var service = new BatchImportExportService();
            // The export writes GenericName and TradeName, CostPrice and SellingPrice. The import
            // maps them back to ProductName, PurchasePrice and SalePrice.
            service.BulkExportProducts(new List<Product> { new Product { GenericName = name, TradeName = name, Manufacturer = "Lipton", PackageType = "Box", CostPrice = 3m, SellingPrice = 5m, QuantityInStock = 7, ReorderLevel = 2, Category = "Drinks", ExpiryDate = DateTime.Today, IsActive = true } }, path);

            Assert.Equal(1, service.BulkImportProducts(path).SuccessCount);

            var p = new ProductService().SearchProducts(name).Single();
            Assert.Equal((name, "Lipton", "Box", 3m, 5m, 7, 2, "Drinks"), (p.ProductName, p.Manufacturer, p.PackageType, p.PurchasePrice, p.SalePrice, p.QuantityInStock, p.ReorderLevel, p.Category));

            // The sales sheet is written to the same path. Importing it as products fails as a
            // whole, with 0 successes and the error message.
            service.BulkExportSales(new List<Sale>(), path);
            var failed = service.BulkImportProducts(path);
            Assert.Equal(0, failed.SuccessCount);
            Assert.StartsWith("Error during bulk import", failed.Message);

            // The sales sheet imports back every row, as sales of the signed-in user.
            service.BulkExportSales(new List<Sale> { new Sale { SaleDate = DateTime.Today, CustomerName = name, TotalAmount = 10m, NetAmount = 10m, PaymentMethod = "Cash" },
                new Sale { SaleDate = DateTime.Today, CustomerName = name, TotalAmount = 4m, NetAmount = 4m, PaymentMethod = "Card" } }, path);
            Assert.Equal(2, service.BulkImportSales(path).SuccessCount);
            // 10 + 4 = 14. The sum is limited to the signed-in user's uuid, which shows that both
            // rows were saved for that user.
            Assert.Equal(14m, Convert.ToDecimal(TestDatabase.Scalar("SELECT SUM(NetAmount) FROM Sales WHERE CustomerName = @n AND user_uuid = @u", ("@n", name), ("@u", CurrentUser.Instance!.user_uuid))));
        }

        [Fact]
        public void BrandsCategoriesAndUnitTypesAreAddedOnceRenamedAndDeleted()
        {
            var brands = new BrandService();
            var name = TestDatabase.Unique("Brand");
            // Spaces around the name are trimmed, so the second call returns the same Id. A blank
            // name returns 0.
            var brandId = brands.AddBrandIfNotExists(" " + name + " ");
            Assert.Equal(brandId, brands.AddBrandIfNotExists(name));
            Assert.Equal(0, brands.AddBrandIfNotExists(" "));
            // The rename and the inactive flag are both stored, since the brand is found by its
            // new name and reads as inactive.
            brands.UpdateBrand(new Brand { Id = brandId, Name = name + "X", Status = "Inactive", IsActive = false });
            Assert.False(brands.GetBrandByName(name + "X").IsActive);
            brands.DeleteBrand(brandId);
            Assert.DoesNotContain(brands.GetAllBrands(), b => b.Id == brandId);

            var categories = new CategoryService();
            var categoryId = categories.AddCategoryIfNotExists(name);
            // A trailing space is trimmed for categories too, so no second category is made.
            Assert.Equal(categoryId, categories.AddCategoryIfNotExists(name + " "));
            categories.UpdateCategory(new Category { Id = categoryId, Name = name + "Y", Status = "Active", IsActive = true });
            Assert.Equal(categoryId, categories.GetCategoryByName(name + "Y").Id);
            categories.DeleteCategory(categoryId);
            Assert.DoesNotContain(categories.GetAllCategories(), c => c.Id == categoryId);

            var units = new UnitTypeService();
            // AddUnitType returns the new Id, and AddUnitTypeIfNotExists with the same name
            // returns that Id.
            var unitId = units.AddUnitType(new UnitType { Name = name, ShortCode = "BX", ConversionFactor = 10, Status = "Active", IsActive = true, CreatedDate = DateTime.Now });
            Assert.Equal(unitId, units.AddUnitTypeIfNotExists(name));
            units.UpdateUnitType(new UnitType { Id = unitId, Name = name + "Z", ShortCode = "CT", ConversionFactor = 12, Status = "Active", IsActive = true });
            var unit = units.GetUnitTypeByName(name + "Z");
            Assert.Equal(("CT", 12), (unit.ShortCode, unit.ConversionFactor));
            // A NULL ConversionFactor in the table reads back as 1.
            TestDatabase.Scalar("UPDATE UnitTypes SET ConversionFactor = NULL WHERE Id = @n", ("@n", unitId));
            Assert.Equal(1, units.GetUnitTypeByName(name + "Z").ConversionFactor);
            units.DeleteUnitType(unitId);
            Assert.DoesNotContain(units.GetAllUnitTypes(), u => u.Id == unitId);
        }

        [Fact]
        public void CustomersAreKeptAndTheirCsvTemplateImportsAndExports()
        {
            var owner = CurrentUser.Instance;
            // A new owner, so GetAllCustomers().Single() sees only the customer added here.
            TestDatabase.SignInNewOwner();
            try
            {
                var service = new CustomerService();
                var name = TestDatabase.Unique("Ali ");
                service.AddCustomer(new Customer { Name = name, PhoneNumber = "0300", City = "Lahore", CreatedDate = DateTime.Now, IsActive = true });
                var customer = service.GetAllCustomers().Single();
                customer.City = "Karachi";
                service.UpdateCustomer(customer);
                // Credit of 100 and a remaining balance of 40 are stored as two separate values.
                service.UpdateCustomerCredit(customer.Id, 100m);
                service.UpdateRemainingBalance(customer.Id, 40m);
                customer = service.GetAllCustomers().Single();
                Assert.Equal(("Karachi", 100m, 40m), (customer.City, customer.CurrentCredit, customer.RemainingBalance));
                service.DeleteCustomer(customer.Id);
                // After the delete, this owner has no active customer left.
                Assert.Equal(0, service.GetActiveCustomerCount());

                // The template CustomersPage writes, as it writes it.
                var path = TempFile(".csv");
                File.WriteAllText(path, "Name,PhoneNumber,Email,Address,City,LicenseNumber,CurrentCredit\n"
                    + "Sample Customer One,03000000001,customer1@mail.example,House 10 Gulshan,Lahore,,5000.00\nShort,Row\n");
                var io = new BatchImportExportService();
                var result = io.BulkImportCustomersFromCSV(path);
                Assert.Equal((1, 1), (result.SuccessCount, result.FailureCount));
                var imported = service.GetAllCustomers().Single();
                Assert.Equal(("03000000001", "Lahore", "", 5000m), (imported.PhoneNumber, imported.City, imported.LicenseNumber, imported.CurrentCredit));

                // The address is given a comma directly, so the export has to quote that field.
                TestDatabase.Scalar("UPDATE Customers SET Address = 'House 10, Gulshan' WHERE Id = @id", ("@id", imported.Id));
                Assert.Equal(1, io.BulkExportCustomersToCSV(path).SuccessCount);
                var lines = File.ReadAllLines(path);
                Assert.Equal(2, lines.Length);
                // The export quotes the text fields and writes the credit unquoted as 5000, in a
                // header plus one row.
                Assert.StartsWith("\"Sample Customer One\",\"03000000001\",\"customer1@mail.example\",\"House 10, Gulshan\",\"Lahore\",\"\",5000,", lines[1]);
                // Importing the exported file reads the quoted comma back and adds a second
                // customer with a new Id.
                Assert.Equal(1, io.BulkImportCustomersFromCSV(path).SuccessCount);
                var reimported = service.GetAllCustomers().Single(c => c.Id != imported.Id);
                Assert.Equal(("House 10, Gulshan", "Lahore", 5000m), (reimported.Address, reimported.City, reimported.CurrentCredit));
            }
            finally
            {
                CurrentUser.Instance = owner;
            }
        }
    }
}
