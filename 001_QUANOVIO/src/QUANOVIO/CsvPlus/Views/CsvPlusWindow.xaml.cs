/*
 * Lets the user export Revit types of a chosen category to a CSV file, or import them back from
 * one, through Revit external events. Each request copies its inputs (category, file path,
 * overwrite flag) onto the matching handler, disables the action buttons and queues the event; the
 * handler fires Completed later. The window then marshals back to its dispatcher, re-enables the
 * buttons, and reports either the handler's error or its results. The handler properties are the
 * only channel between the two sides, so they must be set before the event is raised and read only
 * after Completed. Theme colours are applied by overwriting brush resources under Palette keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using QUANOVIO.CsvPlus.Handlers;
using QUANOVIO.Shared;

namespace QUANOVIO.CsvPlus.Views
{
    public partial class CsvPlusWindow : Window
    {
        /// <summary>
        /// Each ExternalEvent asks Revit to run its paired handler; the handler object carries both
        /// the request inputs and the results read back on completion.
        /// </summary>
        private readonly ExternalEvent _exportEvent;
        private readonly CsvPlusExportHandler _exportHandler;
        private readonly ExternalEvent _importEvent;
        private readonly CsvPlusImportHandler _importHandler;

        /// <summary>
        /// The category of the last request that finished without error; it drives the "last"
        /// buttons and the status labels. The _has flags show whether a real result has set it,
        /// since the enum field otherwise holds its default value.
        /// </summary>
        private CsvPlusCategory _lastExportCategory;
        private CsvPlusCategory _lastImportCategory;
        private bool _hasExported;
        private bool _hasImported;
        /// <summary>
        /// The path chosen by the most recent confirmed export; OnExportCompleted reads it to show
        /// and open the file.
        /// </summary>
        private string _lastExportFilePath;

        /// <summary>
        /// The default folder is the user's Documents folder. ThemeManager.Initialize runs before
        /// ForWindow reads this window's theme, and UpdateStatusLabels sets the "not yet" texts.
        /// </summary>
        public CsvPlusWindow(ExternalEvent exportEvent, CsvPlusExportHandler exportHandler, ExternalEvent importEvent, CsvPlusImportHandler importHandler)
        {
            InitializeComponent();
            _exportEvent = exportEvent;
            _exportHandler = exportHandler;
            _importEvent = importEvent;
            _importHandler = importHandler;
            _exportHandler.Completed += OnExportCompleted;
            _importHandler.Completed += OnImportCompleted;
            folderPathBox.Text = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            UpdateStatusLabels();
        }

        /// <summary>
        /// Unsubscribes so that a later Completed from either handler no longer reaches this closed
        /// window.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            _exportHandler.Completed -= OnExportCompleted;
            _importHandler.Completed -= OnImportCompleted;
            base.OnClosed(e);
        }

        /// <summary>
        /// Replaces each Palette key in this window's own resource dictionary with a new brush, so
        /// the same keys carry either the light or the dark colours. The toggle button's icon text
        /// is switched to match.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            var rd = Resources;
            if (dark)
            {
                rd[Palette.KeyWindowBg] = CreateBrush(Palette.Dark.WindowBg);
                rd[Palette.KeyChromeBg] = CreateBrush(Palette.Dark.ChromeBg);
                rd[Palette.KeyInputBg] = CreateBrush(Palette.Dark.InputBg);
                rd[Palette.KeyTextPrimary] = CreateBrush(Palette.Dark.TextPrimary);
                rd[Palette.KeyTextMuted] = CreateBrush(Palette.Dark.TextMuted);
                rd[Palette.KeyTextDim] = CreateBrush(Palette.Dark.TextDim);
                rd[Palette.KeyTextVeryDim] = CreateBrush(Palette.Dark.TextVeryDim);
                rd[Palette.KeyBorder] = CreateBrush(Palette.Dark.Border);
                rd[Palette.KeySeparator] = CreateBrush(Palette.Dark.Separator);
                rd[Palette.KeyHint] = CreateBrush(Palette.Dark.Hint);
                rd[Palette.KeyPrimary] = CreateBrush(Palette.Dark.Primary);
                rd[Palette.KeyPrimaryPressed] = CreateBrush(Palette.Dark.PrimaryPressed);
                rd[Palette.KeyAccent] = CreateBrush(Palette.Dark.PrimaryPressed);
                rd[Palette.KeySubtleAccent] = CreateBrush(Palette.Dark.SubtleAccent);
                rd[Palette.KeyTextOnPrimary] = CreateBrush(Palette.Dark.TextOnPrimary);
                themeToggleButton.Content = Lang.Button.SunMoon;
            }
            else
            {
                rd[Palette.KeyWindowBg] = CreateBrush(Palette.Light.WindowBg);
                rd[Palette.KeyChromeBg] = CreateBrush(Palette.Light.ChromeBg);
                rd[Palette.KeyInputBg] = CreateBrush(Palette.Light.InputBg);
                rd[Palette.KeyTextPrimary] = CreateBrush(Palette.Light.TextPrimary);
                rd[Palette.KeyTextMuted] = CreateBrush(Palette.Light.TextMuted);
                rd[Palette.KeyTextDim] = CreateBrush(Palette.Light.TextDim);
                rd[Palette.KeyTextVeryDim] = CreateBrush(Palette.Light.TextDim);
                rd[Palette.KeyBorder] = CreateBrush(Palette.Light.Border);
                rd[Palette.KeySeparator] = CreateBrush(Palette.Light.Separator);
                rd[Palette.KeyHint] = CreateBrush(Palette.Light.Hint);
                rd[Palette.KeyPrimary] = CreateBrush(Palette.Light.Primary);
                rd[Palette.KeyPrimaryPressed] = CreateBrush(Palette.Light.PrimaryPressed);
                rd[Palette.KeyAccent] = CreateBrush(Palette.Light.InputBg);
                rd[Palette.KeySubtleAccent] = CreateBrush(Palette.Light.SubtleAccent);
                rd[Palette.KeyTextOnPrimary] = CreateBrush(Palette.Light.TextOnPrimary);
                themeToggleButton.Content = Lang.Button.Moon;
            }
        }

        /// <summary>
        /// ColorConverter parses the colour string, and an unparseable string throws. Freezing
        /// makes the brush read-only, so WPF can share it without tracking changes.
        /// </summary>
        private static SolidColorBrush CreateBrush(string hex)
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Toggles first and then re-reads the state, so the colours applied always follow
        /// ThemeManager's stored state for this window.
        /// </summary>
        private void btnTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// A null or empty result means the picker was cancelled, and the current folder text is
        /// kept.
        /// </summary>
        private void btnBrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            string folder = ExplorerFolderPicker.Pick(Lang.T(Msg.Csv.SelectExportPath, Msg.Csv.en_SelectExportPath), folderPathBox.Text);
            if (!string.IsNullOrEmpty(folder))
                folderPathBox.Text = folder;
        }

        /// <summary>
        /// Builds a fresh menu on every click and opens it below the menu button; each item starts
        /// an export of its own category.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem(Lang.Button.Wall, () => DoExport(CsvPlusCategory.Wall)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Floor, () => DoExport(CsvPlusCategory.Floor)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Foundation, () => DoExport(CsvPlusCategory.Foundation)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Ceiling, () => DoExport(CsvPlusCategory.Ceiling)));
            menu.PlacementTarget = exportMenuButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Repeats the last category that exported without error; before any such export this is
        /// the enum's default value.
        /// </summary>
        private void btnExportLast_Click(object sender, RoutedEventArgs e) => DoExport(_lastExportCategory);

        /// <summary>
        /// Validates and creates the folder, then asks for confirmation before touching the
        /// handler. Returning at any of these steps leaves the handler inputs and the button states
        /// unchanged.
        /// </summary>
        private void DoExport(CsvPlusCategory category)
        {
            string folder = folderPathBox.Text?.Trim();
            if (string.IsNullOrEmpty(folder))
            {
                Msg.Notify(Lang.T(Msg.Csv.SetExportFolder, Msg.Csv.en_SetExportFolder), Msg.Csv.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // CreateDirectory also succeeds when the folder already exists, so this only fails for
            // a path that is invalid or not writable.
            try { System.IO.Directory.CreateDirectory(folder); }
            catch (System.Exception ex)
            {
                Msg.Notify(Lang.T(Msg.Csv.Err_CreateFolder, Msg.Csv.en_Err_CreateFolder) + ex.Message,
                    Msg.Csv.WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The file name is the category name, then a 14-digit local time stamp
            // (yyyyMMddHHmmss), then ".csv". Two exports of the same category within one second
            // produce the same name.
            string filePath = System.IO.Path.Combine(folder, $"{category}_{System.DateTime.Now:yyyyMMddHHmmss}.csv");
            if (Msg.Show(Lang.T(Msg.Csv.ExportFmt.Fmt(new object[] { category, filePath }), Msg.Csv.en_ExportFmt.Fmt(new object[] { category, filePath })),
                         Lang.T(Msg.Csv.ExportTitle, Msg.Csv.en_ExportTitle), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The path is stored and the handler inputs are set before the event is raised,
            // because both the handler and the completion callback read them later. The buttons
            // stay disabled until completion, so a second request cannot overwrite the inputs of
            // one still pending.
            _lastExportFilePath = filePath;
            _exportHandler.Category = category;
            _exportHandler.FilePath = filePath;
            SetButtonsEnabled(false);
            SafeEvent.RaiseQueued(_exportEvent);
        }

        private void OnExportCompleted()
        {
            // BeginInvoke queues this work on the window's dispatcher without waiting, so the
            // handler's Completed call returns before the dialogs below are shown.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SetButtonsEnabled(true);
                // A non-null ErrorMessage means the export failed. The last category and the
                // status labels keep their earlier values.
                if (_exportHandler.ErrorMessage != null)
                {
                    Msg.Notify(_exportHandler.ErrorMessage,
                        Lang.T(Msg.Csv.ExportFailed, Msg.Csv.en_ExportFailed), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _lastExportCategory = _exportHandler.Category;
                _hasExported = true;
                UpdateStatusLabels();

                // Stays empty when no types were skipped. Otherwise it holds a localized prefix
                // with the count, followed by the skipped type names joined by the separator.
                string skippedMsg = "";
                if (_exportHandler.SkippedTypes != null && _exportHandler.SkippedTypes.Count > 0)
                {
                    skippedMsg = Lang.T(Msg.Csv.ExportResult_SkippedFmt.Fmt(new object[] { _exportHandler.SkippedTypes.Count }),
                        Msg.Csv.en_ExportResult_SkippedFmt.Fmt(new object[] { _exportHandler.SkippedTypes.Count }))
                        + string.Join(Msg.Csv.en_TypeNameSeparator, _exportHandler.SkippedTypes);
                }

                // Answering Yes opens the CSV in the shell's default program for that file type. A
                // failure to launch is ignored, because the export itself has already succeeded.
                if (Msg.Show(Lang.T(Msg.Csv.ExportResultFmt.Fmt(new object[] { _exportHandler.ExportedCount, skippedMsg, _lastExportFilePath }),
                                    Msg.Csv.en_ExportResultFmt.Fmt(new object[] { _exportHandler.ExportedCount, skippedMsg, _lastExportFilePath })),
                             Lang.T(Msg.Csv.ExportComplete, Msg.Csv.en_ExportComplete), MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes
                    && !string.IsNullOrEmpty(_lastExportFilePath))
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_lastExportFilePath) { UseShellExecute = true }); }
                    catch { }
                }
            }));
        }

        /// <summary>
        /// Mirrors the export menu, with each item starting an import of its category.
        /// </summary>
        private void btnImport_Click(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem(Lang.Button.Wall, () => DoImport(CsvPlusCategory.Wall)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Floor, () => DoImport(CsvPlusCategory.Floor)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Foundation, () => DoImport(CsvPlusCategory.Foundation)));
            menu.Items.Add(CreateMenuItem(Lang.Button.Ceiling, () => DoImport(CsvPlusCategory.Ceiling)));
            menu.PlacementTarget = importMenuButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        private void btnImportLast_Click(object sender, RoutedEventArgs e) => DoImport(_lastImportCategory);

        /// <summary>
        /// The file picker starts in the export folder. Cancelling it, or answering No, returns
        /// before any handler input is written.
        /// </summary>
        private void DoImport(CsvPlusCategory category)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Msg.Csv.ImportPickerFmt.Fmt(new object[] { category }),
                Filter = Lang.T(Msg.Csv.CsvFileFilter, Msg.Csv.en_CsvFileFilter),
                InitialDirectory = folderPathBox.Text
            };

            if (dialog.ShowDialog() != true)
                return;

            if (Msg.Show(Lang.T(Msg.Csv.ImportFmt.Fmt(new object[] { category, dialog.FileName }), Msg.Csv.en_ImportFmt.Fmt(new object[] { category, dialog.FileName })),
                         Lang.T(Msg.Csv.ImportTitle, Msg.Csv.en_ImportTitle), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            _importHandler.Category = category;
            _importHandler.FilePath = dialog.FileName;
            // The overwrite choice is captured at request time, so changing the checkbox while the
            // import runs has no effect on it.
            _importHandler.OverwriteExisting = overwriteCheckBox.IsChecked == true;
            resultPanel.Visibility = Visibility.Collapsed;
            SetButtonsEnabled(false);
            SafeEvent.RaiseQueued(_importEvent);
        }

        private void OnImportCompleted()
        {
            // Runs on the window's dispatcher, like the export callback. On an error it stops
            // after the message, leaving the last import category unchanged.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                SetButtonsEnabled(true);
                if (_importHandler.ErrorMessage != null)
                {
                    Msg.Notify(_importHandler.ErrorMessage,
                        Lang.T(Msg.Csv.ImportFailed, Msg.Csv.en_ImportFailed), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                _lastImportCategory = _importHandler.Category;
                _hasImported = true;
                UpdateStatusLabels();
                resultPanel.Visibility = Visibility.Collapsed;

                // Maps the category to its localized button text; any value outside the four cases
                // falls back to the enum name.
                string categoryLabel;
                switch (_lastImportCategory)
                {
                    case CsvPlusCategory.Wall: categoryLabel = Lang.Button.Wall; break;
                    case CsvPlusCategory.Floor: categoryLabel = Lang.Button.Floor; break;
                    case CsvPlusCategory.Foundation: categoryLabel = Lang.Button.Foundation; break;
                    case CsvPlusCategory.Ceiling: categoryLabel = Lang.Button.Ceiling; break;
                    default: categoryLabel = _lastImportCategory.ToString(); break;
                }
                // The result window receives the handler's added types, overwritten types and
                // warnings. It is modal and owned by this window, so it stays on top of it.
                var resultWindow = new ImportResultWindow(categoryLabel,
                    _importHandler.AddedTypes, _importHandler.OverwrittenTypes, _importHandler.Warnings)
                {
                    Owner = this
                };
                resultWindow.ShowDialog();
            }));
        }

        /// <summary>
        /// Wraps the action in a click handler, so each menu item runs its own captured export or
        /// import call.
        /// </summary>
        private MenuItem CreateMenuItem(string header, System.Action handler)
        {
            var item = new MenuItem { Header = header, FontSize = 12, FontFamily = new FontFamily(Lang.UiFont.Primary) };
            item.Click += (s, e) => handler();
            return item;
        }

        /// <summary>
        /// Shows the last successful category for each side, or the "not yet" text before the first
        /// success.
        /// </summary>
        private void UpdateStatusLabels()
        {
            exportStatusText.Text = _hasExported ? Lang.T(Msg.Csv.UI_ExportedFmt.Fmt(new object[] { _lastExportCategory }), Msg.Csv.en_UI_ExportedFmt.Fmt(new object[] { _lastExportCategory })) : Lang.T(Msg.Csv.UI_NotExported, Msg.Csv.en_UI_NotExported);
            importStatusText.Text = _hasImported ? Lang.T(Msg.Csv.UI_ExportedFmt.Fmt(new object[] { _lastImportCategory }), Msg.Csv.en_UI_ExportedFmt.Fmt(new object[] { _lastImportCategory })) : Lang.T(Msg.Csv.UI_NotExported, Msg.Csv.en_UI_NotExported);
        }

        /// <summary>
        /// The main buttons and the menu buttons change together, so neither way of starting a
        /// request is available while one is pending.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            exportButton.IsEnabled = enabled;
            exportMenuButton.IsEnabled = enabled;
            importButton.IsEnabled = enabled;
            importMenuButton.IsEnabled = enabled;
        }

        private void btnCloseOverwriteHint_Click(object sender, RoutedEventArgs e)
        {
            resultPanel.Visibility = Visibility.Collapsed;
        }
    }
}
