using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// SalesReturns row. InvoiceNumber, CustomerName and CustomerPhone come from the joined
    /// Invoices and Sales rows; SerialNumber is a display position.
    /// </summary>
    public class SalesReturn
    {
        public int Id { get; set; }
        public int? user_id { get; set; }
        public string user_uuid { get; set; }
        public int SaleId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public int QuantityReturned { get; set; }
        public decimal RefundAmount { get; set; }
        public string Reason { get; set; }
        public DateTime ReturnDate { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }
        public string ReturnGroupId { get; set; }
        public DateTime CreatedDate { get; set; }
        public string InvoiceNumber { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public decimal OriginalUnitPrice { get; set; }
        public int SerialNumber { get; set; }
    }
}
