using System;
using System.Globalization;
using System.Windows.Data;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Converter that translates a view filter rule's condition name to the
    /// current UI language. Apply on the XAML binding of a view filter
    /// condition combobox:
    ///     <ComboBoxItem Content="{Binding Converter={StaticResource FilterCondLoc}}"/>
    /// The internal value stays the Korean string, so filter rule creation
    /// and rule opening keep working regardless of the UI language.
    /// </summary>
    public class FilterCondLoc : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string ko = value as string;
            // Nulls, empty strings and non-string values are passed through unchanged.
            if (string.IsNullOrEmpty(ko)) return value;

            // The Korean input is also the Korean output of each arm. Only English mode changes
            // the displayed text.
            switch (ko)
            {
                // Equality
                case Fx.S125:   return Lang.T(Fx.S125,   Fx.S126);
                case Fx.S127:   return Lang.T(Fx.S127,   Fx.S128);
                case Fx.S129:   return Lang.T(Fx.S129,   Fx.S130);
                // Numeric comparison
                case Fx.S131:   return Lang.T(Fx.S131,   Fx.S132);
                case Fx.S133:   return Lang.T(Fx.S133,   Fx.S134);
                case Fx.S135:   return Lang.T(Fx.S135,   Fx.S6);
                case Fx.S7:   return Lang.T(Fx.S7,   Fx.S136);
                case Fx.S137:   return Lang.T(Fx.S137,   Fx.S138);
                case Fx.S139:   return Lang.T(Fx.S139,   Fx.S140);
                case Fx.S141:   return Lang.T(Fx.S141,   Fx.S142);
                case Fx.S143:   return Lang.T(Fx.S143,   Fx.S144);
                case Fx.S145:   return Lang.T(Fx.S145,   Fx.S146);
                // Text comparison
                case Fx.S8:   return Lang.T(Fx.S8,   Fx.S147);
                case Fx.S148:   return Lang.T(Fx.S148,   Fx.S149);
                case Fx.S150:  return Lang.T(Fx.S150,  Fx.S151);
                // Emptiness check
                case Fx.S152:   return Lang.T(Fx.S152,   Fx.S9);
                case Fx.S3: return Lang.T(Fx.S3,            Fx.S154);
                // Unknown condition names are shown as given, untranslated.
                default:         return ko;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is passed back unchanged.
            return value;
        }
    }
}
