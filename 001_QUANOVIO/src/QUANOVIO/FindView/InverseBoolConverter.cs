/*
 * Inverts a bound bool in both directions, so the one shared Instance also serves two-way
 * bindings; any non-bool value, null included, becomes false instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// bool 取反转换器（非 bool 值返回 false）
    /// </summary>
    public class InverseBoolConverter : IValueConverter
    {
        public static readonly InverseBoolConverter Instance = new InverseBoolConverter();
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            // Example: true gives false and false gives true, but the string "true" gives false
            // because it is not a boxed bool.
            if (!(value is bool))
                return false;

            return !(bool)value;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (!(value is bool))
                return false;

            return !(bool)value;
        }
    }
}
