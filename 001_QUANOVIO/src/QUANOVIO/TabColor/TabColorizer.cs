/*
 * Tints the document tabs of the Revit main window, one palette colour per open document. Revit
 * events only set a pending flag. The next Idling tick captures the non-linked documents and the
 * active one on Revit's thread, then queues Apply on the WPF dispatcher at ApplicationIdle
 * priority. Apply walks the visual tree for tab controls and decides which document each tab
 * belongs to, in order: the active flag, the tab's previous binding, then text matching. It sets a
 * translucent background on each tab it can place. Original local values are saved on the first
 * tint, and RestoreAll puts them back when the feature is switched off or reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Microsoft.Win32;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Utils;
using System.IO;

namespace QUANOVIO.TabColor
{
    /// <summary>
    /// Tints each Revit document tab a distinct colour, keyed on the document path.
    /// The tab controls are not part of Revit's addin API; they are found by walking the visual tree.
    /// </summary>
    public static class TabColorizer
{
    /// <summary>
    /// Eight colours; ColorIndex hands out a slot per document key.
    /// </summary>
    static readonly Color[] Palette =
    {
        Color.FromRgb(0x3B, 0x82, 0xF6), // blue
        Color.FromRgb(0xF5, 0x9E, 0x0B), // amber
        Color.FromRgb(0x10, 0xB9, 0x81), // emerald
        Color.FromRgb(0xEF, 0x44, 0x44), // red
        Color.FromRgb(0x8B, 0x5C, 0xF6), // violet
        Color.FromRgb(0x06, 0xB6, 0xD4), // cyan
        Color.FromRgb(0xEC, 0x48, 0x99), // pink
        Color.FromRgb(0x84, 0xCC, 0x16), // lime
    };

    /// <summary>
    /// Holds each control's local property values from before its first tint. The weak table lets
    /// closed tabs be collected.
    /// </summary>
    static readonly ConditionalWeakTable<Control, SavedBrushes> _saved = new();
    /// <summary>
    /// Weak references to every tinted control so RestoreAll can find them without keeping closed
    /// tabs alive.
    /// </summary>
    static readonly List<WeakReference<Control>> _tinted = new();
    /// <summary>
    /// Document key to palette slot, case-insensitive. Apply prunes keys of closed documents so
    /// their slots can be reused.
    /// </summary>
    static readonly Dictionary<string, int> _colorMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Key of the document a tab was last bound to through the active flag. It is used for tabs
    /// that are no longer active.
    /// </summary>
    static readonly ConditionalWeakTable<Control, string[]> _boundPath = new();
    const string RegPath = "Software\\QUANOVIO";
    const string RegValue = "TabColor";

    /// <summary>
    /// Set by Schedule and cleared by OnIdling, so several events before one idle tick cause a
    /// single recolour.
    /// </summary>
    static bool _pending;
    /// <summary>
    /// True from queueing an Apply until its callback starts, so no second Apply is queued
    /// meanwhile.
    /// </summary>
    static bool _running;

    public static bool Enabled
    {
        get
        {
            try
            {
                using var rk = Registry.CurrentUser.OpenSubKey(RegPath);
                var v = rk?.GetValue(RegValue);
                // Same rule as the danger guard: missing or non-integer values mean on, and an
                // integer means on only when it is 1. The value is re-read on every call.
                return v is not int i || i == 1;
            }
            catch { return true; }
        }
    }

    public static void SetEnabled(bool on)
    {
        try
        {
            using var rk = Registry.CurrentUser.CreateSubKey(RegPath);
            rk?.SetValue(RegValue, on ? 1 : 0);
        }
        catch { }

        // Turning on waits for the next idle tick, while turning off restores the tabs at once.
        if (on) Schedule();
        else RestoreAll();
    }

    public static void Reset()
    {
        try
        {
            using var rk = Registry.CurrentUser.OpenSubKey(RegPath, true);
            rk?.DeleteValue(RegValue, false);
        }
        catch { }
        // The deleted value reads as enabled again, but nothing is scheduled here; tinting resumes
        // on the next view, open or close event.
        RestoreAll();
    }

    public static void Install(UIControlledApplication app)
    {
        try
        {
            app.ViewActivated += (s, e) => Schedule();
            app.ControlledApplication.DocumentOpened += (s, e) => Schedule();
            app.ControlledApplication.DocumentClosed += (s, e) => Schedule();
            app.Idling += OnIdling;
        }
        catch { }
    }

    /// <summary>Requests a recolour on the next idle tick, after Revit has rebuilt its tab control.</summary>
    public static void Schedule() => _pending = true;

    static void OnIdling(object sender, IdlingEventArgs e)
    {
        // The pending flag is cleared even when disabled, so requests made while off are dropped.
        if (!_pending || _running) return;
        _pending = false;
        if (!Enabled) return;

        // Capture on the Revit main thread, where the document collection is consistent.
        if (sender is not UIApplication uiApp) return;
        var docs = new List<DocumentTab>();
        try
        {
            foreach (Autodesk.Revit.DB.Document doc in uiApp.Application.Documents)
            {
                if (doc.IsLinked) continue;
                docs.Add(new DocumentTab
                {
                    Key = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName,
                    DisplayTitle = doc.Title ?? Resources.Strings.Empty(),
                });
            }
        }
        catch { return; }
        if (docs.Count == 0) return;
        string active = null;
        try
        {
            var d = uiApp.ActiveUIDocument?.Document;
            if (d != null) active = string.IsNullOrEmpty(d.PathName) ? d.Title : d.PathName;
        }
        catch { }

        // The flag is cleared at the start of the callback, so an exception in Apply cannot leave
        // it stuck.
        _running = true;
        try
        {
            // ApplicationIdle priority runs after pending layout and rendering, when Revit's tab
            // controls exist.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                new Action(delegate
                {
                    _running = false;
                    try { Apply(docs, active); }
                    catch { }
                }));
        }
        catch { _running = false; }
    }

    static void Apply(List<DocumentTab> docs, string active)
    {
        if (!Enabled) return;

        // Example: with A, B and C mapped to slots 0, 1 and 2, closing A frees slot 0 for the next
        // new document.
        var known = new HashSet<string>(docs.Select(d => d.Key), StringComparer.OrdinalIgnoreCase);
        foreach (var stale in _colorMap.Keys.Where(k => !known.Contains(k)).ToList())
            _colorMap.Remove(stale);

        foreach (var ctl in FindCandidateControls())
        {
            // The active tab is bound to the active document; the others keep their last binding.
            DocumentTab doc = null;
            // Falls back to the control's DataContext, then to a placeholder object so the lookup
            // below has something to inspect.
            object ctx = Val(ctl, Resources.Strings.DataContext()) ?? ctl.DataContext ?? new object();
            if (Val(ctx, Resources.Strings.IsActiveProperty()) is bool isActive && isActive && active != null)
            {
                doc = docs.FirstOrDefault(d => string.Equals(d.Key, active, StringComparison.OrdinalIgnoreCase));
                // ConditionalWeakTable.Add throws on an existing key, so the old binding is
                // removed first.
                if (doc != null) { _boundPath.Remove(ctl); _boundPath.Add(ctl, new[] { doc.Key }); }
            }
            // A binding to a document that has since closed finds nothing here and falls through
            // to text matching.
            if (doc == null && _boundPath.TryGetValue(ctl, out var bound))
                doc = docs.FirstOrDefault(d => string.Equals(d.Key, bound[0], StringComparison.OrdinalIgnoreCase));
            if (doc == null) doc = Match(ctl, docs);
            if (doc != null)
                ApplyTint(ctl, Palette[ColorIndex(doc.Key)]);
        }
    }

    /// <summary>
    /// Picks the lowest free slot. Example: with slots 0 to 7 all used, FirstOrDefault yields 0,
    /// which is taken, so a map of 8 entries gives 8 % 8 = 0 and a map of 9 gives 1.
    /// </summary>
    static int ColorIndex(string path)
    {
        if (_colorMap.TryGetValue(path, out int idx)) return idx % Palette.Length;
        var used = new HashSet<int>(_colorMap.Values);
        idx = Enumerable.Range(0, Palette.Length).FirstOrDefault(c => !used.Contains(c));
        if (used.Contains(idx)) idx = _colorMap.Count % Palette.Length;
        _colorMap[path] = idx;
        return idx % Palette.Length;
    }

    static IEnumerable<Control> FindCandidateControls()
    {
        var roots = new List<DependencyObject>();
        try
        {
            using var proc = System.Diagnostics.Process.GetCurrentProcess();
            // Roots are the process main window's visual plus any application window whose type
            // name contains the configured fragment.
            var win = HwndSource.FromHwnd(proc.MainWindowHandle);
            if (win?.RootVisual != null) roots.Add(win.RootVisual);
        }
        catch { }
        try
        {
            if (Application.Current != null)
                foreach (Window w in Application.Current.Windows)
                    if (w != null && !roots.Contains(w) && w.GetType().FullName.IndexOf(Resources.Strings.MainWindowTypeFragment(), StringComparison.OrdinalIgnoreCase) >= 0)
                        roots.Add(w);
        }
        catch { }

        var found = new List<Control>();
        foreach (var r in roots) Walk(r, found, 0);
        return found;
    }

    static void Walk(DependencyObject node, List<Control> found, int depth)
    {
        // Depth is capped at 80 to bound the recursion.
        if (node == null || depth > 80) return;

        // Matching is on the exact type name; the walk does not descend into a matched tab.
        if (node is Control ctl && ctl.GetType().Name == Resources.Strings.TabTypeName())
        {
            found.Add(ctl);
            return; // each tab item is a leaf of interest
        }

        int count;
        try { count = VisualTreeHelper.GetChildrenCount(node); }
        catch { return; }
        for (int i = 0; i < count; i++)
            Walk(VisualTreeHelper.GetChild(node, i), found, depth + 1);
    }

    /// <summary>
    /// Pairs a tab control with its document by the longest document title or file name
    /// found in the control's tooltip or data context.
    /// </summary>
    static DocumentTab Match(Control ctl, List<DocumentTab> docs)
    {
        // With a single document, every tab is given it without text matching.
        if (docs.Count == 1) return docs[0];

        var hints = new List<string>();
        Hint(hints, ctl.ToolTip);

        object ctx = Val(ctl, Resources.Strings.DataContext()) ?? ctl.DataContext;
        if (ctx != null)
        {
            Hint(hints, Val(ctx, Resources.Strings.Owner()));
            Hint(hints, Val(ctx, Resources.Strings.Path()));
            Hint(hints, Val(ctx, Resources.Strings.Title()));
            Hint(hints, Val(ctx, Resources.Strings.Name()));
        }

        if (hints.Count == 0) return null;

        DocumentTab best = null;
        int len = 0;
        // The longest title or file-name match wins. Example: documents "Tower" and "Tower B" with
        // hint "Tower B.rvt" both match, but "Tower B" (7 characters) beats "Tower" (5). If no
        // hint matches any document, null is returned and the tab stays untinted.
        foreach (var d in docs)
        {
            string title = d.DisplayTitle;
            string file = Path.GetFileNameWithoutExtension(title);
            foreach (var h in hints)
            {
                string which =
                    h.IndexOf(title, StringComparison.OrdinalIgnoreCase) >= 0 ? title :
                    file.Length > 0 && h.IndexOf(file, StringComparison.OrdinalIgnoreCase) >= 0 ? file : null;
                if (which != null && which.Length > len) { best = d; len = which.Length; }
            }
        }
        return best;
    }

    static void Hint(List<string> hints, object value)
    {
        // Only strings and TextBlock text count as hints; other values are ignored.
        string s = value as string ?? (value as TextBlock)?.Text;
        if (!string.IsNullOrWhiteSpace(s)) hints.Add(s);
    }

    static object Val(object o, string prop)
    {
        // Public property lookup by name; a missing property, a null target or a throwing getter
        // all give null.
        try { return o.GetType().GetProperty(prop)?.GetValue(o); }
        catch { return null; }
    }

    static void ApplyTint(Control ctl, Color col)
    {
        // Originals are saved only on the first tint, so later tints do not record the tint as the
        // original.
        if (!_saved.TryGetValue(ctl, out _))
        {
            _saved.Add(ctl, new SavedBrushes
            {
                BorderBrush = ctl.ReadLocalValue(Control.BorderBrushProperty),
                BorderThickness = ctl.ReadLocalValue(Control.BorderThicknessProperty),
                Background = ctl.ReadLocalValue(Control.BackgroundProperty),
            });
            _tinted.Add(new WeakReference<Control>(ctl));
        }

        // Alpha 0x66 is 102 of 255, about 40 % opacity. Freezing makes the brush read-only.
        var fill = new SolidColorBrush(Color.FromArgb(0x66, col.R, col.G, col.B));
        fill.Freeze();
        ctl.Background = fill;
    }

    static void RestoreAll()
    {
        foreach (var wr in _tinted)
        {
            // Controls that have already been collected are skipped.
            if (wr.TryGetTarget(out var ctl) && _saved.TryGetValue(ctl, out var s))
            {
                try
                {
                    Restore(ctl, Control.BorderBrushProperty, s.BorderBrush);
                    Restore(ctl, Control.BorderThicknessProperty, s.BorderThickness);
                    Restore(ctl, Control.BackgroundProperty, s.Background);
                    _saved.Remove(ctl);
                }
                catch { }
            }
        }
        _tinted.Clear();
    }

    static void Restore(DependencyObject ctl, DependencyProperty prop, object original)
    {
        // UnsetValue means there was no local value, so clearing lets styles and bindings take
        // effect again instead of fixing a value.
        if (original == DependencyProperty.UnsetValue)
            ctl.ClearValue(prop);
        else
            ctl.SetValue(prop, original);
    }

    sealed class SavedBrushes
    {
        public object BorderBrush;
        public object BorderThickness;
        public object Background;
    }

    /// <summary>
    /// Key is the path or title used for colours and bindings; DisplayTitle is matched against tab
    /// text.
    /// </summary>
    sealed class DocumentTab
    {
        public string Key;
        public string DisplayTitle;
    }
}
}
