/*
 * Manages the phase context, design-option checks and status texts of the schedule window, and
 * adds helpers for parsing cell numbers and formatting parameter values. ReloadPhaseOptions fills
 * the phase and filter combo boxes from the document. A user change sets isCancelled until
 * OnApplyPhaseContextClick succeeds. RebuildPhaseGate and InitializeFromView clear the per-run
 * counters and set phaseGate. During a run, the gate checks and FilterByPhase add excluded
 * elements to filteredOutCount, GetRemappedGate caches one gate per document title, and
 * skippedNames and closedWorksetCounts collect notes that BuildStatusSummary turns into a status
 * suffix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using QUANOVIO.IssueRecord.Utils;
using QUANOVIO.Master;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus;

public partial class SchedulePlusWindow : Window
{
    #region WIN32 UTIL

    #endregion

    // A value such as "161.9 mm" or "203.49 m²" is a number + unit. To compare by value, pull the
    // leading number (trailing unit dropped) and parse it. Returns false when it starts with no
    // number.
    private static bool TryParseLeadingNumber(string value, out double num)
    {
        // num stays 0 on every false return, so callers can read it without checking. Example:
        // "1.234,5 m" scans to "1.234,5"; the comma is last and occurs once, so dots are dropped
        // and the comma becomes a dot, giving 1234.5.
        num = 0;
        if (string.IsNullOrEmpty(value)) return false;
        int i = 0;
        // Only digits, separators and signs are taken, so the scan stops at the first space or
        // letter; "161.9 mm" yields "161.9".
        while (i < value.Length && (char.IsDigit(value[i]) || value[i] == '.' ||
                                    value[i] == ',' || value[i] == '-' || value[i] == '+')) i++;
        // A value that starts with a letter or space, such as "mm 5", fails here.
        if (i == 0) return false;
        string token = value.Substring(0, i).Replace(@" ", string.Empty);
        // The last separator, when it occurs once, is the decimal one; every other separator is digit
        // grouping, in groups of three. Other shapes, such as "1.2.3", stay as they are and fail below.
        if (Regex.IsMatch(token, @"^[+-]?(\d*|\d{1,3}([.,]\d{3})+)([.,]\d*)?$"))
        {
            int lastDot = token.LastIndexOf('.'), lastComma = token.LastIndexOf(',');
            // "1,234,567" has three commas, so neither single-separator branch applies and all
            // separators are removed, giving 1234567; "203.49" keeps its dot because commas are
            // the only thing removed.
            if (lastComma > lastDot && token.IndexOf(',') == lastComma) token = token.Replace(".", string.Empty).Replace(',', '.');
            else if (lastDot > lastComma && token.IndexOf('.') == lastDot) token = token.Replace(",", string.Empty);
            else token = token.Replace(",", string.Empty).Replace(".", string.Empty);
        }
        // NumberStyles.Float with the invariant culture accepts a sign, a dot decimal point and an
        // exponent but no grouping separators, so the normalisation above must already have
        // removed them.
        System.Globalization.NumberStyles fl = System.Globalization.NumberStyles.Float;
        return double.TryParse(token, fl, System.Globalization.CultureInfo.InvariantCulture, out num);
    }

    /// <summary>
    /// Counts cells whose current text differs, by ValuesEqual, from the expected text stored for
    /// that row in fixups. Rows with no fixups entry are skipped. Keys starting with "__" are never
    /// compared, so they do not count as cells. Example: a row expecting three columns where one
    /// differs adds 1.
    /// </summary>
    private static int CountInvalidCells(DataTable sync, Dictionary<DataRow, Dictionary<string, string>> fixups)
    {
        int count = 0;
        foreach (DataRow row in sync.Rows)
        {
            Dictionary<string, string> expected;
            if (!fixups.TryGetValue(row, out expected)) continue;
            foreach (KeyValuePair<string, string> col in expected)
            {
                if (col.Key.StartsWith(@"__")) continue;
                // A DBNull or null cell becomes an empty string, so an expected "" matches an
                // empty cell.
                string actual = row[col.Key]?.ToString() ?? string.Empty;
                if (ValuesEqual(actual, col.Value)) continue;
                count++;
            }
        }
        return count;
    }

    private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Asks before closing only while IsDirty or hasExistingMtoData is set and the bound file
        // is still open. Answering No cancels the close and skips all cleanup below.
        if ((IsDirty || hasExistingMtoData) && !DocBinding.FileClosed)
        {
            if (Msg.Show(Lang.T("Выполняется перенос. Закрыть окно ДО завершения — обработчик будет остановлен.", "A transfer is running. Close the window before it finishes — the handler will be stopped."),
                        Lang.T("Приостановить перенос?",                                           "Abort the transfer?"),
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        // Each cleanup step has its own try, so a failure in one (for example disposing an event)
        // does not stop the later steps, and the close is never blocked by cleanup.
        try { formatWindow?.Close();                                } catch { }
        try { materialFormatWindow?.Close();                        } catch { }
        try { SavePreloadForActiveDocument();                       } catch { }
        try { UnhookDocumentEvents();                               } catch { }
        try { applyToRevitEvent?.Dispose();                         } catch { }
        try { pendingEvent?.Dispose();                              } catch { }
        try { if (refreshTimer != null) { refreshTimer.Stop(); refreshTimer = null; } } catch { }

        // Bring the Revit main window back once this window has gone.
        try
        {
            var activator = new WindowActivator();
            activator.WindowHandle = uiApplication?.MainWindowHandle ?? IntPtr.Zero;
            if (activator.WindowHandle != IntPtr.Zero)
            {
                // The style is applied through the dispatcher at ApplicationIdle priority instead
                // of inline, so it runs later, once this window's closing work has been processed.
                Dispatcher.BeginInvoke(new Action(activator.ApplyWindowStyle), DispatcherPriority.ApplicationIdle);
            }
        }
        catch { }
    }

    private void ResolveActiveDesignOption(Document doc)
    {
        // All three fields are reset first, so a document without design options, or a failure
        // below, leaves the "no design options" state that makes IsElementInActiveOption accept
        // everything.
        activeDesignOptionId = null;
        primaryOptionId = null;
        hasDesignOptions = false;
        try
        {
            if (!new FilteredElementCollector(doc).OfClass(typeof(DesignOption)).Any()) return;
            hasDesignOptions = true;
            activeDesignOptionId = DesignOption.GetActiveDesignOptionId(doc);
            DesignOption active = activeDesignOptionId != null && activeDesignOptionId != ElementId.InvalidElementId
                                  ? doc.GetElement(activeDesignOptionId) as DesignOption
                                  : null;
            // primaryOptionId holds the value read from the active option, not the active option's
            // own id; IsElementInActiveOption compares primary options against it.
            if (active != null) primaryOptionId = GetPrimaryOptionId(active);
        }
        catch { hasDesignOptions = false; }
    }

    private static ElementId GetPrimaryOptionId(Element e)
    {
        try
        {
            // Reads the built-in parameter by its numeric id; null is returned when the element
            // has no such parameter or reading it throws.
            Parameter p = e.get_Parameter((BuiltInParameter)(-1133603));
            return p != null ? p.AsElementId() : null;
        }
        catch { return null; }
    }

    private bool IsElementInActiveOption(Document doc, Element element)
    {
        // Decision order: elements outside any option, in the active option, or in a primary
        // option whose read value differs from primaryOptionId are kept. Primary options matching
        // primaryOptionId and all other non-active options are excluded. Any exception keeps the
        // element.
        if (!hasDesignOptions || element == null) return true;
        try
        {
            DesignOption option = element.DesignOption;
            if (option == null) return true;
            if (activeDesignOptionId != null && option.Id == activeDesignOptionId) return true;
            if (option.IsPrimary)
            {
                if (primaryOptionId != null && primaryOptionId == GetPrimaryOptionId(option)) return false;
                return true;
            }
            return false;
        }
        catch { return true; }
    }

    private void RecordClosedWorksets(Document doc, string report)
    {
        if (doc == null || string.IsNullOrEmpty(report)) return;
        // Only the first count per report key is kept; later calls for the same report do not
        // recount closed worksets.
        if (closedWorksetCounts.ContainsKey(report)) return;
        List<string> closedWorksets = LinkDiag.ClosedWorksets(doc);
        closedWorksetCounts[report] = closedWorksets.Count;
    }

    private void ReloadPhaseOptions(Document doc)
    {
        if (PhaseComboBox == null || FilterComboBox == null || doc == null) return;
        // isLinkSelection makes OnPhaseSelectionChanged ignore the selection events raised while
        // ItemsSource and SelectedItem are replaced here. The finally block always clears it, even
        // if loading fails.
        isLinkSelection = true;
        try
        {
            // The first entry of each list has Id -1, the value used everywhere here for "no
            // phase" or "no filter".
            List<PhaseOption> phases = new List<PhaseOption> { new PhaseOption { Name = Lang.T("Без привязки", "Without binding"), Id = -1 } };
            foreach (Phase p in PhaseGate.GetPhases(doc)) phases.Add(new PhaseOption { Name = PhaseGate.SafeName(p), Id = ElementIdHelper.GetValue(p.Id) });
            List<PhaseOption> filters = new List<PhaseOption> { new PhaseOption { Name = Lang.T("Без фильтра", "No filter"), Id = -1 } };
            foreach (PhaseFilter f in PhaseGate.GetPhaseFilters(doc)) filters.Add(new PhaseOption { Name = PhaseGate.SafeName(f), Id = ElementIdHelper.GetValue(f.Id) });
            PhaseComboBox.ItemsSource = phases;
            FilterComboBox.ItemsSource = filters;
            // The previous choice is restored by id; if that phase or filter no longer exists, the
            // first (-1) entry is selected. Writing the ids back below turns such a stale id into
            // -1.
            PhaseComboBox.SelectedItem = phases.FirstOrDefault(o => o.Id == LastUpdateTicks) ?? phases[0];
            FilterComboBox.SelectedItem = filters.FirstOrDefault(o => o.Id == LastCheckTicks) ?? filters[0];
            LastUpdateTicks = ((PhaseOption)PhaseComboBox.SelectedItem).Id;
            LastCheckTicks = ((PhaseOption)FilterComboBox.SelectedItem).Id;
        }
        catch { }
        finally { isLinkSelection = false; }
        // Runs after the finally block, so the status text is refreshed even when loading the
        // options failed.
        UpdatePhaseStatusText();
    }

    private void OnPhaseSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (isLinkSelection) return;
        PhaseOption p = (PhaseComboBox as Selector)?.SelectedItem as PhaseOption;
        PhaseOption f = (FilterComboBox as Selector)?.SelectedItem as PhaseOption;
        // A missing selection is treated as -1, matching the "Without binding" and "No filter"
        // entries.
        long pid = p != null ? p.Id : -1, fid = f != null ? f.Id : -1;
        // Re-selecting the same pair does not mark the context as changed.
        if (pid == LastUpdateTicks && fid == LastCheckTicks) return;
        LastUpdateTicks = pid;
        LastCheckTicks = fid;
        // Marks the choice as not yet applied, so the status prompts for Apply until
        // OnApplyPhaseContextClick succeeds.
        isCancelled = true;
        UpdatePhaseStatusText();
    }

    private void OnApplyPhaseContextClick(object sender, RoutedEventArgs e)
    {
        // Without pendingAction, the phase choice cannot be applied and isCancelled stays as it
        // was.
        if (pendingAction == null) { SetMessage(Lang.T("Обработчик недоступен.", "Handler unavailable.")); return; }
        try
        {
            // isCancelled is cleared only when ApplyMaterialFormats returns true; a false result
            // or an exception keeps the "choice changed" prompt.
            if (ApplyMaterialFormats()) isCancelled = false;
        }
        catch (Exception ex)
        {
            ShowError(Lang.T("Не удалось применить контекст фаз.", "Could not apply the phase context."), ex);
        }
        UpdatePhaseStatusText();
    }

    private void UpdatePhaseStatusText()
    {
        if (SeventhLabelText == null) return;
        // Three states are shown: an unapplied change (accent colour), an inactive gate (no
        // context or phase not applied), and an active gate with the number of excluded elements.
        if (isCancelled)
        {
            SeventhLabelText.Foreground = accentBrush;
            SeventhLabelText.Text = Lang.T("Выбор изменён — нажмите «Применить контекст фаз»", "Choice changed — click “Apply phase context”");
            return;
        }
        SeventhLabelText.Foreground = enabledBrush;
        if (!phaseGate.Active)
        {
            // An inactive gate with a negative LastUpdateTicks means no phase was chosen, so no
            // context is needed; a non-negative value means a phase was chosen but the gate is
            // still off.
            SeventhLabelText.Text = LastUpdateTicks < 0
                                  ? Lang.T("контекст не требуется", "no context required")
                                  : Lang.T("Фаза не применена", "Phase not applied");
            return;
        }
        SeventhLabelText.Text = filteredOutCount > 0
            ? Lang.T("Фаза " + phaseGate.Label + " применена — −" + filteredOutCount + " исключено", "Phase " + phaseGate.Label + " applied — −" + filteredOutCount + " excluded")
            : Lang.T("Фаза " + phaseGate.Label + " применена", "Phase " + phaseGate.Label + " applied");
    }

    private void RebuildPhaseGate(Document doc)
    {
        // Counters and caches from the previous run are cleared, so remapped gates, skipped names
        // and closed-workset notes are rebuilt against the new gate.
        filteredOutCount = 0;
        gatesByTitle.Clear();
        skippedNames.Clear();
        closedWorksetCounts.Clear();
        // A negative LastUpdateTicks gives PhaseGate.Off; a negative LastCheckTicks builds the
        // gate with InvalidElementId as its filter.
        phaseGate = LastUpdateTicks >= 0
                    ? PhaseGate.Build(doc, ElementIdHelper.Create(LastUpdateTicks), LastCheckTicks >= 0 ? ElementIdHelper.Create(LastCheckTicks) : ElementId.InvalidElementId)
                    : PhaseGate.Off;
    }

    private void InitializeFromView(Document doc, View view)
    {
        filteredOutCount = 0;
        gatesByTitle.Clear();
        skippedNames.Clear();
        closedWorksetCounts.Clear();
        phaseGate = PhaseGate.FromView(doc, view);
        // The combo box ids are taken from the view's gate, so ReloadPhaseOptions below selects
        // the view's phase and filter; isCancelled is cleared because the selection now matches
        // the gate.
        LastUpdateTicks = phaseGate.Active ? ElementIdHelper.GetValue(phaseGate.PhaseId) : -1;
        LastCheckTicks = phaseGate.Active && phaseGate.PhaseFilterId != null && phaseGate.PhaseFilterId != ElementId.InvalidElementId
                         ? ElementIdHelper.GetValue(phaseGate.PhaseFilterId)
                         : -1;
        isCancelled = false;
        ReloadPhaseOptions(doc);
    }

    private bool PassesPhaseGate(Element e)
    {
        // PassesPhaseGate and PassesGate share filteredOutCount, so it totals exclusions across
        // the host gate and every remapped gate.
        if (!phaseGate.Active) return true;
        if (phaseGate.Pass(e)) return true;
        filteredOutCount++;
        return false;
    }

    private PhaseGate GetRemappedGate(Document doc)
    {
        // An inactive main gate returns Off without caching it. Each other document gets one
        // remapped gate, keyed by title, so documents sharing a title share a cache entry. A null
        // title is keyed as "".
        if (!phaseGate.Active || doc == null) return PhaseGate.Off;
        string key = doc.Title ?? string.Empty;
        if (!gatesByTitle.TryGetValue(key, out PhaseGate g))
        {
            g = phaseGate.RemapTo(doc);
            gatesByTitle[key] = g;
        }
        return g;
    }

    private bool PassesGate(PhaseGate g, Element e)
    {
        // A null gate lets every element through, in the same way as an inactive one.
        if (g == null || !g.Active) return true;
        if (g.Pass(e)) return true;
        filteredOutCount++;
        return false;
    }

    private IList<Element> FilterByPhase(PhaseGate g, IList<Element> list, string key)
    {
        // Only the elements the gate passes are kept. If none pass, the original list is returned
        // unfiltered, key is added to skippedNames and filteredOutCount is not increased. Example:
        // 10 elements with 7 passing adds 3 to the count; 0 passing keeps all 10 and records key.
        if (g == null || !g.Active || list == null || list.Count == 0) return list;
        List<Element> kept = new List<Element>(list.Count);
        foreach (Element el in list) if (g.Pass(el)) kept.Add(el);
        if (kept.Count > 0)
        {
            filteredOutCount += list.Count - kept.Count;
            return kept;
        }
        if (!string.IsNullOrEmpty(key)) skippedNames.Add(key);
        return list;
    }

    private void UpdatePhaseBadge()
    {
        if (PhaseBadge == null || PhaseBadgeText == null) return;
        // The status text is refreshed only when the gate is active; the inactive branch only
        // hides the badge.
        if (!phaseGate.Active)
        {
            PhaseBadge.Visibility = Visibility.Collapsed;
            return;
        }
        PhaseBadgeText.Text = "Phase: " + phaseGate.Label;
        PhaseBadge.Visibility = Visibility.Visible;
        UpdatePhaseStatusText();
    }

    private int CountActiveGates()
    {
        // Counts only the cached remapped gates that are active; documents where remapping gave an
        // inactive gate are not counted.
        return gatesByTitle.Values.Count(g => g.Active);
    }

    private string GetSelectedPhaseLabel()
    {
        PhaseOption p = (PhaseComboBox as Selector)?.SelectedItem as PhaseOption;
        // Built from the combo box selections, not from phaseGate, so it reflects a choice even
        // before it has been applied.
        if (p == null || p.Id < 0) return "All phases";
        PhaseOption f = (FilterComboBox as Selector)?.SelectedItem as PhaseOption;
        return (f == null || f.Id < 0) ? p.Name : p.Name + " / " + f.Name;
    }

    private string DescribeClosedWorksets()
    {
        // Only reports with at least one closed workset are named. At most three names are shown,
        // with an ellipsis when there are more.
        List<string> bad = closedWorksetCounts.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
        if (bad.Count == 0) return string.Empty;
        string shown = string.Join(", ", bad.Take(3));
        if (bad.Count > 3) shown += "…";
        return Lang.T("; " + shown + " — рабочий набор закрыт, открыть и перевыполнить",
                      "; " + shown + " — workset closed, open and re-run");
    }

    private string BuildStatusSummary()
    {
        // Every part begins with "; " or follows the prefix added below, so the result is meant to
        // be appended to an existing message; it is empty when the gate is off and no workset is
        // closed.
        if (!phaseGate.Active) return DescribeClosedWorksets();
        StringBuilder sb = new StringBuilder();
        sb.Append(Lang.T("; фаза " + phaseGate.Label + " не задана на: ", "; phase " + phaseGate.Label + " not set on: "));
        if (filteredOutCount > 0) sb.Append(Lang.T("хосте — " + filteredOutCount + " узлов", "host — " + filteredOutCount + " nodes"));
        int origins = CountActiveGates();
        if (origins > 0) sb.Append(Lang.T("; другие связи — " + origins + " ", "; other links — " + origins));
        sb.Append(DescribeClosedWorksets());
        if (skippedNames.Count > 0)
        {
            string kept = string.Join(", ", skippedNames.Take(3));
            if (skippedNames.Count > 3) kept += "…";
            sb.Append(Lang.T("; " + kept + " — записано без фильтра", "; " + kept + " — written without a filter"));
        }
        return sb.ToString();
    }

    private static BuiltInCategory? FindBuiltInCategory(Document doc, string name)
    {
        try
        {
            // Matches the category by its display Name and casts its id value to BuiltInCategory.
            // null is returned when no category matches or reading fails.
            var c = doc.Settings.Categories.Cast<Category>().FirstOrDefault(x => x.Name == name);
            return c != null ? (BuiltInCategory?)(int)c.Id.Value : null;
        }
        catch { return null; }
    }

    private static long ToLong(ElementId id) { return id.Value; }

    // Every level in the model, lowest first, de-duplicated by name.
    private static List<string> GetLevelNames(Document doc)
    {
        if (doc == null) return new List<string>();
        try
        {
            // Distinct keeps the first occurrence of each name, so the lowest-elevation level wins
            // when names repeat and the elevation order is kept.
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                   .Cast<Level>()
                   .OrderBy(l => l.Elevation)
                   .Select(l => l.Name)
                   .Where(n => !string.IsNullOrEmpty(n))
                   .Distinct()
                   .ToList();
        }
        catch { return new List<string>(); }
    }

    // A parameter whose element reference is a Level, or one of the level-bound built-in
    // parameters, is Primary; any other element reference or parameter is Secondary.
    private static ColumnEditMode ClassifyParameter(Parameter p, Document doc)
    {
        try
        {
            // An element reference wins over the built-in parameter check, so a reference to a
            // non-Level element is Secondary even for the built-in parameters listed below. Any
            // exception here falls through to that check.
            ElementId refId = p.AsElementId();
            if (refId != null && refId != ElementId.InvalidElementId)
            {
                return doc?.GetElement(refId) is Level ? ColumnEditMode.Primary : ColumnEditMode.Secondary;
            }
        }
        catch { }

        BuiltInParameter bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
        long b = (long)bip;
        // Only these four built-in parameter values count as Primary when the parameter holds no
        // element reference.
        if (b == -1001383L || b == -1002062L || b == -1001352L || b == -1001350L) return ColumnEditMode.Primary;
        return ColumnEditMode.Secondary;
    }

    internal static string FormatParameterValue(Parameter p, Document doc = null, FormatOptions format = null)
    {
        // doc is used only for element references and format only for integers and doubles. An
        // unset reference or an unknown storage type gives an empty string.
        switch (p.StorageType)
        {
            case StorageType.String:  return p.AsString() ?? string.Empty;
            case StorageType.Integer:
            {
                // The raw integer is only the fallback when no value string exists
                string vs = GetValueString(p, format); return vs ?? p.AsInteger().ToString();
            }
            case StorageType.Double:
            {
                // The unit-less invariant number is the fallback when no value string exists
                string vs = GetValueString(p, format); return vs ?? p.AsDouble().ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            case StorageType.ElementId:
            {
                ElementId id = p.AsElementId();
                if (id == null || id == ElementId.InvalidElementId) return string.Empty;
                // Value string first, then the referenced element's name, then the raw id
                string vs = p.AsValueString(); if (!string.IsNullOrEmpty(vs)) return vs;
                if (doc != null) { try { Element el2 = doc.GetElement(id); if (el2 != null && !string.IsNullOrWhiteSpace(el2.Name)) return el2.Name; } catch { } }
                return id.Value.ToString();
            }
            default:                  return string.Empty;
        }
    }

    // Formatted value via the supplied options when given, otherwise the document-unit value string.
    private static string GetValueString(Parameter p, FormatOptions format)
    {
        // A blank formatted result falls through to the document-unit string, and a null result
        // lets FormatParameterValue use its raw fallback.
        if (format != null)
        {
            try { string vs = p.AsValueString(format); if (!string.IsNullOrWhiteSpace(vs)) return vs; }
            catch { }
        }
        try { return p.AsValueString(); } catch { return null; }
    }

    void SetMessage(string rawProgress)
    {
        // A null message shows the generic "executing" text.
        string p = rawProgress ?? Lang.T("Выполняется", "Executing");

        bool multiline = p.IndexOf('\n') >= 0;
        // Only multi-line messages are reshaped: each run of two or more whitespace characters
        // that is not at the start and not right after a line break becomes a line break. The full
        // original text goes into the tooltip. Example: "Step 1  done\nNext" shows "Step 1", then
        // "done", then "Next" on separate lines.
        EmptyStateTextThree.Text = multiline
            ? Regex.Replace(p, @"(?<!^)(?<![\r\n])\s{2,}", Environment.NewLine).Trim()
            : p;
        EmptyStateTextThree.ToolTip = multiline ? p : null;
    }

    void ShowFilteredCount(int count)
    {
        CountBadgeText.Text = Lang.T(count + "%", count + "%");
        CountBadge.Visibility = Visibility.Visible;
    }

    private void SetModeBadge(bool accurate)
    {
        // Each call creates a new brush, one colour for accurate mode and another for fast mode;
        // the text is always white on either.
        ModeBadge.Background = accurate
                               ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0x69, 0x5C))
                               : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x15, 0x65, 0xC0));
        ModeBadgeText.Text = accurate
                             ? Lang.T("Режим точного выполнения", "Accurate run mode")
                             : Lang.T("Быстрый режим", "Fast-run mode");
        ModeBadgeText.Foreground = Brushes.White;
        ModeBadge.Visibility = Visibility.Visible;
    }

    private void UpdateUnsavedMarker()
    {
        // Uses the same IsDirty or hasExistingMtoData condition that makes OnWindowClosing ask
        // before closing.
        NoticeTextThree.Visibility = (IsDirty || hasExistingMtoData) ? Visibility.Visible : Visibility.Collapsed;
    }
}
