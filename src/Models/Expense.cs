/*
 * Carries one expense entry: category, description, decimal amount, date spent, payment method,
 * the owning user's id and when the entry was recorded.
 */
using System;

namespace OBRENEX.Models
{
    public class Expense
    {
        public int Id { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
        public decimal Amount { get; set; }
        public DateTime ExpenseDate { get; set; }
        public string PaymentMethod { get; set; }
        public int UserId { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
