/*
 * Lists revision rows with check boxes and lets the user apply or cancel, with applicable rows
 * checked at the start. The window works modally through DialogResult or modelessly through the
 * OnApply callback set by ShowModeless. Its light or dark theme is applied by replacing brush
 * resources on the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO.Shared;

namespace QUANOVIO.Column
{
    public partial class ColumnRevisionWindow : Window
    {
        private readonly List<ColumnRevisionRow> allRows;

        public ColumnRevisionWindow(string summary, List<ColumnRevisionRow> rows, Window owner = null)
        {
            InitializeComponent();
            Owner = owner;
            // Null rows become an empty list, and only applicable rows start checked.
            allRows = rows ?? new List<ColumnRevisionRow>();

            foreach (var row in allRows)
            {
                if (row.Applicable)
                    row.IsChecked = true;
            }

            summaryText.Text = summary ?? global::Resources.Strings.p();
            revisionList.ItemsSource = allRows;

            // ThemeManager is initialized before the window's dark flag is read, and the toggle
            // button is set to match.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            SetAllChecked(true);
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            SetAllChecked(false);
        }

        /// <summary>
        /// Select all checks only applicable rows, and select none clears every row. The list is
        /// refreshed so its items redraw the new check states.
        /// </summary>
        private void SetAllChecked(bool isChecked)
        {
            foreach (var row in allRows)
                row.IsChecked = isChecked && row.Applicable;
            revisionList.Items.Refresh();
        }

        public System.Action OnApply { get; set; }

        public void ShowModeless(System.Action onApply)
        {
            OnApply = onApply;
            Show();
            Activate();
        }

        /// <summary>
        /// In modeless use, the callback is cleared, the window closes and the callback runs once,
        /// so a second click or Cancel cannot run it again. Without a callback, the result goes
        /// through DialogResult, which WPF accepts only on a window opened with ShowDialog.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (OnApply != null)
            {
                var apply = OnApply;
                OnApply = null;
                Close();
                apply();
                return;
            }
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (OnApply != null)
            {
                OnApply = null;
                Close();
                return;
            }
            DialogResult = false;
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches write the same nine brush keys, each paired with a dark or a light color
        /// string.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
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

        /// <summary>
        /// Replaces the brush under key in this window's resources. ColorConverter throws on a
        /// color string it cannot parse.
        /// </summary>
        private void SetBrush(string key, string color)
        {
            Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        }
    }
}
