/*
 * Maps a string to Visible when it has non-whitespace content and to Collapsed otherwise, for
 * one-way WPF bindings.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace QUANOVIO.IssueRecord.UI.Converters
{
    /// <summary>
    /// 字符串非空 → Visible，否则 → Collapsed。
    /// </summary>
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class StringNotEmptyToVisibility : IValueConverter
    {
        public static readonly StringNotEmptyToVisibility Instance = new StringNotEmptyToVisibility();

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // Non-string values become null here and, like whitespace-only text, give Collapsed.
            string s = value as string;
            return !string.IsNullOrWhiteSpace(s) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
