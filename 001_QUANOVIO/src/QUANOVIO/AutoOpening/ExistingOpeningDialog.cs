/*
 * Builds a modal WPF window entirely in code that asks whether openings already in the walls
 * should be recut or left alone, and exposes the answer through Result. The constructor reads the
 * theme once into the dark field. Every colour, including the ones MakeButton picks, comes from
 * that field, so the theme must be resolved before any control is built. Each of the three buttons
 * sets Result and DialogResult and then closes the window. The caller reads Result after
 * ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoOpening
{
    /// <summary>
    /// Shown when a run is about to stamp openings into walls that already have
    /// matching ones. Offers Overwrite, Skip (preserve existing), or Cancel, in the
    /// current dark/light theme.
    /// </summary>
    public class ExistingOpeningDialog : Window
    {
        public enum Choice { Cancel, Overwrite, SkipExisting }
        /// <summary>
        /// Defaults to Cancel, so closing the window from its title bar without pressing a button
        /// is treated as a cancel.
        /// </summary>
        public Choice Result { get; private set; } = Choice.Cancel;

        /// <summary>
        /// Captured once at construction. The brushes are created from it when the controls are
        /// built, so a theme change while the dialog is open does not recolour it.
        /// </summary>
        private readonly bool dark;

        public ExistingOpeningDialog(int existingCount)
        {
            // Initialize must run before IsDark is read, or the flag may reflect an uninitialised
            // theme.
            ThemeManager.Initialize();
            dark = ThemeManager.IsDark;

            Title = Lang.T("Existing openings", "Aberturas existentes");
            Width = 470;
            // Width is fixed and height follows the content, so wrapped text lengthens the window
            // rather than being clipped.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(UITypography.DefaultFamily);
            Background = Brush(dark ? "#191919" : "#F2F4F8");

            StackPanel root = new StackPanel { Margin = new Thickness(20) };

            // existingCount fills the {0} placeholder in either language. For example, 3 yields "3
            // matching openings already exist in these walls."
            root.Children.Add(new TextBlock
            {
                Text = string.Format(Lang.T("{0} matching openings already exist in these walls.",
                    "Já existem {0} aberturas correspondentes nestas paredes."), existingCount),
                Foreground = Brush(dark ? "#E8ECF2" : "#14161A"),
                FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4)
            });
            root.Children.Add(new TextBlock
            {
                Text = Lang.T("Choose how the existing ones should be treated.",
                    "Escolha como os existentes devem ser tratados."),
                Foreground = Brush(dark ? "#9FA7B2" : "#56606E"), FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16)
            });

            Button overwrite = MakeButton(Lang.T("Overwrite existing", "Sobrescrever existentes"), true);
            // Setting DialogResult is only valid when the window was opened with ShowDialog, so
            // this dialog must be shown modally.
            overwrite.Click += (s, e) => { Result = Choice.Overwrite; DialogResult = true; Close(); };
            root.Children.Add(overwrite);
            root.Children.Add(new TextBlock
            {
                Text = Lang.T("Recut existing openings at the current dimensions and offsets.",
                    "Refazer as aberturas existentes nas dimensões e recuos atuais."),
                Foreground = Brush(dark ? "#C9CED6" : "#3B4450"), FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 7, 2, 16)
            });

            Button skip = MakeButton(Lang.T("Skip existing", "Pular existentes"), false);
            skip.Click += (s, e) => { Result = Choice.SkipExisting; DialogResult = true; Close(); };
            root.Children.Add(skip);
            root.Children.Add(new TextBlock
            {
                Text = Lang.T("Leave those openings untouched; only create the missing ones.",
                    "Manter essas aberturas intactas; criar apenas as que faltam."),
                Foreground = Brush(dark ? "#9FA7B2" : "#56606E"), FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 7, 2, 16)
            });

            Button cancel = MakeButton(Lang.T("Cancel", "Cancelar"), false);
            // DialogResult is false here, so ShowDialog reports false, matching the title-bar
            // close case.
            cancel.Click += (s, e) => { Result = Choice.Cancel; DialogResult = false; Close(); };
            root.Children.Add(cancel);

            Content = root;
        }

        /// <summary>
        /// Replaces the button template with a rounded Border around a centred ContentPresenter.
        /// The fill therefore comes from the template rather than Button.Background, and there are
        /// no hover or pressed visuals. Primary buttons get a gold fill with white text.
        /// </summary>
        private Button MakeButton(string content, bool primary)
        {
            ControlTemplate tpl = new ControlTemplate(typeof(Button));
            var fac = new FrameworkElementFactory(typeof(Border));
            fac.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            fac.SetValue(Border.BackgroundProperty, primary ? Brush(dark ? "#9C845C" : "#B48900")
                : Brush(dark ? "#222222" : "#FBFCFD"));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            fac.AppendChild(presenter);
            tpl.VisualTree = fac;

            return new Button
            {
                Content = content, Height = 40, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(0), FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = primary ? Brush("#FFFFFF") : Brush(dark ? "#C9CED6" : "#3B4450"),
                Template = tpl
            };
        }

        /// <summary>
        /// Parses a "#RRGGBB" string into a new solid brush on each call. Every caller passes a
        /// literal in that form.
        /// </summary>
        private static Brush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
