/*
 * Remembers the values of named controls per window type for the session. Capture walks the
 * logical tree and records TextBox, CheckBox, RadioButton and ComboBox state under the window
 * type's full name. Apply walks a window of that type and writes the stored values back, matching
 * controls by Name. The store is static and in memory only, so values last as long as the process.
 * Apply does nothing for a type that has not been captured yet.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace QUANOVIO.Shared
{
    /// <summary>
    /// Keeps the values of named input controls per window type for the session.
    /// </summary>
    public static class WindowOptionStore
    {
        /// <summary>
        /// The outer key is the window type's FullName and the inner key is the control Name. Each
        /// value's shape depends on the control kind: bool? for check and radio boxes, an object[]
        /// of value and index for combos, and whatever ProjUnits.ReadBoundValue returns for text
        /// boxes.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, object>> _store
            = new Dictionary<string, Dictionary<string, object>>();

        public static void Capture(Window w)
        {
            if (w == null) return;
            try
            {
                var values = new Dictionary<string, object>();
                foreach (FrameworkElement f in EnumerateLogicalElements(w))
                {
                    // Unnamed controls cannot be matched back on Apply; with duplicate names the
                    // later control overwrites the earlier entry.
                    if (string.IsNullOrEmpty(f.Name)) continue;

                    switch (f)
                    {
                        case TextBox textBox:
                            values[f.Name] = ProjUnits.ReadBoundValue(textBox);
                            break;
                        case CheckBox checkBox:
                            values[f.Name] = checkBox.IsChecked;
                            break;
                        case RadioButton radio:
                            values[f.Name] = radio.IsChecked;
                            break;
                        case ComboBox combo:
                            object selected = combo.SelectedValue;
                            // Only simple values are kept
                            if (selected != null && !(selected is string) && !selected.GetType().IsValueType)
                                selected = null;
                            // Stored as a pair, e.g. SelectedValue "B" at index 1 becomes { "B", 1
                            // }; a value dropped to null still keeps its index.
                            values[f.Name] = new object[] { selected, combo.SelectedIndex };
                            break;
                    }
                }
                // Each capture replaces the whole snapshot for the type, so controls no longer
                // present drop out.
                _store[w.GetType().FullName] = values;
            }
            catch { }
        }

        public static void Apply(Window w)
        {
            if (w == null) return;
            if (!_store.TryGetValue(w.GetType().FullName, out var values) || values == null) return;
            try
            {
                foreach (FrameworkElement f in EnumerateLogicalElements(w))
                {
                    if (string.IsNullOrEmpty(f.Name) || !values.TryGetValue(f.Name, out var value)) continue;
                    // The per-control try lets one failing control leave the rest to be restored.
                    try
                    {
                        switch (f)
                        {
                            case TextBox textBox:
                                ProjUnits.WriteBoundValue(textBox, value);
                                break;
                            case CheckBox checkBox:
                                // A stored value that is not a bool? becomes null here.
                                checkBox.IsChecked = value as bool?;
                                break;
                            case RadioButton radio:
                                radio.IsChecked = value as bool?;
                                break;
                            case ComboBox combo:
                                if (value is object[] saved)
                                {
                                    object selected = saved.Length != 0 ? saved[0] : null;
                                    // Example: { null, 3 } with five items selects index 3; { "X",
                                    // 1 } where no item matches "X" leaves SelectedValue null and
                                    // falls back to index 1; an out-of-range index leaves the
                                    // combo as it is.
                                    int index = saved.Length > 1 && saved[1] is int i ? i : -1;
                                    if (selected != null)
                                    {
                                        combo.SelectedValue = selected;
                                        if (combo.SelectedValue == null && index >= 0 && index < combo.Items.Count)
                                            combo.SelectedIndex = index;
                                    }
                                    else if (index >= 0 && index < combo.Items.Count)
                                    {
                                        combo.SelectedIndex = index;
                                    }
                                }
                                break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Depth-first pre-order walk over logical children. Non-DependencyObject children such as
        /// plain strings are skipped. Other DependencyObjects that are not FrameworkElements are
        /// not yielded, but their children are still searched.
        /// </summary>
        private static IEnumerable<FrameworkElement> EnumerateLogicalElements(DependencyObject root)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                var node = child as DependencyObject;
                if (node == null) continue;

                if (child is FrameworkElement element)
                    yield return element;

                foreach (var inner in EnumerateLogicalElements(node))
                    yield return inner;
            }
        }
    }
}
