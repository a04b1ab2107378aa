/*
 * Brings Schedule Plus configurations and schedule fields into the window from outside.
 * ImportFiles parses one or more config files, lets the user pick among the parsed configs and
 * settles name clashes with a chosen strategy. It then adds the configs to scheduleConfigs, saves
 * them and refreshes the lists. LoadSchedules lists the active document's material-takeoff
 * schedules, filtered by IsExportableMaterialTakeoff, and hands the user's choice to
 * LoadScheduleData. LoadScheduleData fills the category and parameter lists, materialParams and
 * the material table, and applies the first schedule's filters. IsMaterialParameter fills the
 * materialParameterNames cache on its first call and reuses it after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using App.Failures;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// A file that fails to read or parse is recorded by name and skipped; any other failure is
        /// shown through ShowError.
        /// </summary>
        private void ImportFiles(object s, RoutedEventArgs e)
        {
            // Multi-select - one or many *.ppsched.json files merge into the config list.
            var dlg = new OpenFileDialog();
            dlg.Title = Lang.T("Select schedule config file(s)", "Vyber konfigurační soubor plánu");
            dlg.Filter = Lang.T(
                "Schedule Plus config (*.ppsched.json)|*.ppsched.json|All files (*.*)|*.*",
                "Schedule Plus konfigurace (*.ppsched.json)|*.ppsched.json|Všechny soubory (*.*)|*.*");
            dlg.Multiselect = true;
            if (dlg.ShowDialog() != true) return;

            try
            {
                // Guards against a null FileNames so the loop and the later files.Length stay
                // valid.
                var files = dlg.FileNames ?? new string[0];
                // filesRead counts only files that parsed to no configs; parseErrors and
                // droppedDup sum the parser's per-file counts for the warning text.
                int totalImported = 0, filesRead = 0, parseErrors = 0, droppedDup = 0, skipped = 0;
                var readFailures = new List<string>();
                var incoming = new List<ScheduleConfig>();

                foreach (var file in files)
                {
                    List<ScheduleConfig> loaded;
                    // An exception here affects only this file; its message goes into readFailures
                    // and the loop moves to the next file.
                    try
                    {
                        int pe, dd;
                        // Reads the whole file as UTF-8 text; pe and dd are the counts later
                        // reported as invalid lines and duplicates.
                        loaded = ScheduleConfigSerializer.ParseCounted(File.ReadAllText(file, Encoding.UTF8), out pe, out dd);
                        parseErrors += pe; droppedDup += dd;
                    }
                    catch (Exception fileEx) { readFailures.Add(Path.GetFileName(file) + ": " + fileEx.Message); continue; }

                    // Files with no configs are counted so the success message can mention them.
                    if (loaded == null || loaded.Count == 0) { filesRead++; continue; }
                    foreach (var cfg in loaded)
                    {
                        // Blank names are numbered from the queue size, so with two configs
                        // already queued an unnamed one becomes "Imported config 3".
                        if (string.IsNullOrWhiteSpace(cfg.Name))
                            cfg.Name = Lang.T("Imported config " + (incoming.Count + 1), "Importovaná konfigurace " + (incoming.Count + 1));
                        incoming.Add(cfg);
                    }
                }

                if (incoming.Count > 0)
                {
                    // Label passed to the picker: the file name for a single file, otherwise the
                    // file count, such as "3 files".
                    string importName = files.Length == 1
                        ? Path.GetFileName(files[0])
                        : Lang.T(files.Length + " files", "Souborů: " + files.Length);

                    // Nothing has been changed yet, so a null or empty pick ends the import
                    // without touching scheduleConfigs.
                    var picked = PickSchedules(incoming, importName, false, out _, out _, out _);
                    if (picked == null || picked.Count == 0) { SetMessage(Lang.T("Error loading file", "Chyba načítání souboru")); return; }

                    // Clashing names are gathered case-insensitively, so "Wall" and "WALL" raise
                    // one prompt entry.
                    var clashIncomingNames = picked.Select(c => c.Name)
                        .Where(ScheduleNameExists)
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // With no clash the strategy stays Overwrite, and the loop below then only
                    // appends.
                    CreateNativeScheduleHandler.NameClash strategy = CreateNativeScheduleHandler.NameClash.Overwrite;
                    if (clashIncomingNames.Count > 0)
                    {
                        // A null answer ends the import before anything is added.
                        var ask = PromptNameClash(clashIncomingNames, true);
                        if (ask == null) { SetMessage(Lang.T("Error loading file", "Chyba načítání souboru")); return; }
                        strategy = ask.Value;
                    }

                    foreach (var src in picked)
                    {
                        // Matching is case-insensitive and also sees configs added earlier in this
                        // loop. With two picked configs both named "A", Overwrite keeps the later
                        // one, Skip drops it, and Rename renames it.
                        bool clashExists = scheduleConfigs.Any(c => string.Equals(c.Name, src.Name, StringComparison.OrdinalIgnoreCase));
                        // Skipped configs feed the skipped counter, which changes both the warning
                        // and the success text.
                        if (clashExists && strategy == CreateNativeScheduleHandler.NameClash.Skip) { skipped++; continue; }
                        if (clashExists && strategy == CreateNativeScheduleHandler.NameClash.Rename)
                        {
                            // The renamed config is added alongside the existing one.
                            src.Name = MakeUniqueName(src.Name);
                        }
                        else if (clashExists)
                        {
                            // Overwrite removes every config whose name matches regardless of
                            // case, then the new one is appended.
                            scheduleConfigs.RemoveAll(c => string.Equals(c.Name, src.Name, StringComparison.OrdinalIgnoreCase));
                        }
                        scheduleConfigs.Add(src);
                        totalImported++;
                    }
                }

                // Nothing was added, so the code warns and returns without saving or refreshing.
                if (totalImported == 0)
                {
                    // When nothing was skipped the detail lists the file, invalid-line and
                    // duplicate counts; otherwise it gives only the skipped count.
                    string detail = skipped <= 0
                        ? Lang.T(" (" + files.Length + " file(s), " + parseErrors + " invalid line(s), " + droppedDup + " duplicate(s))",
                                 " (" + files.Length + " soubor(ů), " + parseErrors + " neplatných řádků, " + droppedDup + " duplicit)")
                        : Lang.T(" " + skipped + " existing configuration(s) skipped.",
                                 " Přeskočeno " + skipped + " existujících konfigurací.");
                    Msg.Show(this,
                        Lang.T("No schedule configurations were imported.", "Nebyly importovány žádné konfigurace plánu.") + detail
                            + (readFailures.Count > 0 ? "\n" + ReasonGroup.Text(readFailures, "File", 5) : string.Empty),
                        Lang.T("Schedule Plus Import", "Schedule Plus Import"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // The status line is updated as well as the dialog.
                    SetMessage(Lang.T("Import did not return any configuration names.", "Import nevrátil žádné názvy konfigurací."));
                    return;
                }

                // Saving and refreshing happen only when at least one config was added.
                SaveConfigs();
                RefreshProfileList();
                RefreshReserveUi();

                // With 3 imported and 1 skipped this reads "Imported 3 configuration(s). Skipped 1
                // existing."
                string info = Lang.T(
                    "Imported " + totalImported + " configuration(s)." + (skipped <= 0 ? string.Empty : " Skipped " + skipped + " existing."),
                    "Importováno " + totalImported + " konfigurací." + (skipped <= 0 ? string.Empty : " Přeskočeno " + skipped + " existujících."));
                if (filesRead > 0)
                    info += Lang.T(" " + filesRead + " file(s) contained no configurations.", " Souborů bez konfigurací: " + filesRead + ".");
                // The count covers every failure, but only the first failure's text is quoted.
                if (readFailures.Count > 0)
                    info += Lang.T(" " + readFailures.Count + " file(s) could not be read: " + readFailures[0], " Nepodařilo se načíst " + readFailures.Count + " soubor(ů): " + readFailures[0]);
                SetMessage(info);
            }
            catch (Exception ex) { ShowError(Lang.T("Error loading file", "Chyba načítání souboru"), ex); }
        }

        /// <summary>Lets the user pick view schedule(s) of the document and loads their categories and fields.</summary>
        private void LoadSchedules(object s, RoutedEventArgs e)
        {
            try
            {
                // Without an active document the handler returns silently.
                var doc = uiApplication.ActiveUIDocument?.Document;
                if (doc == null) return;

                // The live-tab flag only changes the wording of the empty-list notice.
                bool testMode = IsLiveTabActive();

                // Natural ordering sorts "Schedule 2" before "Schedule 10".
                var schedules = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(IsExportableMaterialTakeoff)
                    .OrderBy(v => GetViewName(v), global::App.Failures.NaturalComparer.Default)
                    .ToList();

                if (schedules.Count == 0)
                {
                    Msg.Notify(this,
                        testMode
                            ? Lang.T("No real material takeoff schedules in this document.", "Ve svém projektu nemáte žádný plán výpisu materiálů.")
                            : Lang.T("No real schedules in this document.", "Ve svém projektu nemáte žádný plán."),
                        Lang.T("Schedule Plus", "Schedule Plus"));
                    return;
                }

                // The callback uses only the picked list; the name and both flags are ignored.
                ShowScheduleDialog(schedules, (picked, name, firstFlag, secondFlag) => LoadScheduleData(doc, picked));
            }
            catch (Exception ex) { ShowError(Lang.T("Error listing schedules. Take a screenshot and try again.", "Při hledání plánů došlo k chybě. Udělejte snímek obrazovky a opakujte to."), ex); }
        }

        /// <summary>True for a valid material-takeoff view schedule that is neither a template nor a revision schedule.</summary>
        private static bool IsExportableMaterialTakeoff(ViewSchedule v)
        {
            // Any API exception while inspecting a view makes it non-exportable instead of
            // breaking the listing.
            try
            {
                if (v == null || !v.IsValidObject || v.IsTemplate) return false;
                if (v.IsTitleblockRevisionSchedule) return false;
                var def = v.Definition;
                if (def == null || !def.IsMaterialTakeoff) return false;
                string name = GetViewName(v);
                // Views whose name is blank or starts with "<" are excluded.
                if (string.IsNullOrWhiteSpace(name) || name.StartsWith("<")) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Works in order: schedule categories, then visible fields and their formats, then list
        /// selections, materialParams, view settings, the material table and filters, and last the
        /// status summary; an empty selection does nothing.
        /// </summary>
        private void LoadScheduleData(Document doc, List<ViewSchedule> selected)
        {
            try
            {
                if (selected == null || selected.Count == 0) return;

                // Category names are kept in first-seen order with case-sensitive duplicate
                // checks.
                var catSet = new List<string>();
                foreach (var vs in selected)
                {
                    var catId = vs?.Definition != null ? vs.Definition.CategoryId : null;
                    // Schedules without a valid category are skipped for categories but still
                    // contribute fields below.
                    if (catId == null || catId == ElementId.InvalidElementId) continue;
                    string catName = null;
                    // A failed category lookup leaves the name null, so that schedule adds no
                    // category.
                    try { var c = Category.GetCategory(doc, catId); catName = c == null ? null : c.Name; } catch { }
                    if (!string.IsNullOrEmpty(catName) && !catSet.Contains(catName)) catSet.Add(catName);
                }

                // Without any category the method stops before touching the lists.
                if (catSet.Count == 0)
                {
                    Msg.Notify(this, Lang.T("Selected schedules do not expose any category.", "Ve vybraných plánech není žádná kategorie."), Lang.T("Schedule Plus", "Schedule Plus"));
                    return;
                }

                // Collect the distinct schedule fields across the selected schedules.
                var all = new List<string>();
                var fmtById = new Dictionary<string, FieldFormat>(StringComparer.OrdinalIgnoreCase);
                int missingFields = 0;
                foreach (var vs in selected)
                {
                    var def = vs.Definition;
                    if (def == null) continue;
                    // A field that throws on GetField is skipped; a failing IsHidden check counts
                    // the field as visible.
                    for (int i = 0; i < def.GetFieldCount(); i++)
                    {
                        ScheduleField f = null;
                        try { f = def.GetField(i); } catch { continue; }
                        if (f == null) continue;
                        try { if (f.IsHidden) continue; } catch { }
                        string nm = ResolveFieldHeader(doc, f);
                        // A field whose header cannot be resolved is counted as unavailable.
                        if (nm == null) { missingFields++; continue; }
                        // A field is kept if its header is a link name, a placeholder, ELEM_ID or
                        // a material parameter, or if its type is Instance or ElementType; any
                        // other field is counted as unavailable.
                        if (!(IsLinkName(nm) || nm == "<No Parameter>" || nm == "<Type>" || nm == "ELEM_ID" || IsMaterialParameter(doc, StripLinkPrefix(nm)))
                            && f.FieldType != ScheduleFieldType.Instance && f.FieldType != ScheduleFieldType.ElementType) { missingFields++; continue; }
                        // Placeholders, ELEM_ID and COUNT stay out of the field list but still get
                        // a format entry, so fmtById can hold more names than all.
                        if (nm != "<No Parameter>" && nm != "<Type>" && nm != "ELEM_ID" && nm != "COUNT" && !all.Contains(nm)) all.Add(nm);
                        // The first format read for a name wins, compared case-insensitively.
                        if (!fmtById.ContainsKey(nm)) fmtById[nm] = SchedUnits.ReadFieldFormat(f, nm);
                    }
                }
                foreach (var cat in catSet)
                {
                    // New categories are added; existing entries are kept but only the imported
                    // ones stay selected.
                    if (!mtoCategoryItems.Any(c => c.Name == cat)) mtoCategoryItems.Add(new CategoryItem { Name = cat });
                }
                var usedCats = new HashSet<string>(catSet, StringComparer.OrdinalIgnoreCase);
                foreach (var c in mtoCategoryItems) c.IsSelected = usedCats.Contains(c.Name);
                // The category list is sorted by name after merging.
                mtoCategoryItems = mtoCategoryItems.OrderBy(c => c.Name).ToList();
                RefreshFilteredCategories();
                UpdateCategoryCount();

                foreach (var nm in all)
                {
                    // New field names are added; existing parameter items stay in the list.
                    if (!mtoParameterItems.Any(p => p.Name == nm)) mtoParameterItems.Add(new ParameterItem { Name = nm });
                }
                // Keep the selection in sync with the import: only the fields of the selected schedules stay selected
                var allSet = new HashSet<string>(all, StringComparer.OrdinalIgnoreCase);
                foreach (var p in mtoParameterItems) p.IsSelected = allSet.Contains(p.Name);
                ApplyParameterFilter();
                UpdateParameterCount();
                var newFamilies = new List<ParameterItem>();
                // materialParams is replaced by the merged default and imported columns, each
                // carrying its read format where one exists.
                foreach (var sv in MergeWithDefaultColumns(all))
                {
                    var fam = new ParameterItem { Name = sv };
                    FieldFormat ff;
                    if (fmtById.TryGetValue(sv, out ff)) fam.Format = ff;
                    newFamilies.Add(fam);
                }
                materialParams = newFamilies;

                // Only the first selected schedule supplies view settings, the link option and the
                // filters.
                InitializeFromView(doc, selected[0]);
                // The link option can only be switched on here, never off.
                try { if (selected[0].Definition.IncludeLinkedFiles) IncludeLinksCheck.IsChecked = true; } catch { }
                BuildMaterialTable(catSet, all);
                // Switches the window to the second tab to show the loaded table.
                tabControl.SelectedIndex = 1;
                scheduleNames = selected.Select(v => GetViewName(v)).Where(n => !string.IsNullOrEmpty(n)).ToList();
                // Marks filters as pending before the first schedule's filter rows are applied.
                filtersPending = true;

                int filterCount;
                // Filters resolve field headers the same way as the field scan above.
                int appliedFilters = ApplyFilterRows(doc, selected[0].Definition, out filterCount, f => ResolveFieldHeader(doc, f));

                string label = selected.Count != 1
                    ? Lang.T(selected.Count + " schedules", selected.Count + " plány")
                    : "\"" + GetViewName(selected[0]) + "\"";
                string summary = Lang.T(
                    "Imported " + label + ". Categories: " + catSet.Count + ", fields: " + all.Count + ".",
                    "Načteno " + label + ": kategorie " + catSet.Count + ", parametry " + all.Count + ".");
                if (fmtById.Count > 0)
                    summary += Lang.T(" Field formats read: " + fmtById.Count + ".", " Načtené formáty polí: " + fmtById.Count + ".");
                if (appliedFilters > 0)
                    summary += Lang.T(" Filters applied: " + appliedFilters + ".", " Použité filtry: " + appliedFilters + ".");
                if (missingFields > 0)
                    summary += Lang.T(" Unavailable fields: " + missingFields + " (use <No Parameter>).", " Nedostupná pole: " + missingFields + " (použijte <Žádný parametr>).");
                // Five schedules named A to E give the pending name "A, B, C...".
                CommitPendingName(selected.Count == 1
                    ? GetViewName(selected[0])
                    : string.Join(", ", selected.Take(3).Select(v => GetViewName(v))) + (selected.Count > 3 ? "..." : string.Empty));
                summary += Lang.T(" Re-run import to refresh. When you are ready, click Create Schedules to create the schedules together with their Boxes - nothing has been written yet.", " Po opakování importu proveďte aktualizaci. Až budete připraveni, klikněte na Vytvořit plány: vytvoří se plány včetně krabiček.");
                SetMessage(summary);
            }
            catch (Exception ex) { ShowError(Lang.T("Error preparing selected schedules. Take a screenshot and try again.", "Při přípravě vybraných plánů došlo k chybě. Udělejte snímek obrazovky a opakujte to."), ex); }
        }

        /// <summary>
        /// The cache is built once, from the first Material whose parameters include at least one
        /// named definition, and later calls reuse it; matching is case-insensitive and any
        /// exception returns false.
        /// </summary>
        private bool IsMaterialParameter(Document doc, string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                if (materialParameterNames == null)
                {
                    materialParameterNames = new List<string>();
                    foreach (Element el in new FilteredElementCollector(doc).OfClass(typeof(Material)))
                    {
                        var material = el as Material;
                        if (material == null) continue;
                        foreach (Parameter p in material.Parameters)
                        {
                            if (p != null && p.Definition != null && !string.IsNullOrWhiteSpace(p.Definition.Name) && !materialParameterNames.Contains(p.Definition.Name))
                                materialParameterNames.Add(p.Definition.Name);
                        }
                        // Stops after the first material that yields names, so only that
                        // material's parameter names are cached.
                        if (materialParameterNames.Count > 0) break;
                    }
                }
                return materialParameterNames.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }
    }
}
