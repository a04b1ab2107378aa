using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace RevitBridge
{
    /// <summary>
    /// Builds the controls of a window that is made in code, in the colours of the window's
    /// theme (light or dark, as ThemeManager keeps it under the window's name).
    /// </summary>
    internal sealed class ThemeBuilder
    {
        public Color CardColor { get; }
        public Color BorderColor { get; }
        public Color PrimaryTextColor { get; }
        public Color MutedTextColor { get; }

        readonly Color windowColor, inputColor, accentColor;

        // The colours are ThemeManager's: its light palette, and its dark one as Palette takes it.
        ThemeBuilder(bool dark)
        {
            windowColor = Hex(dark ? ThemeManager.DarkBg : ThemeManager.WinBg);
            CardColor = Hex(dark ? ThemeManager.DarkBgSecondary : ThemeManager.PanelBg);
            BorderColor = Hex(dark ? ThemeManager.DarkBorderPrimary : ThemeManager.Border);
            PrimaryTextColor = Hex(dark ? ThemeManager.DarkTextPrimary : ThemeManager.Text);
            MutedTextColor = Hex(dark ? ThemeManager.DarkTextSecondary : ThemeManager.TextMuted);
            inputColor = Hex(dark ? ThemeManager.DarkBgTertiary : ThemeManager.InputBg);
            accentColor = Hex(dark ? ThemeManager.DarkAccentPrimary : ThemeManager.PrimaryBg);
        }

        static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

        public static ThemeBuilder CreateForWindow(string name)
        {
            ThemeManager.Initialize();
            return new ThemeBuilder(ThemeManager.ForWindow(name));
        }

        public Brush ToBrush(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        public void ConfigureWindow(Window w, string title, double width)
        {
            w.Title = title;
            w.Width = width;
            w.Background = ToBrush(windowColor);
            w.Foreground = ToBrush(PrimaryTextColor);
            w.FontFamily = new FontFamily("Segoe UI");
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        public TextBlock CreateTitle(string text, double fontSize)
        {
            return new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Foreground = ToBrush(PrimaryTextColor) };
        }

        /// <summary>A small section heading; <paramref name="top"/> is the gap above it.</summary>
        public TextBlock CreateLabel(string text, double top)
        {
            return new TextBlock
            {
                Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = ToBrush(MutedTextColor), Margin = new Thickness(2, top, 0, 4)
            };
        }

        public TextBox CreateTextBox(string text)
        {
            return new TextBox
            {
                Text = text ?? "", Height = 28, Padding = new Thickness(6, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = ToBrush(inputColor), Foreground = ToBrush(PrimaryTextColor),
                BorderBrush = ToBrush(BorderColor), CaretBrush = ToBrush(PrimaryTextColor)
            };
        }

        /// <summary>The box with a hint over it that shows while the box is empty.</summary>
        public Grid CreateFloatingLabelBox(TextBox box, string hint)
        {
            var label = new TextBlock
            {
                Text = hint, IsHitTestVisible = false, Margin = new Thickness(9, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = ToBrush(MutedTextColor)
            };
            void Sync() => label.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            box.TextChanged += (_, __) => Sync();
            Sync();
            var g = new Grid();
            g.Children.Add(box);
            g.Children.Add(label);
            return g;
        }

        public Button CreatePrimaryButton(string text, RoutedEventHandler click, double width)
        {
            var b = MakeButton(text, click, width);
            b.Background = ToBrush(accentColor);
            b.Foreground = Brushes.White;
            b.BorderBrush = ToBrush(accentColor);
            b.FontWeight = FontWeights.SemiBold;
            return b;
        }

        public Button CreateSecondaryButton(string text, RoutedEventHandler click, double width)
        {
            var b = MakeButton(text, click, width);
            b.Background = ToBrush(CardColor);
            b.Foreground = ToBrush(PrimaryTextColor);
            b.BorderBrush = ToBrush(BorderColor);
            return b;
        }

        Button MakeButton(string text, RoutedEventHandler click, double width)
        {
            // A width of 0 leaves the button as wide as its text.
            var b = new Button { Content = text, Height = 30, Padding = new Thickness(12, 0, 12, 0), Cursor = System.Windows.Input.Cursors.Hand };
            if (width > 0) b.Width = width;
            if (click != null) b.Click += click;
            return b;
        }
    }
}
