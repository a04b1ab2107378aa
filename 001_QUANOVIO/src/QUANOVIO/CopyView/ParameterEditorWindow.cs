/*
 * Shows a popup that lists view parameters and collects text values for them. The rows are built
 * in name order using the natural comparer, and parameters stored as ElementId are left out. Each
 * row holds a TextBox tagged with its parameter name. Apply gathers the non-blank trimmed entries
 * into a name-to-value dictionary, and the caller reads IsDialogResultOk and GetParameterValues
 * after the window closes. Colours come from brushes that the theme methods write into the
 * window's Resources, and the rows reference those brushes dynamically, so switching the theme
 * recolours rows that already exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using Grid = System.Windows.Controls.Grid;

namespace QUANOVIO.CopyView
{
    /// <summary>
    /// Orders strings so that digit runs compare by numeric value and other characters compare one
    /// at a time, ignoring case, so "Level 2" sorts before "Level 10".
    /// </summary>
    public class NaturalStringComparer : IComparer<string>
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every sort.
        /// </summary>
        private static readonly NaturalStringComparer _instance = new();
        public static NaturalStringComparer Instance => _instance;

        public int Compare(string x, string y)
        {
            // A null sorts before any string, and two nulls are equal.
            if (x == null && y == null) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            int ix = 0, iy = 0;
            while (ix < x.Length && iy < y.Length)
            {
                bool xDigit = char.IsDigit(x[ix]);
                bool yDigit = char.IsDigit(y[iy]);

                if (xDigit && yDigit)
                {
                    int startX = ix, startY = iy;
                    while (ix < x.Length && char.IsDigit(x[ix])) ix++;
                    while (iy < y.Length && char.IsDigit(y[iy])) iy++;

                    // Leading zeros are stripped so that "007" and "7" compare by value. A run of
                    // zeros becomes empty, which is the smallest value. Digits are never parsed
                    // into an integer, so runs of any length cannot overflow.
                    string numX = x.Substring(startX, ix - startX).TrimStart('0');
                    string numY = y.Substring(startY, iy - startY).TrimStart('0');

                    // With the zeros gone, a shorter run is a smaller number: "9" against "10"
                    // gives lengths 1 and 2, so the result is -1. For runs of equal length,
                    // ordinal digit order matches numeric order.
                    if (numX.Length != numY.Length) return numX.Length.CompareTo(numY.Length);
                    int numCmp = string.Compare(numX, numY, StringComparison.Ordinal);
                    // If the numbers are equal, the loop goes on after both runs, so later
                    // characters decide.
                    if (numCmp != 0) return numCmp;
                }
                else if (!xDigit && !yDigit)
                {
                    // Compares a single character using the current culture and ignoring case, so
                    // "a" and "A" tie.
                    int cmp = string.Compare(x[ix].ToString(), y[iy].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (cmp != 0) return cmp;
                    ix++; iy++;
                }
                else
                {
                    // Where one side has a digit and the other does not, the digit sorts first.
                    return xDigit ? -1 : 1;
                }
            }

            // When one string runs out, the side with fewer characters left is smaller, so a
            // prefix sorts first. For example, "A01" and "A1" reach this line equal and return 0.
            return (x.Length - ix).CompareTo(y.Length - iy);
        }
    }

    /// <summary>
    /// Popup window for entering or editing parameter values on the target views.
    /// </summary>
    public partial class ParameterEditorWindow : Window
    {
        /// <summary>
        /// Set to true only by a successful Apply. It stays false on Cancel or when the window is
        /// closed another way.
        /// </summary>
        public bool IsDialogResultOk { get; private set; }
        /// <summary>
        /// Returns the dictionary itself, which Apply replaces. Before a successful Apply it is
        /// empty.
        /// </summary>
        public Dictionary<string, string> GetParameterValues() => _values;

        private Dictionary<string, string> _values = new();
        private readonly List<TextBox> _valueBoxes = new();
        private readonly List<ViewParameterInfo> _parameters;

        /// <summary>
        /// InitializeComponent has to run first, because ApplyThemePalette writes Resources and
        /// touches themeToggleButton. targetViewCount is used only for the header text.
        /// </summary>
        public ParameterEditorWindow(List<ViewParameterInfo> parameters, int targetViewCount)
        {
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyThemePalette(ThemeManager.ForWindow(this));
            _parameters = parameters;

            headerText.Text = Lang.T($"{targetViewCount} görünüm seçili", $"{targetViewCount} views selected");

            BuildParameterRows();
        }

        /// <summary>
        /// Toggles the stored theme for this window, then re-reads it and repaints.
        /// </summary>
        private void ThemeButton_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyThemePalette(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Replaces the palette brushes in the window's Resources. Any element bound with
        /// SetResourceReference picks up the new brush without the rows being rebuilt.
        /// </summary>
        private void ApplyThemePalette(bool isLight)
        {
            if (isLight)
            {
                SetResource("AppBg", "#FFF4F6FB");
                SetResource("CardBg", "#FFFFFFFF");
                SetResource("CardBorder", "#FFE0E4F0");
                SetResource("PrimaryText", "#FF101427");
                SetResource("SecondaryText", "#FF5A607A");
                SetResource("AccentBg", "#FFEDF1FF");
                SetResource("AccentFg", "#FFF5F6FB");
                SetResource("FooterBg", "#FFF7F8FE");
                SetResource("SurfaceBg", "#FFF5F6FB");
            }
            else
            {
                SetResource("AppBg", "#FF05070F");
                SetResource("CardBg", "#FF0B1020");
                SetResource("CardBorder", "#FF1A2033");
                SetResource("PrimaryText", "#FFE5E7FF");
                SetResource("SecondaryText", "#FF9AA0C8");
                SetResource("AccentBg", "#FF171C32");
                SetResource("AccentFg", "#FF0B1020");
                SetResource("FooterBg", "#FF080D1A");
                SetResource("SurfaceBg", "#FF0D1224");
            }
            if (themeToggleButton != null)
                ThemeManager.SetToggle(themeToggleButton, isLight);
        }

        private void SetResource(string key, string hex)
        {
            // Parses an ARGB hex string into a colour and stores a new brush under the key,
            // replacing any brush already there.
            Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        private void BuildParameterRows()
        {
            // Clearing both collections first keeps a second call from adding duplicate rows or
            // stale boxes.
            parameterPanel.Children.Clear();
            _valueBoxes.Clear();

            int rowIndex = 0;
            foreach (var param in _parameters
                                     .Where(p => p.StorageType != StorageType.ElementId)
                                     .OrderBy(p => p.Name, NaturalStringComparer.Instance))
            {
                var rowBorder = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    Padding = new Thickness(8, 6, 8, 6)
                };
                // rowIndex counts only the rows that are shown, so the second, fourth and later
                // rows get the SurfaceBg stripe.
                if (rowIndex++ % 2 == 1)
                    rowBorder.SetResourceReference(Border.BackgroundProperty, "SurfaceBg");

                var rowGrid = new Grid();
                // The name column takes the remaining width and the value column has a fixed
                // width.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });

                // Parameter info
                var infoPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
                var nameText = new TextBlock
                {
                    Text = param.Name,
                    FontSize = 12.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = param.Name
                };
                nameText.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
                infoPanel.Children.Add(nameText);

                var typeText = new TextBlock
                {
                    Text = GetStorageTypeLabel(param.StorageType),
                    FontSize = 10.5,
                    Margin = new Thickness(0, 1, 0, 0)
                };
                typeText.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryText");
                infoPanel.Children.Add(typeText);

                Grid.SetColumn(infoPanel, 0);
                rowGrid.Children.Add(infoPanel);

                // Value input
                string helpText = "Applied to all selected views";
                // Storage types the switch does not handle keep the default tooltip, which is not
                // passed through Lang.T.
                switch (param.StorageType)
                {
                    case StorageType.Integer:
                        helpText = Lang.T("Tam sayı değeri girin (ör. 0, 1, -1)", "Enter an integer value (e.g. 0, 1, -1)");
                        break;
                    case StorageType.Double:
                        helpText = Lang.T("Ondalık sayı girin (ör. 1.5, 0.025)", "Enter a decimal value (e.g. 1.5, 0.025)");
                        break;
                    case StorageType.String:
                        helpText = Lang.T("Metin girin", "Enter text");
                        break;
                }

                // Tag carries the parameter name, and ApplyButton_Click uses it as the dictionary
                // key. The tooltip only advises on format, and the input is not checked against
                // the storage type.
                var valueBox = new TextBox
                {
                    Tag = param.Name,
                    ToolTip = helpText,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(valueBox, 1);
                rowGrid.Children.Add(valueBox);
                _valueBoxes.Add(valueBox);

                rowBorder.Child = rowGrid;
                parameterPanel.Children.Add(rowBorder);
            }
        }

        private static string GetStorageTypeLabel(StorageType type)
        {
            switch (type)
            {
                case StorageType.Integer: return Lang.T("Tam Sayı", "Integer");
                case StorageType.Double: return Lang.T("Ondalık", "Decimal");
                case StorageType.String: return Lang.T("Metin", "Text");
                case StorageType.ElementId: return Lang.T("Eleman", "Element");
                default: return Lang.T("Bilinmiyor", "Unknown");
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on each click. Blank boxes add nothing, values are trimmed,
        /// and if two boxes share a name the later one wins.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            _values = new Dictionary<string, string>();
            foreach (var box in _valueBoxes)
            {
                if (string.IsNullOrWhiteSpace(box.Text)) continue;
                string key = box.Tag as string;
                if (!string.IsNullOrEmpty(key))
                    _values[key] = box.Text.Trim();
            }

            // With no values entered, the user is warned and the window stays open with
            // IsDialogResultOk unchanged.
            if (_values.Count == 0)
            {
                Msg.Show(this, Lang.T("Girdiğiniz en az bir değer giriniz", "Enter at least one value"), Lang.T("Uyarı", "Warning"),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            IsDialogResultOk = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            IsDialogResultOk = false;
            Close();
        }
    }
}
