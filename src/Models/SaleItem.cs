/*
 * Represents one sale line whose total follows quantity times unit price. It raises change
 * notifications so bound views refresh the quantity, the price and both total properties.
 */
using System;
using System.ComponentModel;

namespace OBRENEX.Models
{
    public class SaleItem : INotifyPropertyChanged
    {
        private int _quantity;
        private decimal _unitPrice;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int Id { get; set; }
        public int SaleId { get; set; }
        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string Category { get; set; }
        public string Supplier { get; set; }
        public string PackageType { get; set; }
        public string Status { get; set; }
        public decimal PurchasePrice { get; set; }
        public int Quantity
        {
            get { return _quantity; }
            set
            {
                // The equality check skips recalculation and events when the same value is
                // assigned. For example, quantity 3 at 2.50 gives a total of 7.50.
                if (_quantity != value)
                {
                    _quantity = value;
                    // Recalculate total when quantity changes
                    TotalPrice = _quantity * _unitPrice;
                    // LineTotal is notified as well because it only reads TotalPrice and has no
                    // notification of its own.
                    OnPropertyChanged(nameof(Quantity));
                    OnPropertyChanged(nameof(TotalPrice));
                    OnPropertyChanged(nameof(LineTotal));
                }
            }
        }
        public decimal UnitPrice
        {
            get { return _unitPrice; }
            set
            {
                // Setting the price before the quantity is fine, since each setter recomputes from
                // both backing fields.
                if (_unitPrice != value)
                {
                    _unitPrice = value;
                    // Recalculate total when unit price changes
                    TotalPrice = _quantity * _unitPrice;
                    OnPropertyChanged(nameof(UnitPrice));
                    OnPropertyChanged(nameof(TotalPrice));
                    OnPropertyChanged(nameof(LineTotal));
                }
            }
        }
        /// <summary>
        /// Setting this directly raises no event. The value is replaced the next time quantity or
        /// unit price changes, so in an initializer it must be assigned after those to survive.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public decimal LineTotal => TotalPrice;
        public string Unit { get; set; }
        public int UnitSize { get; set; }
        public string Size { get; set; }
        public decimal? PreviousPrice { get; set; }
        public string ProductImage { get; set; }
        public string BatchNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
    }
}
