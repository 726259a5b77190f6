/*
 * Runs both schema initializers on a database they have already set up, then checks through
 * information_schema that the expected tables and a few added columns exist. The test also fails
 * if either initializer throws on this second run.
 */
using System;
using OBRENEX.Database;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class SchemaTests
    {
        /// <summary>A second start runs both initializers again over the schema the first one made.</summary>
        [Fact]
        public void InitializersMakeTheSchemaAndRunAgainOnASecondStart()
        {
            DatabaseInitializer.InitializeDatabase();
            AdvancedDatabaseInitializer.InitializeAdvancedTables();

            foreach (var table in new[] { "Users", "EmployeeUsers", "businesses", "Products", "Sales", "SaleItems", "Invoices",
                "SalesReturns", "Purchases", "PurchaseItems", "Customers", "Suppliers", "Categories", "Brands", "UnitTypes", "AuditLogs" })
            {
                // The DATABASE() filter limits the count to the connected schema, where each table
                // must appear exactly once.
                Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar(
                    "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name = @t", ("@t", table))));
            }

            foreach (var (table, column) in new[] { ("Sales", "AmountPaid"), ("Sales", "ChangeAmount"), ("Products", "Supplier") })
            {
                // These columns are checked individually, so a table that exists without one of
                // them still fails the test.
                Assert.Equal(1L, Convert.ToInt64(TestDatabase.Scalar(
                    "SELECT COUNT(*) FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = @t AND column_name = @c",
                    ("@t", table), ("@c", column))));
            }
        }
    }
}
