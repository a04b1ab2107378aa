/*
 * Handlers on the schedule window that fill the shared reservationPlan with a load source,
 * native-schedule jobs and an Excel export, then call RefreshReserveUi and SetMessage to show the
 * result. The profile-file, on-screen-profile and screen choosers each set LoadSource and reset
 * the fields they list from the other sources. The file and on-screen paths both use
 * PickSchedules, a modal picker that returns the chosen ScheduleConfig items plus sync flags. A
 * countdown driven by refreshTimer and countdownEnd calls BeginRun when time runs out. It does so
 * only if the active Revit document's title still equals expectedDocumentKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using QUANOVIO.Shared;

namespace QUANOVIO.SchedulePlus
{
    public partial class SchedulePlusWindow : Window
    {
        /// <summary>
        /// Відкриває файл профілю розкладів, дає обрати розклади й ставить
        /// їх завантаження у план.
        /// </summary>
        void OnOpenFileClicked(object oa, RoutedEventArgs ob) { try {
            // The chosen path is used again below as the plan's file path and inside user
            // messages.
            OpenFileDialog oc = new OpenFileDialog
            {
                Title  = Lang.T(@"COM.CSV.OPEN_TITLE", "Відкрити файл"),
                Filter = Lang.T(@"COM.CSV.PROFILE_FILTER", "Профіль розкладів (*.csv)|*.csv"),
            };
            // ShowDialog returns bool?, so cancelling or closing the dialog (null or false) leaves
            // the plan unchanged.
            if (oc.ShowDialog() != true) return;
            int ud, ut;
            List<ScheduleConfig> ue;
            // The file is read as UTF-8. ParseCounted also returns the recognised row count (ud)
            // and the total row count (ut) for the warning below. Any read or parse exception is
            // reported with the file name, and the handler stops.
            try { ue = global::App.Failures.ScheduleConfigSerializer.ParseCounted(File.ReadAllText(oc.FileName,
                System.Text.Encoding.UTF8), out ud, out ut); }
            catch (Exception ex) { ShowFileError(Lang.T(@"SCH_FILE.READ_FAIL", "Не вдалося прочитати файл"), ex, oc.FileName); return; }
            // A null or empty parse result counts as "not a profile". The warning is built from ud
            // and ut, so a file with 12 lines and none recognised reports 0 and 12.
            if (ue == null || ue.Count == 0)
            {
                QUANOVIO.Shared.Msg.Show(this,
                    Lang.T(@"SCH_FILE.NOT_PROFILE", "Файл") + oc.FileName + Lang.T(@"SCH_FILE.NOT_PROFILE2", " — не схожий на профіль: розпізнано рядків: ") + ud + Lang.T(@"SCH_FILE.NOT_PROFILE3", " з ") + ut + Lang.T(@"SCH_FILE.NOT_PROFILE4", "."),
                    Lang.T(@"COM.CSV.OPEN_CAPTION", "Відкрити"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Passing mto=true shows the sync block. Out values: uh gets the sync flag, ui the
            // string that PickSchedules always sets to null, and uj the silent-clear flag.
            var ug = PickSchedules(ue, Path.GetFileName(oc.FileName), true, out var uh, out var ui, out var uj);
            // Cancelling the picker or confirming an empty selection only posts a notice; the plan
            // keeps its earlier source.
            if (ug == null || ug.Count == 0)
            { SetMessage(Lang.T(@"SCH_FILE.EMPTY_NOTICE", "Профіль не обрано.")); return; }

            // All chosen names are stored in picker order. The first chosen schedule also becomes
            // the single entry and decides LoadIsMto.
            reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.ProfileFile;
            reservationPlan.LoadProfileFilePath = oc.FileName;
            reservationPlan.LoadProfileFileEntries = ug.Select(p => p.Name).ToList();
            reservationPlan.LoadProfileFileEntry = ug[0].Name;
            reservationPlan.LoadIsMto = IsMtoOnly(ug[0]);
            // Fields of the profile and schedule-name sources are reset so their earlier values
            // are not carried along with the file source.
            reservationPlan.LoadProfileName = null;
            reservationPlan.LoadScheduleNames = new List<string>();
            reservationPlan.LoadScheduleIsMto = false;

            // Збереження обраних розкладів у Revit — з кроком
            // «що робити з наявними назвами».
            if (uh)
            {
                // A null name is checked as an empty string. Duplicates are removed
                // case-insensitively, so "Doors" and "doors" produce one clash entry.
                var uk = ug.Select(p => p.Name ?? "").Where(ScheduleNameExists)
                           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // When no chosen name already exists, Overwrite is stored without prompting the
                // user.
                if (uk.Count > 0)
                {
                    // A null answer from the clash prompt turns saving off but keeps the load
                    // queued.
                    var ul = PromptNameClash(uk, true);
                    if (ul == null) uh = false;
                    else reservationPlan.SaveNameClash = ul.Value;
                }
                else reservationPlan.SaveNameClash = CreateNativeScheduleHandler.NameClash.Overwrite;
            }
            // This is written after the clash step, so a cancelled prompt stores false here.
            reservationPlan.SaveProfileAfterLoad = uh;
            reservationPlan.SaveProfileName = null;
            // PreloadAfterSave receives the picker's silent-clear flag, which PickSchedules sets
            // to true only when sync is also on.
            reservationPlan.PreloadAfterSave = uj;
            RefreshReserveUi();
            // uj only adds a suffix in the saving branch. When uh is false, the queue note is
            // shown instead.
            string mapNote = uh
                ? Lang.T(@"SCH_FILE.APPLY_SAVE", "Буде завантажено обрані та збережено у документі") + (uj ? Lang.T(@"SCH_FILE.SAVE_NO_CHANGE", " (без змін)") : "")
                : Lang.T(@"SCH_FILE.IN_QUEUE", "У чергу: навести порожні назви з файла → завантаження обраних");
            // A single selection names both the file and the schedule; several selections report
            // only a count.
            SetMessage(ug.Count == 1
                ? Lang.T(@"SCH_FILE.QUEUED_ONE", "У чергу: «") + Path.GetFileName(oc.FileName) + Lang.T(@"SCH_FILE.QUEUED_ONE2", "» → «") + ug[0].Name + "». " + mapNote
                : Lang.T(@"SCH_FILE.QUEUED_N", "У чергу з файла: ") + ug.Count + Lang.T(@"SCH_FILE.QUEUED_N3", " розкл. — має з’явитись на транспорті. ") + mapNote);
        } catch (Exception ex) { ShowError(Lang.T(@"SCH_FILE.OPEN_GENERIC_FAIL", "Не вдалося відкрити профіль"), ex); } }

        // Діалог вибору розкладів. Повертає обрані у порядку вибору або null (скасовано).
        List<ScheduleConfig> PickSchedules(List<ScheduleConfig> ul, string subject, bool mto,
            out bool uj, out string um, out bool saveOk)
        {
            // All outs are assigned at the start because C# requires it, and this way every
            // return, including a cancel, leaves them defined.
            uj = false; um = null; saveOk = false;

            List<ScheduleConfig> un = null;
            {
            // The dialog is owned by this window and centred on it, so it stays on top and
            // ShowDialog blocks this window.
            var us = new System.Windows.Window
            {
                Title = Lang.T(@"SCH_SEL.TITLE", "Схеми кольорами — dall\'обрати"),
                Width                       = 460,
                Height                      = 560,
                MinHeight                   = 420,
                MinWidth                    = 380,
                ResizeMode                  = ResizeMode.CanResize,
                WindowStartupLocation       = WindowStartupLocation.CenterOwner,
                Owner                       = this,
                Background = new SolidColorBrush(Color.FromRgb(0xF5,0xF7,0xFA)),
            };
            // Rows, in order: header, the list (which takes the remaining height), the sync block,
            // and the buttons.
            var ut = new Grid { Margin = new Thickness(14) };
            ut.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // заголовок
            ut.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // список
            ut.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // блок синхронізації
            ut.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });        // кнопки
            var ub = new TextBlock
            {
                Text = Lang.T(@"SYNC.HEADER1", "З файла «") + subject + Lang.T(@"SYNC.HEADER2", "» — ") + ((List<ScheduleConfig>)ul).Count + Lang.T(@"SYNC.HEADER3", " розкл." + @"home:schema
Обрані — завантажаться у документ на «Завантажити Розклади+»:
новий клас у Revit від ключа розкладу (Parameter1) — weak-schema." + @"home:schema
Обрані — завантажаться у документ на «Завантажити Розклади+»:
новий клас у Revit від ключа розкладу (Parameter1) — weak-schema."),
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0x26, 0x32, 0x38)),
            };
            ut.Children.Add(ub);
            // Extended mode allows Ctrl and Shift multi-select. SelectedIndex 0 preselects the
            // first item, so pressing OK straight away returns that one schedule.
            var uu = new ListBox
            {
                SelectionMode = SelectionMode.Extended,
                ItemsSource = ul,
                DisplayMemberPath = "Name",
                SelectedIndex = 0,
            };
            Grid.SetRow(uu, 1);
            ut.Children.Add(uu);
            var uv = new SolidColorBrush(Color.FromRgb(0x26, 0x32, 0x38));
            var uw = new SolidColorBrush(Color.FromRgb(0x60, 0x6E, 0x76));
            var ux = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            Grid.SetRow(ux, 2);
            var uy = new CheckBox
            {
                Content    = Lang.T(@"SYNC.MAIN_CHECKBOX", "Синхронізувати з Revit"),
                FontWeight = FontWeights.Bold, Foreground = uv, Cursor = Cursors.Hand,
                IsChecked  = true,
            };
            ux.Children.Add(uy);
            // The silent-clear box starts disabled; vb enables it only while the sync box is
            // ticked.
            var uz = new CheckBox
            {
                Content    = Lang.T(@"SYNC.CLEAR_CHECKBOX", "Очистити мовчки без питань"),
                Margin     = new Thickness(20, 6, 0, 0),
                FontSize   = 11.5, Foreground = uw, Cursor = Cursors.Hand,
                IsEnabled  = false,
            };
            ux.Children.Add(uz);
            var va = new TextBlock { FontSize = 11, Foreground = uw,
                Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            ux.Children.Add(va);
            ux.Visibility = mto ? Visibility.Visible : Visibility.Collapsed;
            ut.Children.Add(ux);
            // vb updates uz.IsEnabled and the hint text from uy. In the sync-on branch it also
            // reads uz.IsChecked to choose the last sentence.
            Action vb = () =>
            {
                uz.IsEnabled = uy.IsChecked == true;
                if (uy.IsChecked == true)
                    va.Text = Lang.T(@"SYNC.HINT_ON1", "Після завантаження план збереже всі обрані розклади ") + subject + Lang.T(@"SYNC.HINT_ON2", " — населення і Parameter1 — Revit — ") + Lang.T(@"SYNC.HINT_ON3", "джерело, новий по-довічному з’явиться, видалений у Неймлістері зникне.") + ((uz.IsChecked == true) ? Lang.T(@"SYNC.CLEAR_ON", " Мовчки синхронізувати — без питань про сміття.") : Lang.T(@"SYNC.CLEAR_OFF", " Запитати про сміття → очистити чи стерти без очищення."));
                else
                    va.Text = Lang.T(@"SYNC.HINT_OFF", "Без змін: зберігаються лише обрані розклади і порожні з обраного. Синхронізація — галочкою вище.");
            };
            // vb runs on every tick and untick of the sync box, not on changes to uz.
            uy.Checked   += (oa, ob) => vb();
            uy.Unchecked += (oa, ob) => vb();
            // This first call runs before the window opens, so uz is enabled and the hint matches
            // IsChecked=true from the start.
            vb();
            // Only OK or a double-click sets this flag. Cancel, Esc (IsCancel) or the title-bar
            // close leave it false.
            bool confirmed = false;
            var uc = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
            };
            Grid.SetRow(uc, 3);
            // IsDefault makes Enter act as OK; the Cancel button's IsCancel maps Esc to it.
            var vc = new Button { Content = Lang.T(@"COMMON.OK", "OK"), Width = 92, Height = 28,
                Margin = new Thickness(0, 0, 6, 0), IsDefault = true };
            var vd = new Button { Content = Lang.T(@"COMMON.CANCEL", "Скасувати"), Width = 72, Height = 28,
                IsCancel = true };
            // OK records the confirmation before closing, because the result is read only after
            // ShowDialog returns.
            vc.Click += (oa, ob) => { confirmed = true; us.Close(); };
            vd.Click += (oa, ob) => us.Close();
            uc.Children.Add(vc); uc.Children.Add(vd);
            ut.Children.Add(uc);
            us.Content = ut;
            // подвійний клік по розкладу ≡ «OK»
            uu.MouseDoubleClick += (oa, ob) => { if (uu.SelectedItem != null) { confirmed = true; us.Close(); } };
            // This call blocks until one of the close paths above runs.
            us.ShowDialog();
            // Any close without confirmation returns null, and the outs keep their initial false
            // or null values.
            if (!confirmed) return null;      // скасовано: нічого
            // The selection is read after the window closes; the ListBox still holds it.
            un = uu.SelectedItems.Cast<ScheduleConfig>().ToList();
            // Confirming with nothing selected is treated like a cancel.
            if (un.Count == 0) return null;
            // Example: with mto false and the hidden sync box left ticked, both uj and saveOk stay
            // false. With mto true, sync ticked and uz unticked, uj is true and saveOk false.
            uj = mto && uy.IsChecked == true;
            um = null;
            saveOk = uj && uz.IsChecked == true;
            }
            return un;
        }
        private void OnLoadProfileClicked(object oa, RoutedEventArgs ob) {
            // Pending grid edits are committed first so the picker lists what the grid currently
            // shows.
            CommitGridEdits();
            // A null list is treated as empty and null entries are dropped, so the empty-screen
            // notice covers both cases.
            var ud = (scheduleConfigs ?? new List<ScheduleConfig>()).Where(p => p != null).ToList();
            if (ud.Count == 0)
            {
                Msg.Notify(this, Lang.T(@"PROFILES.NO_SCREEN", "На екрані немає класів із можливістю створення."), Lang.T(@"COM.CSV.OPEN_CAPTION", "Відкрити"));
                return;
            }
            // mto=false hides the sync block, so the outs come back false or null; this path does
            // not use them.
            var ue = PickSchedules(ud, Lang.T(@"LOADT.TITLE", "Завантажити з екрана"),
                false, out var uf, out var ug, out var un);
            if (ue == null || ue.Count == 0) return;
            // Switches to the Profile source. All chosen names are kept, the first decides the
            // single name and LoadIsMto, and the file fields are reset.
            reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Profile;
            reservationPlan.LoadProfileNames = ue.Select(p => p.Name).ToList();
            reservationPlan.LoadProfileName  = ue[0].Name;
            reservationPlan.LoadIsMto        = IsMtoOnly(ue[0]);
            reservationPlan.LoadScheduleNames = new List<string>();
            reservationPlan.LoadScheduleIsMto = false;
            reservationPlan.LoadProfileFilePath = null;
            reservationPlan.LoadProfileFileEntry = null;
            reservationPlan.LoadProfileFileEntries = new List<string>();
            RefreshReserveUi();
            SetMessage(ue.Count == 1
                ? Lang.T(@"SCH_PROFILE.QUEUED_ONE1", "У чергу: «") + ue[0].Name + Lang.T(@"SCH_PROFILE.QUEUED_ONE2", "» — на «Заповнити Розклади+» ") + Lang.T(@"SCH_PROFILE.QUEUED_ONE3", "(населення; друга колонка й формули — з Неймлістера, при тому ж порядку рядків).")
                : Lang.T(@"SCH_PROFILE.QUEUED_N1", "У чергу: ") + ue.Count + Lang.T(@"SCH_PROFILE.QUEUED_N2", " розкл. з Неймлістера — на «Заповнити Розклади+»."));
        }

        /// <summary>
        /// Перемикає джерело завантаження на екран (з MTO чи без) і скидає
        /// файлові та профільні налаштування.
        /// </summary>
        void LoadFromScreen(bool oa) {
            // The old source is captured before it is overwritten so the message can say what was
            // dropped.
            ReservationPlan.LoadSourceKind occ = reservationPlan.LoadSource;
            reservationPlan.LoadSource = ReservationPlan.LoadSourceKind.Screen;
            reservationPlan.LoadIsMto = oa;
            reservationPlan.LoadProfileName = null;
            reservationPlan.LoadProfileFilePath = null;
            reservationPlan.LoadProfileFileEntry = null;
            reservationPlan.LoadScheduleNames = new List<string>();
            reservationPlan.LoadScheduleIsMto = false;
            RefreshReserveUi();
            // Switching from another source reports that source through DescribeLoadSource.
            // Choosing Screen again only reports the MTO variant.
            if (occ != ReservationPlan.LoadSourceKind.Screen)
            { SetMessage(Lang.T(@"LOAD_SKP.TOP", "Скинуто: попереднє завдання (") + DescribeLoadSource(occ) + Lang.T(@"LOAD_SKP.CORE", ") → зчитуємо розклади з екрана")); return; }
            SetMessage(oa ? Lang.T(@"LOAD_SCREEN.CORE", "Зчитуємо розклади з екрана (MTO)") : Lang.T(@"LOAD_SCREEN.CORE_NO", "Зчитуємо розклади з екрана (без MTO)"));
        }

        /// <summary>Опис чинного джерела завантаження — у повідомленні про скидання.</summary>
        static string DescribeLoadSource(ReservationPlan.LoadSourceKind oa) {
            // Any kind not listed, including values added later, falls through to the default
            // text.
            switch (oa) {
                case ReservationPlan.LoadSourceKind.Screen:      return Lang.T(@"RLDERG.INITVALUE1", "З екрана");
                case ReservationPlan.LoadSourceKind.Profile:     return Lang.T(@"RLDERG.INITVALUE2", "Сімейка");
                case ReservationPlan.LoadSourceKind.ProfileFile: return Lang.T(@"RLDERG.INITVALUE3", "Файл");
                case ReservationPlan.LoadSourceKind.Schedules:   return Lang.T(@"LOAD.JOB_SCHEDULES", "にіделі");
                default: return Lang.T(@"RLDERG.INITVALUE4", "Сімейка з передачею списку");
            }
        }

        /// <summary>
        /// Резервує завдання на створення нативних Revit-розкладів.
        /// </summary>
        /// <param name="jobs">Зведення завдань на розклади.</param>
        /// <param name="clash">Поведінка при зіткненні імен.</param>
        /// <param name="includeLinks">Включати зв’язані файли.</param>
        /// <param name="mto">Створювати як специфікації (MTO).</param>
        void QueueNativeSchedule(List<CreateNativeScheduleHandler.ScheduleJob> jobs,
            CreateNativeScheduleHandler.NameClash clash, bool includeLinks, bool mto)
        {
            // Резерв блокується активним завантаженням розкладів.
            if (reservationPlan.LoadScheduleNames != null && reservationPlan.LoadScheduleNames.Count > 0)
            { SetMessage(Lang.T(@"LOAD_FILE.ACTIVE", "Активне завантаження розкладів — резерв скинуто. Очистіть завантаження («↺ Скид») і зарезервуйте знову.")); return; }
            // The guard above rejects the request while schedule names are queued for loading, so
            // the earlier native-job fields stay as they were. Otherwise all four settings are
            // stored and the job is switched on.
            reservationPlan.ScheduleJobs            = jobs;
            reservationPlan.ScheduleNameClash       = clash;
            reservationPlan.ScheduleIncludeLinks    = includeLinks;
            reservationPlan.ScheduleIsMaterialTakeoff = mto;
            reservationPlan.DoNativeSchedule        = true;
            RefreshReserveUi();
            // jobs.Count is read here, so jobs must be non-null by this point; the plan fields are
            // already set when this runs.
            SetMessage(mto
                ? Lang.T(@"SHIT_LATER_MTO.TOP", "Завдання з розкладів («") + jobs.Count + Lang.T(@"SHIT_LATER_MTO.TOP_CORE", " зв.)»") + Lang.T(@"SHIT_LATER_MTO.CORE", "відкласти, завершить основний процес — будуть додані")
                : Lang.T(@"SHIT_LATER_OTHER.TOP", "Завдання з розкладів («") + jobs.Count + Lang.T(@"SHIT_LATER_OTHER.TOP_CORE", " зв.)»") + Lang.T(@"SHIT_LATER_OTHER.CORE", "відкласти, завершить шит — будуть додані"));
        }

        void QueueExcelExport(string path, ExcelExportOptions o) {
            reservationPlan.ExcelExportPath        = path;
            // The MTO flag comes from whichever tab is live when the export is queued, not from
            // the options.
            reservationPlan.ExcelExportIsMto  = IsLiveTabActive();
            // If o is null, each of these four flags is false.
            reservationPlan.ExcelVisibleOnly     = o != null && o.HasHeader;
            reservationPlan.ExcelRawNumbers      = o != null && o.hasFooter;
            reservationPlan.ExcelOneFileSheets   = o != null && o.IsFixed;
            reservationPlan.ExcelFromNativeSchedule       = o != null && o.isPinned;
            reservationPlan.DoExcelExport        = true;
            RefreshReserveUi();
            SetMessage(Lang.T(@"LOAD_EXP.CORE", "Resеrval Excel: ") + System.IO.Path.GetFileName(path));
        }

        /// <summary>Очищає завдання розкладів.</summary>
        void OnClearClicked(object oa, RoutedEventArgs ob)
        {
            // Clicking while busy does nothing. Otherwise Clear resets the whole plan before the
            // UI is refreshed.
            if (isBusy) return;
            reservationPlan.Clear();
            RefreshReserveUi();
            SetMessage(Lang.T(@"PROFILES.CLEARED", "Завдання очищено (включно з нативними розкладами й Excel) — розклади не населяються."));
        }

        /// <summary>Зупиняє таймер резервування або відкладає запуск до звільнення вікна.</summary>
        void OnToggleCountdownClicked(object oa, RoutedEventArgs ob)
        {
            // The button acts only while busy.
            if (!isBusy) return;

            // If a countdown is running, it is cancelled outright, which also clears the busy
            // state.
            if (refreshTimer != null) { CancelCountdown(); statusText.Text = Lang.T(@"RESERVE.STOP", "Таймер зупинено."); return; }
            // With no timer but still busy, only isAborted is raised and the busy state is left as
            // it is.
            isAborted = true;
            statusText.Text = Lang.T(@"RESERVE.WAIT", "Відкладено: виконається після вікна.");
        }

        /// <summary>Поле хвилин → 0..720 (12 год).</summary>
        int ReadMinutes() {
            // A missing text box, unparsable text or a negative value all give 0. For example,
            // "abc" gives 0 and "-5" gives 0.
            if (ReserveTextBox == null) return 0;
            int m;
            if (!int.TryParse((ReserveTextBox.Text ?? "").Trim(), out m)) return 0;
            if (m < 0) return 0;
            // Values above 720 are capped, so "900" gives 720 and "30" stays 30.
            if (m > 720) m = 720;

            return m;
        }

        /// <summary>Зупинка таймера резервування.</summary>
        void CancelCountdown() {
            // The timer reference is set to null after Stop, and other handlers check it to tell
            // whether a countdown is active.
            if (refreshTimer != null) { refreshTimer.Stop(); refreshTimer = null; }
            SetBusy(false);
        }

        /// <summary>
        /// Тік таймера: показує залишок часу, по закінченні — звіряє документ
        /// і запускає виконання або повідомляє про невдачу.
        /// </summary>
        void OnCountdownTick(object oa, EventArgs ob) {
            // Remaining time is measured against the wall clock on each tick, so a late tick does
            // not shift the end time.
            TimeSpan rd = countdownEnd - DateTime.Now;
            if (rd.TotalSeconds > 0) {
                // Minutes come from truncated TotalMinutes, so the field is not limited to 59. For
                // example, 3725 s shows "62:05" and 125 s shows "02:05".
                statusText.Text = Lang.T(@"COMMON.JUST_RESERVE", "Резервування... (") + ((int)rd.TotalMinutes).ToString("00") + ":" + rd.Seconds.ToString("00") + Lang.T(@"COMMON.JUST_RESERVE2", " xв)");
                return;
            }
            // The timer is stopped before the document check so the expiry branch runs only once.
            refreshTimer.Stop(); refreshTimer = null;
            // A different document, no document, or a failed title read leaves nothing to run: the
            // busy state is cleared and the user is told.
            if (!IsSameDocument()) {
                SetBusy(false);
                statusText.Text = Lang.T(@"COMMON.RESERVE_END", "Резервування завершено.");
                Msg.Notify(this, Lang.T(@"RESERVE.NOT_RESERVE1", "Резервування створити не вдалось. Зв’яжіться з розробником!"), Lang.T(@"RESERVE.NOT_RESERVE3", "Резервування завершено"));
                return;
            }
            // BeginRun is reached only when the timer has expired and the document title still
            // matches.
            BeginRun();
        }

        // Назва активного документа Revit або null.
        string GetDocumentKey()
        {
            // Null-conditional access returns null when there is no UI application or active
            // document. Any exception from the title lookup also gives null.
            try { return QUANOVIO.Shared.DocKey.TitleOf(uiApplication?.ActiveUIDocument?.Document); }
            catch { return null; }
        }

        // True — активний документ той самий, що був на старті резервування.
        bool IsSameDocument() {
            string cm = GetDocumentKey();
            // A null key never matches. The comparison is ordinal and therefore case-sensitive, so
            // titles that differ only in letter case count as different documents.
            return cm != null && string.Equals(cm, expectedDocumentKey, StringComparison.Ordinal);
        }
    }
}
