/*
 * Runs a reserved plan from the schedule window. It validates the plan and either starts a
 * one-second countdown timer or begins at once. It then runs up to three steps in order (load
 * table, create native schedules, export to Excel), repeating them for each profile when the plan
 * has several. The steps share window fields: pendingCount is the current step index from 0 to 2,
 * completedSteps drives the progress bar, profileIndex picks the profile, and fieldNames and
 * errorLines collect report lines. Each step is queued on the Dispatcher, and ExecuteStep or
 * ReportFailure advances the counters and calls RunNextStep again, so the chain continues past
 * failures until ShowCompletionReport.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        #region 逻辑层辅助：预约运行

        // 确定按钮点击处理
        private void OnRunClicked(object sender, RoutedEventArgs e)
        {
            // 拦截重复执行
            if (isBusy) return;
            // 校验预约计划
            string validation = reservationPlan.Validate();
            // Validate returns null for an acceptable plan, otherwise a message that is shown
            // before the run is abandoned.
            if (validation != null)
            {
                Msg.Notify(this, validation, Lang.T("计划任务","Plan Task"));
                return;
            }
            // 仅保存时强制要求当前已加载表格，避免导出空表到 Excel
            if (reservationPlan.DoExcelExport && !reservationPlan.DoLoad)
            {
                // This check applies only when exporting without a load step, because the export
                // then uses whatever table the window already holds. That is the MTO table in MTO
                // mode, else the schedule table, and a null or empty table stops the run.
                DataTable ews = IsMtoMode() ? mtoTable : scheduleTable;
                if (ews == null || ews.Rows.Count == 0)
                {
                    Msg.Notify(this, Lang.T("请先预览加载一次表格再执行保存", "Please preview and load the table first before saving"), Lang.T("计划任务","Plan Task"));
                    return;
                }
            }
            // 预览 DataTable 带改动警示
            if (IsDirty || hasExistingMtoData)
            {
                // Any answer other than Yes cancels the run and leaves the preview as it is.
                if (Msg.Notify(this, Lang.T("当前界面预览的表格包含未保存的撤销重做或参数改动，继续将清除它们。是否继续？","Table changes detected. Continue and discard them?"), Lang.T("计划任务","Plan Task"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
            }
            // Zero or a negative number of minutes skips the countdown and starts the pipeline
            // immediately.
            int deferMinutes = ReadMinutes();
            if (deferMinutes > 0)
            {
                // The active document's key is stored when the run is reserved, before the timer
                // starts.
                expectedDocumentKey = GetDocumentKey();
                // For example, clicking at 14:20 with 15 minutes gives countdownEnd 14:35, which
                // the message shows in HH:mm form.
                countdownEnd = DateTime.Now.AddMinutes(deferMinutes);
                SetBusy(true);
                // Math.Max keeps the bar's Maximum at 1 or more even when the plan reports zero
                // steps.
                progressBar.Maximum = Math.Max(1, reservationPlan.StepCount);
                progressBar.Value = 0;
                refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                refreshTimer.Tick += OnCountdownTick;
                refreshTimer.Start();
                // Calling the tick handler once by hand fills in the countdown display without
                // waiting a full second for the first tick.
                OnCountdownTick(null, EventArgs.Empty);
                SetMessage(Lang.T($"预约计划将在{deferMinutes}分钟后（{countdownEnd:HH:mm}）执行，期间可在此窗口直接查看倒计时与执行进度；必要时可通过「立刻执行」提前完成，或再次点击「确定」重置倒计时。", $"Scheduled run in {deferMinutes} minutes (at {countdownEnd:HH:mm})."));
            }
            else BeginRun();
        }

        // 开始执行清空缓存并在进度条显示准备就绪
        private void BeginRun()
        {
            // Per-run report lists, counters and flags are reset, so nothing from an earlier run
            // leaks into this one's report or step order.
            fieldNames = new List<string>();
            errorLines = new List<string>();
            isAborted = false;
            pendingCount = 0; completedSteps = 0;
            // A multi-profile plan copies EffectiveProfileEntries into a new list for this run.
            // Otherwise the list is empty, so profileIndex stays 0 and no profile switch happens.
            profileNames = reservationPlan.IsMultiProfile ? new List<string>(reservationPlan.EffectiveProfileEntries) : new List<string>();
            profileIndex = 0;
            previewTables.Clear(); exportedFiles.Clear();
            startTime = DateTime.Now;
            SetBusy(true);
            progressBar.Maximum = Math.Max(1, reservationPlan.StepCount);
            progressBar.Value = 0;
            // Once the state is reset, RunNextStep queues the first enabled step.
            RunNextStep();
        }

        // 顺序执行流水线
        private void RunNextStep()
        {
            // An aborted run goes straight to the completion report with the aborted flag and
            // skips the remaining steps.
            if (isAborted)
            {
                ShowCompletionReport(true, null);
                return;
            }
            // Skips the step slots the plan turns off. For example, with DoLoad and
            // DoNativeSchedule false and DoExcelExport true, pendingCount moves 0→1→2 and stops at
            // 2. With all three false it reaches 3.
            while (pendingCount < 3 && !(
                (pendingCount == 0 && reservationPlan.DoLoad) ||
                (pendingCount == 1 && reservationPlan.DoNativeSchedule) ||
                (pendingCount == 2 && reservationPlan.DoExcelExport)))
            {
                pendingCount++;
            }

            // A value of 3 means every slot for the current profile is done.
            if (pendingCount >= 3)
            {
                // With three profiles, profileIndex moves 0→1→2. At 2 the test 3 < 3 fails and the
                // final report is shown.
                if (profileIndex + 1 < profileNames.Count)
                {
                    profileIndex++;
                    // The next profile restarts at step 0 and logs a line marking the switch.
                    pendingCount = 0;
                    fieldNames.Add(Lang.T($"切换排程配置【{profileNames[profileIndex]}】", $"Switch to schedule config \"{profileNames[profileIndex]}\""));
                    RunNextStep();
                    return;
                }
                ShowCompletionReport(false, null);
                return;
            }

            // The step is copied into a local so the queued lambda runs the step chosen now, not a
            // later value of pendingCount.
            int currentStep = pendingCount;
            // The stage text is filled only when there is more than one profile.
            string stageName = profileNames.Count > 1
                ? $"预约表格 {profileIndex + 1}/{profileNames.Count}（配置 {CurrentReserveProfile}）"
                : "";
            statusText.Text = Lang.T($"执行第 {completedSteps + 1}/{reservationPlan.StepCount}（{stageName}） 步：{GetModeLabel(currentStep)}",$"Step {completedSteps + 1}/{reservationPlan.StepCount} ({stageName}): {GetModeLabel(currentStep)}");
            // Background priority is below WPF's render priority, so the new status text can paint
            // before the step's work blocks the UI thread.
            Dispatcher.BeginInvoke(new Action(() => ExecuteStep(currentStep)), DispatcherPriority.Background);
        }

        /// <summary>
        /// Maps a step index to its label; any value other than 0 or 1 yields the export label.
        /// </summary>
        private static string GetModeLabel(int step)
        {
            switch (step)
            {
                case 0:
                    return Lang.T("加载表格", "Load table");
                case 1:
                    return Lang.T("生成原生明细表", "Create native schedules");
                default:
                    return Lang.T("导出 Excel", "Export to Excel");
            }
        }

        private void ExecuteStep(int currentStep)
        {
            // The start time is passed to ReportTimedMessage so each report line shows how long
            // its step took.
            DateTime stepStart = DateTime.Now;
            try
            {
                switch (currentStep)
                {
                    case 0:
                        LoadSchedules();
                        // LoadIsMto may have been set inside LoadSchedules for profile sources, so
                        // the row count comes from the matching table. A null table counts as 0
                        // rows.
                        DataTable edt = reservationPlan.LoadIsMto ? mtoTable : scheduleTable;
                        int loadedRows = edt != null ? edt.Rows.Count : 0;
                        ReportTimedMessage(currentStep, stepStart, Lang.T($"表格加载成功 共{loadedRows}行数据", $"Table loaded successfully, {loadedRows} rows"));
                        break;
                    case 1:
                        // This case returns without advancing pendingCount or completedSteps and
                        // without calling RunNextStep, leaving that to StartScheduleCreation.
                        StartScheduleCreation();
                        return;
                    case 2:
                        // 切换到对应的预览页签
                        tabControl.SelectedIndex = IsMtoMode() ? 1 : 0;
                        string lastExcelPath;
                        // Native schedule tables are exported only when the plan both creates them
                        // and asks for them to be exported.
                        if (reservationPlan.ExcelFromNativeSchedule && reservationPlan.DoNativeSchedule)
                        {
                            List<KeyValuePair<string, DataTable>> exportable = CollectScheduleTables();
                            if (exportable.Count > 0)
                            {
                                // In one-file mode the tables are only queued in previewTables
                                // under truncated names, and no file is written in this step.
                                if (reservationPlan.ExcelOneFileSheets)
                                {
                                    foreach (KeyValuePair<string, DataTable> sh in exportable)
                                        previewTables.Add(new KeyValuePair<string, DataTable>(TruncateForFieldName(sh.Key), sh.Value));
                                    ReportTimedMessage(currentStep, stepStart, Lang.T($"已就绪 {exportable.Count} 张原生排程表格等待统一汇总写入", $"{exportable.Count} native schedule tables ready for consolidation"));
                                    break;
                                }
                                string nativePath = BuildExportPath();
                                // With an Excel target each table gets its own file, based on the
                                // path returned by BuildBackupPath. For example, one table keeps
                                // Report.xlsx, while tables A and B become Report - A.xlsx and
                                // Report - B.xlsx in the same folder.
                                if (IsExcelPath(nativePath))
                                {
                                    nativePath = BuildBackupPath(nativePath);
                                    string nativeBase = Path.GetDirectoryName(nativePath) ?? "";
                                    string nativeStem = Path.GetFileNameWithoutExtension(nativePath);
                                    foreach (KeyValuePair<string, DataTable> sh in exportable)
                                    {
                                        string outPath = exportable.Count == 1
                                            ? nativePath
                                            : Path.Combine(nativeBase, nativeStem + " - " + SanitizeFileName(sh.Key) + ".xlsx");
                                        ExcelHelper.Export(sh.Value, outPath);
                                        exportedFiles.Add(outPath);
                                    }
                                    ReportTimedMessage(currentStep, stepStart, Lang.T($"已将 {exportable.Count} 张原生排程表格独立写出", $"Exported {exportable.Count} native schedule tables as separate files"));
                                    break;
                                }
                                // For a non-Excel target the extension is forced to .xlsx, and all
                                // tables go into one workbook as separate sheets.
                                if (!nativePath.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                                    nativePath = Path.ChangeExtension(nativePath, ".xlsx");
                                nativePath = BuildBackupPath(nativePath);
                                ExcelHelper.ExportSheets(exportable, nativePath);
                                exportedFiles.Add(nativePath);
                                ReportTimedMessage(currentStep, stepStart, Lang.T($"已将 {exportable.Count} 张原生排程表格导出到 {Path.GetFileName(nativePath)} 中的不同工作表", $"Exported {exportable.Count} native schedule tables to separate sheets of {Path.GetFileName(nativePath)}"));
                                break;
                            }
                            // Reached when the native branch applies but CollectScheduleTables
                            // returned no tables. A note is logged and the code falls through to
                            // the preview-table export below.
                            fieldNames.Add(Lang.T("原生排程表格与预览表格格式不同，无法录入单个文件的不同工作表；已并排导出下方文件。", "Native schedule tables cannot share a file with preview tables; exported separately."));
                        }
                        // In one-file mode the preview table is added to previewTables instead of
                        // being written here. Its sheet name is the current profile, else the stem
                        // of the export path.
                        if (reservationPlan.ExcelOneFileSheets)
                        {
                            DataTable previewDataTable = ExportTable(new ExcelExportOptions { HasHeader = reservationPlan.ExcelVisibleOnly, hasFooter = reservationPlan.ExcelRawNumbers });
                            string sheetName = CurrentReserveProfile ?? Path.GetFileNameWithoutExtension(reservationPlan.ExcelExportPath);
                            // A null preview table adds nothing to previewTables and logs a skip
                            // line.
                            if (previewDataTable != null)
                            {
                                previewTables.Add(new KeyValuePair<string, DataTable>(sheetName, previewDataTable));
                                ReportTimedMessage(currentStep, stepStart, Lang.T($"{previewDataTable.Rows.Count}行预览表格已暂记供统一写入“{sheetName}”表格", $"{previewDataTable.Rows.Count}行预览表格已暂記供統一寫入“{sheetName}”表格"));
                            }
                            else ReportTimedMessage(currentStep, stepStart, Lang.T("预览表格为空，已跳过写入单个工作表", "Preview table is empty, skipped insert into a single sheet"));
                        }
                        else
                        {
                            // Outside one-file mode the preview table is written straight away,
                            // and its path is recorded in exportedFiles.
                            lastExcelPath = BuildExportPath();
                            ExportTable(lastExcelPath, true, new ExcelExportOptions { HasHeader = reservationPlan.ExcelVisibleOnly, hasFooter = reservationPlan.ExcelRawNumbers });
                            exportedFiles.Add(lastExcelPath);
                            ReportTimedMessage(currentStep, stepStart, Lang.T($"{deliveryAttempts}行预览表格已保存到“{Path.GetFileName(lastExcelPath)}”文件中", $"{deliveryAttempts}行預覽表格已保存到“{Path.GetFileName(lastExcelPath)}”文件中"));
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a step becomes a report line through ReportFailure, which
                // also moves the pipeline on. The return stops the counters here from being
                // advanced a second time.
                ReportFailure(currentStep, ex.Message);
                return;
            }
            // On success the step slot and the completed count both advance before the next step
            // is looked up.
            pendingCount++;
            completedSteps++;
            progressBar.Value = completedSteps;
            RunNextStep();
        }

        // 记录失败步骤并继续后续步骤
        private void ReportFailure(int typeId, string error)
        {
            // The error is prefixed with the step's label, for example "导出 Excel：" followed by the
            // exception message.
            string completeMsg=GetModeLabel(typeId)+"："+error;
            // errorLines is recreated when null, so recording a failure cannot throw here.
            if (errorLines == null) errorLines = new List<string>();
            errorLines.Add(completeMsg);
            if (fieldNames != null) fieldNames.Add("❌ "+completeMsg);
            // Only a failure in step 1 clears collectedElementIds.
            if (typeId == 1) collectedElementIds.Clear();
            // Failures advance the counters exactly like a success, so one failed step does not
            // stop the later steps or later profiles.
            pendingCount++;
            completedSteps++;
            progressBar.Value = completedSteps;
            RunNextStep();
        }

        private void ReportTimedMessage(int typeId, DateTime stepStart, string detail)
        {
            // Elapsed seconds are formatted with one decimal, so 2.345 s shows as 2.3.
            double elapsed = (DateTime.Now - stepStart).TotalSeconds;
            fieldNames.Add(string.Format("{0}：{1}（耗{2:F1}秒）", GetModeLabel(typeId), detail, elapsed));
        }

        // 执行加载步骤
        private void LoadSchedules()
        {
            // There are three load sources: project schedules by name, a saved or file-based
            // profile, or a table built from the window's current selections.
            if (reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Schedules)
            {
                // 按名称加载项目明细表（Schedules）数据
                Document scheduleDoc = uiApplication.ActiveUIDocument?.Document;
                if (scheduleDoc == null) throw new InvalidOperationException(Lang.T("当前没有打开的 Revit 项目", "No active document"));
                // Template schedules are excluded. Names are then matched exactly and
                // case-sensitively, and the first match wins.
                var allSchedules = new FilteredElementCollector(scheduleDoc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().Where(vs => !vs.IsTemplate).ToList();
                // In a multi-profile pass the current profile name serves as the single schedule
                // name; otherwise the plan's own list is used.
                var namesToLoad = CurrentReserveProfile != null
                    ? new List<string> { CurrentReserveProfile }
                    : reservationPlan.LoadScheduleNames;
                var schedulesToLoad = new List<ViewSchedule>();
                var missingNames = new List<string>();
                foreach (string scheduleName in namesToLoad)
                {
                    ViewSchedule match = allSchedules.FirstOrDefault(vs => vs.Name == scheduleName);
                    if (match != null) schedulesToLoad.Add(match);
                    else missingNames.Add(scheduleName);
                }
                // The step throws only when none of the names match. Partial misses are just
                // listed at the end.
                if (schedulesToLoad.Count == 0)
                    throw new InvalidOperationException(Lang.T($"项目中未找到指定的明细表：{string.Join("、", reservationPlan.LoadScheduleNames.Take(3))}","Schedules not found：\n"+string.Join("、", reservationPlan.LoadScheduleNames.Take(3))));
                // When saving with preload and several schedules match, each schedule is first
                // loaded alone and saved under its own profile name. A null name from
                // ResolveSaveName skips that schedule.
                if (reservationPlan.SaveProfileAfterLoad && reservationPlan.PreloadAfterSave && schedulesToLoad.Count > 1)
                {
                    foreach (ViewSchedule si in schedulesToLoad)
                    {
                        if (isAborted) break;
                        string profileName = ResolveSaveName(GetViewName(si));
                        if (profileName == null) continue;
                        currentProfileName = profileName;
                        if (reservationPlan.LoadScheduleIsMto)
                            LoadScheduleData(scheduleDoc, new List<ViewSchedule> { si });
                        else
                            LoadSchedules(scheduleDoc, new List<ViewSchedule> { si }, false, null, false);
                        SetLatestEntryProfile(profileName);
                        fieldNames.Add(Lang.T($"方案「{profileName}」已加载并保存", $"方案「{profileName}」已加载並保存"));
                    }
                    RefreshProfileList();
                }
                // The combined load that follows is saved under the name derived from the first
                // matched schedule, or under no name when saving is off.
                string plannedProfileName = reservationPlan.SaveProfileAfterLoad ? ResolveSaveName(GetViewName(schedulesToLoad[0])) : null;
                currentProfileName = plannedProfileName;
                if (reservationPlan.LoadScheduleIsMto)
                    LoadScheduleData(scheduleDoc, schedulesToLoad);
                else
                    LoadSchedules(scheduleDoc, schedulesToLoad, false, null, false);
                if (!string.IsNullOrWhiteSpace(plannedProfileName))
                {
                    if (reservationPlan.PreloadAfterSave)
                    {
                        SetLatestEntryProfile(plannedProfileName);
                        RefreshProfileList();
                    }
                    fieldNames.Add(Lang.T($"已将加载的排程保存为方案「{plannedProfileName}」{(reservationPlan.PreloadAfterSave ? "，下次将直接预加载" : "")}", $"已將加載的排程保存為方案「{plannedProfileName}」{(reservationPlan.PreloadAfterSave ? "，下次將直接預加載" : "")}"));
                }
                if (missingNames.Count > 0)
                    fieldNames.Add(Lang.T($"有 {missingNames.Count} 个未找到，如：{string.Join("、", missingNames.Take(3))}", $"有 {missingNames.Count} 個未找到，如：{string.Join("、", missingNames.Take(3))}"));
                return;
            }
            // For profile sources the config comes from the built-in list or from a file,
            // depending on LoadSource.
            if (reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Profile || reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.ProfileFile)
            {
                // 按名称加载排程配置（内置方案或外部方案文件）
                ScheduleConfig cfg = reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Profile ? FindProfile() : LoadScheduleConfig();
                // 先据排程配置确定本次 DataTable 的方案类型，再校验对应的必填选项。
                bool loadMto = IsMtoOnly(cfg);
                // LoadIsMto is written back to the plan, so the row count in ExecuteStep reads the
                // table this profile fills.
                reservationPlan.LoadIsMto = loadMto;
                if (loadMto)
                {
                    // An MTO profile needs at least one MTO category. A non-MTO profile without
                    // source schedules needs at least one parameter.
                    if (cfg.SelectedMtoCategories == null || cfg.SelectedMtoCategories.Count == 0)
                        throw new InvalidOperationException(Lang.T($"配置「{cfg.Name}」未设置 MTO类别筛选", $"方案「{cfg.Name}」未設置 MTO類別篩選"));
                }
                else if (cfg.SourceSchedules == null || cfg.SourceSchedules.Count == 0)
                {
                    if (cfg.SelectedParameters == null || cfg.SelectedParameters.Count == 0)
                        throw new InvalidOperationException(Lang.T($"配置「{cfg.Name}」未选择任何参数", $"方案「{cfg.Name}」未選擇任何參數"));
                }
                currentProfileName = reservationPlan.SaveProfileAfterLoad ? ResolveSaveName(cfg.Name) : null;
                // The save name is copied before ApplyScheduleConfig runs, so the check below uses
                // the name resolved here.
                string savedProfile = currentProfileName;
                // discardNextPreload is set only in multi-profile runs.
                if (reservationPlan.IsMultiProfile) discardNextPreload = true;
                ApplyScheduleConfig(cfg);
                if (!string.IsNullOrWhiteSpace(savedProfile))
                {
                    if (reservationPlan.PreloadAfterSave)
                    {
                        SetLatestEntryProfile(savedProfile);
                        RefreshProfileList();
                    }
                    fieldNames.Add(Lang.T($"已将加载的排程保存为方案「{savedProfile}」{(reservationPlan.PreloadAfterSave ? "，下次将直接预加载" : "")}", $"已將加載的排程保存為方案「{savedProfile}」{(reservationPlan.PreloadAfterSave ? "，下次將直接預加載" : "")}"));
                }
                // 空表仅作告警不中断（属正常业务态）
                var loadedTable = loadMto ? mtoTable : scheduleTable;
                // An empty result is logged but does not throw, so the later steps still run.
                if (loadedTable == null || loadedTable.Rows.Count == 0)
                    fieldNames.Add(Lang.T($"排程「{cfg.Name}」数据为空（可能被筛选条件全部滤除）", $"排程「{cfg.Name}」數據為空（可能被篩選條件全部濾除）"));
                return;
            }
            // 直接构建临时加载选项
            if (reservationPlan.LoadIsMto)
            {
                // An ad hoc MTO load needs at least one selected category, but the parameter
                // filter list may be empty.
                var cats = mtoCategoryItems.Where(x => x.IsSelected).Select(x => x.Name).ToList();
                if (cats.Count == 0) throw new InvalidOperationException(Lang.T("未选择任何MTO类别", "未選擇任何MTO類別"));
                var parmaFilters = mtoParameterItems.Where(x => x.IsSelected).Select(x => x.Name).ToList();
                BuildMaterialTable(cats, parmaFilters);
                return;
            }
            var cats2 = categoryItems.Where(x => x.IsSelected).Select(x => x.Name).ToList();
            // Every entry in parameterItems is used, whatever its IsSelected state.
            var parms = parameterItems.Select(x => x.Name).ToList();
            if (parms.Count == 0) throw new InvalidOperationException(Lang.T("未选择任何参数", "未選擇任何參數"));
            // Any profileCache mode other than Default or PinnedLegacy goes to
            // GetMatchingViewNames, which has no category requirement.
            if (profileCache != ExportMode2.Default && profileCache != ExportMode2.PinnedLegacy)
            {
                GetMatchingViewNames(parms);
                return;
            }
            // Categories are required only on the BuildSchedule path.
            if (cats2.Count == 0) throw new InvalidOperationException(Lang.T("使用该功能必须选择至少一个类别","使用該功能必須選擇至少一個類別"));
            BuildSchedule(cats2, parms);
        }

        // 按名称查找内置方案
        private ScheduleConfig FindProfile()
        {
            // The profile lookup needs a name: this pass's profile in a multi-profile run, else
            // the plan's first profile. A missing name or a profile no longer in scheduleConfigs
            // both throw, and ReportFailure logs them.
            string name = CurrentReserveProfile ?? reservationPlan.EffectiveProfileEntries.FirstOrDefault();
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException(Lang.T("未指定预约方案名称", "未指定預約方案名稱"));
            // Null entries are skipped, and names are compared without regard to case, so "Walls"
            // matches "walls".
            var cfg = scheduleConfigs.FirstOrDefault(c => c != null && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (cfg == null) throw new InvalidOperationException(Lang.T($"内置方案「{name}」不存在，可能已被删除", $"內置方案「{name}」不存在，可能已被刪除"));
            return cfg;
        }

        #endregion
    }
}
