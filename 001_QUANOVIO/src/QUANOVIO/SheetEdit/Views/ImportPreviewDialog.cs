using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO.Shared;
using QUANOVIO.SheetEdit.Helpers;

namespace QUANOVIO.SheetEdit.Views
{
    /// <summary>
    /// Dialog pokazujący co zostanie zaimportowane z Excela przed wykonaniem.
    /// Zakładka "Zmiany pól" — tabela: Kolumna | Stara wartość | Nowa wartość.
    /// Zakładka "Nowe arkusze" — tabela: Numer | Nazwa | Titleblock.
    /// </summary>
    public class ImportPreviewDialog : Window
    {
        /// <summary>
        /// Both lists must be non-null because their Count is read directly; empty lists are
        /// allowed and simply leave out their header segment and tab.
        /// </summary>
        public ImportPreviewDialog(
            List<ExcelChangeItem>  changes,
            List<NewSheetFromExcel> newSheets)
        {
            Title            = Lang.T("Podgląd importu z Excela", "Excel import preview");
            Width            = 640;
            Height           = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background       = System.Windows.Media.Brushes.White;

            var mainPanel = new DockPanel { Margin = new Thickness(12) };

            // ── Nagłówek ──────────────────────────────────────────────────
            var parts = new List<string>();
            // Header segments are added only for non-empty lists and joined with a bar, so 3
            // changes and 2 sheets give "✔ 3 fields to change  |  ✔ 2 new sheets. Confirm to
            // apply." If both lists are empty, only ". Confirm to apply." remains and the tab
            // control has no tabs.
            if (changes.Count > 0)
                parts.Add(Lang.T($"✔ {changes.Count} pól do zmiany",
                                  $"✔ {changes.Count} fields to change"));
            if (newSheets.Count > 0)
                parts.Add(Lang.T($"✔ {newSheets.Count} nowych arkuszy",
                                  $"✔ {newSheets.Count} new sheets"));

            var headerText = new TextBlock
            {
                Text       = string.Join("  |  ", parts) +
                             Lang.T(". Zatwierdź aby wykonać.", ". Confirm to apply."),
                Margin     = new Thickness(0, 0, 0, 8),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            // DockPanel lays children out in the order they are added, and its last child fills
            // the remaining space. The header (top) and buttons (bottom) must therefore be added
            // before the tabs.
            DockPanel.SetDock(headerText, Dock.Top);
            mainPanel.Children.Add(headerText);

            // ── Przyciski ─────────────────────────────────────────────────
            var btnPanel = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin              = new Thickness(0, 8, 0, 0),
            };
            // Only the dock side is set here; the panel is added to mainPanel once both buttons
            // are in it.
            DockPanel.SetDock(btnPanel, Dock.Bottom);

            var okBtn = new Button
            {
                Content = Lang.T("OK", "OK"), Width = 80, Height = 30,
                Margin  = new Thickness(0, 0, 8, 0),
            };
            var cancelBtn = new Button
            {
                Content = Lang.T("Anuluj", "Cancel"), Width = 80, Height = 30,
            };
            // Assigning DialogResult ends a dialog shown with ShowDialog, which then returns true
            // for OK and false for Cancel.
            okBtn.Click    += (s, ev) => { DialogResult = true;  };
            cancelBtn.Click += (s, ev) => { DialogResult = false; };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(cancelBtn);
            mainPanel.Children.Add(btnPanel);

            // ── Zakładki ──────────────────────────────────────────────────
            var tabs = new TabControl
            {
                BorderThickness = new Thickness(1),
            };

            if (changes.Count > 0)
            {
                // Zakładka zmian pól
                var dataTable = new DataTable();
                // The grid generates its headers from these column names, so they appear exactly
                // as written whatever language Lang.T selects for the rest of the window.
                dataTable.Columns.Add("Kolumna");
                dataTable.Columns.Add("Stara wartość");
                dataTable.Columns.Add("Nowa wartość");

                foreach (var item in changes)
                    dataTable.Rows.Add(item.ColumnKey, item.OldValue, item.NewValue);

                // The grid binds to the table's DefaultView and blocks editing, adding and
                // deleting rows, so the preview cannot change the data being shown.
                var grid = new DataGrid
                {
                    AutoGenerateColumns = true,
                    IsReadOnly          = true,
                    CanUserAddRows      = false,
                    CanUserDeleteRows   = false,
                    ItemsSource         = dataTable.DefaultView,
                };

                tabs.Items.Add(new TabItem
                {
                    Header  = Lang.T($"Zmiany pól ({changes.Count})",
                                     $"Field changes ({changes.Count})"),
                    Content = grid,
                });
            }

            if (newSheets.Count > 0)
            {
                // Zakładka nowych arkuszy
                var dataTable = new DataTable();
                dataTable.Columns.Add("Numer");
                dataTable.Columns.Add("Nazwa");
                dataTable.Columns.Add("Titleblock");

                foreach (var s in newSheets)
                    dataTable.Rows.Add(s.SheetNumber, s.SheetName, s.TitleblockName);

                var grid = new DataGrid
                {
                    AutoGenerateColumns = true,
                    IsReadOnly          = true,
                    CanUserAddRows      = false,
                    CanUserDeleteRows   = false,
                    ItemsSource         = dataTable.DefaultView,
                };

                tabs.Items.Add(new TabItem
                {
                    Header  = Lang.T($"Nowe arkusze ({newSheets.Count})",
                                     $"New sheets ({newSheets.Count})"),
                    Content = grid,
                });
            }

            // The tabs are added last so they take all the space left between the header and the
            // buttons.
            mainPanel.Children.Add(tabs);
            Content = mainPanel;
        }
    }
}
