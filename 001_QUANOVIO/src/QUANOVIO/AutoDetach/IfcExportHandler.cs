/*
 * Exports Revit models to IFC files inside an external-event handler; the same event also answers
 * two small UI-thread queries. Execute picks one job from the request properties. If CurrentFile
 * is set it reports the active model's path. If ListValuesOf is set it lists that parameter's
 * values. Otherwise it exports FilePath using Settings. An export opens the model, detached and
 * sometimes from a temporary copy, unless it is already open, then tries the whole model and can
 * fall back to ExportSplit. ExportSplit groups elements by a parameter or by position, hides
 * everything else in a temporary 3D view and exports each group, re-splitting failed groups up to
 * MaxSplitDepth. IfcExportJournal records which model and group is being exported, and a later run
 * reads those records to decide whether to split automatically or go one level deeper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.AutoDetach.Models;
using ResourceStrings = Resources.Strings;

namespace QUANOVIO.AutoDetach
{
    /// <summary>
    /// Callers set the request properties and then raise the event. Execute clears CurrentFile and
    /// ListValuesOf as it consumes them, so the next raise runs an export unless a flag is set
    /// again.
    /// </summary>
    public class IfcExportHandler : IExternalEventHandler
    {
        /// <summary>
        /// Deepest level for re-splitting in ExportGroup. A failure at depth d splits into d + 2
        /// pieces, so depth 0 gives 2, depth 1 gives 3 and depth 2 gives 4; a group that fails at
        /// depth 3 is counted as failed.
        /// </summary>
        const int MaxSplitDepth = 3;

        /// <summary>
        /// Taken from the progress window's Undo at the start of each export; TryExport calls
        /// ApplyText on every output file it renames while this is set.
        /// </summary>
        ParameterHelper undoLog;

        /// <summary>
        /// Export options read throughout the run. Execute reports "No settings" and does nothing
        /// else when this is null.
        /// </summary>
        public IfcExportSettings Settings { get; set; }
        /// <summary>
        /// The model file to export. Execute copies it into a local at the start so the whole run,
        /// including the journal cleanup in the catch, uses one path.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Receives the outcome as success flag, short status and detail text, where the detail is
        /// the collected reasons joined with " — ". It is called through ReportDone.
        /// </summary>
        public Action<bool, string, string> OnFileDone { get; set; }
        /// <summary>
        /// Receives each progress step label. The label is also shown on the progress window with
        /// the file name in front of it.
        /// </summary>
        public Action<string> OnProgress { get; set; }

        /// <summary>
        /// When set, Execute reports to this window and leaves it open. When null, Execute creates
        /// its own window for the export and disposes it afterwards.
        /// </summary>
        internal ProgressWindow Popup { get; set; }   // shared bar dialog

        /// <summary>
        /// Name that Revit shows for this external event handler.
        /// </summary>
        public string GetName() => "QUANOVIO_IfcExport";

        /// <summary>
        /// Request flag. When true, Execute clears it and only answers through OnCurrentPath,
        /// skipping any export.
        /// </summary>
        public bool CurrentFile { get; set; }
        /// <summary>
        /// DetectCurrentFile passes either the saved path of the active model or an error message.
        /// </summary>
        public Action<string, string> OnCurrentPath { get; set; }   // (path | null, error | null)

        // ---- List the values of one parameter (UI thread) ----
        public string ListValuesOf { get; set; }
        /// <summary>
        /// Receives the sorted distinct values. It is called even when collecting failed, in which
        /// case it gets whatever was gathered, possibly an empty list.
        /// </summary>
        public Action<List<string>> OnValuesListed { get; set; }

        public void Execute(UIApplication app)
        {
            // The current-file query is checked first. The flag is reset before the work so the
            // request is answered once per raise.
            if (CurrentFile)
            {
                CurrentFile = false;
                DetectCurrentFile(app);
                return;
            }

            if (ListValuesOf != null)
            {
                // The request is read and cleared before listing, so the next raise doesn't list
                // again.
                var p = ListValuesOf; ListValuesOf = null;
                ListParamValues(app, p);
                return;
            }

            var target = FilePath;
            // Collects readable skip and failure causes. ExportContext.messages points at this
            // same list, so split and link messages end up in the final detail text.
            var reasons = new List<string>();     // human-readable skip / failure causes
            try
            {
                // Both guards report a failure and return. Because the outer finally still runs,
                // garbage collection happens even on these early exits.
                if (Settings == null || string.IsNullOrWhiteSpace(target))
                { ReportDone(false, QUANOVIO.Shared.Lang.T("No settings", "Nincs beállítás"), ""); return; }
                if (!File.Exists(target))
                { ReportDone(false, QUANOVIO.Shared.Lang.T("File not found", "Fájl nem található"), target); return; }

                // A blank OutputFolder means the output goes next to the model. CreateDirectory
                // does nothing when the folder already exists.
                var outDir = Settings.OutputFolder;
                if (string.IsNullOrWhiteSpace(outDir)) outDir = Path.GetDirectoryName(target);
                Directory.CreateDirectory(outDir);

                // An explicit split needs both AlwaysSplit and a non-blank SplitParam. AlwaysSplit
                // with no parameter exports the whole model first.
                bool explicitSplit = Settings.AlwaysSplit && !string.IsNullOrWhiteSpace(Settings.SplitParam);

                // autoSplit needs this value to be positive, SplitOnFailure to be on and no
                // explicit split. When it holds, ExportSplit runs without a parameter and splits
                // by position.
                var crashedAt = QUANOVIO.AutoDetach.Models.IfcExportJournal.CrashedAtSplit(target);
                bool autoSplit = crashedAt > 0 && Settings.SplitOnFailure && !explicitSplit;
                if (autoSplit) reasons.Add(QUANOVIO.Shared.Lang.T("Previous Revit crash on this model — exporting split automatically to complete it", "Korábbi Revit-összeomlás ezen a modellen — automatikus felosztott exportálás a befejezéshez"));

                var safeName = QUANOVIO.Shared.DocKey.SafeName(Path.GetFileNameWithoutExtension(target));
                // The skip only applies when the journal reports 0 for this file. A model with a
                // journal record is exported again even if output already exists.
                if (Settings.SkipExisting && crashedAt == 0 && AlreadyDone(outDir, safeName, Settings.FileExtension))
                { ReportDone(true, QUANOVIO.Shared.Lang.T("Skipped (already done)", "Kihagyva (már kész)"), Path.Combine(outDir, safeName + Settings.FileExtension)); return; }

                // The OpenQuiet scope encloses opening, exporting and closing, because the finally
                // that closes the document runs inside these usings.
                using (QUANOVIO.Shared.OpenQuiet.Scope())
                using (var popup = Popup != null ? null : ProgressWindow.Create("Exporting: " + Path.GetFileName(target), false, null, false))
                {
                    // Exactly one of Popup and popup is non-null here. A Popup supplied by the
                    // host is never disposed, because the using receives null.
                    var pop = Popup ?? popup;                              // host's bar if supplied
                    undoLog = pop.Undo;
                    Action<string> prog = f => {
                        pop.ReportProgress(Path.GetFileName(target) + " — part " + f, -1, -1, null);
                        OnProgress?.Invoke(f);
                    };

                    // Only a non-linked document with the same full path counts as open. Such a
                    // document is exported in place and is not closed afterwards.
                    Document doc = FindOpenDocument(app, target);
                    bool openedHere = doc == null;
                    string tempDir = null;
                    if (openedHere)
                    {
                        prog(QUANOVIO.Shared.Lang.T("Opening", "Megnyitás"));
                        string exportPath = target;
                        // A model already loaded as a link, or one NetPath.ShouldCopy selects, is
                        // copied into a fresh GUID-named temp folder and opened from there. The
                        // file at target is left untouched.
                        if (IsInOpenDocument(app, target) || QUANOVIO.Shared.NetPath.ShouldCopy(target))
                        {
                            prog(QUANOVIO.Shared.Lang.T("Preparing", "Előkészítés"));
                            tempDir = Path.Combine(Path.GetTempPath(), "QUANOVIO_IFC", Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(tempDir);
                            exportPath = Path.Combine(tempDir, Path.GetFileName(target));
                            File.Copy(target, exportPath);
                        }
                        // OpenDoc tries a detached open first and then a plain open. openError
                        // holds the reason when both return nothing.
                        doc = OpenDoc(app.Application, exportPath, out var openError);
                        // The temp folder is removed before returning, because the finally below
                        // belongs to the try that has not started yet.
                        if (doc == null)
                        { TryDeleteDir(tempDir); ReportDone(false, QUANOVIO.Shared.Lang.T("Open failed", "Megnyitás sikertelen"), string.Join(" — ", reasons.Concat(new[] { openError ?? "" })).Trim()); return; }
                    }

                    try
                    {
                        var baseName = QUANOVIO.Shared.DocKey.SafeName(Path.GetFileNameWithoutExtension(target));
                        string lastError = null;
                        // Custom mode gates two things: a whole-model export limited to the
                        // visible elements of the active view, and the export of linked files.
                        bool custom = Settings.Mode == QUANOVIO.AutoDetach.Models.IfcExportSettings.ExportMode.Custom;

                        // ctx shares the reasons list and the pause check with the rest of the
                        // run. When WaitWhilePaused returns false, ExportGroup and
                        // ExportLinkedModels mark the run as cancelled.
                        var ctx = new ExportContext
                        {
                            Document = doc,
                            sourcePath = target,
                            OutputFolder = outDir,
                            ExportFolder = outDir,
                            BaseName = baseName,
                            progressReporter = prog,
                            messages = reasons,
                            cancelCheck = pop.WaitWhilePaused,
                        };

                        bool useSplit = explicitSplit | autoSplit;
                        // The journal record is started before any export. End below clears it
                        // however the exports turn out.
                        QUANOVIO.AutoDetach.Models.IfcExportJournal.Start(target, useSplit ? 1 : 0);   // marker: a Revit crash mid-export is attributable to THIS model

                        if (!useSplit)
                        {
                            prog(QUANOVIO.Shared.Lang.T("Whole model", "Teljes modell"));
                            // UniquePath picks a name that is not yet taken. TryExport then writes
                            // the file under that name with its extension stripped.
                            var dest = UniquePath(outDir, baseName, Settings.FileExtension);
                            ElementId whole3DId = null;
                            // The active view is used only when the active UI document is this
                            // same document. Otherwise the view id stays null and a note is added
                            // to the reasons.
                            if (custom && Settings.VisibleElementsOfCurrentView)
                            {
                                // Any exception while reading the active view leaves whole3DId
                                // null, so the whole model is exported without a view.
                                try { if (app.ActiveUIDocument is not null && app.ActiveUIDocument.Document.Equals(doc)) whole3DId = app.ActiveUIDocument.ActiveView?.Id; } catch { }
                                if (whole3DId == null)
                                    reasons.Add(QUANOVIO.Shared.Lang.T("No active view of the model — first visible-only part", "Nincs aktív nézet a modellben — az első részben a látható-only beállítás"));
                            }
                            // On failure with SplitOnFailure set, useSplit becomes true and
                            // ExportSplit runs with byParameter false, splitting by position.
                            // Without SplitOnFailure, the last else below reports lastError.
                            if (TryExport(doc, outDir, StripExtension(dest), whole3DId, out lastError))
                                ctx.exportedCount = 1;
                            else if (Settings.SplitOnFailure)
                            { reasons.Add(QUANOVIO.Shared.Lang.T("Whole-model IFC failed (" + lastError + ") — split", "A teljes modell IFC-je sikertelen (" + lastError + ") — felosztás")); useSplit = true; }
                        }

                        if (useSplit) ExportSplit(ctx, explicitSplit, autoSplit);

                        // Links are exported after the host. Their split mode follows
                        // explicitSplit only, so when the host was split automatically or as a
                        // fallback, each link is still exported whole.
                        if (custom && Settings.ExportLinkedFiles && !ctx.cancelled)
                            ExportLinkedModels(ctx, baseName, explicitSplit);

                        // Ends the model-level journal record. The catch below does the same when
                        // an exception is handled.
                        QUANOVIO.AutoDetach.Models.IfcExportJournal.End(target);   // no longer at risk, whatever was written

                        // An error from the split run replaces the whole-model error, so the final
                        // message names the most recent cause.
                        if (ctx.lastError != null) lastError = ctx.lastError;
                        // Group failure reasons are passed through ReasonGroup.Lines with the "("
                        // and 20 arguments as given.
                        if (ctx.failureReasons.Count > 0) reasons.AddRange(QUANOVIO.Shared.ReasonGroup.Lines(ctx.failureReasons, "(", 20));   // group identical causes

                        // The outcome is chosen in this order. For example, a split with 3 parts
                        // exported and 1 failed reports failure with "Partial: 3 replaced, 1
                        // failed". A split in which every part came out empty has exported 0,
                        // failed 0 and skipped above 0, so it reports success as "Exported whole".
                        if (ctx.cancelled)
                        {
                            ReportDone(false, QUANOVIO.Shared.Lang.T("Old IFC API only", "Csak elavult IFC-API"), string.Join(" — ", reasons));
                        }
                        else if (useSplit && ctx.exportedCount == 0 && ctx.failedCount == 0 && ctx.skippedCount > 0)
                        {
                            ReportDone(true, QUANOVIO.Shared.Lang.T("Exported whole", "Teljes exportálás"), string.Join(" — ", reasons));
                        }
                        else if (ctx.exportedCount > 0 && ctx.failedCount == 0)
                        {
                            string outcome = useSplit
                                ? QUANOVIO.Shared.Lang.T("replaced " + ctx.exportedCount + " model part", "cserélve " + ctx.exportedCount + " modellrész")
                                : QUANOVIO.Shared.Lang.T("full model", "teljes modell");
                            ReportDone(true, outcome, string.Join(" — ", reasons));
                        }
                        else if (ctx.exportedCount > 0)               // some parts exported; others failed
                        {
                            ReportDone(false, QUANOVIO.Shared.Lang.T("Partial: " + ctx.exportedCount + " replaced, " + ctx.failedCount + " failed", "Részleges: " + ctx.exportedCount + " cserélve, " + ctx.failedCount + " sikertelen"), string.Join(" — ", reasons));
                        }
                        else
                        {
                            ReportDone(false, QUANOVIO.Shared.Lang.T("Export failed", "Exportálás sikertelen"), string.Join(" — ", reasons.Concat(new[] { lastError ?? "" })).Trim());
                        }
                    }
                    finally
                    {
                        // Only a document opened here is closed, and it is closed without saving.
                        // The temp copy is deleted after it is closed.
                        if (openedHere)
                            try { doc.Close(false); } catch { }
                        TryDeleteDir(tempDir);
                    }
                }
            }
            catch (Exception ex)
            {
                try { QUANOVIO.AutoDetach.Models.IfcExportJournal.End(target); } catch { }   // handled (not an unhandled exception) → don't treat as a crash
                ReportDone(false, QUANOVIO.Shared.Lang.T("Export failed", "Exportálás sikertelen"), string.Join(" — ", reasons.Concat(new[] { ex.Message })));
            }
            finally
            {
                // Runs after every request that reaches the export branch, including the early
                // returns inside it. It also runs when the handled catch above has reported.
                try { GC.Collect(); GC.WaitForPendingFinalizers(); } catch { }
            }
        }

        // Copies a linked model to a temp folder, opens it and exports it split by the
        // parameter. Returns null on success, otherwise the failure reason.
        string ExportLinkedSplit(ExportContext ctx, string linkPath, string baseName)
        {
            // A missing or empty link path returns a localized reason before anything is copied or
            // opened.
            if (string.IsNullOrEmpty(linkPath) || !File.Exists(linkPath))
                return QUANOVIO.Shared.Lang.T(ResourceStrings.anS(), ResourceStrings.ans());

            // Each linked model gets its own GUID-named temp folder. The finally deletes it
            // whether or not the export succeeds.
            var tempDir = Path.Combine(Path.GetTempPath(), "QUANOVIO_IFC", Guid.NewGuid().ToString("N"));
            Document linkDoc = null;
            try
            {
                Directory.CreateDirectory(tempDir);
                var copy = Path.Combine(tempDir, Path.GetFileName(linkPath));
                File.Copy(linkPath, copy);
                // The copy is opened through the host document's Application, with OpenDoc's
                // detach-then-plain sequence.
                linkDoc = OpenDoc(ctx.Document.Application, copy, out var openError);
                if (linkDoc == null)
                    return openError ?? QUANOVIO.Shared.Lang.T("Open failed", "Megnyitás sikertelen");

                // The sub-context shares the host's folders, progress reporter, messages list and
                // cancel check, but keeps its own counters. Only exportedCount and the cancelled
                // flag are passed back into ctx.
                var sub = new ExportContext
                {
                    Document = linkDoc,
                    sourcePath = linkPath,
                    OutputFolder = ctx.OutputFolder,
                    ExportFolder = ctx.ExportFolder,
                    BaseName = baseName,
                    progressReporter = ctx.progressReporter,
                    messages = ctx.messages,
                    cancelCheck = ctx.cancelCheck,
                };
                // Splits by SplitParam, as in an explicit split, using the link's own elements and
                // parameter values.
                ExportSplit(sub, true, false);
                if (sub.failureReasons.Count > 0) ctx.messages.AddRange(QUANOVIO.Shared.ReasonGroup.Lines(sub.failureReasons, "(", 20));
                if (sub.cancelled) ctx.cancelled = true;
                // Returns the link's last error, or a default message, when no part was exported.
                // Returning null tells ExportLinkedModels to count the link as done.
                if (sub.exportedCount == 0)
                    return sub.lastError ?? QUANOVIO.Shared.Lang.T(ResourceStrings.anT(), ResourceStrings.ant());
                ctx.exportedCount += sub.exportedCount;
                return null;
            }
            catch (Exception ex) { return ex.Message.Split('\n')[0].Trim(); }
            finally
            {
                if (linkDoc != null)
                    try { linkDoc.Close(false); } catch { }
                TryDeleteDir(tempDir);
            }
        }

        // Distinct values of one parameter over the active model and its loaded links
        void ListParamValues(UIApplication app, string param)
        {
            // Uses an ordinal set, so values that differ only in letter case are listed
            // separately.
            var values = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc != null)
                {
                    var docs = new List<Document> { doc };
                    // Adds each loaded link document once. Links that fail to load or throw are
                    // skipped.
                    foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                    {
                        try
                        {
                            var ld = link.GetLinkDocument();
                            if (ld != null && !docs.Contains(ld)) docs.Add(ld);
                        }
                        catch { }
                    }

                    // GroupByParameter is used here only for its group names. Elements with no
                    // value fall into the fallback group, so the fallback name can appear in the
                    // list.
                    foreach (var d in docs)
                        foreach (var group in GroupByParameter(d, param, out _, out _))
                            values.Add(group.Name);
                }
            }
            catch { }

            // The sort puts the fallback name last and numbers before text, with numbers ascending
            // and text compared case-insensitively. For example "10", "2", "B", "a" and the
            // fallback sort as "2", "10", "a", "B" and then the fallback. Parsing uses the current
            // culture.
            var fallbackKey = QUANOVIO.Shared.Lang.T(ResourceStrings.anU(), ResourceStrings.anu());
            var vals = values
                .OrderBy(v => v == fallbackKey ? 1 : 0)
                .ThenBy(v => double.TryParse(v, out _) ? 0 : 1)
                .ThenBy(v => double.TryParse(v, out var n) ? n : 0d)
                .ThenBy(v => v, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Exceptions from the callback are swallowed so the handler returns normally to Revit.
            try { OnValuesListed?.Invoke(vals); }
            catch { }
        }

        // Answer with the open model's path, or why there is none
        void DetectCurrentFile(UIApplication app)
        {
            // The checks run in order: no active document, then a family document, then a model
            // with no saved path or a missing file. Only a model that passes all three yields a
            // path.
            string path = null, error = null;
            try
            {
                var doc = app.ActiveUIDocument?.Document;
                if (doc == null)
                    error = QUANOVIO.Shared.Lang.T("No open document — open a model first.", "Nincs megnyitott dokumentum — előbb nyiss meg egy modellt.");
                else if (doc.IsFamilyDocument)
                    error = QUANOVIO.Shared.Lang.T("Family editor — no config for the model itself; run Send/detection on the model.", "Családszerkesztő — nincs konfiguráció magára a modellre; futtasd a küldést/érzékelést a modellen.");
                else if (string.IsNullOrEmpty(doc.PathName) || !File.Exists(doc.PathName))
                    error = QUANOVIO.Shared.Lang.T("The model isn't saved on disk yet — save it first, then detect again.", "A modell még nincs lemezen mentve — mentsd el, majd érzékeld újra.");
                else
                    path = doc.PathName;
            }
            catch (Exception ex) { error = ex.Message; }

            // Reports exactly the path or the error chosen above. Callback exceptions are ignored.
            try { OnCurrentPath?.Invoke(path, error); } catch { }
        }

        /// <summary>
        /// Exports every loaded link of ctx.Document once. Done links are counted, and unloaded or
        /// failed links are collected as "name — reason" lines that are added to ctx.messages at
        /// the end.
        /// </summary>
        void ExportLinkedModels(ExportContext ctx, string baseName, bool splitMode)
        {
            // Keys are compared case-insensitively. Links that are not loaded use a "MISSING|" key
            // with the type id, so they cannot collide with a path.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            int done = 0;
            List<RevitLinkInstance> links;
            // If the links cannot be collected, the method returns without adding any message.
            try { links = new FilteredElementCollector(ctx.Document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList(); }
            catch { return; }

            foreach (var link in links)
            {
                Document ld = null;
                try { ld = link.GetLinkDocument(); } catch { }
                var ldName = ld?.Title ?? link.Name;
                if (ld == null)
                {
                    // An unloaded link is reported once per link type, even when it has several
                    // instances.
                    if (seen.Add("MISSING|" + link.GetTypeId()?.ToString()))
                        parts.Add(ldName + " — " + QUANOVIO.Shared.Lang.T("not loaded in this session (already closed)", "nincs betöltve ebben a sessionben (már bezárva)"));
                    continue;
                }
                // A link loaded twice would export twice and overwrite itself → export once per path
                if (!seen.Add(ld.PathName ?? ld.Title)) continue;

                // The pause check runs before each link, and the run stops at the first false
                // answer.
                if (ctx.cancelCheck != null && !ctx.cancelCheck()) { ctx.cancelled = true; break; }
                ctx.progressReporter(QUANOVIO.Shared.Lang.T("Link: ", "Hivatkozás: ") + ld.Title);
                // For example, base "Tower" and link title "Struct.rvt" give "Tower_link_"
                // followed by SafeName of "Struct".
                var baseLink = baseName + "_link_" + QUANOVIO.Shared.DocKey.SafeName(Path.GetFileNameWithoutExtension(ld.Title));

                // Split mode reopens the link from its path as a separate copy. Whole mode exports
                // the linked document that is already in memory, with no view.
                if (splitMode)
                {
                    var lr = ExportLinkedSplit(ctx, ld.PathName, baseLink);
                    if (lr == null) done++; else parts.Add(ld.Title + " — " + lr);
                }
                else
                {
                    var dest = UniquePath(ctx.OutputFolder, baseLink, Settings.FileExtension);
                    if (TryExport(ld, ctx.OutputFolder, StripExtension(dest), null, out var lerr))
                        done++;
                    else
                        parts.Add(ld.Title + " — " + (lerr ?? "").Split('\n')[0].Trim());
                }
            }

            if (done > 0) ctx.messages.Add(QUANOVIO.Shared.Lang.T(done + " linked model(s) exported too", done + " hivatkozott modell is exportálva"));
            // Link problems go through ReasonGroup.Lines like the split failure reasons, with the
            // same arguments.
            if (parts.Count > 0) ctx.messages.AddRange(QUANOVIO.Shared.ReasonGroup.Lines(parts.Select(p => p.Contains(" — ") ? p : p + ResourceStrings.ccX()), "(", 20));
        }

        void ReportDone(bool ok, string status, string detail)
        {
            // Exceptions from the callback are swallowed so that a failing UI handler cannot drop
            // Execute into its catch and report a second time.
            try { OnFileDone?.Invoke(ok, status, detail); }
            catch { }
        }

        /// <summary>
        /// Returns just the file name with its directory dropped. The first of four
        /// resource-defined suffixes that matches, compared case-insensitively, is removed. If none
        /// matches, the name comes back unchanged. TryExport later joins the result with its
        /// folder.
        /// </summary>
        static string StripExtension(string path)
        {
            var name = Path.GetFileName(path);
            foreach (var ext in new[] { ResourceStrings.aOC(), ResourceStrings.aOc(), ResourceStrings.aOD(), ResourceStrings.aOd() })
            {
                if (name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                    return name.Substring(0, name.Length - ext.Length);
            }
            return name;
        }

        /// <summary>
        /// Tries name + extension first, then inserts a counter starting at 2 between two
        /// resource-defined separators. It keeps going until File.Exists is false. The path is only
        /// checked for existence, not reserved.
        /// </summary>
        static string UniquePath(string folder, string name, string extension)
        {
            var path = Path.Combine(folder, name + extension);
            int n = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, name + ResourceStrings.Cb() + n + ResourceStrings.bA() + extension);
                n++;
            }
            return path;
        }

        /// <summary>
        /// Returns true when the exact output exists, or when Directory.GetFiles finds anything for
        /// the pattern built from the name and extension. Any error returns false, so a file is
        /// only skipped when the check succeeded.
        /// </summary>
        static bool AlreadyDone(string folder, string name, string extension)
        {
            try
            {
                if (File.Exists(Path.Combine(folder, name + extension))) return true;
                return Directory.GetFiles(folder, name + ResourceStrings.aOE() + extension).Length != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares normalized full paths case-insensitively and skips linked documents. A document
        /// whose path cannot be read is passed over.
        /// </summary>
        static Document FindOpenDocument(UIApplication app, string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                foreach (Document d in app.Application.Documents)
                {
                    try
                    {
                        if (d.IsLinked) continue;
                        var p = d.PathName;
                        if (!string.IsNullOrEmpty(p) && string.Equals(Path.GetFullPath(p), full, StringComparison.OrdinalIgnoreCase))
                            return d;
                    }
                    catch { }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The first attempt detaches from central, preserving worksets, opens with all worksets
        /// closed and skips the audit. If it throws or returns null, a plain open without audit
        /// follows. error is set only when both attempts fail: it is the plain attempt's exception
        /// message, or the detach error, or a default message.
        /// </summary>
        static Document OpenDoc(Autodesk.Revit.ApplicationServices.Application app, string path, out string error)
        {
            error = null;
            var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
            string detachError = null;
            try
            {
                var options = new OpenOptions { DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets, Audit = false };
                options.SetOpenWorksetsConfiguration(new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets));
                var detached = QUANOVIO.Shared.OpenQuiet.Open(app, modelPath, options);
                if (detached != null) return detached;
            }
            catch (Exception ex) { detachError = ex.Message; }

            try
            {
                var plain = QUANOVIO.Shared.OpenQuiet.Open(app, modelPath, new OpenOptions { Audit = false });
                if (plain != null) return plain;
                error = detachError ?? QUANOVIO.Shared.Lang.T("Could not open the file.", "Nem sikerült megnyitni a fájlt.");
            }
            catch (Exception ex) { error = ex.Message; }
            return null;
        }

        // True when the file is already loaded in this session as a link
        static bool IsInOpenDocument(UIApplication app, string path)
        {
            try
            {
                var full = Path.GetFullPath(path);
                foreach (Document d in app.Application.Documents)
                {
                    try
                    {
                        if (!d.IsLinked) continue;
                        var p = d.PathName;
                        if (!string.IsNullOrEmpty(p) && string.Equals(Path.GetFullPath(p), full, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes the folder recursively. A null or empty path is a no-op, and errors are ignored,
        /// so an undeleted temp folder does not fail the export.
        /// </summary>
        static void TryDeleteDir(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch { }
        }

        /// <summary>
        /// Exports under a unique temporary name into folder, then renames each produced file from
        /// that name plus a suffix S to name plus S, replacing any existing file. It returns true
        /// only when files were produced and every move succeeded.
        /// </summary>
        bool TryExport(Document doc, string folder, string name, ElementId viewId, out string error)
        {
            error = null;
            // A GUID makes the temporary name unique, so the search below only matches files from
            // this one export.
            string tempName = ResourceStrings.aOf() + Guid.NewGuid().ToString("N");
            try
            {
                // Settings.Build receives the view id. A null id is used for whole-model exports.
                IFCExportOptions options = Settings.Build(doc, viewId);
                bool exported;
                try
                {
                    // The first attempt runs without a transaction. Only an exception that
                    // NeedsTransaction recognises triggers the retry inside one; any other
                    // exception goes to the outer catch.
                    exported = doc.Export(folder, tempName, options);
                }
                catch (Exception ex) when (NeedsTransaction(ex))
                {
                    using (var t = new Transaction(doc, ResourceStrings.aOG()))
                    {
                        t.Start();
                        exported = doc.Export(folder, tempName, options);
                        // The transaction is committed only in Custom mode with StoreIfcGuid.
                        // Otherwise it is rolled back, so the export leaves the document
                        // unchanged.
                        if (Settings.Mode == QUANOVIO.AutoDetach.Models.IfcExportSettings.ExportMode.Custom && Settings.StoreIfcGuid)
                            TxCheck.CommitOrThrow(t);
                        else
                            TxCheck.RollBackIfOpen(t);
                    }
                }

                var written = new string[0];
                // If the folder cannot be listed, written stays empty and the export counts as
                // producing nothing.
                try { written = Directory.GetFiles(folder, tempName + ResourceStrings.CB()); } catch { }
                // With no files written, the message differs depending on whether Export returned
                // true or false.
                if (written.Length == 0)
                {
                    error = exported
                        ? QUANOVIO.Shared.Lang.T(ResourceStrings.aOh(), ResourceStrings.aOI())
                        : QUANOVIO.Shared.Lang.T(ResourceStrings.aOg(), ResourceStrings.aOH());
                    return false;
                }

                foreach (var file in written)
                {
                    // Files ending with this resource-defined suffix are deleted instead of being
                    // renamed to the final name.
                    if (file.EndsWith(ResourceStrings.aOi(), StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(file); } catch { }
                        continue;
                    }
                    // The remainder after tempName, including the extension, is appended to name.
                    // An existing destination is deleted first, so output is overwritten.
                    var dest = Path.Combine(folder, name + Path.GetFileName(file).Substring(tempName.Length));
                    try
                    {
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(file, dest);
                        undoLog?.ApplyText(dest);
                    }
                    catch (Exception ex)
                    {
                        // The loop continues after a failed move. The last failure's message is
                        // kept and makes the method return false.
                        error = QUANOVIO.Shared.Lang.T(ResourceStrings.aOJ() + ex.Message, ResourceStrings.aOj() + ex.Message);
                    }
                }
                return error == null;
            }
            catch (Exception ex)
            {
                // On an unexpected exception, any files that already carry the temporary name are
                // deleted so they do not pile up in the output folder.
                error = ex.Message;
                try
                {
                    foreach (var leftover in Directory.GetFiles(folder, tempName + ResourceStrings.CB()))
                        File.Delete(leftover);
                }
                catch { }
                return false;
            }
        }

        /// <summary>
        /// Matches the exception message against two resource-defined fragments, the first
        /// case-insensitively and the second with ordinal case. A null exception or an empty
        /// message gives false.
        /// </summary>
        static bool NeedsTransaction(Exception ex)
        {
            var message = ex?.Message;
            return !string.IsNullOrEmpty(message)
                && (message.IndexOf(ResourceStrings.aOK(), StringComparison.OrdinalIgnoreCase) >= 0
                    || message.IndexOf(ResourceStrings.aOk(), StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Runs a split export of ctx.Document. Each group is exported through ExportGroup, which
        /// updates the counters and errors on ctx that Execute uses to choose the outcome.
        /// </summary>
        void ExportSplit(ExportContext ctx, bool byParameter, bool autoSplit)
        {
            var splitSpec = (Settings.SplitParam ?? "").Trim();
            bool noGrouping = false;
            // With a parameter, GroupByParameter also fills ctx.elementIds with every model
            // element. Without one, all model elements are listed directly. Either way
            // ctx.elementIds is the set that ExportGroupFile hides from.
            List<ExportGroup2> groups = byParameter ? GroupByParameter(ctx.Document, splitSpec, out ctx.elementIds, out noGrouping) : null;
            if (!byParameter)
                ctx.elementIds = ListModelElementIds(ctx.Document);
            // With no elements, only lastError is set. Execute then sees 0 exported, 0 failed and
            // 0 skipped, so it reports "Export failed" with this message.
            if (ctx.elementIds.Count == 0)
            {
                ctx.lastError = QUANOVIO.Shared.Lang.T("No parameter values on elements.", "Nincs paraméterérték az elemeken.");
                return;
            }

            // noGrouping is true when every element fell into the fallback group or there were no
            // groups at all. The whole model is then exported once, and its success or failure is
            // recorded as a single count.
            if (noGrouping)
            {
                ctx.messages.Add(QUANOVIO.Shared.Lang.T("Splitting by '" + splitSpec + "' (model has very many columns)", "Felosztás ezzel: '" + splitSpec + "' (a modellnek nagyon sok oszlopa van)"));
                var dest = UniquePath(ctx.OutputFolder, ctx.BaseName, Settings.FileExtension);
                ctx.progressReporter(QUANOVIO.Shared.Lang.T("Whole model", "Teljes modell"));
                if (TryExport(ctx.Document, ctx.OutputFolder, StripExtension(dest), null, out var wholeErr))
                {
                    ctx.exportedCount = 1;
                    return;
                }
                ctx.failedCount = 1;
                ctx.lastError = wholeErr;
                return;
            }

            // The first 3D view family type is needed to create each temporary isometric view.
            // Without one the split stops with an error.
            var viewType = new FilteredElementCollector(ctx.Document).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
            if (viewType == null)
            {
                ctx.lastError = QUANOVIO.Shared.Lang.T(ResourceStrings.aOn(), ResourceStrings.aOO());
                return;
            }
            ctx.viewFamilyTypeId = viewType.Id;
            Directory.CreateDirectory(ctx.ExportFolder);

            if (byParameter)
            {
                // Groups whose name is in ExcludeSet are dropped, and a message reports how many.
                // If every group is excluded, the split ends with lastError.
                var excluded = Settings.ExcludeSet();
                if (excluded.Count > 0)
                {
                    int before = groups.Count;
                    groups = groups.Where(g => !excluded.Contains(g.Name)).ToList();
                    if (groups.Count < before)
                        ctx.messages.Add(QUANOVIO.Shared.Lang.T(
                            ResourceStrings.aOo() + (before - groups.Count) + ResourceStrings.aOP(),
                            ResourceStrings.aKD() + (before - groups.Count) + ResourceStrings.aOp()));
                    if (groups.Count == 0)
                    {
                        ctx.lastError = QUANOVIO.Shared.Lang.T(ResourceStrings.aOQ(), ResourceStrings.aOq());
                        return;
                    }
                }

                foreach (var group in groups)
                {
                    // The group's key for the journal is its parameter value.
                    group.Key = group.Name;
                    // CrashedDepth is consulted only when SplitOnFailure is on; otherwise the
                    // value is -1. For example, a recorded depth of 0 on a group of at least 2
                    // elements skips the group's own export and exports 2 parts at depth 1. Any
                    // part that then fails splits into 3.
                    int crashedDepth = Settings.SplitOnFailure ? QUANOVIO.AutoDetach.Models.IfcExportJournal.CrashedDepth(ctx.sourcePath, group.Key) : -1;
                    if (crashedDepth >= 0 && crashedDepth < MaxSplitDepth && group.ElementIds.Count >= 2)
                    {
                        // this group crashed Revit last time: go straight one level deeper
                        ctx.messages.Add(QUANOVIO.Shared.Lang.T(
                            ResourceStrings.Bv() + group.Name + ResourceStrings.aOR(),
                            ResourceStrings.Bv() + group.Name + ResourceStrings.aOr()));
                        // The crash record is cleared before the deeper parts are exported, which
                        // start records of their own.
                        QUANOVIO.AutoDetach.Models.IfcExportJournal.Clear(ctx.sourcePath, group.Key);
                        foreach (var sub in SplitGroup(ctx.Document, group, crashedDepth + 2))
                        {
                            if (ctx.cancelled) break;
                            ExportGroup(ctx, sub, crashedDepth + 1);
                        }
                    }
                    else
                    {
                        ExportGroup(ctx, group, 0);
                    }
                    // Cancellation is checked after each group, so at most the group in progress
                    // finishes.
                    if (ctx.cancelled) break;
                }
            }
            else
            {
                // Without a parameter, the root group has a null Name, so its parts are named "1",
                // "2" and so on. It is split into 2 parts by X position and exported at depth 1,
                // so a failing part splits into 3.
                var root = new ExportGroup2 { Name = null, Key = ResourceStrings.CB(), ElementIds = ctx.elementIds };
                foreach (var part in SplitGroup(ctx.Document, root, 2))
                {
                    if (ctx.cancelled) break;
                    ExportGroup(ctx, part, 1);
                }
            }

            // Adds one summary line with the final failure count. Each failure's details are
            // already in failureReasons.
            if (ctx.failedCount > 0)
                ctx.messages.Add(QUANOVIO.Shared.Lang.T(ctx.failedCount + ResourceStrings.aOS(), ctx.failedCount + ResourceStrings.aOs()));
        }

        // Exports one group; on failure splits it further (up to MaxSplitDepth levels)
        void ExportGroup(ExportContext ctx, ExportGroup2 group, int depth)
        {
            string error = null;
            // Returns at once after cancellation. Otherwise it asks the pause check, and a false
            // answer marks the whole run as cancelled.
            if (ctx.cancelled) return;
            if (ctx.cancelCheck != null && !ctx.cancelCheck())
            {
                ctx.cancelled = true;
                return;
            }

            ctx.progressReporter(QUANOVIO.Shared.Lang.T(
                ResourceStrings.aOT() + group.Name + ResourceStrings.bA(),
                ResourceStrings.aOt() + group.Name + ResourceStrings.bA()));
            // The journal record brackets only the file export. If Revit dies inside it, the
            // record keeps the group key and depth for CrashedDepth on the next run.
            QUANOVIO.AutoDetach.Models.IfcExportJournal.Start(ctx.sourcePath, group.Key, depth);
            bool ok = ExportGroupFile(ctx, group, out error, out var outputPath);
            QUANOVIO.AutoDetach.Models.IfcExportJournal.End(ctx.sourcePath, group.Key);

            if (ok)
            {
                // An exported file that IsEmptyIfc reports as empty is deleted and counted as
                // skipped instead of exported.
                if (IsEmptyIfc(outputPath))
                {
                    DeleteOutput(outputPath);
                    ctx.skippedCount++;
                    return;
                }
                ctx.exportedCount++;
                return;
            }

            // For example, a failure at depth 1 with 5 elements splits into 3 parts at depth 2.
            // With only 2 elements, which is fewer than 3, the group is counted as failed.
            int pieces = depth + 2;
            if (Settings.SplitOnFailure && depth < MaxSplitDepth && group.ElementIds.Count >= pieces)
            {
                // The reason is recorded even though the group is split again. This explains the
                // extra part files in the final detail.
                ctx.failureReasons.Add(QUANOVIO.Shared.Lang.T(
                    group.Name + ResourceStrings.aOU() + error + ResourceStrings.aOu() + pieces + ResourceStrings.aOV(),
                    group.Name + ResourceStrings.aOv() + error + ResourceStrings.aOW() + pieces + ResourceStrings.aOw()));
                foreach (var sub in SplitGroup(ctx.Document, group, pieces))
                {
                    if (ctx.cancelled) break;
                    ExportGroup(ctx, sub, depth + 1);
                }
                return;
            }

            // Final failure: it counts once, becomes lastError and adds a "name — error" reason.
            ctx.failedCount++;
            ctx.lastError = error;
            ctx.failureReasons.Add(group.Name + " — " + error);
        }

        // Creates a temporary 3D view that hides everything outside the group, exports it,
        // then rolls the whole transaction group back.
        bool ExportGroupFile(ExportContext ctx, ExportGroup2 group, out string error, out string outputPath)
        {
            error = null;
            outputPath = null;
            var doc = ctx.Document;
            // Every change, including the view and the hidden elements, happens inside this
            // transaction group. The finally rolls it back, so the document ends unchanged even
            // after a successful export.
            using (var tg = new TransactionGroup(doc, ResourceStrings.aOX()))
            {
                tg.Start();
                try
                {
                    View3D view;
                    using (var t = new Transaction(doc, "QUANOVIO IFC part view"))
                    {
                        var fho = t.GetFailureHandlingOptions();
                        // Failures raised by the view transaction are cleared after a rollback, so
                        // they don't stay with the document.
                        fho.SetClearAfterRollback(true);
                        t.SetFailureHandlingOptions(fho);
                        t.Start();
                        view = View3D.CreateIsometric(doc, ctx.viewFamilyTypeId);
                        // Removes any view template from the new view. A failure to do so is
                        // ignored.
                        try { view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                        // Membership is compared by the numeric id value, which gives fast lookups
                        // for large groups.
                        var keep = new HashSet<long>(group.ElementIds.Select(id => QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(id)));
                        // Hides every element of the split set that is outside this group,
                        // skipping ids that no longer resolve and elements the view cannot hide.
                        // Elements outside ctx.elementIds are left visible.
                        var hide = ctx.elementIds
                            .Where(id => !keep.Contains(QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(id)))
                            .Where(id =>
                            {
                                var e = doc.GetElement(id);
                                return e != null && e.CanBeHidden(view);
                            })
                            .ToList();
                        if (hide.Count > 0) view.HideElements(hide);
                        TxCheck.CommitOrThrow(t);
                    }

                    // For example, base "Tower" and group "L2_link_1" give "Tower_link_" plus
                    // SafeName of "L2_link_1", made unique and stripped of its extension.
                    var name = StripExtension(UniquePath(ctx.ExportFolder, ctx.BaseName + "_link_" + QUANOVIO.Shared.DocKey.SafeName(group.Name), Settings.FileExtension));
                    // outputPath assumes the file lands at name + FileExtension. IsEmptyIfc checks
                    // exactly this path.
                    outputPath = Path.Combine(ctx.ExportFolder, name + Settings.FileExtension);
                    // The export runs while the transaction group is still open, so the temporary
                    // view exists. The rollback in the finally comes afterwards.
                    return TryExport(doc, ctx.ExportFolder, name, view.Id, out error);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return false;
                }
                finally
                {
                    try { TxCheck.RollBackIfOpen(tg); } catch { }
                }
            }
        }

        /// <summary>
        /// Only files with the resource-defined suffix are examined. The file is scanned line by
        /// line for a resource-defined marker, and the first line containing it means not empty. A
        /// missing file, another suffix or a read error returns false, so the output is kept.
        /// </summary>
        static bool IsEmptyIfc(string path)
        {
            try
            {
                if (path == null || !path.EndsWith(ResourceStrings.aOd(), StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                    return false;
                using (var reader = new StreamReader(path))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.IndexOf(ResourceStrings.aOY(), StringComparison.OrdinalIgnoreCase) >= 0)
                            return false;
                    }
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Removes the output and a companion file named with the resource-defined suffix appended.
        /// Each delete ignores its own errors.
        /// </summary>
        static void DeleteOutput(string path)
        {
            try { File.Delete(path); } catch { }
            try { File.Delete(path + ResourceStrings.aOi()); } catch { }
        }

        // Splits a group into up to 'count' parts, keeping nested families with their
        // top-level host and ordering the clusters by position along X.
        static List<ExportGroup2> SplitGroup(Document doc, ExportGroup2 group, int count)
        {
            // Clusters elements by their top-level host and orders the clusters by the minimum X
            // of each cluster's first element.
            var clusters = group.ElementIds
                .GroupBy(id => QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(GetTopLevelId(doc, id)))
                .Select(g => g.ToList())
                .OrderBy(ids => GetMinX(doc, ids))
                .ToList();
            // Uses ceiling division. For example, 7 clusters into 3 parts gives size 3, so the
            // parts hold 3, 3 and 1 clusters. With 2 clusters into 4 parts the size is 1, empty
            // parts are dropped and only 2 parts come back.
            int size = (clusters.Count + count - 1) / count;
            var result = new List<ExportGroup2>();
            for (int i = 0; i < count; i++)
            {
                var ids = clusters.Skip(i * size).Take(size).SelectMany(c => c).ToList();
                if (ids.Count > 0)
                {
                    result.Add(new ExportGroup2
                    {
                        Name = (group.Name == null ? "" : group.Name + "_link_") + (i + 1).ToString(),
                        Key = (group.Key ?? ResourceStrings.CB()) + ResourceStrings.X() + (i + 1).ToString(),
                        ElementIds = ids,
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Looks only at the cluster's first element. A missing element or bounding box, or any
        /// error, gives 0 for ordering.
        /// </summary>
        static double GetMinX(Document doc, List<ElementId> ids)
        {
            try
            {
                var box = doc.GetElement(ids[0])?.get_BoundingBox(null);
                return box == null ? 0d : box.Min.X;
            }
            catch { return 0d; }
        }

        /// <summary>
        /// Walks up SuperComponent for at most 20 levels. It returns the first instance with no
        /// parent, or a parent that is not a FamilyInstance. A non-instance element, any error, or
        /// a chain longer than 20 levels returns the original id.
        /// </summary>
        static ElementId GetTopLevelId(Document doc, ElementId id)
        {
            try
            {
                var instance = doc.GetElement(id) as FamilyInstance;
                for (int i = 0; instance != null && i < 20; i++)
                {
                    var parent = instance.SuperComponent;
                    if (parent == null) return instance.Id;
                    instance = parent as FamilyInstance;
                    if (instance == null) return parent.Id;
                }
            }
            catch { }
            return id;
        }

        /// <summary>
        /// Keeps non-type, view-independent elements in model categories and excludes link
        /// instances.
        /// </summary>
        static List<ElementId> ListModelElementIds(Document doc)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType().WhereElementIsViewIndependent()
                .Where(e => e.Category != null && e.Category.CategoryType == CategoryType.Model && !(e is RevitLinkInstance))
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// Groups model elements by the text of paramName. The value is read once per top-level
        /// host and cached, so nested families always land in their host's group. The element's own
        /// parameter is tried first, then its type's, and the fallback key is used when neither has
        /// a value.
        /// </summary>
        static List<ExportGroup2> GroupByParameter(Document doc, string paramName, out List<ElementId> allIds, out bool noGrouping)
        {
            allIds = new List<ElementId>();
            var groups = new Dictionary<string, ExportGroup2>(StringComparer.Ordinal);
            var fallbackKey = QUANOVIO.Shared.Lang.T(ResourceStrings.anU(), ResourceStrings.anu());
            var keyByRoot = new Dictionary<long, string>();
            Func<Element, string> readKey = e =>
            {
                var value = ReadParameterText(e, paramName);
                if (value == null)
                {
                    try
                    {
                        var type = doc.GetElement(e.GetTypeId());
                        if (type != null) value = ReadParameterText(type, paramName);
                    }
                    catch { }
                }
                return value ?? fallbackKey;
            };

            foreach (var id in ListModelElementIds(doc))
            {
                var element = doc.GetElement(id);
                if (element == null) continue;
                allIds.Add(id);
                var rootId = GetTopLevelId(doc, id);
                long rootKey = QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(rootId);
                if (!keyByRoot.TryGetValue(rootKey, out var key))
                {
                    // Reads from the root element when it resolves, and otherwise from the element
                    // itself.
                    var source = rootId == id ? element : doc.GetElement(rootId) ?? element;
                    keyByRoot[rootKey] = key = readKey(source);
                }
                if (!groups.TryGetValue(key, out var group))
                {
                    group = new ExportGroup2 { Name = key };
                    groups[key] = group;
                }
                group.ElementIds.Add(id);
            }

            // && binds tighter than ||, so this is true when there are no groups, or when the
            // fallback group is the only one.
            noGrouping = groups.Count == 0 || groups.Count == 1 && groups.ContainsKey(fallbackKey);
            return groups.Values
                .OrderBy(g => g.Name == fallbackKey ? 1 : 0)
                .ThenBy(g => double.TryParse(g.Name, out _) ? 0 : 1)
                .ThenBy(g => double.TryParse(g.Name, out var n) ? n : 0d)
                .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Integers prefer the formatted value string and fall back to the raw integer. Doubles and
        /// element ids use only the formatted string. Blank text or any error returns null, which
        /// sends the caller on to the type or the fallback key.
        /// </summary>
        static string ReadParameterText(Element element, string name)
        {
            try
            {
                var p = element.LookupParameter(name);
                if (p == null || !p.HasValue) return null;
                string text = null;
                switch (p.StorageType)
                {
                    case StorageType.String:
                        text = p.AsString();
                        break;
                    case StorageType.Integer:
                        text = p.AsValueString() ?? p.AsInteger().ToString();
                        break;
                    case StorageType.Double:
                        text = p.AsValueString();
                        break;
                    case StorageType.ElementId:
                        text = p.AsValueString();
                        break;
                }
                text = text?.Trim();
                return string.IsNullOrEmpty(text) ? null : text;
            }
            catch { return null; }
        }

        // Parameter names of model elements in the host and its loaded links; sampled
        // per category and cached per document.
        static readonly Dictionary<string, List<string>> ParamNameCache =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gathers parameter names for the active model and each loaded link, merging them
        /// case-insensitively and sorting them for display. Each document's list is cached under
        /// "PathName|Title". Nothing in this class removes cache entries, so parameters added later
        /// are missed until the process restarts.
        /// </summary>
        internal static List<string> GetParameterNames(UIApplication app)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var doc = app?.ActiveUIDocument?.Document;
                if (doc == null) return new List<string>();
                var docs = new List<Document> { doc };
                foreach (var link in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                {
                    try
                    {
                        var ld = link.GetLinkDocument();
                        if (ld != null && !docs.Contains(ld)) docs.Add(ld);
                    }
                    catch { }
                }

                foreach (var d in docs)
                {
                    var dkey = d.PathName + "|" + d.Title;
                    if (!ParamNameCache.TryGetValue(dkey, out var names))
                    {
                        names = new List<string>();
                        var taken = new Dictionary<long, int>();
                        foreach (var em in new FilteredElementCollector(d).WhereElementIsNotElementType().WhereElementIsViewIndependent())
                        {
                            try
                            {
                                var cat = em.Category;
                                if (cat == null || cat.CategoryType != CategoryType.Model || em is RevitLinkInstance) continue;
                                var cKey = QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(cat.Id);
                                taken.TryGetValue(cKey, out var had);
                                // Samples at most 3 elements per model category. A parameter found
                                // only on other elements of that category is not listed.
                                if (had >= 3) continue;          // enough samples of this category
                                taken[cKey] = had + 1;
                                foreach (Parameter p in em.Parameters)
                                {
                                    var pn = p.Definition?.Name;
                                    if (!string.IsNullOrWhiteSpace(pn) && !names.Contains(pn)) names.Add(pn);
                                }
                            }
                            catch { }
                        }
                        ParamNameCache[dkey] = names;
                    }

                    foreach (var n in names) set.Add(n);
                }
            }
            catch { }
            return set.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// One export unit. Name appears in progress text and file names. Key identifies the unit
        /// in the journal. ElementIds are the elements kept visible for it.
        /// </summary>
        class ExportGroup2
        {
            public string Name;
            public string Key;
            public List<ElementId> ElementIds = new List<ElementId>();
        }

        /// <summary>
        /// Run state for one document's split export. The counters and lastError drive Execute's
        /// outcome, and cancelled stops every loop once set.
        /// </summary>
        class ExportContext
        {
            public Document Document;
            public string sourcePath;
            /// <summary>
            /// Execute sets both folders to the same output folder. Whole-model and link exports
            /// write to OutputFolder, and group parts write to ExportFolder.
            /// </summary>
            public string OutputFolder;
            public string ExportFolder;
            public string BaseName;
            public Action<string> progressReporter;
            public List<string> messages;
            /// <summary>
            /// Every element in the split. ExportGroupFile hides whichever of these are outside the
            /// current group.
            /// </summary>
            public List<ElementId> elementIds;
            public ElementId viewFamilyTypeId;
            public int exportedCount;
            public int failedCount;
            public int skippedCount;
            public string lastError;
            /// <summary>
            /// Returns false to cancel. A null check never cancels.
            /// </summary>
            public Func<bool> cancelCheck;
            public bool cancelled;
            public List<string> failureReasons = new List<string>();
        }
    }
}
