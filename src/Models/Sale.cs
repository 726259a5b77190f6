/*
 * Holds one sale with its gross, discount, tax and net amounts, its payment details and its line
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBRENEX.Models
{
    public class Sale
    {
        public int Id { get; set; }
        public DateTime SaleDate { get; set; }
        public int CashierId { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal DiscountValue { get; set; }
        /// <summary>
        /// Defaults to Fixed, matching the default in DiscountTaxSetting.
        /// </summary>
        public string DiscountType { get; set; } = "Fixed";
        public string PaymentMethod { get; set; }
        public string CustomerName { get; set; }
        public string CustomerPhone { get; set; }
        public string Notes { get; set; }
        public string InvoiceNumber { get; set; }
        public decimal AmountPaid { get; set; }
        public decimal ChangeAmount { get; set; }
        /// <summary>
        /// New sales start as drafts until code sets this to false.
        /// </summary>
        public bool IsDraft { get; set; } = true;
        public List<SaleItem> SaleItems { get; set; } = new List<SaleItem>();
        /// <summary>
        /// Shows the first item's image. An empty or null item list gives an empty string rather
        /// than null.
        /// </summary>
        public string ProductImage => SaleItems?.FirstOrDefault()?.ProductImage ?? string.Empty;
    }
}
