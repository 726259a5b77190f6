/*
 * Holds one prescription: its number, doctor and patient names, patient phone, date, product
 * details as a single string, days of supply, total cost, a prepared flag and creation time.
 */
using System;

namespace OBRENEX.Models
{
    public class Prescription
    {
        public int Id { get; set; }
        public string PrescriptionNumber { get; set; }
        public string DoctorName { get; set; }
        public string PatientName { get; set; }
        public string PatientPhone { get; set; }
        public DateTime PrescriptionDate { get; set; }
        public string ProductDetails { get; set; }
        public int DaysSupply { get; set; }
        public decimal TotalCost { get; set; }
        public bool IsPrepared { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
