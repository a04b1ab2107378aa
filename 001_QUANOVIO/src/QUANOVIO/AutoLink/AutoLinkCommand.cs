/*
 * Implements a Revit external command that links, reloads or places Revit and DWG files in the
 * active document according to choices made in AutoLinkDialog. Execute first gathers the
 * document's CAD imports, CAD links and Revit link types into info lists and passes them to the
 * dialog. After the dialog closes, it runs exactly one result mode, checked in a fixed order:
 * cleanup plan, DWG placement per view, RVT reload, DWG reload, and finally adding the selected
 * RVT files. Each mode records per-item errors instead of stopping, reports through a progress
 * window, and ends with a summary TaskDialog. For DWG placement, helpers snapshot ImportInstance
 * ids before each import, find the newly created instance, and shift it along the view's right
 * direction past what the view already shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using CheckBoxSelection;

namespace QUANOVIO.AutoLink
{
    /// <summary>
    /// Manual transaction mode is needed because every mode below starts its own Transaction or
    /// TransactionGroup rather than running inside one supplied by Revit.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoLinkCommand : IExternalCommand
    {
        // 1 m = 3.28084 ft — Revit API item lengths are in feet.
        private const double OneMeterInFeet = 3.28084;

        /// <summary>
        /// Returns Cancelled when the dialog is not confirmed or no file is selected. Returns
        /// Failed, with message set, when an exception escapes. Otherwise it returns the result of
        /// the chosen mode.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            Document doc = uiApp.ActiveUIDocument.Document;
            // Assigned before the try block, so it is set even if anything later throws.
            App.UIApp = uiApp;

            // Any exception not caught by the inner handlers ends here, and its text is handed
            // back to Revit through message.
            try
            {
                // 既存リンクの情報収集
                var existingRvtLinks = new List<ExistingLinkInfo>();
                // Holds one entry per linked CADLinkType and one entry per non-linked import
                // instance; the two kinds are told apart by IsLink.
                var existingDwgLinks = new List<ExistingDwgLinkInfo>();
                // Every ImportInstance is visited, so several instances of the same linked DWG
                // type are seen, and the duplicate checks below keep only the first of them.
                foreach (ImportInstance ele in new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance)).Cast<ImportInstance>())
                {
                    // A failure on one element is swallowed, so that element is simply left out of
                    // the list.
                    try
                    {
                        // Instances whose type cannot be resolved are skipped, because both the
                        // path and the id come from the type.
                        Element type = doc.GetElement(ele.GetTypeId());
                        if (type == null) continue;

                        // For linked instances, this drops repeats of the same type, so two
                        // placements of one linked DWG produce one entry. For imports the stored
                        // id is the instance id, not the type id, so this check never matches
                        // them.
                        if (existingDwgLinks.Any(info => info.LinkTypeId == type.Id && ele.IsLinked == info.IsLink)) continue;
                        string typeName = type.Name ?? string.Empty;
                        if (string.IsNullOrEmpty(typeName)) continue;
                        // The type name becomes the default path: "Plan.dwg" is kept as is, while
                        // "Plan" becomes "Plan.dwg"; the extension test ignores case.
                        string dwgPath = typeName.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) ? typeName : typeName + ".dwg";
                        if (ele.IsLinked)
                        {
                            // Linked entries are unique by type id, whatever the IsLink flag of an
                            // earlier entry.
                            if (existingDwgLinks.Any(info => info.LinkTypeId == type.Id)) continue;

                            var cadType = type as CADLinkType;
                            if (cadType is not null)
                            {
                                // The path from Shared.LinkPath.Of replaces the name-derived path
                                // only when it is non-empty.
                                string linkPath = Shared.LinkPath.Of(cadType);
                                if (!string.IsNullOrEmpty(linkPath)) dwgPath = linkPath;
                            }
                            existingDwgLinks.Add(new ExistingDwgLinkInfo
                            {
                                LinkTypeId = type.Id,
                                FilePath = dwgPath,
                                IsLink = true,
                                OwnerViewId = ele.OwnerViewId
                            });
                        }
                        else
                        {
                            // Imports have no shared link type to reload, so the instance's own id
                            // is stored; each import instance therefore gets its own entry.
                            existingDwgLinks.Add(new ExistingDwgLinkInfo
                            {
                                LinkTypeId = ele.Id,
                                FilePath = dwgPath,
                                IsLink = false,
                                OwnerViewId = ele.OwnerViewId
                            });
                        }
                    }
                    catch { }
                }

                // Gathers Revit link types whose external reference resolves to an absolute,
                // user-visible path ending in .rvt; types failing any of these steps are skipped
                // silently.
                foreach (RevitLinkType rlt in new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType)).Cast<RevitLinkType>())
                {
                    try
                    {
                        ExternalFileReference efr = rlt.GetExternalFileReference();
                        if (efr == null) continue;
                        ModelPath mp = efr.GetAbsolutePath();
                        if (mp == null) continue;

                        string fullPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                        if (string.IsNullOrEmpty(fullPath)) continue;
                        if (!fullPath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) continue;

                        existingRvtLinks.Add(new ExistingLinkInfo
                        {
                            LinkTypeId = rlt.Id,
                            FilePath = fullPath
                        });
                    }
                    catch { }
                }

                // Empty lists are passed as null, so the dialog sees null rather than an empty
                // collection when nothing exists.
                var dialog = new AutoLinkDialog(uiApp,
                    existingRvtLinks.Count > 0 ? existingRvtLinks : null,
                    existingDwgLinks.Count > 0 ? existingDwgLinks : null);
                // The delegate captures doc, so LinkCleanupService.Scan runs only when the dialog
                // calls the loader, not at this point.
                dialog.SetLinkTreeLoader(() => LinkCleanupService.Scan(doc));
                Shared.Msg.AttachOwner(dialog);

                // ShowDialog returns a nullable bool; both false and null count as cancel.
                if (dialog.ShowDialog() != true)
                    return Result.Cancelled;

                // 他の結果モードより先にチェックし、ひとつのダイアログの応答で完結させる。
                if (dialog.CleanupPlan != null)
                {
                    // The cleanup result returned by LinkCleanupService.Execute is shown through
                    // Shared.Msg.Notify, and the command reports success without checking it.
                    Shared.Msg.Notify(
                        LinkCleanupService.Execute(uiApp, doc, dialog.CleanupPlan),
                        "リンクロード完了");
                    return Result.Succeeded;
                }

                // DWGリンク（位置調整付き）の結果がある場合
                if (dialog.DwgLinkResults != null && dialog.DwgLinkResults.Count > 0)
                {
                    // Each mode below returns directly, so if the dialog fills several result
                    // lists, only the first non-empty one in this order is acted on.
                    return LinkDwgFilesToViews(uiApp, doc, dialog);
                }

                // RVTリンク再読込の結果がある場合
                if (dialog.RelinkResults != null && dialog.RelinkResults.Count > 0)
                {
                    return ReloadRvtLinks(doc, dialog.RelinkResults);
                }

                // DWGファイルリンク再読込の結果がある場合
                if (dialog.DwgRelinkResults != null && dialog.DwgRelinkResults.Count > 0)
                {
                    return ReloadDwgLinks(doc, dialog.DwgRelinkResults);
                }

                // 通常のRVTリンク追加処理
                var selectedFiles = dialog.SelectedFiles;
                // Reached only when no other mode produced results; an empty selection is treated
                // as a cancel.
                if (selectedFiles == null || selectedFiles.Count == 0)
                    return Result.Cancelled;

                // 現在のドキュメント内の既存リンクを取得（リンクの再読み込みと新規リンクの判定に使用）
                var existingTypes = new FilteredElementCollector(doc)
                    .OfClass(typeof(RevitLinkType))
                    .Cast<RevitLinkType>()
                    .ToList();

                // newFiles have no matching link type, skippedFiles match a loaded type, and
                // linksToLoad match a type that is not loaded.
                var newFiles = new List<string>();
                var skippedFiles = new List<string>();
                var linksToLoad = new List<RevitLinkType>();
                // Kept in step with linksToLoad, holding the selected file name shown in the
                // confirmation prompt for each type.
                var linksToLoadNames = new List<string>();

                foreach (string selectedFile in selectedFiles)
                {
                    // Matching uses only the base name, so "C:\A\Tower.rvt" and "D:\B\Tower.rvt"
                    // both map to an existing link named Tower, whatever folder it was linked
                    // from.
                    string baseName = Path.GetFileNameWithoutExtension(selectedFile);
                    // The first link type that matches wins; MatchesLinkName compares against the
                    // type name and then against the file path.
                    var existingType = existingTypes.FirstOrDefault(linkType => MatchesLinkName(linkType, baseName));

                    if (existingType != null)
                    {
                        // 既存リンクの読み込みステータスを確認
                        LinkedFileStatus status;
                        // If the status cannot be read, the link is treated as loaded, so the file
                        // is skipped rather than reloaded.
                        try { status = existingType.GetLinkedFileStatus(); }
                        catch { status = LinkedFileStatus.Loaded; }
                        if (status == LinkedFileStatus.Loaded)
                            skippedFiles.Add(selectedFile);
                        else
                        {
                            // Two selected files with the same base name can match the same type;
                            // this check loads that type only once, and lists only the first
                            // file's name.
                            if (!linksToLoad.Contains(existingType))
                            {
                                linksToLoad.Add(existingType);
                                linksToLoadNames.Add(Path.GetFileName(selectedFile));
                            }
                        }
                    }
                    else
                        newFiles.Add(selectedFile);
                }

                int loadedCount = 0;
                bool cancelled = false;
                int addedCount = 0;
                var loadErrors = new List<string>();

                if (linksToLoad.Count > 0)
                {
                    // Loading is confirmed as a batch. Choosing No leaves these links unloaded,
                    // and they are counted neither as loaded nor as skipped.
                    var loadPrompt = new TaskDialog(Shared.Lang.T(
                        "既存リンクの再読み込み", "Reload existing links"))
                    {
                        MainInstruction = Shared.Lang.T(
                            $"{linksToLoad.Count}件の未読み込みリンクを読み込みますか？",
                            $"Load {linksToLoad.Count} unloaded links?"),
                        MainContent = Shared.Lang.T("対象ファイル:\n", "Target files:\n") +
                            string.Join("\n", linksToLoadNames.Select(name => "  • " + name)),
                        CommonButtons = TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No,
                        DefaultButton = TaskDialogResult.Yes
                    };

                    if (loadPrompt.Show() == TaskDialogResult.Yes)
                    {
                        // The scope object is disposed in finally whether loading finishes, breaks
                        // or throws; the null-conditional call allows Scope to return null.
                        var quietScope = Shared.OpenQuiet.Scope();
                        try
                        {
                            // The using declaration disposes the progress window when the try
                            // block ends, which is before the quiet scope is disposed in finally.
                            using var progress = ProgressWindow.Create("リンクをロード中...", true, null, false);
                            int index = 0;
                            foreach (RevitLinkType linkType in linksToLoad)
                            {
                                // A false result from WaitWhilePaused stops loading the remaining
                                // links; links already loaded stay loaded.
                                if (!progress.WaitWhilePaused()) break;
                                progress.ReportProgress(
                                    Shared.Lang.T("読み込み中: " + linkType.Name,
                                              "Loading: " + linkType.Name),
                                    index++, linksToLoad.Count, null);
                                try
                                {
                                    // Each type is loaded on its own and outside any Transaction
                                    // here. Only a LinkLoaded result counts as success; any other
                                    // result or a null result is recorded as incomplete.
                                    LinkLoadResult loadResult = linkType.Load();
                                    if (loadResult != null && loadResult.LoadResult == LinkLoadResultType.LinkLoaded)
                                        loadedCount++;
                                    else
                                        loadErrors.Add(Shared.Lang.T($"{linkType.Name} (読み込み未完了)",
                                                          $"{linkType.Name} (load incomplete)"));
                                }
                                catch (Exception ex)
                                {
                                    loadErrors.Add($"{linkType.Name}: {ex.Message}");
                                }
                            }
                            // Cancelling during loading also prevents the new-file step below from
                            // starting.
                            if (progress.IsCancelled) cancelled = true;
                        }
                        finally { quietScope?.Dispose(); }
                    }
                }

                var addErrors = new List<string>();
                var placementFallbacks = new List<string>();

                // New files are added only when loading was not cancelled; otherwise they are not
                // attempted and are not reported.
                if (newFiles.Count > 0 && !cancelled)
                {
                    var quietScope = Shared.OpenQuiet.Scope();
                    try
                    {
                        using var progress = ProgressWindow.Create("リンクを追加中...", true, null, false);
                        // All new links share one transaction. Per-file exceptions are caught
                        // inside the loop, so files that succeed are still committed when others
                        // fail.
                        using (Transaction linkTx = new Transaction(doc, "リンク追加"))
                        {
                            linkTx.Start();
                            int index = 0;

                            foreach (string newFile in newFiles)
                            {
                                if (!progress.WaitWhilePaused()) break;
                                progress.ReportProgress(
                                    Shared.Lang.T("追加中: " + Path.GetFileName(newFile),
                                              "Adding: " + Path.GetFileName(newFile)),
                                    index++, newFiles.Count, null);
                                try
                                {
                                    var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(newFile);
                                    // The false argument asks for an absolute rather than a
                                    // relative stored path.
                                    var linkOptions = new RevitLinkOptions(false);
                                    // The returned result's ElementId is the new RevitLinkType,
                                    // and an instance of it is then created below.
                                    LinkLoadResult createResult = RevitLinkType.Create(doc, modelPath, linkOptions);
                                    // Read for every file, so all files in one run share the
                                    // placement chosen in the dialog.
                                    var placement = dialog.RvtPlacement;
                                    // Shared placement is attempted first; if it throws, the
                                    // instance is created with the default placement and the file
                                    // name goes into placementFallbacks.
                                    if (placement == ImportPlacement.Shared)
                                    {
                                        try
                                        {
                                            RevitLinkInstance.Create(doc, createResult.ElementId,
                                                ImportPlacement.Shared);
                                        }
                                        catch
                                        {
                                            RevitLinkInstance.Create(doc, createResult.ElementId);
                                            placementFallbacks.Add(Path.GetFileName(newFile));
                                        }
                                    }
                                    else
                                    {
                                        // Non-shared modes create the instance at the default
                                        // position and then, except for Origin, shift it.
                                        var instance = RevitLinkInstance.Create(doc, createResult.ElementId);
                                        if (placement != ImportPlacement.Origin)
                                        {
                                            // 配置オプションに合わせた位置へ移動する。
                                            if (LinkCleanupService.TryComputePlacement(doc, createResult.ElementId,
                                                    instance.GetLinkDocument(), placement, out Transform placementTransform, out string placementError)
                                                && placementTransform.Origin.GetLength() > 1e-9)
                                                ElementTransformUtils.MoveElement(doc, instance.Id, placementTransform.Origin);
                                            else if (placementError != null)
                                                placementFallbacks.Add(Path.GetFileName(newFile));
                                        }
                                    }

                                    // Counted as added even when placement fell back, because the
                                    // link and instance exist either way.
                                    addedCount++;
                                }
                                catch (Exception ex)
                                {
                                    // The message stays attached to the file name, so the grouped
                                    // report can show which file failed.
                                    addErrors.Add(Path.GetFileName(newFile) + ": " + ex.Message);
                                }
                            }

                            // The cancel flag is read before the commit, so links added before a
                            // cancel are still committed.
                            if (progress.IsCancelled) cancelled = true;
                            // The transaction is handed to TxCheck.CommitOrThrow; anything it
                            // throws is caught by the outer handler and ends the command as
                            // Failed.
                            TxCheck.CommitOrThrow(linkTx);
                        }
                    }
                    finally { quietScope?.Dispose(); }
                }

                // The summary collects lines in a fixed order: cancel notice, added, placement
                // fallbacks, loaded, skipped, load errors, import errors.
                var summary = new StringBuilder();
                if (cancelled)
                    summary.AppendLine(Shared.Lang.T("処理が途中で停止されました。", "Processing was cancelled."));

                if (addedCount > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"新規リンクを{addedCount}件インポートしました。",
                        $"Imported {addedCount} new RVT links."));
                }

                // 警告・エラーを同梱して表示
                if (placementFallbacks.Count > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"インポートに失敗したリンク（{placementFallbacks.Count}件）:",
                        $"{placementFallbacks.Count} link(s) failed to import:"));
                    foreach (string name in placementFallbacks) summary.AppendLine($"  • {name}");
                }

                if (loadedCount > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"既存リンクを{loadedCount}件ロードしました。",
                        $"Loaded {loadedCount} RVT links."));
                }

                if (skippedFiles.Count > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"読み込み済みのためスキップ: {skippedFiles.Count}件",
                        $"Skipped (already linked): {skippedFiles.Count}"));
                    foreach (string file in skippedFiles) summary.AppendLine($"  • {Path.GetFileName(file)}");
                }

                // 理由別にまとめて表示
                if (loadErrors.Count > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"読み込みエラー（{loadErrors.Count}件）:",
                        $"Load errors ({loadErrors.Count}):"));
                    summary.AppendLine(Shared.ReasonGroup.Text(loadErrors, "理由: ", 20));
                }
                if (addErrors.Count > 0)
                {
                    summary.AppendLine(Shared.Lang.T(
                        $"インポートエラー（{addErrors.Count}件）:",
                        $"Import error ({addErrors.Count}):"));
                    summary.AppendLine(Shared.ReasonGroup.Text(addErrors, "理由: ", 20));
                }

                // Only skips, add errors and load errors switch the title to the warning form;
                // placement fallbacks alone do not.
                TaskDialog resultDialog = new TaskDialog(
                    (skippedFiles.Count > 0 || addErrors.Count > 0 || loadErrors.Count > 0) ?
                        Shared.Lang.T("リンクロード完了（警告あり）", "Link load complete (with warnings)") :
                        "リンクロード完了")
                {
                    MainInstruction = Shared.Lang.T(
                        $"{selectedFiles.Count} 件中 処理完了 {addedCount}件／再読込 {loadedCount}件／スキップ {skippedFiles.Count}件／失敗 {addErrors.Count + loadErrors.Count}件",
                        $"{selectedFiles.Count} selected: {addedCount} added, {loadedCount} reloaded, {skippedFiles.Count} skipped, {addErrors.Count + loadErrors.Count} failed"),
                    MainContent = summary.ToString()
                };
                resultDialog.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Giving Revit the exception text through message lets it show why the command
                // failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// RVTリンクのLoadedFile名またはパスが指定値と一致するか判定する。
        /// RevitLinkType.Name はファイル名（拡張子なし）であることを前提とするが、
        /// 将来の変更に備えてファイル名比較にフォールバックする。
        /// </summary>
        private static bool MatchesLinkName(RevitLinkType rlt, string expectedBaseName)
        {
            // An empty base name never matches, so a selected path with no file name cannot pair
            // with an arbitrary link.
            if (string.IsNullOrEmpty(expectedBaseName)) return false;

            try
            {
                // The name is compared after stripping any extension, ignoring case: a type named
                // "Tower.rvt" or "Tower" both match the base name "tower".
                string name = rlt.Name;
                if (!string.IsNullOrEmpty(name) && string.Equals(
                        Path.GetFileNameWithoutExtension(name),
                        expectedBaseName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch { /* ここから先はフォールバック */ }

            // Falls back to the file path when the name test fails or throws. The absolute path is
            // tried first, then the stored path; only the file-name part of the result is
            // compared.
            try
            {
                var efr = rlt.GetExternalFileReference();
                if (efr != null)
                {
                    string fp = null;
                    try
                    {
                        var mp = efr.GetAbsolutePath();
                        if (mp != null)
                            fp = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                    }
                    catch { }

                    if (string.IsNullOrEmpty(fp))
                    {
                        try
                        {
                            // GetPath may hold a relative path, but since only the file name
                            // without extension is compared, that is enough here.
                            var mp = efr.GetPath();
                            if (mp != null)
                                fp = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                        }
                        catch { }
                    }

                    if (!string.IsNullOrEmpty(fp) && string.Equals(
                            Path.GetFileNameWithoutExtension(fp),
                            expectedBaseName,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// DWGファイルをビューごとにリンク/インポート（位置調整付き）する
        /// </summary>
        private static Result LinkDwgFilesToViews(UIApplication uiApp, Document doc, AutoLinkDialog dialog)
        {
            // One options object is shared by every file and view in this run; ThisViewOnly is set
            // so each DWG is placed in a single view.
            var options = new DWGImportOptions
            {
                ColorMode = dialog.DwgColorMode,
                VisibleLayersOnly = dialog.DwgVisibleLayersOnly,
                Unit = dialog.DwgUnit,
                Placement = dialog.DwgPlacement,
                ThisViewOnly = true
            };

            // failures collects per-file and per-view messages, and processedCount counts
            // committed imports.
            var failures = new List<string>();
            int processedCount = 0;
            bool cancelled = false;

            // movedCount and unadjustedCount come from SpreadInView, and skippedCount counts
            // already-linked paths skipped when the user declined to continue.
            int movedCount = 0;
            int unadjustedCount = 0;
            int skippedCount = 0;

            // Aggregate by target view to avoid cross-view link replacement
            var viewIds = new List<ElementId>();
            // Keys are the view id text, and viewIds keeps the order in which views first appear,
            // so views are processed in dialog row order.
            var pathsByView = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var row in dialog.DwgLinkResults)
            {
                // Rows without a view or without paths are dropped before any counting, so they do
                // not appear in the totals.
                if (row == null || row.ViewId == null) continue;
                if (row.DwgPaths == null || row.DwgPaths.Count == 0) continue;
                string key = row.ViewId.ToString();
                if (!pathsByView.TryGetValue(key, out var paths))
                {
                    paths = new List<string>();
                    pathsByView[key] = paths;
                    viewIds.Add(row.ViewId);
                }
                foreach (var path in row.DwgPaths)
                {
                    // Within one view, a path is queued once, ignoring case. The same file can
                    // still be queued for several views.
                    if (!paths.Any(existing =>
                            string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
                    {
                        paths.Add(path);
                    }
                }
            }

            // リンクモードでは、既にリンク済みのDWGを再度リンクする前に確認する。
            HashSet<string> linkedPaths = dialog.DwgIsLink
                ? GetLinkedCadPaths(doc)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool proceedWithLinked = true;
            if (linkedPaths.Count > 0)
            {
                // 置き換え対象のパスを収集
                var linkedNames = new List<string>();
                // Builds a list of distinct file names of queued paths that are already linked,
                // compared after NormalizePath on both sides.
                foreach (var viewId in viewIds)
                {
                    foreach (var path in pathsByView[viewId.ToString()])
                    {
                        if (linkedPaths.Contains(NormalizePath(path)))
                        {
                            string name = Path.GetFileName(path);
                            if (!linkedNames.Contains(name)) linkedNames.Add(name);
                        }
                    }
                }
                if (linkedNames.Count > 0)
                {
                    // At most ten names are listed. With 13 names, ten lines are shown and the
                    // text for the 3 extra is appended.
                    string nameList = string.Join("\n", linkedNames.Take(10).Select(name => "  - " + name));
                    if (linkedNames.Count > 10)
                        nameList += Shared.Lang.T(
                            $"ほか{linkedNames.Count - 10}件",
                            $" and {linkedNames.Count - 10} more");
                    // Answering No does not stop the run. Only the already-linked paths are
                    // skipped later, and every other path is still processed.
                    proceedWithLinked = Shared.Msg.Show(
                        Shared.Lang.T(
                            $"ネットワークリンクを含む {linkedNames.Count} 件の既存リンクは\n" +
                            "再読込の度に Revit の上位リンクの内容を丸ごと含む状態に\n" +
                            $"作り替わります（Revit の仕様。対象: {nameList}）。\n\n" +
                            "原本ファイルは変更しないため、ファイルが膨らむことはありません。\n" +
                            "開き直し時の表示戻りを避けたい場合は「いいえ」で中止し、\n" +
                            "ネットワークの各階を個別のプロジェクトへ移してから再読込してください。\n\n" +
                            "原本の確実な復旧には処理前のバックアップを使用してください。\n" +
                            "（「はい」を選ぶと、このダイアログの次に表示する\n" +
                            "『バックアップを保存します』で保存先フォルダを指定します）\n\n" +
                            "続行しますか？",
                            $"{linkedNames.Count} existing link(s) including a network link will be\n" +
                            "replaced so they contain the entire content of Revit's upper link\n" +
                            $"on every reload (Revit's behavior; targets: {nameList}).\n\n" +
                            "The original file is never modified, so the files do not grow.\n" +
                            "If you want to avoid the display regression when reopening the\n" +
                            "project, choose No and move each floor of the network to a\n" +
                            "separate project before reloading.\n\n" +
                            "For reliable restoration of the originals, use the backup saved\n" +
                            "before processing.\n" +
                            "(Selecting Yes lets you pick the backup folder in the\n" +
                            "\"Backup will be saved\" dialog shown next.)\n\n" +
                            "Continue?"),
                        "DWGリンクと配置調整",
                        System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
                }
            }

            // The total counts every queued path, including ones later skipped, so the progress
            // index still advances over skipped paths.
            int totalCount = viewIds.Sum(viewId => pathsByView[viewId.ToString()].Count);
            int progressIndex = 0;
            // Each file runs in its own Transaction inside one TransactionGroup. Failed files roll
            // back alone, and Assimilate merges the committed ones into a single undo step.
            using (Shared.OpenQuiet.Scope())
            using (var progress = ProgressWindow.Create("DWGリンクと配置調整", true, null, false))
            using (var txGroup = new TransactionGroup(doc, "DWGリンクと配置調整"))
            {
                txGroup.Start();

                foreach (ElementId viewId in viewIds)
                {
                    // Cancelling is checked between views; inside a view, WaitWhilePaused ends
                    // only the inner loop.
                    if (progress.IsCancelled) break;

                    Autodesk.Revit.DB.View view = null;
                    try { view = doc.GetElement(viewId) as Autodesk.Revit.DB.View; }
                    catch { }

                    if (view == null)
                    {
                        // A view that cannot be resolved is reported once and all of its paths are
                        // skipped without touching the progress index.
                        failures.Add(Shared.Lang.T($"指定したビューが見つかりません(ID: {viewId})",
                            $"The specified view was not found (ID: {viewId})"));
                        continue;
                    }

                    var viewPaths = pathsByView[viewId.ToString()];

                    // Spreading is turned off for Centered placement, so centered imports stay
                    // where Revit puts them.
                    bool spread = dialog.DwgSpreadInView && dialog.DwgPlacement != ImportPlacement.Centered;
                    var direction = spread ? GetSpreadDirection(view) : null;
                    double spanEnd = 0.0;
                    bool hasSpan = false;

                    if (spread)
                    {
                        // The span end starts at the far edge of imports already in the view. If
                        // none can be measured, hasSpan stays false and the first new import is
                        // not moved, but its extent sets the starting span.
                        hasSpan = MeasureViewSpan(doc, view, direction, out spanEnd);
                    }

                    foreach (string path in viewPaths)
                    {
                        // A false result stops this view's remaining paths; the outer loop then
                        // stops on IsCancelled.
                        if (!progress.WaitWhilePaused()) break;

                        string fileName = Path.GetFileName(path);
                        progress.ReportProgress(
                            Shared.Lang.T("追加中: " + fileName + " → " + view.Name,
                                      "Adding: " + fileName + " → " + view.Name),
                            progressIndex++, totalCount, null);

                        // Both sides are normalized, so a path spelled differently from the stored
                        // link path, such as with "..", still counts as linked.
                        bool alreadyLinked = linkedPaths.Contains(NormalizePath(path));
                        if (alreadyLinked && !proceedWithLinked)
                        {
                            skippedCount++;
                            continue;
                        }

                        using (var tx = new Transaction(doc, "DWGインポート: " + fileName))
                        {
                            try
                            {
                                tx.Start();

                                // The snapshot is taken inside the transaction but before the
                                // import, so FindCreatedImport can tell this operation's instance
                                // apart from ones in other views.
                                var existingIds = GetImportInstanceIds(doc);
                                ElementId linkedId = ElementId.InvalidElementId;

                                if (dialog.DwgIsLink)
                                {
                                    options.ThisViewOnly = true;
                                    try
                                    {
                                        // If Link throws, the file is created with
                                        // ImportInstance.Create using the same options. Its
                                        // result's ElementId is used, or the invalid id when the
                                        // result is null.
                                        doc.Link(path, options, view, out linkedId);
                                    }
                                    catch
                                    {
                                        ImportInstance.Create(doc, view, path, options, out LinkLoadResult fallbackResult);
                                        linkedId = fallbackResult != null ? fallbackResult.ElementId : ElementId.InvalidElementId;
                                    }
                                }
                                else
                                {
                                    // The import path reports its new element through linkedId in
                                    // the same way.
                                    doc.Import(path, options, view, out linkedId);
                                }

                                // Regenerating before the lookup brings geometry up to date, so
                                // the bounding boxes that SpreadInView reads reflect the new
                                // instance.
                                doc.Regenerate();

                                // リンクの場合はImportInstanceでなくCADLinkTypeが返ることがあるため、
                                // 作成されたImportInstanceを特定して確定する
                                ElementId createdId = FindCreatedImport(doc, linkedId, existingIds);
                                // When no new instance can be identified, the transaction is
                                // rolled back. The message notes whether the file was already
                                // linked.
                                if (createdId == ElementId.InvalidElementId)
                                {
                                    TxCheck.RollBackIfOpen(tx);
                                    failures.Add(alreadyLinked
                                        ? Shared.Lang.T(
                                            fileName + " / " + view.Name + ": 既存リンク インスタンス",
                                            fileName + " / " + view.Name + ": existing link instance")
                                        : Shared.Lang.T(
                                            fileName + " / " + view.Name + ": リンク インスタンス",
                                            fileName + " / " + view.Name + ": link instance"));
                                    continue;
                                }
                                var importInstance = doc.GetElement(createdId) as ImportInstance;

                                // When a view-only placement produced an instance that is not
                                // view-specific, the file is rolled back and reported rather than
                                // kept in every view.
                                if (options.ThisViewOnly && importInstance != null && !importInstance.ViewSpecific)
                                {
                                    TxCheck.RollBackIfOpen(tx);
                                    failures.Add(Shared.Lang.T(
                                        fileName + " / " + view.Name + ": ビュー固有に設定できない（既存インポートを保持）",
                                        fileName + " / " + view.Name + ": could not be set view-specific (existing import kept)"));
                                    continue;
                                }

                                if (spread)
                                {
                                    // spanEnd and hasSpan are passed by reference, so each import
                                    // in this view is placed past the previous one and the next
                                    // starts past it in turn.
                                    PlacementOutcome outcome = SpreadInView(doc, view, createdId, direction, ref spanEnd, ref hasSpan);
                                    if (outcome == PlacementOutcome.Moved)
                                        movedCount++;
                                    else if (outcome == PlacementOutcome.Failed)
                                        unadjustedCount++;
                                }

                                // processedCount rises only after the commit call returns; an
                                // exception from it is caught below and recorded as a failure.
                                TxCheck.CommitOrThrow(tx);
                                processedCount++;
                            }
                            catch (Exception ex)
                            {
                                // Rollback is attempted only if the transaction is still open, and
                                // any error from it is ignored so the original message is kept.
                                try { TxCheck.RollBackIfOpen(tx); } catch { }
                                failures.Add(fileName + " / " + view.Name + ": " + ex.Message);
                            }
                        }
                    }
                }

                // Assimilate runs even after a cancel, so files committed before it remain as one
                // undo step.
                cancelled = progress.IsCancelled;
                txGroup.Assimilate();
            }

            var summary = new StringBuilder();
            if (cancelled) summary.AppendLine(Shared.Lang.T("処理が途中で停止されました。", "Processing was cancelled."));
            if (processedCount > 0) summary.AppendLine(Shared.Lang.T($"DWGを{processedCount}件インポートしました。", $"Imported {processedCount} DWG files."));
            if (movedCount > 0) summary.AppendLine(Shared.Lang.T($"配置位置に合わせたビューは{movedCount}件調整しました。", $"Adjusted {movedCount} views to the alignment placement."));
            if (unadjustedCount > 0) summary.AppendLine(Shared.Lang.T($"他ビューと重なるため{unadjustedCount}件の配置をスキップしました。", $"Skipped {unadjustedCount} placements because they overlapped other views."));
            if (skippedCount > 0) summary.AppendLine(Shared.Lang.T($"リンク済みのためスキップ: {skippedCount}件", $"Skipped (already linked): {skippedCount}"));
            if (failures.Count > 0)
            {
                summary.AppendLine(Shared.Lang.T($"失敗リンク（{failures.Count}件）:", $"Failed links ({failures.Count}):"));
                summary.AppendLine(Shared.ReasonGroup.Text(failures, "理由: ", 20));
            }
            var resultDialog = new Autodesk.Revit.UI.TaskDialog(failures.Count > 0
                ? Shared.Lang.T("リンク完了（警告あり）", "Links complete (with warnings)")
                : Shared.Lang.T("リンク完了", "Links complete"));
            resultDialog.MainInstruction = Shared.Lang.T(
                $"処理 {processedCount}件／警告 {failures.Count}件",
                $"Processed: {processedCount}, warnings: {failures.Count}");
            resultDialog.MainContent = summary.ToString();
            resultDialog.Show();
            // The result is Failed when nothing was committed, even when every path was only
            // skipped.
            return processedCount > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// RVTリンクの再読み込み結果を処理
        /// </summary>
        private static Result ReloadRvtLinks(Document doc, List<RelinkResult> relinkResults)
        {
            // Reloads each chosen RevitLinkType from its new path. LoadFrom is called outside any
            // Transaction here, and each failure is recorded without stopping the loop.
            var failures = new List<string>();
            int reloadedCount = 0;
            bool cancelled = false;

            using (Shared.OpenQuiet.Scope())
            using (var progress = ProgressWindow.Create(
                Shared.Lang.T("RVTリンクを再読み込み中...", "Reloading RVT links..."), true, null, false))
            {
                int index = 0;
                foreach (RelinkResult relink in relinkResults)
                {
                    if (!progress.WaitWhilePaused()) break;
                    progress.ReportProgress(
                        Shared.Lang.T("再読み込み中: " + Path.GetFileName(relink.NewFilePath),
                                  "Reloading: " + Path.GetFileName(relink.NewFilePath)),
                        index++, relinkResults.Count, null);

                    try
                    {
                        // The type id comes from the dialog row; if it no longer resolves to a
                        // RevitLinkType, the row fails with a generic message.
                        var linkType = doc.GetElement(relink.LinkTypeId) as RevitLinkType;
                        if (linkType == null)
                        {
                            failures.Add(Shared.Lang.T("対象のリンクが見つかりません", "Target link not found"));
                            continue;
                        }

                        var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(relink.NewFilePath);
                        // Every call opens the linked file with all worksets open.
                        var worksetConfig = new WorksetConfiguration(WorksetConfigurationOption.OpenAllWorksets);
                        linkType.LoadFrom(modelPath, worksetConfig);
                        reloadedCount++;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(Path.GetFileName(relink.NewFilePath) + ": " + ex.Message);
                    }
                }

                cancelled = progress.IsCancelled;
            }

            var summary = new StringBuilder();
            if (cancelled) summary.AppendLine(Shared.Lang.T("処理が途中で停止されました。", "Processing was cancelled."));
            if (reloadedCount > 0) summary.AppendLine(Shared.Lang.T($"RVTリンクを{reloadedCount}件再読込しました。", $"Reloaded {reloadedCount} RVT links."));
            if (failures.Count > 0)
            {
                summary.AppendLine(Shared.Lang.T($"失敗リンク（{failures.Count}件）:", $"Failed links ({failures.Count}):"));
                summary.AppendLine(Shared.ReasonGroup.Text(failures, "理由: ", 20));
            }
            var resultDialog = new Autodesk.Revit.UI.TaskDialog(failures.Count > 0
                ? Shared.Lang.T("再読み込み完了（警告あり）", "Reload complete (with warnings)")
                : Shared.Lang.T("再読み込み完了", "Reload complete"));
            resultDialog.MainInstruction = Shared.Lang.T(
                $"{relinkResults.Count} 件中 処理 {reloadedCount}件／警告 {failures.Count}件",
                $"{relinkResults.Count} selected: {reloadedCount} processed, {failures.Count} warnings");
            resultDialog.MainContent = summary.ToString();
            resultDialog.Show();
            return reloadedCount > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// DWGファイルリンクの再読み込み結果を処理
        /// </summary>
        private static Result ReloadDwgLinks(Document doc, List<DwgRelinkResult> relinkResults)
        {
            // Reloads chosen CAD links from new paths, one Transaction each inside a
            // TransactionGroup, so a failed file does not undo the others.
            var failures = new List<string>();
            int reloadedCount = 0;
            bool cancelled = false;

            using (Shared.OpenQuiet.Scope())
            using (var progress = ProgressWindow.Create(
                Shared.Lang.T("DWGファイルを再読み込み中...", "Reloading DWG files..."),
                true, null, false))
            using (var txGroup = new TransactionGroup(doc, "Reloading DWG files..."))
            {
                txGroup.Start();
                int index = 0;
                foreach (DwgRelinkResult relink in relinkResults)
                {
                    if (!progress.WaitWhilePaused()) break;
                    string fileName = Path.GetFileName(relink.NewFilePath);
                    progress.ReportProgress(
                        Shared.Lang.T("再読み込み中: " + fileName, "Reloading: " + fileName),
                        index++, relinkResults.Count, null);

                    try
                    {
                        // Rows for imports are not reloaded; they are listed among the failures
                        // with their own message.
                        if (!relink.IsLink)
                        {
                            // インポート（非リンク）は再読込の対象外
                            failures.Add(Shared.Lang.T(
                                fileName + "（インポートのため0km位置で歪み未調整）",
                                fileName + " (not distortion-checked at 0 km because it was imported)"));
                            continue;
                        }

                        // The stored id must resolve to a CADLinkType; for import rows the stored
                        // id is an instance id, which is why those rows are handled first.
                        var cadType = doc.GetElement(relink.LinkTypeId) as CADLinkType;
                        if (cadType == null)
                        {
                            failures.Add(Shared.Lang.T(
                                fileName + ": CADリンクが見つかりません",
                                fileName + ": CAD link not found"));
                            continue;
                        }

                        // The file is checked before the transaction starts, so a missing file is
                        // reported with its full path and no transaction is opened.
                        if (!File.Exists(relink.NewFilePath))
                        {
                            failures.Add(Shared.Lang.T(
                                fileName + ": 指定ファイルが存在しません (" + relink.NewFilePath + ")",
                                fileName + ": specified file does not exist (" + relink.NewFilePath + ")"));
                            continue;
                        }

                        using (var tx = new Transaction(doc, "DWG再読込: " + fileName))
                        {
                            tx.Start();
                            // The link type is repointed at the new file; exceptions go to the
                            // catch below with the file name attached.
                            cadType.LoadFrom(relink.NewFilePath);
                            TxCheck.CommitOrThrow(tx);
                        }
                        reloadedCount++;
                    }
                    catch (Exception ex)
                    {
                        failures.Add(fileName + ": " + ex.Message);
                    }
                }
                cancelled = progress.IsCancelled;
                // Assimilate merges the reloads that committed into one undo step, even after a
                // cancel.
                txGroup.Assimilate();
            }

            var summary = new StringBuilder();
            if (cancelled) summary.AppendLine(Shared.Lang.T("処理が途中で停止されました。", "Processing was cancelled."));

            if (reloadedCount > 0) summary.AppendLine(Shared.Lang.T($"DWGを{reloadedCount}件再読込しました。", $"Reloaded {reloadedCount} DWG files."));

            if (failures.Count > 0)
            {
                summary.AppendLine(Shared.Lang.T($"失敗リンク（{failures.Count}件）:", $"Failed links ({failures.Count}):"));
                summary.AppendLine(Shared.ReasonGroup.Text(failures, "理由: ", 20));
            }

            var resultDialog = new Autodesk.Revit.UI.TaskDialog(failures.Count > 0
                ? Shared.Lang.T("再読み込み完了（警告あり）", "Reload complete (with warnings)")
                : Shared.Lang.T("再読み込み完了", "Reload complete"));
            resultDialog.MainInstruction = Shared.Lang.T(
                $"{relinkResults.Count} 件中 処理 {reloadedCount}件／警告 {failures.Count}件",
                $"{relinkResults.Count} selected: {reloadedCount} processed, {failures.Count} warnings");
            resultDialog.MainContent = summary.ToString();
            resultDialog.Show();
            return reloadedCount > 0 ? Result.Succeeded : Result.Failed;
        }

        /// <summary>
        /// 現在のドキュメント内に存在するCADリンクの絶対パス集合を取得する。
        /// DWGファイルを既に（1回でも）リンクしているか判定するために使う。
        /// </summary>
        private static HashSet<string> GetLinkedCadPaths(Document doc)
        {
            // Paths are stored after NormalizePath and compared ignoring case. A type that fails
            // to resolve is skipped, and a failure of the whole collector yields whatever was
            // gathered so far.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var cad in new FilteredElementCollector(doc)
                    .OfClass(typeof(CADLinkType)).Cast<CADLinkType>())
                {
                    try
                    {
                        var efr = cad.GetExternalFileReference();
                        if (efr == null) continue;
                        var mp = efr.GetAbsolutePath();
                        if (mp == null) continue;
                        string fp = ModelPathUtils.ConvertModelPathToUserVisiblePath(mp);
                        if (!string.IsNullOrWhiteSpace(fp)) result.Add(NormalizePath(fp));
                    }
                    catch { }
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Null becomes an empty string and blank text is returned unchanged. Otherwise
        /// Path.GetFullPath resolves the path, so "C:\a\..\b.dwg" becomes "C:\b.dwg". A path it
        /// rejects is returned as given.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return path ?? string.Empty;
            try { return Path.GetFullPath(path); }
            catch { return path; }
        }

        /// <summary>インポート/リンク操作より前に存在していた ImportInstance の Id 集合。
        /// この集合に含まれない ImportInstance を「今回作成されたインスタンス」と判定する
        /// ことで、別ビューの既存インポートを誤って確定/移動してしまうのを防ぐ。</summary>
        private static HashSet<string> GetImportInstanceIds(Document doc)
        {
            // Ids are stored as text with ordinal comparison, matching how FindCreatedImport looks
            // them up.
            var result = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                foreach (ElementId id in new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance)).ToElementIds())
                {
                    result.Add(id.ToString());
                }
            }
            catch { }
            return result;
        }

        /// <summary>Import / Link 直後の戻り値を、最初は直接確認し、
        /// 必要な時だけ今回の操作前に存在しなかったインスタンスから特定する。</summary>
        private static ElementId FindCreatedImport(Document doc, ElementId reportedId, HashSet<string> preExistingIds)
        {
            // The id reported by the call is used when it resolves to an ImportInstance. Otherwise
            // the first ImportInstance missing from the snapshot, in collector order, is taken; if
            // there is none, or an exception occurs, the invalid id is returned.
            try
            {
                if (reportedId != null
                    && reportedId != ElementId.InvalidElementId
                    && doc.GetElement(reportedId) is ImportInstance)
                {
                    return reportedId;
                }

                foreach (ElementId id in new FilteredElementCollector(doc)
                    .OfClass(typeof(ImportInstance)).ToElementIds())
                {
                    if (!preExistingIds.Contains(id.ToString()))
                        return id;
                }
            }
            catch { }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// 対象ビューに含まれる ImportInstance（既存インポート含む）の
        /// 配置移動方向の広がりの終端を計測する。
        /// </summary>
        private static bool MeasureViewSpan(Document doc, Autodesk.Revit.DB.View view, XYZ dir, out double span)
        {
            // Collects every ImportInstance in the view and keeps only the largest upper bound
            // along dir. For example, ranges ending at 10, 40 and 25 feet give a span of 40. Lower
            // bounds are not used.
            span = 0.0;
            bool found = false;
            try
            {
                foreach (Element element in new FilteredElementCollector(doc, view.Id)
                    .OfClass(typeof(ImportInstance)).ToElements())
                {
                    if (TryGetProjectedRange(element, view, dir, out double lo, out double hi))
                    {
                        if (!found || hi > span) span = hi;
                        found = true;
                    }
                }
            }
            catch { }
            return found;
        }

        /// <summary>
        /// ビューの右方向（横方向）を移動方向とする。
        /// </summary>
        private static XYZ GetSpreadDirection(Autodesk.Revit.DB.View view)
        {
            // Falls back to the X axis when the view has no usable right direction, so callers
            // always get a unit vector.
            XYZ dir = null;
            try { dir = view.RightDirection; }
            catch { }
            if (dir == null || dir.IsZeroLength()) return XYZ.BasisX;
            return dir.Normalize();
        }

        /// <summary>
        /// 取り込んだインスタンスを、既存の配置範囲の先へずらして並べる。
        /// </summary>
        private static PlacementOutcome SpreadInView(Document doc, Autodesk.Revit.DB.View view, ElementId importId,
                                     XYZ dir, ref double spanEnd, ref bool nextFrom)
        {
            // With a span end of 40 ft and an import spanning 0 to 100 ft, the gap is max(3.28084,
            // 5) = 5, so the import moves 45 ft and now spans 45 to 145 ft. The span end then
            // becomes 145. A 20 ft wide import gets the 1 m minimum gap instead.
            try
            {
                var element = doc.GetElement(importId);
                if (element == null) return PlacementOutcome.Failed;

                if (!TryGetProjectedRange(element, view, dir, out double lo, out double hi))
                    return PlacementOutcome.Failed;

                var outcome = PlacementOutcome.Unchanged;
                if (nextFrom)
                {
                    // 最低1m、または幅の5%の余白
                    double gap = Math.Max(OneMeterInFeet,
                        (hi - lo) * 0.05);
                    double desired = spanEnd + gap;
                    double move = desired - lo;
                    // A move of 1e-6 ft or less means the import already starts past the desired
                    // point, so it stays where it is and the outcome is Unchanged.
                    if (move > 1e-6)
                    {
                        // A pinned element is unpinned just for the move and re-pinned afterwards,
                        // whether the move succeeds or fails.
                        bool wasPinned = false;
                        try
                        {
                            wasPinned = element.Pinned;
                            if (wasPinned) element.Pinned = false;
                        }
                        catch { }

                        try
                        {
                            ElementTransformUtils.MoveElement(doc, importId, dir.Multiply(move));
                            lo += move;
                            hi += move;
                            outcome = PlacementOutcome.Moved;
                        }
                        catch
                        {
                            try
                            {
                                if (wasPinned) element.Pinned = true;
                            }
                            catch { }
                            // After a failed move, spanEnd and nextFrom are left as they were, so
                            // the next import is measured against the same end.
                            return PlacementOutcome.Failed;
                        }
                        try
                        {
                            if (wasPinned) element.Pinned = true;
                        }
                        catch { }
                    }
                }
                // With no span yet, the end becomes this import's upper bound. Otherwise it is the
                // larger of the current end and this import's upper bound. Later imports then
                // start from here.
                spanEnd = Math.Max(nextFrom ? spanEnd : hi, hi);
                nextFrom = true;
                return outcome;
            }
            catch { return PlacementOutcome.Failed; }
        }

        /// <summary>
        /// Uses the view's bounding box, or the model box if that is missing. All eight corners are
        /// mapped through the box transform and projected onto dir; the smallest and largest
        /// projections become lo and hi. For example, with corners (0,0,0) to (10,5,0) and dir X,
        /// the result is 0 to 10 ft.
        /// </summary>
        private static bool TryGetProjectedRange(Element element, Autodesk.Revit.DB.View view, XYZ dir,
                                    out double lo, out double hi)
        {
            lo = 0.0;
            hi = 0.0;
            Autodesk.Revit.DB.BoundingBoxXYZ bb = null;
            try { bb = element.get_BoundingBox(view); }
            catch { }
            if (bb == null)
            {
                try { bb = element.get_BoundingBox(null); }
                catch { }
            }
            if (bb == null || bb.Min == null || bb.Max == null) return false;

            // The start values are the extremes of double, so the first projected corner always
            // replaces both.
            double mn = double.MaxValue;
            double mx = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                var c = new XYZ(
                    (i & 1) == 0 ? bb.Min.X : bb.Max.X,
                    (i & 2) == 0 ? bb.Min.Y : bb.Max.Y,
                    (i & 4) == 0 ? bb.Min.Z : bb.Max.Z);
                if (bb.Transform != null) c = bb.Transform.OfPoint(c);
                double p = c.DotProduct(dir);
                if (p < mn) mn = p;
                if (p > mx) mx = p;
            }
            if (mn > mx) return false;
            lo = mn;
            hi = mx;
            return true;
        }

        /// <summary>
        /// Moved means the import was shifted. Unchanged means it stayed put but its range was
        /// still recorded. Failed means it could not be measured or moved.
        /// </summary>
        private enum PlacementOutcome
        {
            Moved = 0,
            Unchanged = 1,
            Failed = 2,
        }
    }
}
