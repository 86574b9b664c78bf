/*
 * Trims whitespace from a bound string and passes null through as null; ConvertBack returns the
 * value unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Application.NDI.VPN.UI
{
    [ValueConversion(typeof(string), typeof(string))]
    public class StringTrimmer : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((string)value)?.Trim();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
