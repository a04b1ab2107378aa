/*
 * Runs view operations for a WPF window inside Revit's external-event callback: listing views,
 * duplicating them, renaming them (one view, find/replace, or by linked CAD file name), copying
 * view settings from a source view, and batch-editing parameters of new duplicates. Callers set
 * the public properties and Action. Execute branches on Action, runs each write in its own
 * transaction committed through TxCheck.CommitOrThrow, and for most actions reloads the list
 * through RefreshViews, which hands ViewItem objects to the window. Results go back as bilingual
 * summaries through ShowApiFeedback. Per-request state in fields is reset when every Execute ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.CopyView
{
    /// <summary>
    /// Holds one request at a time. Only Action, the edit flag, the duplicate list and the summary
    /// are reset after a run; the other inputs keep their values into the next request unless a
    /// caller overwrites them.
    /// </summary>
    public class RevitApiHandler : IExternalEventHandler
    {
        private List<ElementId> viewIdsToProcess = new List<ElementId>();
        private ViewDuplicateOption duplicateOption;
        private string newName = string.Empty;
        private string findText = string.Empty;
        private string replaceText = string.Empty;
        private ElementId sourceViewId = ElementId.InvalidElementId;
        private StyleCopyOptions copyOptions = new StyleCopyOptions();

        /// <summary>
        /// Filled by CopyViews with the ids returned by Duplicate, read by BatchEditParameters in
        /// the same Execute call, and cleared in Execute's finally block.
        /// </summary>
        private List<ElementId> duplicatedViewIds = new List<ElementId>();
        private bool editParametersAfterCopy = false;

        /// <summary>
        /// Copy summary kept so the parameter-edit step can put it in front of its own message; it
        /// stays null outside a CopyViews run.
        /// </summary>
        private string _lastViewCopierSummary;

        /// <summary>
        /// Selects the branch in Execute; set back to None after every call, including the early
        /// return when no document is open.
        /// </summary>
        public ApiAction Action { get; set; }

        public List<ElementId> ViewIdsToProcess
        {
            get { return viewIdsToProcess; }
            set { viewIdsToProcess = value; }
        }

        public ViewDuplicateOption DuplicateOption
        {
            get { return duplicateOption; }
            set { duplicateOption = value; }
        }

        public string NewName
        {
            get { return newName; }
            set { newName = value; }
        }

        public string FindText
        {
            get { return findText; }
            set { findText = value; }
        }

        public string ReplaceText
        {
            get { return replaceText; }
            set { replaceText = value; }
        }

        public ElementId SourceViewId
        {
            get { return sourceViewId; }
            set { sourceViewId = value; }
        }

        public StyleCopyOptions CopyOptions
        {
            get { return copyOptions; }
            set { copyOptions = value; }
        }

        public bool EditParametersAfterCopy
        {
            get { return editParametersAfterCopy; }
            set { editParametersAfterCopy = value; }
        }

        /// <summary>
        /// When null, view loading and every feedback message are skipped, and BatchEditParameters
        /// never opens its dialog, so no edits are applied.
        /// </summary>
        public ViewCopierWindow WindowInstance { get; set; }

        public void Execute(UIApplication app)
        {
            UIDocument uidoc = app.ActiveUIDocument;
            // No active document means nothing to act on; only Action is reset here, because the
            // finally block below is not reached.
            if (uidoc == null)
            {
                Action = ApiAction.None;
                return;
            }

            Document doc = uidoc.Document;

            try
            {
                // CopyViewStyle is the only write branch with no RefreshViews call afterwards, and
                // RefreshViews is itself listed as an action.
                switch (Action)
                {
                    case ApiAction.RefreshViews:
                        RefreshViews(doc);
                        break;

                    case ApiAction.CopyViews:
                        CopyViews(doc);
                        // The edit step runs only when at least one duplicate succeeded. It runs
                        // before the list reloads, so the new views appear with their edited
                        // values.
                        if (EditParametersAfterCopy && duplicatedViewIds.Any())
                        {
                            BatchEditParameters(doc, duplicatedViewIds);
                        }
                        RefreshViews(doc);
                        break;
                    case ApiAction.RenameView:
                        RenameSingleView(doc);
                        RefreshViews(doc);
                        break;

                    case ApiAction.BatchRenameViews:
                        BatchRenameViews(doc);
                        RefreshViews(doc);
                        break;

                    case ApiAction.CopyViewStyle:
                        CopyViewStyle(doc);
                        break;
                    case ApiAction.RenameViewByCadName:
                        RenameViewByCadName(doc);
                        RefreshViews(doc);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception that a helper does not catch ends the action here. If it came from
                // inside a using block, that transaction is disposed without being committed.
                Msg.Show(ex.Message, Lang.T("Błąd", "Error"));
            }
            finally
            {
                // Runs on success and failure alike, so a later request cannot reuse the edit
                // flag, old duplicate ids or a stale summary.
                Action = ApiAction.None;
                EditParametersAfterCopy = false;
                duplicatedViewIds.Clear();
                _lastViewCopierSummary = null;
            }
        }

        public string GetName()
        {
            return "QUANOVIO CopyView ExternalEventHandler";
        }

        private void RefreshViews(Document doc)
        {
            // Leaves out templates, schedules, sheets and legends. Views are grouped by the enum
            // name of ViewType, then ordered with a natural comparer so "Plan 2" sorts before
            // "Plan 10".
            List<ViewItem> viewItems = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate &&
                            v.ViewType != ViewType.Schedule &&
                            v.ViewType != ViewType.DrawingSheet &&
                            v.ViewType != ViewType.Legend)
                // naturalne sortowanie nazw (2 < 10; stabilne przy 10.1, 10.2, 10.10)
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name, NaturalStringComparer.Instance)
                .Select(v => new ViewItem(v))
                .ToList();

            // foldery organizacji przeglądarki widoków (dwa pierwsze poziomy)
            try
            {
                // Browser folder data is optional: any failure in this block is swallowed and the
                // list still loads, just without folder columns.
                BrowserOrganization org = BrowserOrganization.GetCurrentBrowserOrganizationForViews(doc);
                ViewItem.BrowserOrgName = org != null ? org.Name : null;
                ViewItem.BrowserError = null;
                if (org != null)
                {
                    foreach (ViewItem item in viewItems)
                    {
                        try
                        {
                            // Exactly two folder slots are always written. For a view with one
                            // folder level "A", slot 0 gets "A", slot 1 gets "" and BrowserDepth
                            // is 1.
                            var folders = org.GetFolderItems(item.Id);
                            for (int i = 0; i < 2; i++)
                                item.AllParameters[ViewItem.BrowserKey(i)] = (folders != null && i < folders.Count)
                                    ? (folders[i].Name ?? "")
                                    : "";
                            // Records the real number of folder levels even when it exceeds the
                            // two stored slots.
                            item.BrowserDepth = folders != null ? folders.Count : 0;
                        }
                        catch (Exception exItem)
                        {
                            // Only the first per-view error message is kept, so one bad view does
                            // not hide the folder data of the others.
                            if (ViewItem.BrowserError == null) ViewItem.BrowserError = exItem.Message;
                        }
                    }
                }
            }
            catch { }

            // klucz per-projekt; przy błędzie brak klucza
            try { ViewItem.DocKey = Shared.DocKey.For(doc); }
            catch { ViewItem.DocKey = null; }

            // ViewItem's static members (BrowserOrgName, BrowserError, DocKey) are set before this
            // call, so the window sees the values for this document when it loads.
            if (WindowInstance != null)
            {
                WindowInstance.LoadViews(viewItems);
            }
        }

        private void CopyViews(Document doc)
        {
            // An empty selection returns before any transaction starts, so no summary is shown and
            // the edit step is skipped.
            if (!ViewIdsToProcess.Any()) return;

            // Clearing the list first ensures only ids from this run reach BatchEditParameters.
            duplicatedViewIds.Clear();

            using (Transaction t = new Transaction(doc, "Duplicate Views"))
            {
                t.Start();
                FailureHandlingOptions tOptions = t.GetFailureHandlingOptions();
                // Rollback clears queued failure messages, so a failed commit does not leave
                // warnings pending.
                tOptions.SetClearAfterRollback(true);
                t.SetFailureHandlingOptions(tOptions);
                foreach (ElementId id in ViewIdsToProcess)
                {
                    try
                    {
                        if (doc.GetElement(id) is View v)
                        {
                            // The new view's id is stored only when Duplicate returns. A view that
                            // fails is skipped silently by the empty catch and does not count in
                            // the summary.
                            duplicatedViewIds.Add(v.Duplicate(DuplicateOption));
                            doc.Regenerate();
                        }
                    }
                    catch { }
                }
                TxCheck.CommitOrThrow(t);
            }

            // The count is the number of successful duplicates, not the number of selected ids.
            _lastViewCopierSummary = Lang.T($"Skopiowano {duplicatedViewIds.Count} widok(i/ów).",
                                            $"Copied {duplicatedViewIds.Count} view(s).");

            // When parameters will be edited, the message is held back so
            // ApplyParameterEditsToViews or BatchEditParameters can show it together with their
            // own result.
            if (EditParametersAfterCopy && duplicatedViewIds.Any())
            {
                return;
            }
            WindowInstance?.ShowApiFeedback(_lastViewCopierSummary, false);
        }

        private void RenameSingleView(Document doc)
        {
            // Works only on a single selected id with a non-empty name; anything else returns
            // without a transaction.
            if (ViewIdsToProcess.Count != 1 || string.IsNullOrEmpty(NewName)) return;

            using (Transaction t = new Transaction(doc, "Rename View"))
            {
                t.Start();
                Element e = doc.GetElement(ViewIdsToProcess.First());
                if (e != null)
                {
                    try
                    {
                        // Views get collision-safe renaming. Other elements get the name assigned
                        // directly, and a clash on those surfaces through the catch below.
                        if (e is View view)
                            RenameViewWithCollisionRetry(doc, view, NewName);
                        else
                            e.Name = NewName;
                    }
                    catch (Exception exRename) { WindowInstance?.ShowApiFeedback(Lang.T("Rename failed: " + exRename.Message, "Rename failed: " + exRename.Message), true); }
                }
                TxCheck.CommitOrThrow(t);
            }
            // The rename is already committed when the list is reloaded.
            RefreshViews(doc);
        }

        /// <summary>
        /// Zmienia nazwę widoku, pomijając nazwy zajęte przez inne widoki tego samego typu
        /// (bez rozróżniania wielkości liter). Przy kolizji lub wyjątku próbuje kolejnej
        /// nazwy z przyrostkiem „(n)”.
        /// Zwraca nadaną nazwę.
        /// </summary>
        private static string RenameViewWithCollisionRetry(Document doc, View view, string nazwaBazowa)
        {
            // Lists the names of other views of the same ViewType, compared case-insensitively. A
            // plan named "level 1" therefore blocks "Level 1" for another plan, but not for a
            // section.
            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(other => other.Id != view.Id && other.ViewType == view.ViewType)
                    .Select(other => other.Name),
                StringComparer.OrdinalIgnoreCase);
            Exception last = null;
            // Bounds the search to 999 candidates: the base name, then base(2) through base(999).
            const int maxAttempts = 1000;
            for (int n = 1; n < maxAttempts; n++)
            {
                // No space is inserted, so if "Level 1" is taken the next candidate is "Level
                // 1(2)".
                string candidate = (n == 1) ? nazwaBazowa : $"{nazwaBazowa}({n})";
                if (existingNames.Contains(candidate)) continue;
                // When the view already has this name, nothing is written and no change is
                // recorded.
                if (view.Name == candidate) return candidate;
                try
                {
                    view.Name = candidate;
                    return candidate;
                }
                catch (Exception ex)
                {
                    last = ex;
                }
            }
            // Reached only when every candidate is taken or rejected. It rethrows the last
            // rejection, or a new InvalidOperationException carrying the base name if no
            // assignment was ever attempted.
            throw last ?? new InvalidOperationException(nazwaBazowa);
        }

        private void BatchRenameViews(Document doc)
        {
            // An empty search text returns, because it would match every name and Replace rejects
            // an empty old value.
            if (!ViewIdsToProcess.Any() || string.IsNullOrEmpty(FindText)) return;

            using (Transaction t = new Transaction(doc, "Batch Rename Views"))
            {
                t.Start();
                foreach (ElementId id in ViewIdsToProcess)
                {
                    try
                    {
                        // The match is case-sensitive and ordinal, and Replace changes every
                        // occurrence. For example, find "L" with replace "Level" turns "L1-L2"
                        // into "Level1-Level2".
                        if (doc.GetElement(id) is View v && v.Name.Contains(FindText))
                        {
                            string newNameStr = v.Name.Replace(FindText, ReplaceText);
                            if (v.Name != newNameStr)
                            {
                                // Collision handling can still append (n), so the final name may
                                // differ from newNameStr. A failure on one view is swallowed and
                                // the others go on.
                                RenameViewWithCollisionRetry(doc, v, newNameStr);
                                doc.Regenerate();
                            }
                        }
                    }
                    catch { }
                }
                TxCheck.CommitOrThrow(t);
            }
        }

        // Zmiana nazw widoków wg powiązanych plików CAD.
        // Per widok: pierwszy ImportInstance na widoku -> typ CAD -> ścieżka / nazwa
        // -> nazwa pliku bez rozszerzenia -> zmiana nazwy widoku (z przyrostkiem (n) przy kolizji).
        private void RenameViewByCadName(Document doc)
        {
            // Unlike the other renames, an empty selection is reported to the user before
            // returning.
            if (!ViewIdsToProcess.Any()) { WindowInstance?.ShowApiFeedback(Lang.T("Nie wybrano widoków.", "No views selected."), false); return; }
            int renamed = 0, skipped = 0;
            List<string> errors = new List<string>();
            using (Transaction t = new Transaction(doc, "Rename views by CAD name"))
            {
                t.Start();
                foreach (ElementId id in ViewIdsToProcess)
                {
                    // Ids that no longer resolve to a View are skipped without counting as skipped
                    // or as errors.
                    if (!(doc.GetElement(id) is View v)) continue;
                    bool usedRvt = false;
                    try
                    {
                        // widok z przypisanym elementem w tym parametrze dostaje najpierw nazwę tymczasową
                        Parameter accessParam = v.get_Parameter((BuiltInParameter)(-1005166));
                        // Only the presence of a valid element id in this built-in parameter is
                        // checked; the flag decides whether the view gets a temporary name before
                        // the real rename.
                        if (accessParam != null && accessParam.AsElementId() != ElementId.InvalidElementId)
                            usedRvt = true;
                    }
                    catch { }

                    // Collects the CAD imports visible in this view; only the first entry found is
                    // used for the name.
                    var cadPaths = GetViewXRefsLocal(doc, v);
                    if (!cadPaths.Any())
                    {
                        // A view without a CAD import is counted both as skipped and as an error,
                        // so both numbers in the summary include it.
                        errors.Add(v.Name + Lang.T(" (brak pliku CAD)", " (no CAD file)")); skipped++; continue;
                    }
                    // For an entry named "Plan_A.dwg", the stem "Plan_A" becomes the base name,
                    // with (n) appended on collision.
                    string stem = System.IO.Path.GetFileNameWithoutExtension(cadPaths[0].Name);
                    string originalName = v.Name;
                    try
                    {
                        if (usedRvt)
                        {
                            // A 32-hex-digit GUID name is placed on the view first. The following
                            // regenerate ensures the rename below starts from that name.
                            v.Name = "__tmp_" + Guid.NewGuid().ToString("N");
                            doc.Regenerate();
                        }
                        RenameViewWithCollisionRetry(doc, v, stem);
                        doc.Regenerate();
                        renamed++;
                    }
                    catch (Exception ex)
                    {
                        // Puts back the name the view had before this loop step, including after a
                        // temporary name was set. Any failure of that restore is ignored.
                        if (v.Name != originalName) { try { v.Name = originalName; } catch { } }
                        errors.Add(originalName + ": " + ex.Message);
                    }
                }
                TxCheck.CommitOrThrow(t);
            }
            // The summary gives counts only; the error texts collected above are not shown.
            string summary = Lang.T($"Zmieniono {renamed} widok(i/ów) wg plików CAD.", $"Renamed {renamed} view(s) by CAD filename.");
            if (skipped > 0)
                summary += Lang.T($" Pominięto {skipped}", $" Skipped {skipped}");
            if (errors.Any())
                summary += Lang.T($" ({errors.Count} błąd(y))", $" ({errors.Count} error(s))");
            WindowInstance?.ShowApiFeedback(summary, false);
        }

        private void CopyViewStyle(Document doc)
        {
            // A missing source or an empty target list is reported as "no views selected".
            if (SourceViewId == ElementId.InvalidElementId || !ViewIdsToProcess.Any())
            {
                WindowInstance?.ShowApiFeedback(Lang.T("Nie wybrano widoków.", "No views selected."), false);
                return;
            }
            View sourceView = doc.GetElement(SourceViewId) as View;
            // A source id that no longer resolves to a view ends the action silently, before any
            // transaction.
            if (sourceView == null) return;
            int count = 0;
            List<string> errors = new List<string>();
            using (Transaction t = new Transaction(doc, "Copy View Style"))
            {
                t.Start();
                foreach (ElementId id in ViewIdsToProcess)
                {
                    // The source view is skipped when it is also among the targets.
                    if (id == SourceViewId) continue;
                    if (!(doc.GetElement(id) is View targetView)) continue;
                    // A type mismatch is recorded as an error and leaves that target untouched.
                    if (targetView.ViewType != sourceView.ViewType)
                    {
                        errors.Add(Lang.T(targetView.Name + " (inny typ widoku)", targetView.Name + " (different view type)"));
                        continue;
                    }

                    try
                    {
                        // The template is detached before the settings are copied. It stays
                        // detached even if every copy option is off or a later step fails.
                        if (targetView.ViewTemplateId != ElementId.InvalidElementId)
                            targetView.ViewTemplateId = ElementId.InvalidElementId;
                        // The steps run in this fixed order. Most helpers swallow their own
                        // exceptions; an exception that escapes stops the remaining steps for this
                        // target, while earlier changes stay in the transaction.
                        if (CopyOptions.CopyScale) CopyScaleStyle(sourceView, targetView);
                        if (CopyOptions.CopyDetailLevel) CopyDetailLevelStyle(sourceView, targetView);
                        if (CopyOptions.CopyDisplayStyle) CopyDisplayStyle(sourceView, targetView);
                        if (CopyOptions.CopyDiscipline) CopyDisciplineStyle(sourceView, targetView);
                        if (CopyOptions.CopySunShadow) CopySunShadowStyle(sourceView, targetView);
                        if (CopyOptions.CopyCropRegion) CopyCropRegionStyle(sourceView, targetView);
                        if (CopyOptions.CopyAnnotationCrop) CopyAnnotationCropStyle(sourceView, targetView);
                        if (CopyOptions.CopyCategories) CopyCategoriesStyle(sourceView, targetView, doc);
                        if (CopyOptions.CopyFilters) CopyFiltersStyle(sourceView, targetView);
                        if (CopyOptions.CopyLinks) CopyLinksStyle(sourceView, targetView, doc);
                        if (CopyOptions.CopyWorksets) CopyWorksetsStyle(sourceView, targetView, doc);

                        // Counts targets that got through every chosen step without an exception
                        // escaping, not the settings that actually changed.
                        count++;
                    }
                    catch (Exception ex)
                    {
                        // A failed target is counted once as an error and is not counted as
                        // styled.
                        errors.Add(targetView.Name + ": " + ex.Message);
                    }
                }
                TxCheck.CommitOrThrow(t);
            }
            var copyViewStyleSummary = QUANOVIO.Shared.Lang.T($"Skopiowano styl do {count} widoków.", $"View style copied to {count} view(s).");
            if (errors.Any())
                copyViewStyleSummary += QUANOVIO.Shared.Lang.T($" ({errors.Count} błąd(y))", $" ({errors.Count} error(s))");
            WindowInstance?.ShowApiFeedback(copyViewStyleSummary, false);
        }

        private void BatchEditParameters(Document doc, List<ElementId> viewIds)
        {
            // Offers only parameters of the first duplicate, on the basis that the duplicates
            // share its parameter set.
            if (viewIds == null || !viewIds.Any()) return;

            // Get parameters from first view to populate the UI
            if (!(doc.GetElement(viewIds.First()) is View firstView)) return;

            List<ViewParameterInfo> paramList = new List<ViewParameterInfo>();
            foreach (Parameter p in firstView.Parameters)
            {
                // A parameter is offered only if it is writable, its storage is not ElementId, its
                // name does not contain "ZMIŃ", and its id differs from the built-in value
                // excluded here.
                if (!p.IsReadOnly && p.StorageType != StorageType.ElementId && !p.Definition.Name.Contains("ZMIŃ") && p.Id.Value != -1005112L)
                {
                    string paramName = p.Definition.Name;
                    // Access-level parameters are left out by name, in both languages.
                    if (paramName == "Sposób dostępu" || paramName == "View Access Level") continue;

                    // Deduplicates by display name, because ApplyParameterEditsToViews looks
                    // parameters up by name and cannot tell two same-named parameters apart.
                    if (!paramList.Any(v => v.Name == paramName))
                    {
                        paramList.Add(new ViewParameterInfo(paramName, p.StorageType, p.IsReadOnly));
                    }
                }
            }

            // With nothing to edit, the deferred copy summary is shown with a note, so the copy
            // result is still reported.
            if (!paramList.Any())
            {
                if (WindowInstance != null)
                {
                    WindowInstance.ShowApiFeedback(_lastViewCopierSummary + QUANOVIO.Shared.Lang.T(" Brak parametrów do edycji.", " No editable parameters."), false);
                }
                return;
            }

            // Invoke blocks until the dialog closes and the edits are applied. Execute's finally
            // block therefore clears duplicatedViewIds and the summary only after this has run.
            WindowInstance?.Dispatcher.Invoke(() =>
            {
                var editWin = new ParameterEditorWindow(paramList, viewIds.Count) { Owner = WindowInstance };
                editWin.ShowDialog();
                // A cancelled dialog or one with no entered values yields null or empty, and only
                // the deferred copy summary is shown.
                var paramValues = editWin.IsDialogResultOk ? editWin.GetParameterValues() : null;
                if (paramValues != null && paramValues.Any())
                {
                    // The edits run in a new transaction from inside the dispatcher callback,
                    // still within the same Execute call.
                    ApplyParameterEditsToViews(doc, viewIds, paramValues);
                }
                else
                {
                    if (_lastViewCopierSummary != null) WindowInstance.ShowApiFeedback(_lastViewCopierSummary, false);
                }
            });
        }

        private void ApplyParameterEditsToViews(Document doc, List<ElementId> viewIds, Dictionary<string, string> parameterValuesStr)
        {
            int editedCount = 0;
            List<string> errors = new List<string>();

            using (Transaction t = new Transaction(doc, "Batch Edit View Parameters"))
            {
                t.Start();
                // Every entered value is tried on every view. editedCount counts individual
                // parameter writes: two values on three views give at most 6.
                foreach (ElementId id in viewIds)
                {
                    if (doc.GetElement(id) is View v)
                    {
                        foreach (var kvp in parameterValuesStr)
                        {
                            string paramName = kvp.Key;
                            try
                            {
                                // LookupParameter returns the first parameter with this name on
                                // the view, or null. Null and read-only parameters are skipped
                                // without being counted as errors.
                                Parameter p = v.LookupParameter(paramName);
                                if (p == null || p.IsReadOnly) continue;

                                switch (p.StorageType)
                                {
                                    case StorageType.Integer:
                                        // Text that does not parse as an integer leaves the value
                                        // unchanged and does not count as an error.
                                        if (int.TryParse(kvp.Value, out int iVal)) { p.Set(iVal); editedCount++; }
                                        break;
                                    case StorageType.Double:
                                        bool handled = false;
                                        try {
                                            // Spróbuj najpierw sparsować przez string, aby łapać jednostki wyświetlane w Revit
                                            handled = p.SetValueString(kvp.Value);
                                        } catch {}
                                        
                                        // SetValueString reads text with display units as Revit
                                        // shows them. Only when that fails is the text parsed as a
                                        // bare number in the current culture and written in
                                        // internal units.
                                        if (!handled && double.TryParse(kvp.Value, out double dVal))
                                        {
                                            handled = p.Set(dVal);
                                        }
                                        if (handled) editedCount++;
                                        break;
                                    case StorageType.String:
                                        // String values are written as entered, including an empty
                                        // string.
                                        p.Set(kvp.Value); editedCount++;
                                        break;
                                    case StorageType.ElementId:
                                        // The text is parsed as a 32-bit integer and used as an
                                        // element id value.
                                        if (int.TryParse(kvp.Value, out int eVal)) { p.Set(new ElementId((long)eVal)); editedCount++; }
                                        break;
                                }
                            }
                            catch (Exception ex) { errors.Add($"{v.Name} ({paramName}): {ex.Message}"); }
                        }
                    }
                }
                TxCheck.CommitOrThrow(t);
            }

            // Falls back to no prefix when the copy summary is absent.
            string prefix = _lastViewCopierSummary != null ? _lastViewCopierSummary + " " : "";
            var sb = QUANOVIO.Shared.Lang.T($"Zmodyfikowano {editedCount} parametrów.", $"Modified {editedCount} parameter(s).");
            if (errors.Any()) sb += QUANOVIO.Shared.Lang.T($" Błędy: {errors.Count}", $" Errors: {errors.Count}");
            WindowInstance?.ShowApiFeedback(prefix + sb, false);
        }

        #region Copy Style Helpers
        /// <summary>
        /// Each simple copy ignores failures, so one property the target does not support does not
        /// stop the later steps.
        /// </summary>
        private static void CopyScaleStyle(View src, View tgt) { try { tgt.Scale = src.Scale; } catch { } }
        private static void CopyDetailLevelStyle(View src, View tgt) { try { tgt.DetailLevel = src.DetailLevel; } catch { } }
        private static void CopyDisplayStyle(View src, View tgt) { try { tgt.DisplayStyle = src.DisplayStyle; } catch { } }
        private static void CopyDisciplineStyle(View src, View tgt) { try { tgt.Discipline = src.Discipline; } catch { } }

        private static void CopySunShadowStyle(View src, View tgt)
        {
            try
            {
                // Only the sun and shadow type is copied, and only when both views expose these
                // settings.
                if (src.SunAndShadowSettings != null && tgt.SunAndShadowSettings != null)
                    tgt.SunAndShadowSettings.SunAndShadowType = src.SunAndShadowSettings.SunAndShadowType;
            }
            catch { }
        }

        private static void CopyCropRegionStyle(View src, View tgt)
        {
            try
            {
                // The crop box geometry and its visibility are copied only when the source crop is
                // active; otherwise the target crop is just turned off.
                if (src.CropBoxActive) { tgt.CropBoxActive = true; tgt.CropBox = src.CropBox; tgt.CropBoxVisible = src.CropBoxVisible; }
                else { tgt.CropBoxActive = false; }

                // These two crop flags are then copied again as raw integer parameter values, each
                // in its own try.
                var bips = new[] { BuiltInParameter.VIEWER_CROP_REGION, BuiltInParameter.VIEWER_CROP_REGION_VISIBLE };
                foreach (var bip in bips)
                {
                    try
                    {
                        Parameter sp = src.get_Parameter(bip);
                        Parameter tp = tgt.get_Parameter(bip);
                        if (sp != null && tp != null) tp.Set(sp.AsInteger());
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void CopyAnnotationCropStyle(View src, View tgt)
        {
            try
            {
                Parameter sp = src.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                Parameter tp = tgt.get_Parameter(BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE);
                // The target flag is written only when it is writable, so a read-only flag is left
                // as it is.
                if (sp != null && tp != null && !tp.IsReadOnly) tp.Set(sp.AsInteger());
            }
            catch { }
        }

        private static void CopyCategoriesStyle(View src, View tgt, Document doc)
        {
            foreach (Category cat in doc.Settings.Categories)
            {
                try
                {
                    // Categories that the source cannot hide are skipped. For the rest, both the
                    // hidden state and the graphic overrides are copied, each under its own catch.
                    if (!src.CanCategoryBeHidden(cat.Id)) continue;
                    tgt.SetCategoryHidden(cat.Id, src.GetCategoryHidden(cat.Id));
                    tgt.SetCategoryOverrides(cat.Id, src.GetCategoryOverrides(cat.Id));
                }
                catch { }
            }
        }

        private static void CopyFiltersStyle(View src, View tgt)
        {
            // ToList copies the ids before removal starts, so the target's collection is not
            // changed while it is being read; every target filter goes before the source filters
            // are added.
            foreach (ElementId filterId in tgt.GetFilters().ToList()) tgt.RemoveFilter(filterId);
            foreach (ElementId filterId in src.GetFilters())
            {
                try { tgt.AddFilter(filterId); tgt.SetFilterVisibility(filterId, src.GetFilterVisibility(filterId)); tgt.SetFilterOverrides(filterId, src.GetFilterOverrides(filterId)); }
                catch { }
            }
        }

        private static void CopyLinksStyle(View src, View tgt, Document doc)
        {
            // All link instances in the document are mirrored, not only those visible in the
            // source view.
            var linkInstances = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
            var toHide = new List<ElementId>(); var toShow = new List<ElementId>();
            foreach (RevitLinkInstance link in linkInstances)
            {
                // Each link is sorted into hide or unhide according to the source. Overrides are
                // copied one link at a time, and failures are ignored.
                if (link.IsHidden(src)) toHide.Add(link.Id); else toShow.Add(link.Id);
                try { RevitLinkGraphicsSettings overrides = src.GetLinkOverrides(link.Id); if (overrides != null) tgt.SetLinkOverrides(link.Id, overrides); }
                catch { }
            }
            // Visibility is applied in two bulk calls; these are not wrapped, so a failure here
            // escapes to CopyViewStyle.
            if (toHide.Any()) tgt.HideElements(toHide);
            if (toShow.Any()) tgt.UnhideElements(toShow);
        }

        private static void CopyWorksetsStyle(View src, View tgt, Document doc)
        {
            // Non-workshared documents have no worksets to copy.
            if (!doc.IsWorkshared) return;
            // Only user worksets are mirrored; other workset kinds are left as they are.
            foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset).ToWorksets())
            {
                try { tgt.SetWorksetVisibility(ws.Id, src.GetWorksetVisibility(ws.Id)); }
                catch { }
            }
        }
        #endregion

        #region Ref Path Helpers
        private static List<LinkedFileEntry> GetViewXRefsLocal(Document doc, View view)
        {
            var list = new List<LinkedFileEntry>();
            // A collector scoped to the view id returns only the imports visible in that view, in
            // the collector's order.
            var imports = new FilteredElementCollector(doc, view.Id).OfClass(typeof(ImportInstance)).Cast<ImportInstance>();
            foreach (var ii in imports)
            {
                try
                {
                    string path = string.Empty;
                    
                    // Imports whose type is not a CADLinkType get an empty path and are not added
                    // to the list.
                    CADLinkType clt = doc.GetElement(ii.GetTypeId()) as CADLinkType;
                    if (clt != null) 
                    {
                        // An empty path from LinkPath.Of falls back to the type name.
                        path = QUANOVIO.Shared.LinkPath.Of(clt);
                        if (string.IsNullOrEmpty(path)) 
                        {
                            try { path = clt.Name; } catch { }
                        }
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        // Only the file name part is kept, so the caller can take the stem with
                        // GetFileNameWithoutExtension.
                        string fileName = System.IO.Path.GetFileName(path);
                        list.Add(new LinkedFileEntry { Name = fileName, Id = ii.Id });
                    }
                }
                catch { }
            }
            return list;
        }

        /// <summary>
        /// One CAD import found in a view: its file name and the id of its ImportInstance.
        /// </summary>
        private class LinkedFileEntry
        {
            public string Name { get; set; } = string.Empty;
            public ElementId Id { get; set; } = ElementId.InvalidElementId;
        }
        #endregion
    }
}
