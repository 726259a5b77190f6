using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Customer record with the credit given and the balance still owed, both as decimals.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }
        public int? user_id { get; set; }
        public string? user_uuid { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string LicenseNumber { get; set; }
        public decimal CurrentCredit { get; set; }
        public decimal RemainingBalance { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? LastPurchaseDate { get; set; }
        public bool IsActive { get; set; }
    }
}
