/*
 * Filters sales report items by a search on invoice number or customer name and by payment method,
 * both ignoring case; a null or blank search and a null, empty or "All" payment method let every
 * item through.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public static class SalesHistoryFilterHelper
    {
        public static System.Collections.Generic.IEnumerable<SalesReportItem> Filter(System.Collections.Generic.IEnumerable<SalesReportItem> items, string searchTerm, string paymentMethod)
        {
            string normalizedSearch = (searchTerm ?? string.Empty).Trim().ToLowerInvariant();
            string normalizedPayment = (paymentMethod ?? "All").Trim();

            // The filter is lazy, so nothing is matched until the caller enumerates; e.g. a
            // payment method of " cash " is trimmed and matches an item whose PaymentMethod is
            // "Cash".
            return items.Where(item =>
                (string.IsNullOrEmpty(normalizedSearch) ||
                    ((item.InvoiceNumber != null && item.InvoiceNumber.ToLowerInvariant().Contains(normalizedSearch)) ||
                    (item.CustomerName != null && item.CustomerName.ToLowerInvariant().Contains(normalizedSearch)))) &&
                (string.IsNullOrEmpty(normalizedPayment) ||
                    normalizedPayment.Equals("All", System.StringComparison.OrdinalIgnoreCase) ||
                    (item.PaymentMethod != null && item.PaymentMethod.Equals(normalizedPayment, System.StringComparison.OrdinalIgnoreCase))));
        }
    }
}
