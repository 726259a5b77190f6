/*
 * Records one payment linked to both a customer and a sale by id, with amount, method, date, a
 * transaction id string, status, notes and creation time.
 */
using System;

namespace OBRENEX.Models
{
    public class Payment
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public int SaleId { get; set; }
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; }
        public DateTime PaymentDate { get; set; }
        public string TransactionId { get; set; }
        public string Status { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
