/*
 * Groups ViewItems by the first few characters of one stored parameter, so values that share a
 * prefix land in one group. A missing, blank or DCN.NotAvailable() value, or input that is not a
 * ViewItem, gets the same fallback label; the converter works one way only.
 */
using System;
using System.Windows;
using QUANOVIO.Shared;
using QUANOVIO.DrawViewLegend;
using System.Windows.Data;
using System.Globalization;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// 参数值头部字符截取算法器，支持保留可配置个数字符
    /// </summary>
    public class ViewParameterLeadingCharsConverter : IValueConverter
    {
        private readonly string _paramName;
        private readonly int _charCount;

        public ViewParameterLeadingCharsConverter(string paramName, int count)
        {
            _paramName = paramName;
            // Clamps the count to at least 1, so a count of 0 or less keeps one character;
            // otherwise every group name would be empty or Substring would throw.
            _charCount = Math.Max(1, count);
        }

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (!(value is ViewItem vi))
                return Shared.Lang.T(Shared.Lang.C("Unset"), Shared.Lang.C("Ungrouped"));

            // Example with count 2: "A-101" and "A-205" both group as "A-", and "B" stays "B".
            if (vi.Parameters.TryGetValue(_paramName, out string pVal)
                && !string.IsNullOrWhiteSpace(pVal)
                && pVal != DCN.NotAvailable())
            {
                // 使用指定个数字符作为分组名
                return pVal.Length <= _charCount
                    ? pVal
                    : pVal.Substring(0, _charCount);
            }

            return Shared.Lang.T(Shared.Lang.C("Unset"), Shared.Lang.C("Ungrouped"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
