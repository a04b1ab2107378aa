/*
 * Shows one of two legal documents in a modal-style WPF window built entirely in code. The
 * constructor picks a light or dark palette from ThemeManager and lays out a three-row grid: a
 * heading, the document text, and a footer with a hint and two buttons. The text comes from
 * LegalText, which loads and normalizes it. If nothing loads, a localized fallback message is
 * shown that names the same target the open button launches. OpenUrl hands that target to the
 * operating shell, and the close button or Esc closes the window.
 */
namespace RevitBridge;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Shared;

internal class LegalDialog : Window
{
    /// <summary>
    /// Selects which document the dialog shows. Any value other than Privacy is treated as the
    /// EULA.
    /// </summary>
    public enum DocumentKind
    {
        Privacy = 0,
        Eula = 1,
    }

    /// <summary>
    /// Builds the whole visual tree at construction, so the dialog can be shown right after new.
    /// Colors are fixed here and do not follow later theme changes.
    /// </summary>
    public LegalDialog(DocumentKind kind)
    {
        ThemeManager.Initialize();
        bool isDark = ThemeManager.ForWindow(global::Resources.Strings.eW());
        // Each brush color below has a dark and a light variant chosen by the single isDark flag,
        // so both themes must be edited together.
        Color backgroundColor = isDark ? Rgb(34, 39, 32) : Rgb(246, 248, 244);
        Color textColor = isDark ? Rgb(234, 240, 230) : Rgb(34, 42, 28);
        Color mutedColor = isDark ? Rgb(138, 150, 133) : Rgb(119, 130, 112);
        Color surfaceColor = isDark ? Rgb(26, 30, 24) : Rgb(255, 255, 255);
        Color borderColor = isDark ? Rgb(58, 66, 53) : Rgb(223, 229, 218);

        bool isPrivacy = kind == DocumentKind.Privacy;
        string heading = isPrivacy ? Lang.T(global::Resources.Strings.gw(), global::Resources.Strings.gX()) : Lang.T(global::Resources.Strings.gv(), global::Resources.Strings.gW());
        base.Title = global::Resources.Strings.gx() + heading;
        base.Width = 780.0;
        base.Height = 640.0;
        base.MinWidth = 520.0;
        base.MinHeight = 360.0;
        // WPF only centers on the owner when the caller sets Owner before showing the window.
        base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        base.ShowInTaskbar = false;
        base.FontFamily = new FontFamily(global::Resources.Strings.gY());
        base.Background = new SolidColorBrush(backgroundColor);

        // Row 0 and row 2 size to their content, and the star row in the middle takes all
        // remaining height, so resizing only grows or shrinks the document area.
        Grid root = new Grid();
        root.Margin = new Thickness(20.0, 16.0, 20.0, 14.0);
        root.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        root.RowDefinitions.Add(new RowDefinition
        {
            Height = new GridLength(1.0, GridUnitType.Star)
        });
        root.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        TextBlock headingBlock = new TextBlock
        {
            Text = heading,
            FontSize = 17.0,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(textColor),
            Margin = new Thickness(2.0, 0.0, 0.0, 10.0)
        };
        Grid.SetRow(headingBlock, 0);
        root.Children.Add(headingBlock);

        // The loaders return null on any failure, and NormalizeText turns that into its
        // empty-input result, which the check below then catches.
        string? documentText = LegalText.NormalizeText(isPrivacy ? LegalText.LoadPrivacyText() : LegalText.LoadEulaText());
        // The fallback ends with the same string that openButton passes to OpenUrl, so the user
        // still has a way to reach the document.
        if (string.IsNullOrEmpty(documentText))
        {
            documentText = Lang.T(global::Resources.Strings.gy(), global::Resources.Strings.gZ()) + global::Resources.Strings.gz() +
                 (isPrivacy ? global::Resources.Strings.Ha() : global::Resources.Strings.HA());
        }

        // Read-only but still selectable. With horizontal scrolling disabled, long lines must wrap
        // within the window width.
        TextBox documentBox = new TextBox
        {
            Text = documentText,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0.0),
            Background = new SolidColorBrush(surfaceColor),
            Foreground = new SolidColorBrush(textColor),
            FontSize = 12.5,
            Padding = new Thickness(14.0, 12.0, 14.0, 12.0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Border documentBorder = new Border
        {
            BorderBrush = new SolidColorBrush(borderColor),
            BorderThickness = new Thickness(1.0),
            CornerRadius = new CornerRadius(4.0),
            Child = documentBox
        };
        Grid.SetRow(documentBorder, 1);
        root.Children.Add(documentBorder);

        // The star first column pushes both auto-sized buttons to the right edge, and the hint
        // text sits on the left.
        Grid footer = new Grid();
        footer.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
        footer.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1.0, GridUnitType.Star)
        });
        footer.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        footer.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        TextBlock hintBlock = new TextBlock
        {
            Text = Lang.T(global::Resources.Strings.HB(), global::Resources.Strings.Hb()),
            FontSize = 11.0,
            Foreground = new SolidColorBrush(mutedColor),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2.0, 0.0, 0.0, 0.0)
        };
        Grid.SetColumn(hintBlock, 0);
        footer.Children.Add(hintBlock);

        Button openButton = CreateButton(Lang.T(global::Resources.Strings.HC(), global::Resources.Strings.Hc()), isDark);
        // The lambda captures isPrivacy, so the button always opens the target matching the kind
        // passed to the constructor.
        openButton.Click += delegate
        {
            OpenUrl(isPrivacy ? global::Resources.Strings.Ha() : global::Resources.Strings.HA());
        };
        Grid.SetColumn(openButton, 1);
        footer.Children.Add(openButton);

        Button closeButton = CreateButton(Lang.T(global::Resources.Strings.HD(), global::Resources.Strings.Hd()), isDark);
        closeButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        // IsCancel makes Esc trigger this button, which closes the window through OnCloseClicked.
        closeButton.IsCancel = true;
        closeButton.Click += new RoutedEventHandler(this.OnCloseClicked);
        Grid.SetColumn(closeButton, 2);
        footer.Children.Add(closeButton);

        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        base.Content = root;
    }

    /// <summary>
    /// Shared button style for both footer buttons, with dark and light colors chosen from isDark.
    /// </summary>
    private static Button CreateButton(string caption, bool isDark)
    {
        return new Button
        {
            Content = caption,
            MinWidth = 108.0,
            Height = 30.0,
            Padding = new Thickness(12.0, 0.0, 12.0, 0.0),
            FontSize = 12.0,
            Background = new SolidColorBrush(isDark
                ? Rgb(46, 53, 43)
                : Rgb(232, 236, 228)),
            Foreground = new SolidColorBrush(isDark
                ? Rgb(234, 240, 230)
                : Rgb(42, 51, 36)),
            BorderBrush = new SolidColorBrush(isDark
                ? Rgb(58, 66, 53)
                : Rgb(211, 218, 204)),
            BorderThickness = new Thickness(1.0)
        };
    }

    /// <summary>
    /// UseShellExecute lets the OS default handler open the target. Any exception is swallowed, so
    /// a failed launch does nothing visible.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
        }
    }

    private static Color Rgb(byte red, byte green, byte blue)
    {
        return Color.FromRgb(red, green, blue);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        base.Close();
    }
}
