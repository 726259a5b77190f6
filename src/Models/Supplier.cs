/*
 * Stores a supplier's contact and location details, tax number, payment terms and active flag,
 * along with a decimal credit limit and current payable balance. Nothing in this class compares
 * those two amounts.
 */
using System;

namespace OBRENEX.Models
{
    public class Supplier
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ContactPerson { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string TaxNumber { get; set; }
        public decimal CreditLimit { get; set; }
        public decimal CurrentPayable { get; set; }
        public string PaymentTerms { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
