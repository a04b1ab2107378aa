/*
 * Keeps the schedule-run reservation options of the window in step with the reservationPlan
 * object. RefreshReserveUi goes from plan to controls: it rewrites radios, checkboxes, borders,
 * panels, summary texts and the progress bar, then saves the plan. The event handlers go the other
 * way. They read a control, update reservationPlan, sometimes open a picker, and most of them
 * finish by calling RefreshReserveUi. While RefreshReserveUi assigns IsChecked values, the
 * isRefreshPending flag is set. The guarded handlers then ignore any change events those
 * assignments raise, so a refresh does not write back into the plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Rebuilds the reservation section from reservationPlan. It returns at once when
        /// ReserveBorder is null, so a call that arrives before the named elements exist does
        /// nothing.
        /// </summary>
        private void RefreshReserveUi()
        {
            if (this.ReserveBorder == null)
            {
                return;
            }

            // If LoadSource matches none of these kinds, all four flags are false. The first radio
            // is still checked whenever DoLoad is false.
            bool isSchedules = this.reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Schedules;
            bool doProfile = this.reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Profile;
            bool doProfileFile = this.reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.ProfileFile;
            bool isScreen = this.reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Screen;
            // Set before any IsChecked assignment, because those assignments may raise change
            // events. The handlers below return early while the flag is true. The finally block
            // clears it even if building the profile list throws.
            this.isRefreshPending = true;
            bool showScreen;
            List<string> profileEntries;
            bool hasScheduleNames;
            List<string> checkedEntries;

            try
            {
                this.ReserveModeRadio.IsChecked = isScreen || !this.reservationPlan.DoLoad;
                this.OptionCheckBoxTwo.IsChecked = !this.reservationPlan.DoLoad;
                this.ReserveModeRadioTwo.IsChecked = doProfile;
                this.ReserveModeRadioThree.IsChecked = doProfileFile;
                this.ReserveModeRadioFour.IsChecked = isSchedules;
                this.ProgressCheckBox.IsChecked = this.reservationPlan.DoNativeSchedule;
                this.ProgressCheckBoxTwo.IsChecked = this.reservationPlan.DoExcelExport;
                // Rebuilds scheduleProfileItems from scheduleConfigs on every refresh. Null
                // configs and configs without a name are skipped, and a null scheduleConfigs gives
                // an empty list.
                List<ScheduleProfileItem> profileItems = new List<ScheduleProfileItem>();
                foreach (ScheduleConfig config in this.scheduleConfigs ?? new List<ScheduleConfig>())
                {
                    if (config != null && !string.IsNullOrEmpty(config.Name))
                    {
                        profileItems.Add(new ScheduleProfileItem
                        {
                            Name = config.Name,
                            Profile = config,
                            IsMtoTab = config.IsMtoTab,
                            DocName = config.DocName
                        });
                    }
                }

                this.scheduleProfileItems = profileItems;
            }
            finally
            {
                this.isRefreshPending = false;
            }

            // Repeats the rule used for the first radio, so its card is highlighted both for the
            // Screen source and when loading is off. When that card is not active it uses
            // alternateBrush instead of inactiveBrush.
            showScreen = isScreen || !this.reservationPlan.DoLoad;
            this.ReserveModeBorder.BorderBrush = (showScreen ? activeBrush : alternateBrush);
            this.ReserveModeBorderTwo.BorderBrush = (doProfile ? activeBrush : inactiveBrush);
            this.ReserveModeBorderThree.BorderBrush = (doProfileFile ? activeBrush : inactiveBrush);
            this.ReserveModeBorderFour.BorderBrush = (isSchedules ? activeBrush : inactiveBrush);
            this.ReserveModeBorder.Opacity = (showScreen ? 1.0 : 0.55);
            this.ReserveModeBorderTwo.Opacity = (doProfile ? 1.0 : 0.55);
            this.ReserveModeBorderThree.Opacity = (doProfileFile ? 1.0 : 0.55);
            this.ReserveModeBorderFour.Opacity = (isSchedules ? 1.0 : 0.55);
            // Only the options panel of the active source is visible. The other cards are faded to
            // 0.55 opacity.
            this.OptionsPanel.Visibility = (showScreen ? Visibility.Visible : Visibility.Collapsed);
            this.OptionsPanelTwo.Visibility = (doProfile ? Visibility.Visible : Visibility.Collapsed);
            this.OptionsPanelThree.Visibility = (doProfileFile ? Visibility.Visible : Visibility.Collapsed);
            this.OptionsPanelFour.Visibility = (isSchedules ? Visibility.Visible : Visibility.Collapsed);
            profileEntries = this.reservationPlan.EffectiveProfileEntries;
            // Profile file summary: prefix, then file name, then an entry suffix. With 0 entries
            // there is no suffix, 1 entry "A" gives " - A", and 5 entries give " - 5 items: A, B,
            // C, ... checked". With no path, or with another source active, the placeholder is
            // shown.
            this.OptionTextBlockTwo.Text = ((doProfileFile && !string.IsNullOrEmpty(this.reservationPlan.LoadProfileFilePath)) ? ((this.reservationPlan.LoadIsMto ? "mTos" : Lang.T("Schedules", "Schedules")) + Path.GetFileName(this.reservationPlan.LoadProfileFilePath) + ((profileEntries.Count != 0)
                                        ? ((profileEntries.Count != 1)
                                            ? Lang.T($" - {profileEntries.Count} items: {string.Join(", ", profileEntries.Take(3))}" + ((profileEntries.Count > 3) ? ", ..." : "") + " checked", $" - {profileEntries.Count} items: {string.Join(", ", profileEntries.Take(3))}" + ((profileEntries.Count > 3) ? ", ..." : "") + " checked")
                                            : (" - " + profileEntries[0]))
                                        : "")) : Lang.T("No schedule profile file selected.", "No schedule profile file selected."));
            hasScheduleNames = (this.reservationPlan.LoadScheduleNames != null && this.reservationPlan.LoadScheduleNames.Count > 0);
            // Shows at most two schedule names and counts the rest; five names give "N1, N2 +3".
            // hasScheduleNames treats a null list as empty.
            this.OptionTextBlockThree.Text = (isSchedules && hasScheduleNames) ? ((this.reservationPlan.LoadScheduleIsMto ? "mTos" : "") + string.Join(", ", this.reservationPlan.LoadScheduleNames.Take(2)) + ((this.reservationPlan.LoadScheduleNames.Count > 2) ? $" +{this.reservationPlan.LoadScheduleNames.Count - 2}" : "")) : Lang.T("No Revit schedules selected.", "No Revit schedules selected.");
            // Only the Profile source supplies entries. Any other source gets an empty list, so
            // the label shows its placeholder, the tooltip is cleared and OptionButton is drawn
            // without its selection brush.
            checkedEntries = (doProfile ? this.reservationPlan.EffectiveProfileEntries : new List<string>());
            this.OptionTextBlock.Text = ((checkedEntries.Count > 0) ? ((this.reservationPlan.LoadIsMto ? "mTos" : Lang.T("Schedules", "Schedules")) + TruncateText(string.Join(", ", checkedEntries), 58)) : Lang.T("No schedule profile rows checked.", "No schedule profile rows checked."));
            // The label text is cut to 58 characters, so with two or more entries the tooltip
            // lists every entry, one per line.
            this.OptionTextBlock.ToolTip = ((checkedEntries.Count > 1) ? string.Join("\n", checkedEntries) : null);
            // Each source-specific control is enabled only for its own source, and all of them are
            // disabled while isBusy is set.
            this.CopyOnRunCheck.IsEnabled = isScreen && !this.isBusy;
            this.OptionCheckBoxTwo.IsEnabled = showScreen && !this.isBusy;
            this.OptionButton.IsEnabled = doProfile && !this.isBusy;
            this.OptionButtonTwo.IsEnabled = doProfileFile && !this.isBusy;
            this.OptionButtonThree.IsEnabled = isSchedules && !this.isBusy;
            // The second argument says whether that source already holds a selection, whichever
            // source is active.
            ApplyButtonBrush(this.OptionButton, checkedEntries.Count > 0);
            ApplyButtonBrush(this.OptionButtonTwo, !string.IsNullOrEmpty(this.reservationPlan.LoadProfileFilePath));
            ApplyButtonBrush(this.OptionButtonThree, hasScheduleNames);
            // With the Schedules source, the native schedule option is dimmed and its checkbox
            // disabled. This matches OnLoadSourceChanged, which clears DoNativeSchedule for that
            // source. The export button is disabled too.
            this.ProgressBorder.Opacity = (isSchedules ? 0.45 : 1.0);
            this.ProgressCheckBox.IsEnabled = (!isSchedules && !this.isBusy);
            // The import and export buttons are null-checked, unlike the other controls here.
            if (this.ImportButton != null)
            {
                this.ImportButton.IsEnabled = !this.isBusy;
            }

            if (this.ExportButton != null)
            {
                this.ExportButton.IsEnabled = !isSchedules && !this.isBusy;
            }

            // Selection counts are described only when loading from the Screen source. Other
            // loading sources get an empty label, and the "not needed" note appears when loading
            // is off.
            this.OptionLabelText.Text = (this.reservationPlan.DoLoad ? (isScreen ? (this.reservationPlan.LoadIsMto
                ? Lang.T($"Will load {this.mtoCategoryItems.Count((CategoryItem item) => item.IsSelected)} mTo categories.", $"Will load {this.mtoCategoryItems.Count((CategoryItem item) => item.IsSelected)} mTo categories.")
                : Lang.T($"Will load 2 of {this.categoryItems.Count((CategoryItem item) => item.IsSelected)} Sch categories and 1 of {this.parameterItems.Count} types.", $"Will load 2 of {this.categoryItems.Count((CategoryItem item) => item.IsSelected)} Sch categories and 1 of {this.parameterItems.Count} types.")) : "") : Lang.T("No category/type selection needed for file or native schedule reservation.", "No category/type selection needed for file or native schedule reservation."));
            // With the Schedules source the native step is reported as active for that run.
            // Otherwise it shows off, or a native or material-takeoff label with the ScheduleJobs
            // count.
            this.ProgressText.Text = (!isSchedules ? (this.reservationPlan.DoNativeSchedule
                ? ((!this.reservationPlan.ScheduleIsMaterialTakeoff)
                    ? Lang.T($"Native Schedule 1 of {this.reservationPlan.ScheduleJobs.Count}", $"Native Schedule 1 of {this.reservationPlan.ScheduleJobs.Count}")
                    : Lang.T($"Native MTO Schedule 1 of {this.reservationPlan.ScheduleJobs.Count}", $"Native MTO Schedule 1 of {this.reservationPlan.ScheduleJobs.Count}"))
                : Lang.T("Native Schedule off", "Native Schedule off")) : Lang.T("Active for schedule run", "Active for schedule run"));
            this.ProgressTextTwo.Text = (this.reservationPlan.DoExcelExport && !string.IsNullOrEmpty(this.reservationPlan.ExcelExportPath)) ? ((this.IsMtoMode() ? "mTos" : Lang.T("Schedules", "Schedules")) + Path.GetFileName(this.reservationPlan.ExcelExportPath)) : Lang.T("No schedule export folder selected.", "No schedule export folder selected.");
            // Every refresh saves the plan, so each handler that ends in a refresh also saves it.
            this.SaveReservationPlan();
            // Math.Max keeps Maximum at least 1; a StepCount of 0 gives a Maximum of 1 and an
            // empty bar.
            this.progressBar.Maximum = Math.Max(1, this.reservationPlan.StepCount);
            // While a run is busy, the bar value and status text belong to it and are left alone.
            if (!this.isBusy)
            {
                this.progressBar.Value = 0.0;
                this.statusText.Text = (this.reservationPlan.AnyStep ? Lang.T($"0 of {this.reservationPlan.StepCount} steps complete", $"0 of {this.reservationPlan.StepCount} steps complete") : Lang.T("No steps selected", "No steps selected"));
            }
        }

        /// <summary>
        /// Shared handler for the native schedule and Excel export checkboxes. It rechecks each
        /// choice against the plan before storing it.
        /// </summary>
        private void OnNativeOrExcelToggled(object sender, RoutedEventArgs e)
        {
            if (this.isRefreshPending || !this.isInitialized)
            {
                return;
            }

            bool doNative = this.ProgressCheckBox.IsChecked ?? false;
            // Native schedules cannot be combined with selected Revit schedule names. The request
            // is dropped with a message, and the refresh at the end unchecks the box.
            if (doNative && this.reservationPlan.LoadScheduleNames != null && this.reservationPlan.LoadScheduleNames.Count > 0)
            {
                this.SetMessage(Lang.T("Native schedules are mutually exclusive with Revit schedule rows. Native schedules were disabled.", "Native schedules are mutually exclusive with Revit schedule rows. Native schedules were disabled."));
                doNative = false;
            }

            // With no schedule jobs, the flag is cleared and the UI refreshed so the box returns
            // to unchecked, then the schedule-job editor is opened. Returning here means the Excel
            // checkbox is not processed on this call.
            if (doNative && this.reservationPlan.ScheduleJobs.Count == 0)
            {
                this.reservationPlan.DoNativeSchedule = false;
                this.RefreshReserveUi();
                this.SetMessage(Lang.T("Add a schedule job first.", "Add a schedule job first."));
                this.OnCreateSchedulesClick(null, null);
                return;
            }

            this.reservationPlan.DoNativeSchedule = doNative;
            bool doExcel = this.ProgressCheckBoxTwo.IsChecked ?? false;
            // With no export folder, the folder picker is opened and the path read again
            // afterwards. The flag stays on only if that call stored a path.
            if (doExcel && string.IsNullOrEmpty(this.reservationPlan.ExcelExportPath))
            {
                this.OnExcelExportClick(null, null);
                doExcel = !string.IsNullOrEmpty(this.reservationPlan.ExcelExportPath);
                if (!doExcel)
                {
                    this.SetMessage(Lang.T("Choose an Excel export folder first.", "Choose an Excel export folder first."));
                }
            }

            this.reservationPlan.DoExcelExport = doExcel;
            this.RefreshReserveUi();
        }

        /// <summary>
        /// Handler for the four load-source radios. A source that needs a selection and has none
        /// opens its picker. If the selection is still empty afterwards, the plan falls back to the
        /// Screen source.
        /// </summary>
        private void OnLoadSourceChanged(object sender, RoutedEventArgs e)
        {
            if (this.isRefreshPending || !this.isInitialized)
            {
                return;
            }

            // Any radio other than the third drops the stored profile file and entry.
            if (!((this.ReserveModeRadioThree.IsChecked ?? false)))
            {
                this.reservationPlan.LoadProfileFilePath = null;
                this.reservationPlan.LoadProfileFileEntry = null;
            }

            // The first radio maps to None or Screen depending on the "do not load" checkbox.
            // LoadIsMto is taken from the live tab only when loading is on.
            if ((this.ReserveModeRadio.IsChecked ?? false))
            {
                bool skipLoad = this.OptionCheckBoxTwo.IsChecked ?? false;
                this.reservationPlan.LoadSource = (skipLoad ? ReservationPlan.LoadSourceKind.None : ReservationPlan.LoadSourceKind.Screen);
                this.reservationPlan.LoadProfileName = null;
                this.reservationPlan.LoadScheduleNames = new List<string>();
                this.reservationPlan.LoadScheduleIsMto = false;
                if (!skipLoad)
                {
                    this.reservationPlan.LoadIsMto = this.IsLiveTabActive();
                }

                this.SetMessage(skipLoad ? Lang.T("Load disabled.", "Load disabled.") : Lang.T("Transfer Screen selected for schedule run.", "Transfer Screen selected for schedule run."));
            }
            else if ((this.ReserveModeRadioTwo.IsChecked ?? false))
            {
                this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Profile;
                this.reservationPlan.LoadScheduleNames = new List<string>();
                this.reservationPlan.LoadScheduleIsMto = false;
                // Checked profile rows that already exist are reused. Otherwise the UI is
                // refreshed first so it shows Profile mode before the profile picker runs.
                if (this.reservationPlan.EffectiveProfileEntries.Count > 0)
                {
                    this.SetMessage(Lang.T($"Using {this.reservationPlan.EffectiveProfileEntries.Count} checked profile rows for schedule run.", $"Using {this.reservationPlan.EffectiveProfileEntries.Count} checked profile rows for schedule run."));
                }
                else
                {
                    this.RefreshReserveUi();
                    this.OnLoadProfileClicked(sender, e);
                    // Still no checked rows after the picker, so the plan reverts to Screen.
                    if (this.reservationPlan.EffectiveProfileEntries.Count == 0)
                    {
                        this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Screen;
                    }

                    this.RefreshReserveUi();
                    return;
                }
            }
            else if ((this.ReserveModeRadioThree.IsChecked ?? false))
            {
                this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.ProfileFile;
                this.reservationPlan.LoadProfileName = null;
                this.reservationPlan.LoadScheduleNames = new List<string>();
                this.reservationPlan.LoadScheduleIsMto = false;
                // Same pattern for the profile file source: open the file picker when no path is
                // set, and revert to Screen if none was chosen.
                if (string.IsNullOrEmpty(this.reservationPlan.LoadProfileFilePath))
                {
                    this.RefreshReserveUi();
                    this.OnOpenFileClicked(sender, e);
                    if (string.IsNullOrEmpty(this.reservationPlan.LoadProfileFilePath))
                    {
                        this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Screen;
                    }

                    this.RefreshReserveUi();
                    return;
                }
            }
            else if ((this.ReserveModeRadioFour.IsChecked ?? false))
            {
                this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Schedules;
                this.reservationPlan.LoadProfileName = null;
                this.reservationPlan.LoadProfileFilePath = null;
                this.reservationPlan.LoadProfileFileEntry = null;
                // The native schedule flag is cleared before the picker opens, because Schedules
                // and native schedules are kept apart.
                if (this.reservationPlan.LoadScheduleNames == null || this.reservationPlan.LoadScheduleNames.Count == 0)
                {
                    this.reservationPlan.DoNativeSchedule = false;
                    this.RefreshReserveUi();
                    this.PickSchedules(sender, e);
                    // When PickSchedules leaves a dialog window set, SelectScreenSource is
                    // attached to its Closed event and the method returns without a final refresh.
                    // Otherwise, for example with no document, no schedules or an error, the
                    // source reverts to Screen here.
                    if (this.dialogWindow != null)
                    {
                        this.dialogWindow.Closed += this.SelectScreenSource;
                        return;
                    }

                    this.reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Screen;
                    this.RefreshReserveUi();
                    return;
                }
            }

            // Reached when Schedules already had names, so the native flag is cleared on this path
            // as well.
            if (this.reservationPlan.LoadSource == ReservationPlan.LoadSourceKind.Schedules)
            {
                this.reservationPlan.DoNativeSchedule = false;
            }

            this.RefreshReserveUi();
        }

        /// <summary>
        /// Uses the same None/Screen mapping as the first radio. It leaves profile and schedule
        /// selections untouched.
        /// </summary>
        private void OnDoNotLoadChecked(object sender, RoutedEventArgs e)
        {
            if (this.isRefreshPending || !this.isInitialized)
            {
                return;
            }

            bool skipLoad = this.OptionCheckBoxTwo.IsChecked ?? false;
            this.reservationPlan.LoadSource = (skipLoad ? ReservationPlan.LoadSourceKind.None : ReservationPlan.LoadSourceKind.Screen);
            if (!skipLoad)
            {
                this.reservationPlan.LoadIsMto = this.IsLiveTabActive();
            }

            this.SetMessage(skipLoad ? Lang.T("Load included for edit run.", "Load included for edit run.") : Lang.T("Load included for run.", "Load included for run."));
            this.RefreshReserveUi();
        }

        /// <summary>
        /// Checks only isRefreshPending, not isInitialized. It only posts a message and does not
        /// change the plan.
        /// </summary>
        private void OnScreenOptionChanged(object sender, RoutedEventArgs e)
        {
            if (this.isRefreshPending)
            {
                return;
            }

            this.SetMessage((this.CopyOnRunCheck.IsChecked ?? false) ? Lang.T("Auto Parameter on. Search Filter is disabled.", "Auto Parameter on. Search Filter is disabled.") : Lang.T("Auto Parameter off. Search Filter is enabled.", "Auto Parameter off. Search Filter is enabled."));
        }

        /// <summary>
        /// Example: a config with IsMtoTab false, two MTO categories and no parameters or
        /// categories returns true; adding one selected category makes it false. Null lists count
        /// as empty.
        /// </summary>
        private static bool IsMtoOnly(ScheduleConfig cfg)
        {
            if (cfg == null)
            {
                return false;
            }

            if (cfg.IsMtoTab)
            {
                return true;
            }

            bool hasScheduleSelection = (cfg.SelectedParameters != null && cfg.SelectedParameters.Count > 0) || (cfg.SelectedCategories != null && cfg.SelectedCategories.Count > 0);
            return cfg.SelectedMtoCategories != null && cfg.SelectedMtoCategories.Count > 0 && !hasScheduleSelection;
        }

        /// <summary>
        /// Lists the document's schedules that pass ScheduleCopier.ShouldCopy, sorted by name with
        /// NaturalComparer.Default, and shows them in the selection dialog. With no active document
        /// it returns silently, and any exception is reported through ShowError.
        /// </summary>
        private void PickSchedules(object sender, RoutedEventArgs e)
        {
            ScheduleCopier scheduleFilter = new ScheduleCopier();
            scheduleFilter.Owner = this;
            try
            {
                Document document = this.uiApplication.ActiveUIDocument?.Document;
                if (document == null)
                {
                    return;
                }

                scheduleFilter.IsNativeMode = this.IsLiveTabActive();
                // The filter's IsNativeMode must be set before this query, since
                // ShouldCopy runs while the list is built.
                List<ViewSchedule> allSchedules = new FilteredElementCollector(document).OfClass(typeof(ViewSchedule))
                    .Cast<ViewSchedule>()
                    .Where(scheduleFilter.ShouldCopy)
                    .OrderBy(s => s.Name, global::App.Failures.NaturalComparer.Default)
                    .ToList();
                // The empty-list message depends on IsNativeMode. In that mode the filter is
                // looking for material takeoff schedules.
                if (allSchedules.Count == 0)
                {
                    Msg.Notify(this, scheduleFilter.IsNativeMode ? Lang.T("There are no material takeoff schedules in this document.", "There are no material takeoff schedules in this document.") : Lang.T("There are no schedules in this document.", "There are no schedules in this document."), Lang.T("Schedule List", "Schedule List"));
                    return;
                }

                // CopySchedules is handed over as the callback that applies the user's
                // selection.
                this.ShowScheduleDialog(allSchedules, scheduleFilter.CopySchedules);
            }
            catch (Exception ex)
            {
                this.ShowError(Lang.T("Load Schedules failed", "Load Schedules failed"), ex);
            }
        }
    }
}
