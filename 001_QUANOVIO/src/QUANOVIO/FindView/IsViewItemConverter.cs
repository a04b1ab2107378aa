/*
 * Tells whether a bound object is a ViewItem and returns a bool or a Visibility depending on the
 * binding target, with an optional parameter that flips the answer; it converts one way only.
 */
using System;
using System.Windows;
using QUANOVIO.Shared;
using System.Windows.Data;
using System.Globalization;

namespace QUANOVIO.FindView
{
    /// <summary>
    /// object → bool/Visibility 转换器
    /// true：绑定对象是 ViewItem
    /// false：其他对象
    /// 参数为取反标记时结果取反
    /// </summary>
    public class IsViewItemConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            bool      isItem = value is ViewItem;
            // The flip applies only when the parameter text equals the Lang.C("ConverterNegate")
            // string, ignoring case; a null or any other parameter leaves isItem unchanged.
            if (string.Equals(parameter?.ToString(), Shared.Lang.C("ConverterNegate"), StringComparison.OrdinalIgnoreCase))
                isItem = !isItem;          // 反转显示条件
            // Example: a ViewItem with the negate parameter gives false, so a Visibility target
            // gets Collapsed; every target type other than bool or object gets a Visibility.
            if (targetType == typeof(bool) || targetType == typeof(object))
                return isItem;
            return isItem ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();

        public static readonly IsViewItemConverter Instance = new IsViewItemConverter();
    }
}
