/*
 * Gives the group name for a ViewItem from one stored parameter, so views that share the same full
 * value fall into one group. A missing, blank or DCN.NotAvailable() value, or any input that is
 * not a ViewItem, falls into one shared fallback group whose label Lang.T builds.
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
    /// 按参数值分组的转换器
    /// </summary>
    public class ViewParameterGroupConverter : IValueConverter
    {
        private readonly string _paramName;

        public ViewParameterGroupConverter(string paramName)
        {
            _paramName = paramName;
        }

        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            if (!(value is ViewItem vi))
                return Shared.Lang.T(Shared.Lang.C("Unset"), Shared.Lang.C("Ungrouped"));

            // Example with _paramName "Zone": the value "North Wing" groups as "North Wing"; the
            // key match is case-sensitive because ViewItem's dictionary uses the default comparer.
            if (vi.Parameters.TryGetValue(_paramName, out string pVal)
                && !string.IsNullOrWhiteSpace(pVal)
                && pVal != DCN.NotAvailable())
                return pVal;  // 使用原始参数值作为分组名，不进行截取

            return Shared.Lang.T(Shared.Lang.C("Unset"), Shared.Lang.C("Ungrouped"));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
