/*
 * Drives a window that edits the display format of many schedule fields at once: the constructor
 * wraps each named ParameterItem in a Row, and the selected rows feed the shared combo boxes and
 * check boxes. ReconcileCombos shows the selection's common values, or Mixed, and snapshots the
 * controls into savedState. CommitEdited writes back only the controls that differ from that
 * snapshot, so unchanged controls never overwrite per-field values. Moving the selection commits
 * the pending edits silently before the controls are reloaded. The public Changed and
 * DisplayChanged flags report to the caller what happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class FieldFormatWindow : Window
    {
        /// <summary>
        /// List item for one field; its Current text raises PropertyChanged after a format is
        /// written, so the list updates in place.
        /// </summary>
        public class Row : System.ComponentModel.INotifyPropertyChanged
        {
            public ParameterItem Item { get; set; }
            public bool IsNumeric { get; set; } = true;
            public bool CanFormat { get; set; } = true;
            public string Name
            {
                get
                {
                    return Item == null ? string.Empty : Item.Name;
                }
            }
            /// <summary>
            /// Priority order: a field that is not a table column shows only that notice, a numeric
            /// field shows its format badge, and a text field shows the badge (if any) joined to
            /// the text label.
            /// </summary>
            public string Current
            {
                get
                {
                    string formatBadge = Item == null ? string.Empty : Item.Format.Badge;
                    if (!CanFormat)
                        return Lang.T("Not a table column", "Not a table column");
                    if (IsNumeric)
                        return formatBadge;
                    string textLabel = Lang.T("text", "text");
                    return string.IsNullOrEmpty(formatBadge) ? textLabel : formatBadge + "  ·  " + textLabel;
                }
            }
            /// <summary>
            /// A new brush is built on each read: one colour for rows that are both numeric and
            /// formattable, a second colour for every other row.
            /// </summary>
            public System.Windows.Media.Brush NameBrush
            {
                get
                {
                    return IsNumeric && CanFormat
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1A, 0x23, 0x7E))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x90, 0xA4, 0xAE));
                }
            }
            /// <summary>
            /// Tooltip explains why a row is greyed; the not-a-column case is checked before the
            /// non-numeric one.
            /// </summary>
            public string Tip
            {
                get
                {
                    if (!CanFormat)
                        return Name + Lang.T(" is not a column of this table — schedule plus does not list it.", " — is not a column of this table — schedule plus does not list it.");
                    if (!IsNumeric)
                        return Name + Lang.T(" contains non-numeric content — number formatting options do not apply.", " contains non-numeric content — number formatting options do not apply.");
                    return Name;
                }
            }
            /// <summary>
            /// Only Current is re-announced, because Name, NameBrush and Tip depend on the Item and
            /// flags, which CommitEdited and NoFormat_Click do not change.
            /// </summary>
            public void Refresh() { Notify(nameof(Current)); }
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void Notify(string n)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
            }
        }
        // ---- State ----------------------------------------------------
        private readonly List<Row> allRows;       // every parameter, full list
        /// <summary>
        /// Set while ReconcileCombos pushes values into the controls, so handlers can tell
        /// programmatic changes from user edits.
        /// </summary>
        private bool updating;                                   // suppresses selection handlers
        /// <summary>
        /// Snapshot of every editing control, taken by UpdateEdits; CommitEdited treats any control
        /// that differs from it as a user edit.
        /// </summary>
        private struct SavedState
        {
            public int Decimals;          // decimals combo index
            public int UnitSymbol;         // symbol combo index
            public int Alignment;         // alignment combo index
            public int HeadingOrientation;          // heading orientation combo index
            public bool? SuppressTrailingZeros, UseDigitGrouping, Hidden, CalculateTotals;   // suppress-zeros, grouping, hidden, totals
            public bool HeadingEnabled; public string HeadingText; // heading on, heading text
        }
        /// <summary>
        /// Refreshed after each reconcile and each commit, so after an Apply a second Apply with no
        /// new input reports Nothing edited.
        /// </summary>
        private SavedState savedState;
        private bool changed;
        private bool displayChanged;
        /// <summary>
        /// Set to true by any commit that wrote at least one edit and by No format; never reset
        /// inside the window.
        /// </summary>
        public bool Changed
        {
            get
            {
                return changed;
            }
            private set
            {
                changed = value;
            }
        }          // any format applied
        /// <summary>
        /// Set by every editing path except a commit whose only edit is heading orientation.
        /// </summary>
        public bool DisplayChanged
        {
            get
            {
                return displayChanged;
            }
            private set
            {
                displayChanged = value;
            }
        } // anything that changes on-screen display
        /// <summary>
        /// Rows the controls currently describe; their pending edits are committed silently when
        /// the selection moves.
        /// </summary>
        private List<Row> editedRows;
        /// <summary>
        /// Null isNumeric or canFormat delegates make every row numeric or formattable.
        /// </summary>
        public FieldFormatWindow(IEnumerable<ParameterItem> fields,
                                 Func<string, bool> isNumeric = null,
                                 string scopeLabel = null,
                                 Func<string, bool> canFormat = null)
        {
            editedRows = new List<Row>();
            InitializeComponent();
            if (!string.IsNullOrEmpty(scopeLabel))
            {
                scopeText.Text = scopeLabel;
                scopeBorder.Visibility = Visibility.Visible;
                Title = "Format fields (" + scopeLabel;
            }
            // Null items and items with an empty name are dropped; each delegate is called once
            // per field, when its Row is built.
            allRows = (fields ?? Enumerable.Empty<ParameterItem>())
                .Where(static e => e != null && !string.IsNullOrEmpty(e.Name))
                .Select(delegate (ParameterItem d)
            {
                return new Row
                {
                    Item = d,
                    IsNumeric = isNumeric == null || isNumeric(d.Name),
                    CanFormat = canFormat == null || canFormat(d.Name)
                };
            })
                .ToList();
            fieldList.ItemsSource = allRows;
            FillCombos();
            ReconcileCombos();
            SetStatus(Lang.T("Select fields to format.", "Select fields to format."));
        }
        // ---- Setup ----------------------------------------------------
        private static string MixedLabel
        {
            get
            {
                return Lang.T("Mixed", "Mixed");
            }
        }
        /// <summary>
        /// Every combo starts with Mixed at index 0 and no change at index 1, so a format value v
        /// maps to index v + 2 and -1 maps to index 1.
        /// </summary>
        private void FillCombos()
        {
            List<string> dcimals = new List<string> { MixedLabel, Lang.T("no change", "no change") };
            // Seven patterns for 0 to 6 decimals fill indices 2 to 8; for example 2 decimals is
            // index 4.
            for (int i = 0; i <= 6; i++)
                dcimals.Add(FieldFormat.DecimalPattern(i));
            decimalsBox.ItemsSource = dcimals;
            unitsBox.ItemsSource = new List<string> { MixedLabel, Lang.T("no change", "no change"), Lang.T("none", "none") };
            alignmentBox.ItemsSource = new List<string> { MixedLabel, Lang.T("no change", "no change"), Lang.T("left", "left"), Lang.T("center", "center"), Lang.T("right", "right") };
            headingOrientationBox.ItemsSource = new List<string> { MixedLabel, Lang.T("no change", "no change"), Lang.T("horizontal", "horizontal"), Lang.T("vertical", "vertical") };
        }
        /// <summary>
        /// A new list on each read, so callers may keep it after the selection changes.
        /// </summary>
        private List<Row> Picked
        {
            get
            {
                return fieldList.SelectedItems.Cast<Row>().ToList();
            }
        }
        // Reconcile combos with the selection when it changes.
        private void fieldList_SelectionChanged(object _, SelectionChangedEventArgs e)
        {
            // The commit reads the controls before ReconcileCombos overwrites them, so the edits
            // apply to the rows that were selected before the change, not to the new ones.
            if (!updating)
            {
                if (editedRows.Count > 0)
                    CommitEdited(editedRows, silent: true);
            }
            ReconcileCombos();
            // Taken after the reconcile so the next selection change commits against these rows.
            editedRows = Picked;
        }
        private void SelectAll_Click(object _, RoutedEventArgs e)
        {
            fieldList.SelectAll();
        }
        private void SelectNone_Click(object _, RoutedEventArgs e)
        {
            fieldList.UnselectAll();
        }
        // Selected fields → combos: show each combo from the selection (or Mixed).
        private void ReconcileCombos()
        {
            List<Row> areas = Picked;
            // Reset in the finally block, so an exception cannot leave the heading handler
            // ignoring changes.
            updating = true;
            try
            {
                countText.Text = areas.Count.ToString() + " of " + allRows.Count.ToString();
                // With nothing selected, every control shows Mixed or empty; UpdateEdits still
                // runs, so the next commit compares against this blank state.
                if (areas.Count == 0)
                {
                    decimalsBox.SelectedIndex = 0;
                    unitsBox.SelectedIndex = 0;
                    alignmentBox.SelectedIndex = 0;
                    headingOrientationBox.SelectedIndex = 0;
                    suppressZerosCheck.IsChecked = digitGroupingCheck.IsChecked = hiddenCheck.IsChecked = totalsCheck.IsChecked = null;
                    headingCheck.IsChecked = false;
                    headingBox.Text = string.Empty;
                    headingBox.IsEnabled = false;
                    headingHint.Visibility = Visibility.Collapsed;
                    UpdateEdits();
                    return;
                }
                List<FieldFormat> formats = areas.Select((Row x) => x.Item.Format).ToList();
                int iDecimals;
                int iSymbol;
                int iAlignment;
                int iHeadingOrientation;
                // Same gives the shared value; for example all fields at 3 decimals selects index
                // 5, all at -1 selects no change, and differing values select Mixed.
                decimalsBox.SelectedIndex = Same(formats.Select((FieldFormat f) => f.Decimals), out iDecimals)
                    ? (iDecimals < 0 ? 1 : iDecimals + 2) : 0;
                // Units have only none or no change: a shared symbol of 0 selects none (index 2),
                // any other shared value selects no change.
                unitsBox.SelectedIndex = Same(formats.Select((FieldFormat f) => f.UnitSymbol), out iSymbol)
                    ? (iSymbol == 0 ? 2 : 1) : 0;
                alignmentBox.SelectedIndex = Same(formats.Select((FieldFormat f) => f.Alignment), out iAlignment)
                    ? (iAlignment < 0 ? 1 : iAlignment + 2) : 0;
                headingOrientationBox.SelectedIndex = Same(formats.Select((FieldFormat f) => f.HeadingOrientation), out iHeadingOrientation)
                    ? (iHeadingOrientation < 0 ? 1 : iHeadingOrientation + 2) : 0;
                suppressZerosCheck.IsChecked = Tri(formats.Select((FieldFormat f) => f.SuppressTrailingZeros));
                digitGroupingCheck.IsChecked = Tri(formats.Select((FieldFormat f) => f.UseDigitGrouping));
                hiddenCheck.IsChecked = Tri(formats.Select((FieldFormat f) => f.Hidden));
                totalsCheck.IsChecked = Tri(formats.Select((FieldFormat f) => f.CalculateTotals));
                // Heading text is shown only for a single field, so with several fields the
                // heading box starts unchecked and empty.
                string headingText = areas.Count == 1 ? areas[0].Item.Format.Heading : null;
                headingCheck.IsChecked = !string.IsNullOrEmpty(headingText);
                headingBox.Text = headingText ?? string.Empty;
                headingBox.IsEnabled = headingCheck.IsChecked == true;
                headingHint.Visibility = (headingCheck.IsChecked == true && areas.Count > 1) ? Visibility.Visible : Visibility.Collapsed;
                // One text field in the selection disables the number-only controls for the whole
                // selection.
                bool bIsNumeric = areas.All(x => x.IsNumeric);
                decimalsBox.IsEnabled = unitsBox.IsEnabled = suppressZerosCheck.IsEnabled = digitGroupingCheck.IsEnabled = bIsNumeric;
                warningText.Visibility = bIsNumeric ? Visibility.Collapsed : Visibility.Visible;
                if (!bIsNumeric)
                {
                    // Names at most three text fields and adds an ellipsis when more exist; for
                    // example five text fields list three names and then the ellipsis.
                    List<string> lstTextNames = areas.Where(x => !x.IsNumeric)
                        .Select(x => x.Name).Take(3).ToList();
                    warningText.Text = Lang.T("(" + string.Join(", ", lstTextNames) + (areas.Count(x => !x.IsNumeric) > 3 ? ", …" : "") + " contain non-numeric content — number formatting does not apply.",
                        "(" + string.Join(", ", lstTextNames) + (areas.Count(x => !x.IsNumeric) > 3 ? ", …" : "") + " contain non-numeric content — number formatting does not apply.");
                }
                UpdateEdits();
            }
            finally
            {
                updating = false;
            }
        }
        // Combo / checkbox state → remembered so a later Apply can tell what the user would
        // change (used when the selection moves without an Apply).
        private void UpdateEdits()
        {
            // Called at the end of each reconcile and each commit, so the snapshot always matches
            // what the controls show at that point.
            SavedState x = new SavedState();
            x.Decimals = decimalsBox.SelectedIndex;
            x.UnitSymbol = unitsBox.SelectedIndex;
            x.Alignment = alignmentBox.SelectedIndex;
            x.HeadingOrientation = headingOrientationBox.SelectedIndex;
            x.SuppressTrailingZeros = suppressZerosCheck.IsChecked;
            x.UseDigitGrouping = digitGroupingCheck.IsChecked;
            x.Hidden = hiddenCheck.IsChecked;
            x.CalculateTotals = totalsCheck.IsChecked;
            x.HeadingEnabled = headingCheck.IsChecked == true;
            x.HeadingText = headingBox.Text;
            savedState = x;
        }
        /// <summary>
        /// True only when the sequence has at least one item and every item equals the first; e
        /// then holds that value. An empty sequence returns false with e = -1.
        /// </summary>
        private static bool Same(IEnumerable<int> d, out int e)
        {
            e = -1;
            bool bIsFirst = true;
            foreach (int iItem in d)
            {
                if (bIsFirst)
                {
                    e = iItem;
                    bIsFirst = false;
                }
                else if (iItem != e)
                    return false;
            }
            return !bIsFirst;
        }
        /// <summary>
        /// Null counts as false; returns the common value, or null when the values differ or the
        /// sequence is empty. For example [null, false] gives false and [true, null] gives null.
        /// </summary>
        private static bool? Tri(IEnumerable<bool?> d)
        {
            bool bIsFirst = true;
            bool? bValue = null;
            foreach (bool? nullable in d)
            {
                bool bValueOrDefault = nullable.GetValueOrDefault();
                if (bIsFirst)
                {
                    bValue = new bool?(bValueOrDefault);
                    bIsFirst = false;
                }
                else if (bValueOrDefault != bValue.GetValueOrDefault())
                    return null;
            }
            return bValue;
        }
        // Keep the checkboxes a clean checked/unchecked pair (no indeterminate box appearance).
        private void CheckBox_Click(object _, RoutedEventArgs e)
        {
            // A click that would leave a three-state box indeterminate turns it checked instead,
            // so after a Mixed (null) state the user can only choose true or false.
            if (_ is CheckBox p && !p.IsChecked.HasValue)
                p.IsChecked = true;
        }
        // Heading → enable its text box while checked.
        private void headingCheck_Changed(object _, RoutedEventArgs e)
        {
            headingBox.IsEnabled = headingCheck.IsChecked == true;
            // The enable state is always synced, but the hint is recomputed only for user clicks;
            // during a reconcile ReconcileCombos sets it itself.
            if (updating)
                return;
            headingHint.Visibility = (headingCheck.IsChecked == true && Picked.Count > 1) ? Visibility.Visible : Visibility.Collapsed;
        }
        // ---- Apply ----------------------------------------------------
        private void ApplyOrRefresh_Click(object _, RoutedEventArgs e)
        {
            // Apply commits to the current selection, which matches editedRows unless the
            // selection just changed.
            List<Row> areas = Picked;
            if (areas.Count == 0)
                SetStatus(Lang.T("Select some fields in the list first.", "Select some fields in the list first."));
            else
                CommitEdited(areas, silent: false);
        }
        // Writes the fields' current combo / checkbox / text edits to their FieldFormat objects.
        // Shared by the Apply button and the edits-on-blur path that fires when a new selection
        // replaces the edited fields (so an edit cannot sit uncommitted). silent suppresses the
        // status line for the blur path.
        private void CommitEdited(List<Row> rows, bool silent)
        {
            if (rows == null || rows.Count == 0)
                return;
            // Mixed (index 0) never counts as an edit, and a control left at its snapshot index
            // also applies nothing, even when that index is no change.
            int iSelDecimals = decimalsBox.SelectedIndex;
            int iSelSymbol = unitsBox.SelectedIndex;
            int iSelAlignment = alignmentBox.SelectedIndex;
            int iSelHeadingOrientation = headingOrientationBox.SelectedIndex;
            // Index 1 is an edit when it differs from the snapshot, so choosing no change over a
            // shared value resets that property to -1 on every row.
            bool bEditedDecimals = iSelDecimals != savedState.Decimals && iSelDecimals >= 1;
            bool bEditedSymbol = iSelSymbol != savedState.UnitSymbol && iSelSymbol >= 1;
            bool bEditedAlignment = iSelAlignment != savedState.Alignment && iSelAlignment >= 1;
            bool bEditedHeadingOrientation = iSelHeadingOrientation != savedState.HeadingOrientation && iSelHeadingOrientation >= 1;
            // A check box counts as edited only when it holds a definite value that differs from
            // its snapshot, so a box still showing null leaves every field as it is.
            bool bEditedSuppressZeros = suppressZerosCheck.IsChecked != savedState.SuppressTrailingZeros && suppressZerosCheck.IsChecked != null;
            bool bEditedDigitGrouping = digitGroupingCheck.IsChecked != savedState.UseDigitGrouping && digitGroupingCheck.IsChecked != null;
            bool bEditedHidden = hiddenCheck.IsChecked != savedState.Hidden && hiddenCheck.IsChecked != null;
            bool bEditedTotals = totalsCheck.IsChecked != savedState.CalculateTotals && totalsCheck.IsChecked != null;
            bool bHeadingOn = headingCheck.IsChecked == true;
            string strHeadingText = headingBox.Text;
            // Text changes count only while the heading is on; turning it off counts as an edit
            // even if the text stays the same.
            bool bEditedHeading = bHeadingOn != savedState.HeadingEnabled || (bHeadingOn && strHeadingText != savedState.HeadingText);
            // With no edits, only the Apply path reports it, so silent commits on selection
            // changes stay invisible.
            if (!(bEditedDecimals | bEditedSymbol | bEditedAlignment | bEditedHeadingOrientation | bEditedSuppressZeros | bEditedDigitGrouping | bEditedHidden | bEditedTotals | bEditedHeading))
            {
                if (!silent)
                    SetStatus(Lang.T("Nothing edited.", "Nothing edited."));
                return;
            }
            // Counts text rows that had number-only edits withheld; used in the status message.
            int pSkipped = 0;
            foreach (Row row in rows)
            {
                FieldFormat f = row.Item.Format;
                bool bOk = row.IsNumeric;
                // The count goes up only when a number-only edit is pending, so an alignment-only
                // edit on text fields reports no skips.
                if (!bOk && (bEditedDecimals | bEditedSymbol | bEditedSuppressZeros | bEditedDigitGrouping))
                    pSkipped++;
                if (bOk)
                {
                    // Inverse of the reconcile mapping: index 1 gives -1 and index i gives i - 2,
                    // for example index 4 gives 2 decimals.
                    if (bEditedDecimals)
                        f.Decimals = iSelDecimals == 1 ? -1 : iSelDecimals - 2;
                    // Index 2 (none) stores 0; index 1 (no change) stores -1.
                    if (bEditedSymbol)
                        f.UnitSymbol = iSelSymbol == 2 ? 0 : -1;
                    // Unchecked stores null rather than false for these two number options, while
                    // Hidden and Totals below store an explicit false.
                    if (bEditedSuppressZeros)
                        f.SuppressTrailingZeros = suppressZerosCheck.IsChecked == true ? true : (bool?)null;
                    if (bEditedDigitGrouping)
                        f.UseDigitGrouping = digitGroupingCheck.IsChecked == true ? true : (bool?)null;
                }
                // Alignment, heading orientation, hidden, totals and heading apply to every row,
                // numeric or not.
                if (bEditedAlignment)
                    f.Alignment = iSelAlignment == 1 ? -1 : iSelAlignment - 2;
                if (bEditedHeadingOrientation)
                    f.HeadingOrientation = iSelHeadingOrientation == 1 ? -1 : iSelHeadingOrientation - 2;
                if (bEditedHidden)
                    f.Hidden = hiddenCheck.IsChecked == true ? (bool?)true : (bool?)false;
                if (bEditedTotals)
                    f.CalculateTotals = totalsCheck.IsChecked == true ? (bool?)true : (bool?)false;
                // Off, empty or whitespace-only text clears the heading to null; otherwise the
                // trimmed text is stored.
                if (bEditedHeading)
                    f.Heading = bHeadingOn && !string.IsNullOrWhiteSpace(strHeadingText) ? strHeadingText.Trim() : null;
                // The item is notified first, then the Row re-announces Current so the list shows
                // the new badge.
                row.Item.NotifyFormatChanged();
                row.Refresh();
            }
            // Reached only when at least one edit was written, so Changed means some format was
            // applied.
            Changed = true;
            if (bEditedDecimals | bEditedSymbol | bEditedSuppressZeros | bEditedDigitGrouping | bEditedHeading | bEditedAlignment | bEditedHidden | bEditedTotals)
                DisplayChanged = true;
            // Snapshot taken after the write, so the controls now count as unedited and a repeated
            // Apply does nothing.
            UpdateEdits();
            if (silent)
                return;
            string strMsg = Lang.T("Format applied to " + rows.Count.ToString() + " field(s).",
                "Format applied to " + rows.Count.ToString() + " field(s).");
            if (pSkipped > 0)
                strMsg += Lang.T("  " + pSkipped.ToString() + " field(s) left as text.", "  " + pSkipped.ToString() + " field(s) left as text.");
            SetStatus(strMsg);
        }
        // Reset the selection's formatting to a default FieldFormat.
        private void NoFormat_Click(object _, RoutedEventArgs e)
        {
            // Unlike Apply, this works directly on the current selection and does not compare the
            // controls with the snapshot.
            List<Row> areas = Picked;
            if (areas.Count == 0)
            {
                SetStatus(Lang.T("Select some fields in the list first.", "Select some fields in the list first."));
                return;
            }
            foreach (Row j in areas)
            {
                // Each row gets a new default FieldFormat object, so every property goes back to
                // its default and any unapplied control edits are dropped.
                j.Item.Format = new FieldFormat();
                j.Refresh();
            }
            Changed = true;
            DisplayChanged = true;
            // Reloads the controls from the new defaults and retakes the snapshot, so a later
            // Apply does not write back the values shown before the reset.
            ReconcileCombos();
            SetStatus(Lang.T("No-formatting applied to " + areas.Count.ToString() + " field(s).",
                "No-formatting applied to " + areas.Count.ToString() + " field(s)."));
        }
        private void Close_Click(object _, RoutedEventArgs e)
        {
            Close();
        }
        private void SetStatus(string d)
        {
            statusText.Text = d;
        }
        /// <summary>
        /// Escape is caught in the preview phase and marked handled, so it closes the window before
        /// a focused control can use the key.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }
    }
}
