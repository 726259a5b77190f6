using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Loyalty programme member from LoyaltyMembers: points, lifetime spend and purchase count, and
    /// the membership tier worked out from the spend.
    /// </summary>
    public class LoyaltyMember
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public int LoyaltyPoints { get; set; }
        public decimal TotalSpent { get; set; }
        public int TotalPurchases { get; set; }
        public string MembershipTier { get; set; }
        public DateTime JoinDate { get; set; }
        public bool IsActive { get; set; }
    }
}
