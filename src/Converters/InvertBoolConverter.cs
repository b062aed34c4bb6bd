/*
 * Value converter that negates a boolean in both directions, so a binding and its write-back stay
 * symmetric.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace CarInfo.Converters
{
    public class InvertBoolConverter : IValueConverter
    {
        /// <summary>
        /// The unboxing cast throws if value is null or not a bool.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(bool)value;
        }
    }
}
