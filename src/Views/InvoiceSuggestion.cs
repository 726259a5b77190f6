using System;

namespace OBRENEX.Views
{
    /// <summary>
    /// One entry of the invoice search list on SalesReturnsPage; the list shows Display.
    /// </summary>
    public class InvoiceSuggestion
    {
        public int SaleId { get; set; }
        public string InvoiceNumber { get; set; }
        public string CustomerName { get; set; }
        public DateTime InvoiceDate { get; set; }
        public string Display { get; set; }
    }
}
