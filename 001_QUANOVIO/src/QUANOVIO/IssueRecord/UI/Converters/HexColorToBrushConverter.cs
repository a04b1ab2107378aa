/*
 * Converts a color string to a SolidColorBrush for one-way WPF bindings, with OrangeRed as the
 * fallback.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace QUANOVIO.IssueRecord.UI.Converters
{
    /// <summary>
    /// 将 6 位十六进制颜色字符串（如 "FF0000"）转为 WPF 画刷；解析失败时返回默认橙红色。
    /// </summary>
    [ValueConversion(typeof(string), typeof(Brush))]
    public class HexColorToBrushConverter : IValueConverter
    {
        /// <summary>
        /// The converter holds no state, so this one shared object can serve every binding.
        /// </summary>
        public static readonly HexColorToBrushConverter Instance = new HexColorToBrushConverter();

        public object Convert(object value, Type targetType, object parameter,
                              System.Globalization.CultureInfo culture)
        {
            // Parsing goes through WPF's ColorConverter; a non-string, a blank string and text it
            // rejects all end at OrangeRed.
            if (value is string hex && !string.IsNullOrWhiteSpace(hex))
            {
                try
                {
                    var color = (Color)ColorConverter.ConvertFromString(hex);
                    return new SolidColorBrush(color);
                }
                catch { /* 格式错误时回退默认值 */ }
            }
            return Brushes.OrangeRed;
        }

        /// <summary>
        /// Throws, so the converter only supports bindings that never write back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }
}
