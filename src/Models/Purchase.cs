/*
 * Holds one supplier purchase with its payment status, due date and notes. The item list starts
 * empty, so items can be added without a null check.
 */
using System;
using System.Collections.Generic;

namespace OBRENEX.Models
{
    public class Purchase
    {
        public int Id { get; set; }
        public DateTime PurchaseDate { get; set; }
        public string Supplier { get; set; }
        public string SupplierPhone { get; set; }
        public decimal TotalAmount { get; set; }
        public string PaymentStatus { get; set; }
        public DateTime DueDate { get; set; }
        public string Notes { get; set; }
        public List<PurchaseItem> PurchaseItems { get; set; } = new List<PurchaseItem>();
    }
}
