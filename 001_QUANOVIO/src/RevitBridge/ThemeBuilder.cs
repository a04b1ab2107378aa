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

        ThemeBuilder(bool dark)
        {
            windowColor = dark ? Color.FromRgb(30, 31, 34) : Color.FromRgb(243, 244, 246);
            CardColor = dark ? Color.FromRgb(43, 45, 49) : Color.FromRgb(255, 255, 255);
            BorderColor = dark ? Color.FromRgb(63, 66, 72) : Color.FromRgb(209, 213, 219);
            PrimaryTextColor = dark ? Color.FromRgb(236, 237, 239) : Color.FromRgb(31, 41, 55);
            MutedTextColor = dark ? Color.FromRgb(152, 157, 166) : Color.FromRgb(107, 114, 128);
            inputColor = dark ? Color.FromRgb(35, 37, 41) : Color.FromRgb(255, 255, 255);
            accentColor = dark ? Color.FromRgb(55, 148, 255) : Color.FromRgb(37, 99, 235);
        }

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
