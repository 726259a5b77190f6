/*
 * Turns a bound int into a bool that is true when the value is below the integer parsed from the
 * parameter: 3 with parameter "5" gives true, and any other input gives false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace OBRENEX.Views
{
    public class LessThanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is int intValue && int.TryParse(parameter?.ToString(), out int limit))
            {
                return intValue < limit;
            }
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
