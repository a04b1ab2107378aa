/*
 * Builds a small conflict dialog entirely in code, with no XAML. It shows a wrapped message above
 * three buttons: Overwrite, Rename and Cancel. The button pressed is stored in Result before the
 * window closes. Setting DialogResult only works when the dialog is shown with ShowDialog, so
 * callers are expected to open it modally and then read Result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyGrid
{
    public class LevelConflictDialog : Window
    {
        /// <summary>
        /// Cancel is the first member and so the default value of Result. Closing the window from
        /// its title bar therefore reads as Cancel.
        /// </summary>
        public enum Choice { Cancel, Overwrite, Rename }
        public Choice Result { get; private set; }

        public LevelConflictDialog(string message)
        {
            Title                = Lang.T("Level Conflict — CALDAREL", "Level ชนกัน — CALDAREL");
            Width                = 480;
            // The width stays fixed at 480 while the height follows the content, so a long wrapped
            // message makes the dialog taller rather than wider.
            SizeToContent        = SizeToContent.Height;
            ResizeMode           = ResizeMode.NoResize;
            ShowInTaskbar        = false;
            WindowStartupLocation= WindowStartupLocation.CenterOwner;
            FontFamily           = new FontFamily(Lang.UiFont.Primary);
            Background           = ToBrush(Tokens.Bg);

            // ── Content ───────────────────────────────────────────────
            var root = new StackPanel { Margin = new System.Windows.Thickness(20) };

            root.Children.Add(new TextBlock
            {
                Text         = message,
                Foreground   = ToBrush(Tokens.TextMedium),
                FontSize     = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new System.Windows.Thickness(0, 0, 0, 18)
            });

            // ── Buttons ───────────────────────────────────────────────
            var btnPanel = new StackPanel
            {
                Orientation         = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };

            // Only Overwrite is styled as the primary button.
            var btnOverwrite = CreateButton(Lang.T("Overwrite", "ทับ"), true);
            var btnRename    = CreateButton(Lang.T("Rename",    "เปลี่ยนชื่อ"), false);
            var btnCancel    = CreateButton(Lang.T("Cancel",    "ยกเลิก"), false);
            btnRename.Margin  = new System.Windows.Thickness(8, 0, 0, 0);
            btnCancel.Margin  = new System.Windows.Thickness(8, 0, 0, 0);

            // Overwrite and Rename both return DialogResult true, so a caller must check Result to
            // tell them apart. Cancel returns false.
            btnOverwrite.Click += (_, _) => { Result = Choice.Overwrite; DialogResult = true;  Close(); };
            btnRename.Click    += (_, _) => { Result = Choice.Rename;    DialogResult = true;  Close(); };
            btnCancel.Click    += (_, _) => { Result = Choice.Cancel;    DialogResult = false; Close(); };

            btnPanel.Children.Add(btnOverwrite);
            btnPanel.Children.Add(btnRename);
            btnPanel.Children.Add(btnCancel);

            root.Children.Add(btnPanel);
            Content = root;
        }

        /// <summary>
        /// A primary button gets the orange fill, text on the dark colour and no border. A
        /// secondary button gets the surface fill, medium text and a 1-pixel BorderDefault outline.
        /// BorderBrush is set either way but shows only when the thickness is 1.
        /// </summary>
        private static Button CreateButton(string text, bool primary)
        {
            var btn = new Button
            {
                Content         = text,
                Height          = 34,
                MinWidth        = 96,
                Padding         = new System.Windows.Thickness(16, 0, 16, 0),
                Cursor          = System.Windows.Input.Cursors.Hand,
                BorderThickness = new System.Windows.Thickness(primary ? 0 : 1),
                FontSize        = 12.5,
                FontWeight      = System.Windows.FontWeights.SemiBold,
                Background      = primary ? ToBrush(Tokens.RevitOrange) : ToBrush(Tokens.Surface),
                Foreground      = primary ? ToBrush(Tokens.TextOnDark)  : ToBrush(Tokens.TextMedium),
                BorderBrush     = ToBrush(Tokens.BorderDefault)
            };
            return btn;
        }

        /// <summary>
        /// Every call parses the hex string and returns a new, unshared brush.
        /// </summary>
        private static Brush ToBrush(string hex) =>
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
