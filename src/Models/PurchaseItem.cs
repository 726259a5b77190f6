using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// PurchaseItems row. Category, Supplier, Size, UnitSize, PackageType, PurchasePrice,
    /// SellingPrice and Status are filled from the linked Products row when reading.
    /// </summary>
    public class PurchaseItem
    {
        public int Id { get; set; }
        public int PurchaseId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Category { get; set; }
        public string Supplier { get; set; }
        public string Size { get; set; }
        public int UnitSize { get; set; }
        public string PackageType { get; set; }
        public int Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SellingPrice { get; set; }
        public decimal TotalPrice { get; set; }
        public string BatchNumber { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string Status { get; set; }
    }
}
