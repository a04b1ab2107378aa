/*
 * Shows a themed WPF update prompt with the version and optional release notes, and records which
 * of four buttons closed it and whether the snooze box was ticked. The constructor picks dark or
 * light brushes via ThemeManager; callers show the window, then read Result and Snooze once it has
 * closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;
using Resources;

namespace QUANOVIO.License
{
    // Themed popup for the update check (light or dark, follows the Shared ThemeManager).
    // Choices: Download & install / Download in browser / Open downloads page / Later.
    public partial class UpdateDialog : Window
    {
        public UpdateChoice Result { get; private set; }
        public bool Snooze { get; private set; } = false;

        public UpdateDialog(string version, string notes)
        {
            InitializeComponent();
            versionText.Text = "QUANOVIO " + version;
            // Blank or whitespace-only notes collapse the whole notes border rather than showing
            // an empty box.
            if (string.IsNullOrWhiteSpace(notes)) notesBorder.Visibility = Visibility.Collapsed;
            else notesText.Text = notes.Trim();

            ThemeManager.Initialize();
            Apply(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches set the same ten resource keys, so markup that uses them gets a complete
        /// set whichever theme is chosen.
        /// </summary>
        private void Apply(bool isDark)
        {
            if (isDark)
            {
                Res("PanelBg", Strings.DarkPanelBg());
                Res("SurfaceBg", Strings.DarkSurfaceBg());
                Res("BorderCol", Strings.DarkBorderCol());
                Res("TextSec", Strings.DarkTextSec());
                Res("TextDim", Strings.DarkTextDim());
                Res("PrimaryBg", Strings.DarkPrimaryBg());
                Res("HoverBg", Strings.DarkHoverBg());
                Res("HoverBdr", Strings.DarkHoverBdr());
                Res("PrimaryFg", Strings.DarkPrimaryFg());
                Res("BannerBg", Strings.DarkBannerBg());
                return;
            }
            Res("PanelBg", Strings.LightPanelBg());
            Res("SurfaceBg", Strings.LightSurfaceBg());
            Res("BorderCol", Strings.LightBorderCol());
            Res("TextSec", Strings.LightTextSec());
            Res("TextDim", Strings.LightTextDim());
            Res("PrimaryBg", Strings.LightPrimaryBg());
            Res("HoverBg", Strings.LightHoverBg());
            Res("HoverBdr", Strings.LightHoverBdr());
            Res("PrimaryFg", Strings.LightPrimaryFg());
            Res("BannerBg", Strings.LightBannerBg());
        }

        /// <summary>
        /// Parses the hex string with ColorConverter and stores a SolidColorBrush under key in this
        /// window's own resources, replacing any earlier value; a string it cannot parse throws.
        /// </summary>
        private void Res(string key, string hex)
        {
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private void OnTitleBar(object sender, MouseButtonEventArgs e)
        {
            // DragMove lets the custom title bar move the window; its exception is swallowed so a
            // stray click cannot crash the dialog.
            if (e.LeftButton == MouseButtonState.Pressed) { try { DragMove(); } catch { } }
        }

        private void Download(object sender, RoutedEventArgs e) => Choose(UpdateChoice.Download);
        private void BrowserDownload(object sender, RoutedEventArgs e) => Choose(UpdateChoice.BrowserDownload);
        private void Browser(object sender, RoutedEventArgs e) => Choose(UpdateChoice.Browser);
        private void Later(object sender, RoutedEventArgs e) => Choose(UpdateChoice.None);

        /// <summary>
        /// Every button routes here, so Result and Snooze are set together before Close; a null
        /// (indeterminate) IsChecked counts as not ticked.
        /// </summary>
        private void Choose(UpdateChoice c)
        {
            Result = c;
            Snooze = snoozeCheckBox.IsChecked == true;
            Close();
        }
    }
}
