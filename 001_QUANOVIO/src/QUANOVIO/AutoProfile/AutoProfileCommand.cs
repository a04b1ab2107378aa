/*
 * Opens a single modeless window for the profile tool and routes its button clicks into Revit
 * through an external event. The command first checks the licence. It then either restores the
 * open window or, when there is none, it is not loaded or its document binding is stale, builds a
 * new window with a fresh ProfileEventHandler owned by the Revit main window. The window writes an
 * action and options into the shared handler and raises the event. The handler answers through
 * four delegates (hide, show, selection, run outcome), which the window marshals onto its UI
 * thread. Closing the window clears the static reference, so the next run builds a new one.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoProfile
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class AutoProfileCommand : IExternalCommand
    {
        /// <summary>
        /// One window at a time; the static reference survives between command runs and is reset by
        /// the onClosed callback.
        /// </summary>
        static AutoProfileWindow _win;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Licence gate at command entry.
                if (!License.LicenseGuard.VerifyPaid())
                {
                    return Result.Cancelled;
                }

                UIApplication uiapp = commandData.Application;

                // A window that is not loaded is never reused; control falls through and a
                // replacement is built.
                if (_win != null && _win.IsLoaded)
                {
                    // A window bound to another project's document is rebuilt
                    // instead of being restored.
                    if (!DocBinding.ReleaseIfStale(_win))
                    {
                        WindowHelper.Restore(_win);
                        return Result.Succeeded;
                    }
                }
                // Reached when there is no window, an unloaded one or a stale one, and the old
                // reference is dropped before the replacement is built.
                _win = null;

                var handler = new ProfileEventHandler();
                // The handler is passed both inside the event and directly, so the window can set
                // Action and Options on it before raising.
                _win = new AutoProfileWindow(SafeEvent.Create(handler), handler,
                    onClosed: () => _win = null);

                // Creating the handle before Show lets the owner be set, so the window stays above
                // Revit's main window and minimises with it.
                var helper = new WindowInteropHelper(_win);
                helper.EnsureHandle();
                helper.Owner = uiapp.MainWindowHandle;
                _win.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message to the user together with the Failed result.
                message = Lang.T("Auto Profile fehlgeschlagen: ", "Auto Profile failed: ") + ex.Message;
                return Result.Failed;
            }
        }

    }

    public partial class AutoProfileWindow : Window
    {
        private readonly ExternalEvent _evt;
        private readonly ProfileEventHandler _handler;
        private readonly System.Collections.ObjectModel.ObservableCollection<ProfileResultRow> _rows =
            new System.Collections.ObjectModel.ObservableCollection<ProfileResultRow>();

        private readonly Action _onClosed;

        public AutoProfileWindow(ExternalEvent evt, ProfileEventHandler handler, Action onClosed)
        {
            InitializeComponent();
            _evt = evt;
            _handler = handler;
            _onClosed = onClosed;
            ResultsGrid.ItemsSource = _rows;

            // The handler runs in Revit's API context, so each callback below re-enters the UI
            // thread through Dispatcher.Invoke.
            _handler.OnRequestHide = HideWindow;
            _handler.OnRequestShow = ShowWindow;
            _handler.OnSelected = OnSelected;
            _handler.OnRun = OnRun;

            // Theme first, then the bilingual label pass.
            ThemeManager.Initialize();
            // ForWindow's flag picks the dark or light palette and sets the toggle to match.
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            ApplyLanguage();
            Closed += (s, e) => _onClosed?.Invoke();
        }

        private void ApplyLanguage()
        {
            // Returns early if the named text elements are missing, leaving the labels as they
            // are.
            if (TitleText == null || SubtitleText == null) return;
            TitleText.Text = Lang.T("1) Wände wählen", "1) Select walls");
            SubtitleText.Text = Lang.T(
                "Die Wände bleiben unverändert — nur die Profile entstehen neben jeder Wand.",
                "Walls stay untouched — the profiles are created next to each one.");
        }

        private void Theme_Click(object sender, RoutedEventArgs e)
        {
            // The flag is read again after toggling, so the palette, toggle and tooltip all follow
            // the new state.
            ThemeManager.ToggleWindow(this);
            bool dark = ThemeManager.ForWindow(this);
            ApplyTheme(dark);
            ThemeManager.SetToggle(ThemeToggleButton, dark);
            // Tooltip shows the current state.
            ThemeToggleButton.ToolTip = dark
                ? Lang.T("Dunkles Design aktiv (klicken für Hell)", "Dark theme active (click for Light)")
                : Lang.T("Helles Design aktiv (klicken für Dunkel)", "Light theme active (click for Dark)");
        }

        /// <summary>Swaps the palette brushes for the dark or the light theme.</summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetBrush("CanvasBrush",  "#11162A");
                SetBrush("InkBrush",     "#EDF1FA");
                SetBrush("Mute1Brush",   "#B8C0D6");
                SetBrush("Mute2Brush",   "#8088A4");
                SetBrush("BorderBrush2", "#3A4264");
                SetBrush("Stone50Brush", "#1B2240");
                SetBrush("Stone100Brush","#21294D");
                SetBrush("Stone200Brush","#2A3460");
                SetBrush("GoldBrush",    "#E8A33D");
                SetBrush("Gold2Brush",   "#F7C563");
                SetBrush("Gold3Brush",   "#FBD98F");
            }
            else
            {
                SetBrush("CanvasBrush",  "#F7F5EE");
                SetBrush("InkBrush",     "#161A2B");
                SetBrush("Mute1Brush",   "#2A3150");
                SetBrush("Mute2Brush",   "#6F6A60");
                SetBrush("BorderBrush2", "#16305E");
                SetBrush("Stone50Brush", "#ECE9DE");
                SetBrush("Stone100Brush","#E7E3D4");
                SetBrush("Stone200Brush","#D8D3C2");
                SetBrush("GoldBrush",    "#C7814F");
                SetBrush("Gold2Brush",   "#E8A33D");
                SetBrush("Gold3Brush",   "#161A2B");
            }
        }

        private void SetBrush(string key, string hex)
        {
            // Replacing the entry under the same key updates every element that binds the key as a
            // dynamic resource.
            Resources[key] = new SolidColorBrush(
                (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex));
        }

        private void SelectWalls_Click(object sender, RoutedEventArgs e)
        {
            // Action is written before raising, because the handler reads it only when Revit runs
            // the queued request.
            _handler.Action = ProfileAction.SelectWalls;
            SafeEvent.RaiseQueued(_evt);
        }

        /// <summary>
        /// IsChecked is nullable, and only an explicit true enables deletion, so an indeterminate
        /// box counts as false.
        /// </summary>
        private ProfileOptions ReadOptions() => new ProfileOptions
        {
            DeleteOriginal = DeleteOriginalCheckBox.IsChecked == true
        };

        private void Run_Click(object sender, RoutedEventArgs e)
        {
            _handler.Action = ProfileAction.Run;
            // A new options object is built at click time, so later checkbox changes do not affect
            // a run that is already queued.
            _handler.Options = ReadOptions();
            SafeEvent.RaiseQueued(_evt);
        }

        // ---------- Marshalled onto the UI thread from the ExternalEvent callback ----------

        private void HideWindow()
        {
            // Invoke blocks the calling thread until the UI thread has run the action.
            Dispatcher.Invoke(() => Hide());
        }

        private void ShowWindow()
        {
            Dispatcher.Invoke(() =>
            {
                Show();
                Activate();
            });
        }

        private void OnSelected(int count, string message)
        {
            Dispatcher.Invoke(() =>
            {
                // A non-null message replaces the count text; otherwise a count of 3 gives "3
                // wall(s) selected." Result rows from an earlier run are cleared on every new
                // selection.
                SelectionText.Text = message
                    ?? string.Format(Lang.T("{0} Wände gewählt.", "{0} wall(s) selected."), count);
                _rows.Clear();
            });
        }

        private void OnRun(ProfileRunOutcome outcome)
        {
            Dispatcher.Invoke(() =>
            {
                // An error only shows its text and leaves the previous rows in place.
                if (!string.IsNullOrEmpty(outcome.Error))
                {
                    SummaryText.Text = outcome.Error;
                    return;
                }
                _rows.Clear();
                foreach (var row in outcome.Rows) _rows.Add(row);
                // For example, 4 converted, 6 openings and 1 skipped give "4 wall(s) converted · 6
                // opening(s) transferred · 1 skipped".
                SummaryText.Text = string.Format(Lang.T(
                    "{0} Wände umgewandelt · {1} Öffnungen übertragen · {2} übersprungen",
                    "{0} wall(s) converted · {1} opening(s) transferred · {2} skipped"),
                    outcome.ConvertedWalls, outcome.ConvertedOpenings, outcome.SkippedWalls);
            });
        }
    }
}
