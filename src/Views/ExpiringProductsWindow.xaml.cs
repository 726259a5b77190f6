/*
 * Extends Product with expiry days and a rank for display; Stock reads and writes the inherited
 * QuantityInStock.
 */
using System.Windows;
using OBRENEX.Database;
using OBRENEX.Models;

namespace OBRENEX.Views
{
    public class ExpiringProductItem : Product
    {
        public int DaysUntilExpiry { get; set; }
        public int Rank { get; set; }
        public int Stock { get => QuantityInStock; set => QuantityInStock = value; }
    }
}
