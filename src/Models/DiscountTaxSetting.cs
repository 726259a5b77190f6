/*
 * Stores a user's discount and tax settings.
 */
using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Discount and Tax configuration settings
    /// </summary>
    public class DiscountTaxSetting
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string? UserUuid { get; set; }
        public string? DiscountType { get; set; } // Percent, Fixed
        public decimal DiscountValue { get; set; }
        public decimal TaxPercent { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? UpdatedDate { get; set; }

        /// <summary>
        /// New instances default to a fixed discount of zero and zero tax, stamped with the local
        /// creation time. UpdatedDate stays null until it is set.
        /// </summary>
        public DiscountTaxSetting()
        {
            DiscountType = "Fixed";
            DiscountValue = 0;
            TaxPercent = 0;
            CreatedDate = DateTime.Now;
        }
    }
}
