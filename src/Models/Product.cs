using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Products row. GenericName and TradeName are not columns of the current table: the reader
    /// fills them from legacy columns or falls back to ProductName. PiecesPerPack, ExpiryDate and
    /// ManufactureDate are not stored.
    /// </summary>
    public class Product
    {
        public int Id { get; set; }
        public string ProductName { get; set; }
        public string GenericName { get; set; }
        public string TradeName { get; set; }
        public string Category { get; set; }
        public string Brand { get; set; }
        public string Barcode { get; set; }
        public string Size { get; set; }
        public int UnitSize { get; set; }
        public int PiecesPerPack { get; set; }
        public int QuantityInStock { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalePrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public string ProductCode { get; set; }
        public string ProductImage { get; set; }
        public string Status { get; set; }
        public string Manufacturer { get; set; }
        public string PackageType { get; set; }
        public decimal CostPrice { get; set; }
        public decimal SellingPrice { get; set; }
        public string Supplier { get; set; }
        public int ReorderLevel { get; set; }
        public DateTime AddedDate { get; set; }
        public bool IsActive { get; set; }
        public DateTime ExpiryDate { get; set; }
        public DateTime ManufactureDate { get; set; }
    }
}
