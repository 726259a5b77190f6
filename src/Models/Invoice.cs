/*
 * Holds one invoice linked to a sale by SaleId, with its number, date, customer contact details,
 * four decimal amount fields, payment method, status text, notes and creation time. No amount is
 * derived here, so the class only keeps whatever values callers set.
 */
using System;

namespace OBRENEX.Models
{
    public class Invoice
    {
        public int Id { get; set; }
        public int SaleId { get; set; }
        public string InvoiceNumber { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerAddress { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal NetAmount { get; set; }
        public string PaymentMethod { get; set; }
        public string Status { get; set; }
        public DateTime CreatedDate { get; set; }
        public string Notes { get; set; }
    }
}
