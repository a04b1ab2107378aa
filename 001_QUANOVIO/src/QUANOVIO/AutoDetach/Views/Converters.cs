/*
 * WPF value converters, each exposed through a static Instance for use from XAML bindings. They
 * turn a bool into visibility, central-file presence into a language-dependent label or fixed
 * color, a color string plus an optional alpha parameter into a brush, and a subfolder path into
 * either a highlight brush or a visibility. Only BoolToVisibilityConverter converts back; the
 * others throw when asked to.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QUANOVIO.AutoDetach.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoDetach.Views;

#region Bool visibility converter

public class BoolToVisibilityConverter : IValueConverter
{
    public static readonly BoolToVisibilityConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Null or any non-bool value gives Collapsed.
        var flag = v is bool b && b;
        return flag ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        // Hidden and Collapsed both convert back to false.
        return v is Visibility vis && vis == Visibility.Visible;
    }
}

#endregion

#region Central file converters

public class CentralBadgeConverter : IValueConverter
{
    public static readonly CentralBadgeConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        var exists = v is bool b && b;
        // The text comes from Lang.T, which supplies the Japanese or English form.
        return exists ? Lang.T("◯ 中心ファイルあり", "◯ Central file exists") : Lang.T("× 中心ファイルなし", "× No central file");
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        throw new NotImplementedException();
    }
}

public class CentralColorConverter : IValueConverter
{
    public static readonly CentralColorConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        var exists = v is bool b && b;
        // A new brush is created on every call; non-bool input is treated as no central file.
        return exists
            ? new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA))
            : new SolidColorBrush(Color.FromRgb(0x7F, 0x84, 0x9C));
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        throw new NotImplementedException();
    }
}

#endregion

#region Color string to brush converter

public class ColorStringToBrushConverter : IValueConverter
{
    public static readonly ColorStringToBrushConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        try
        {
            if (v is string hex)
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                // The parameter is an alpha value: "128" gives half opacity, "300" clamps to 255
                // and "-5" to 0; a non-numeric parameter keeps the alpha from the color string.
                if (p is string alphaStr && int.TryParse(alphaStr, out var a))
                {
                    color.A = (byte)Math.Max(0, Math.Min(255, a));
                }

                return new SolidColorBrush(color);
            }
        }
        catch
        {
        }

        // Non-string input or an unparsable color gives a transparent brush instead of an error in
        // the binding.
        return Brushes.Transparent;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        throw new NotImplementedException();
    }
}

#endregion

#region Sub folder highlight converter

/// <summary>
/// サブフォルダパスから背景色 / 表示状態を判定するコンバーター。
/// パラメーター "Visibility" で表示状態、それ以外で背景ブラシを返す。
/// </summary>
public class SubFolderBgConverter : IValueConverter
{
    public static readonly SubFolderBgConverter Instance = new();

    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Null or empty paths both count as having no subfolder.
        var hasPath = v is string s && !string.IsNullOrEmpty(s);

        // Visibility 用
        if (p is string param && param == "Visibility")
        {
            return hasPath ? Visibility.Visible : Visibility.Collapsed;
        }

        // Background 用
        return hasPath
            ? new SolidColorBrush(Color.FromRgb(0x89, 0xB4, 0xFA))
            : Brushes.Transparent;
    }

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
    {
        throw new NotImplementedException();
    }
}

#endregion
