using System.ComponentModel;

namespace OBRENEX.Views
{
    /// <summary>
    /// A row of the return list on SalesReturnsPage. Quantity changes raise notifications so the
    /// bound view and the page totals refresh the line total.
    /// </summary>
    public class ReturnItemDisplay : INotifyPropertyChanged
    {
        private int _quantity;

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int ProductId { get; set; }
        public string ProductName { get; set; }
        public string ProductImage { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// The most that may be returned; 0 or less means no cap.
        /// </summary>
        public int OriginalQuantity { get; set; }
        public int Quantity
        {
            get { return _quantity; }
            set
            {
                if (_quantity != value)
                {
                    _quantity = value;
                    OnPropertyChanged(nameof(Quantity));
                    OnPropertyChanged(nameof(LineTotal));
                }
            }
        }
        public decimal LineTotal => Quantity * UnitPrice;
    }
}
