/*
 * Shows a result dialog with summary text, two bound lists of result rows labelled placed and
 * skipped, and a total under each. The constructor swaps null lists for empty ones before binding,
 * so the list views and the count loops never meet null. The window's dark or light state comes
 * from ThemeManager, and ApplyTheme turns it into brushes in the window's own resource dictionary.
 * The toggle button is set to mirror the same state, both at construction and after each click.
 */
using System.Collections.Generic;
using System.Windows;
using QUANOVIO.Shared;

namespace QUANOVIO.Column
{
    public partial class ColumnResultWindow : Window
    {
        public ColumnResultWindow(string summary,
            List<ColumnResultRow> placed,
            List<ColumnResultRow> skipped,
            Window owner = null)
        {
            InitializeComponent();
            Owner = owner;

            placed  = placed  ?? new List<ColumnResultRow>();
            skipped = skipped ?? new List<ColumnResultRow>();

            SummaryText.Text = summary ?? global::Resources.Strings.p();
            PlacedListView.ItemsSource = placed;
            SkippedListView.ItemsSource = skipped;

            // Totals add each row's Count rather than counting rows; for example, two rows with
            // Count 3 and 2 give 5.
            int placedCount = 0; foreach (var r in placed)  placedCount  += r.Count;
            int skipCount   = 0; foreach (var r in skipped) skipCount    += r.Count;

            // Lang.T gets two versions of the text, each built as prefix, count, suffix, and
            // returns the one it picks.
            PlacedCountText.Text = Lang.T(global::Resources.Strings.CWd() + placedCount + global::Resources.Strings.air(), global::Resources.Strings.CWE() + placedCount + global::Resources.Strings.bA());
            SkippedCountText.Text = Lang.T(global::Resources.Strings.CWe() + skipCount + global::Resources.Strings.aba(), global::Resources.Strings.CWF() + skipCount + global::Resources.Strings.bA());

            // Initialize runs before the first ForWindow call, which reads the state used for both
            // the brushes and the toggle.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        private void OnThemeToggleClick(object sender, RoutedEventArgs e)
        {
            // The state is flipped first, so the reads that follow see the new value.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
        }

        private void ApplyTheme(bool dark)
        {
            // Both branches set the same nine keys, so switching theme overwrites every brush the
            // other branch set.
            if (dark)
            {
                SetBrush(global::Resources.Strings.DZ(), global::Resources.Strings.Dz());
                SetBrush(global::Resources.Strings.eJ(), global::Resources.Strings.da());
                SetBrush(global::Resources.Strings.pg(), global::Resources.Strings.dd());
                SetBrush(global::Resources.Strings.qy(), global::Resources.Strings.bAk());
                SetBrush(global::Resources.Strings.UZ(), global::Resources.Strings.df());
                SetBrush(global::Resources.Strings.eO(), global::Resources.Strings.db());
                SetBrush(global::Resources.Strings.Uz(), global::Resources.Strings.uA());
                SetBrush(global::Resources.Strings.Uy(), global::Resources.Strings.dc());
                SetBrush(global::Resources.Strings.eM(), global::Resources.Strings.db());
            }
            else
            {
                SetBrush(global::Resources.Strings.DZ(), global::Resources.Strings.CIA());
                SetBrush(global::Resources.Strings.eJ(), global::Resources.Strings.BH());
                SetBrush(global::Resources.Strings.pg(), global::Resources.Strings.CIa());
                SetBrush(global::Resources.Strings.qy(), global::Resources.Strings.btY());
                SetBrush(global::Resources.Strings.UZ(), global::Resources.Strings.CIB());
                SetBrush(global::Resources.Strings.eO(), global::Resources.Strings.bsm());
                SetBrush(global::Resources.Strings.Uz(), global::Resources.Strings.uD());
                SetBrush(global::Resources.Strings.Uy(), global::Resources.Strings.CIC());
                SetBrush(global::Resources.Strings.eM(), global::Resources.Strings.afQ());
            }
        }

        private void SetBrush(string key, string color)
        {
            // Resources here is the window's ResourceDictionary, not the Resources.Strings class.
            // ConvertFromString throws on an unrecognised color string.
            Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
    }
}
