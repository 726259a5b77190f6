/*
 * Maps four payment method strings to Urdu labels for one-way bindings and passes other strings
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBRENEX.Converters
{
    /// <summary>
    /// Converts payment method names to Urdu display text.
    /// </summary>
    public class PaymentMethodToUrduConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var paymentMethod = value as string;

            // Matching is exact and case-sensitive, so "cash" passes through as is. Null or a
            // non-string value shows the same label as "Cash".
            return paymentMethod switch
            {
                "Cash" => "نقد",
                "Credit" => "کریڈٹ",
                "Pending" => "زیر التوا",
                "Check" => "چیک",
                _ => paymentMethod ?? "نقد"
            };
        }

        /// <summary>
        /// The conversion only works one way, so binding in TwoWay mode throws on write-back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
