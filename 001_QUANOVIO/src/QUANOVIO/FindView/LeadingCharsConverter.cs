/*
 * Shortens a bound string to its first count characters for one-way display; non-string values,
 * null included, pass through unchanged.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;
using QUANOVIO.Shared;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// 字符串头部字符截取转换器
    /// 构造参数 count = 要保留的字符数
    /// </summary>
    public class LeadingCharsConverter : IValueConverter
    {
        private readonly int _count;

        /// <summary>
        /// count should be zero or more, because a negative value sends every string to Substring
        /// with a negative length, which throws.
        /// </summary>
        public LeadingCharsConverter(int count) { _count = count; }

        public object Convert(
            object     value,
            Type       targetType,
            object     parameter,
            CultureInfo culture)
        {
            if (value is string s)
            {
                // Example with count 3: "ABCDE" gives "ABC", and "AB" stays "AB".
                return s.Length <= _count
                    ? s
                    : s.Substring(0, _count);
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
