/*
 * Runs a WPF window that collects inputs for placing footings from a picked CAD drawing in Revit
 * and hands the work to a shared FootingEventHandler. Each user action writes its inputs and an
 * Action value onto the handler and raises the external event, so the Revit-side work runs later
 * and the click handler returns at once. Results come back through handler events, which are
 * marshalled onto the window's dispatcher before they touch controls. Three private flags remember
 * why a request was queued, so the callback that answers it can choose between showing dialogs and
 * staying quiet. When ownerWindow is set, hiding, showing, closing and dialog ownership apply to
 * that host window instead of this one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using QUANOVIO.Column;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Footing
{
    public partial class FootingWindow : Window
    {
        /// <summary>
        /// The window and the handler share state: handler properties are set before each raise,
        /// and the window reads handler results inside the callbacks.
        /// </summary>
        private readonly ExternalEvent _ev;
        private readonly FootingEventHandler _handler;

        /// <summary>
        /// One static list feeds both color combo boxes, and each option's Value is what ends up in
        /// the handler's TextColor or FootingColor.
        /// </summary>
        private static readonly List<ColorOption> ColorOptions = new List<ColorOption>
        {
            new ColorOption { Value = 0, Display = Strings.akQ(), ColorHex = Strings.uB() },
            new ColorOption { Value = 1, Display = Lang.T(Strings.Chr(), Strings.akR()), ColorHex = Strings.akr() },
            new ColorOption { Value = 2, Display = Lang.T(Strings.akS(), Strings.aks()), ColorHex = Strings.akT() },
            new ColorOption { Value = 3, Display = Lang.T(Strings.ChS(), Strings.akU()), ColorHex = Strings.aku() },
            new ColorOption { Value = 4, Display = Lang.T(Strings.Chs(), Strings.akv()), ColorHex = Strings.akW() },
            new ColorOption { Value = 5, Display = Lang.T(Strings.ChT(), Strings.akX()), ColorHex = Strings.akx() },
            new ColorOption { Value = 6, Display = Lang.T(Strings.Cht(), Strings.aky()), ColorHex = Strings.akZ() },
            new ColorOption { Value = 7, Display = Strings.akz(), ColorHex = Strings.afS() },
            new ColorOption { Value = 8, Display = Lang.T(Strings.aLA(), Strings.aLa()), ColorHex = Strings.aLB() },
            new ColorOption { Value = 9, Display = Lang.T(Strings.ChU(), Strings.aLC()), ColorHex = Strings.uA() },
        };

        /// <summary>
        /// Only the Load Types button sets this. OnTypesLoaded then opens the type selector. Loads
        /// started by a family change leave it false and only refresh the count.
        /// </summary>
        bool _rev = false;
        internal Window ownerWindow;
        /// <summary>
        /// True while a placement was started through GetValidationMessage. Completion or error is
        /// then reported through PlacementFinished instead of a result or warning dialog.
        /// </summary>
        private bool _pipelinePlacing;
        /// <summary>
        /// Set when a comparison found no rows but still needs a silent apply. The next applied
        /// message is swallowed once and the flag is cleared.
        /// </summary>
        private bool _silentSpatialRefresh;

        public FootingWindow(ExternalEvent externalEvent, FootingEventHandler handler)
        {
            InitializeComponent();
            // The checkbox mirrors the static TypeOnlyMatch.Enabled. It is re-read whenever the
            // checkbox becomes visible, so a change made elsewhere while it was hidden shows up.
            typeOnlyCheck.IsChecked = TypeOnlyMatch.Enabled;
            typeOnlyCheck.Checked += (_, _) => TypeOnlyMatch.Enabled = true;
            typeOnlyCheck.Unchecked += (_, _) => TypeOnlyMatch.Enabled = false;
            typeOnlyCheck.IsVisibleChanged += (_, _) => { if (typeOnlyCheck.IsVisible) typeOnlyCheck.IsChecked = TypeOnlyMatch.Enabled; };
            _ev = externalEvent;
            _handler = handler;
            // Each subscription here has a matching removal in OnClosing.
            _handler.DataLoaded += OnDataLoaded;
            _handler.TypesLoaded += OnTypesLoaded;
            _handler.CADPicked += OnCADPicked;
            _handler.PlacementCompleted += OnPlacementCompleted;
            _handler.ErrorOccurred += OnError;
            _handler.Revision.RevisionCompared += OnRevisionCompared;
            _handler.Revision.RevisionApplied += OnRevisionApplied;
            _handler.Revision.ErrorOccurred += OnError;
            textColorBox.ItemsSource = ColorOptions;
            // These defaults, 7 and 2, are the same values DoValidateAndQueue falls back to when a
            // box has no selection.
            textColorBox.SelectedValue = (short)7;
            footingColorBox.ItemsSource = ColorOptions;
            footingColorBox.SelectedValue = (short)2;
            ThemeManager.Initialize();
            OnThemeChanged(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
            // Saved window options are restored here, and the Closing handler below captures them
            // again.
            WindowOptionStore.Apply(this);
            ModelingColorSync.Attach(this, Strings.ChC(),
                new Dictionary<string, string> {
                    [Strings.aWp()] = Strings.Chc(),
                    [Strings.SK()] = Strings.ChD() });
            Closing += (s, _) => WindowOptionStore.Capture(this);
        }

        private void OnThemeClick(object sender, RoutedEventArgs e)
        {
            // The theme is toggled first, then the brushes and the toggle button are reapplied
            // from the new state.
            ThemeManager.ToggleWindow(this);
            OnThemeChanged(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        private void OnThemeChanged(bool isDark)
        {
            // Both branches write the same thirteen resource keys, so switching themes replaces
            // every brush the other branch set.
            if (isDark)
            {
                SetBrush(Strings.DZ(), Strings.Dz());
                SetBrush(Strings.eJ(), Strings.da());
                SetBrush(Strings.Uy(), Strings.dc());
                SetBrush(Strings.pg(), Strings.dd());
                SetBrush(Strings.qy(), Strings.ek());
                SetBrush(Strings.UZ(), Strings.ek());
                SetBrush(Strings.eO(), Strings.db());
                SetBrush(Strings.Uz(), Strings.uA());
                SetBrush(Strings.rH(), Strings.ua());
                SetBrush(Strings.rh(), Strings.uB());
                SetBrush(Strings.dG(), Strings.db());
                SetBrush(Strings.dg(), Strings.dc());
                SetBrush(Strings.ub(), Strings.db());
            }
            else
            {
                SetBrush(Strings.DZ(), Strings.Bj());
                SetBrush(Strings.eJ(), Strings.BH());
                SetBrush(Strings.Uy(), Strings.uC());
                SetBrush(Strings.pg(), Strings.Bp());
                SetBrush(Strings.qy(), Strings.uc());
                SetBrush(Strings.UZ(), Strings.uc());
                SetBrush(Strings.eO(), Strings.BK());
                SetBrush(Strings.Uz(), Strings.uD());
                SetBrush(Strings.rH(), Strings.ud());
                SetBrush(Strings.rh(), Strings.uE());
                SetBrush(Strings.dG(), Strings.BH());
                SetBrush(Strings.dg(), Strings.uC());
                SetBrush(Strings.ub(), Strings.dP());
            }
        }

        private void SetBrush(string key, string color)
        {
            // This replaces the dictionary entry with a new brush. Brushes already copied out in
            // code, such as cadFileText.Foreground or typeCountText.Foreground, keep the old
            // object until they are assigned again. An unparseable color string makes
            // ConvertFromString throw.
            Resources[key] = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(color));
        }

        private void OnPickCadClick(object sender, RoutedEventArgs e)
        {
            // The owner is hidden so the user can pick in the Revit view. OnCADPicked and OnError
            // show it again.
            OwnerWindow.Hide();
            _handler.Action = FootingAction.PickCAD;
            SafeEvent.RaiseQueued(_ev);
        }

        private void OnFamilyChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A cleared selection is ignored. Setting SelectedIndex = 0 in OnDataLoaded lands
            // here, so loading data also queues a type load for the first family.
            if (!(familyBox.SelectedItem is Family family)) return;
            _handler.SelectedFamily = family;
            _handler.Action = FootingAction.LoadTypes;
            SafeEvent.RaiseQueued(_ev);
        }

        private void OnLoadTypesClick(object sender, RoutedEventArgs e)
        {
            // The handler's SelectedFamily was already set by OnFamilyChanged, so this only has to
            // check that something is selected.
            if (familyBox.SelectedItem == null)
            {
                Msg.Notify(Lang.T(Strings.Chd(), Strings.ChE()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            _rev = true;
            _handler.Action = FootingAction.LoadTypes;
            SafeEvent.RaiseQueued(_ev);
        }

        private void ShowTypeSelector()
        {
            var types = _handler.AvailableTypes;
            // A null or empty type list means there is nothing to choose, so no dialog opens.
            if (types == null || types.Count == 0) return;
            var dlg = new TypeSelectWindow(types, OwnerWindow);
            // The count is refreshed only when the dialog is confirmed. Cancelling leaves the
            // label as it was.
            if (dlg.ShowDialog() == true) UpdateTypeCount();
        }

        private void OnLoadDataClick(object sender, RoutedEventArgs e)
        {
            _handler.Action = FootingAction.LoadData;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Che(), Strings.ChF()));
        }

        /// <summary>
        /// Falls back to this window when no host window was assigned.
        /// </summary>
        private Window OwnerWindow => ownerWindow ?? this;

        /// <summary>
        /// The bool is true after a completed placement and false after an error, and the string
        /// carries the result or error text.
        /// </summary>
        internal event Action<bool, string> PlacementFinished;

        internal void AddPlacementListener(Action<bool, string> listener)
        {
            PlacementFinished += listener;
        }

        internal void RemovePlacementListener(Action<bool, string> listener)
        {
            PlacementFinished -= listener;
        }

        /// <summary>
        /// Returns null when placement was queued, otherwise a message. It repeats
        /// DoValidateAndQueue's checks without popups so callers get text back. The null-safe check
        /// on AvailableTypes also guards the unconditional Where call in DoValidateAndQueue.
        /// </summary>
        internal string GetValidationMessage()
        {
            if (!_handler.HasSelectedCAD) return Lang.T(Strings.Chf(), Strings.ChG());
            if (familyBox.SelectedItem == null) return Lang.T(Strings.Chg(), Strings.ChH());
            if (levelBox.SelectedItem == null) return Lang.T(Strings.Chh(), Strings.ChI());
            if (!(_handler.AvailableTypes?.Any(x => x.IsChecked) ?? false)) return Lang.T(Strings.Chi(), Strings.ChJ());
            // The flag is set before queuing, so the completion or error callback for this request
            // is routed to PlacementFinished.
            _pipelinePlacing = true;
            if (DoValidateAndQueue()) return null;
            // If queuing failed, the flag is cleared so a later, interactive placement still shows
            // its result dialog.
            _pipelinePlacing = false;
            return Lang.T(Strings.Chj(), Strings.ChK());
        }

        private void OnValidateClick(object sender, RoutedEventArgs e) { DoValidateAndQueue(); }

        private bool DoValidateAndQueue()
        {
            if (!_handler.HasSelectedCAD) { Msg.Notify(Lang.T(Strings.CHp(), Strings.CHQ()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            if (familyBox.SelectedItem == null) { Msg.Notify(Lang.T(Strings.Cho(), Strings.ChP()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            if (levelBox.SelectedItem == null) { Msg.Notify(Lang.T(Strings.CHr(), Strings.CHS()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            // Only the Symbol of each ticked entry is sent to the handler.
            var checkedTypes = _handler.AvailableTypes.Where(x => x.IsChecked).Select(x => x.Symbol).ToList();
            if (checkedTypes.Count == 0) { Msg.Notify(Lang.T(Strings.Chk(), Strings.ChL()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            _handler.SelectedLevel = levelBox.SelectedItem as Level;
            // If a color box has no selection, the null cast falls back to 7 for text and 2 for
            // footings.
            _handler.TextColor = (short?)textColorBox.SelectedValue ?? 7;
            _handler.FootingColor = (short?)footingColorBox.SelectedValue ?? 2;
            _handler.SelectedTypes = checkedTypes;
            // All inputs are written before Action and the raise, because the handler reads them
            // only when the event later runs.
            _handler.Action = FootingAction.PlaceFootings;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Chm(), Strings.ChN()));
            return true;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e) { OwnerWindow.Close(); }

        /// <summary>
        /// Every handler and Revision subscription made in the constructor is detached, so the
        /// shared handler stops calling into a closed window.
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            _handler.DataLoaded -= OnDataLoaded;
            _handler.TypesLoaded -= OnTypesLoaded;
            _handler.CADPicked -= OnCADPicked;
            _handler.PlacementCompleted -= OnPlacementCompleted;
            _handler.ErrorOccurred -= OnError;
            _handler.Revision.RevisionCompared -= OnRevisionCompared;
            _handler.Revision.RevisionApplied -= OnRevisionApplied;
            _handler.Revision.ErrorOccurred -= OnError;
        }

        private void OnCompareRevClick(object sender, RoutedEventArgs e)
        {
            // A comparison needs a picked CAD, the same precondition placement has.
            if (!_handler.HasSelectedCAD) { Msg.Notify(Lang.T(Strings.CHp(), Strings.CHQ()), Lang.T(Strings.Chl(), Strings.ChM())); return; }
            _handler.Action = FootingAction.CompareRevision;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Chn(), Strings.ChO()));
        }

        private void OnRevisionCompared()
        {
            // Handler callbacks may arrive off the UI thread. Dispatcher.Invoke runs the body on
            // the window's thread and blocks the caller until it finishes.
            Dispatcher.Invoke(() =>
            {
                var h = _handler.Revision;
                SetStatus(h.RevisionSummary);
                // With no rows, the user is told there are no changes. If HasSilentRefresh is set,
                // an apply is still queued, marked silent so OnRevisionApplied shows nothing.
                if (h.RevisionRows.Count == 0)
                {
                    Msg.Notify(Lang.T(Strings.Chu(), Strings.ChV()), Strings.hG());
                    if (h.HasSilentRefresh)
                    {
                        _silentSpatialRefresh = true;
                        _handler.Action = FootingAction.ApplyRevision;
                        SafeEvent.RaiseQueued(_ev);
                    }
                    return;
                }
                var dlg = new ColumnRevisionWindow(h.RevisionSummary, h.RevisionRows, OwnerWindow);
                // The dialog stays modeless, and its callback queues ApplyRevision only when the
                // user confirms from it.
                dlg.ShowModeless(() =>
                {
                    _handler.Action = FootingAction.ApplyRevision;
                    SafeEvent.RaiseQueued(_ev);
                    SetStatus(Lang.T(Strings.Chv(), Strings.ChW()));
                });
            });
        }

        private void OnRevisionApplied(string message)
        {
            Dispatcher.Invoke(() =>
            {
                // The silent flag covers exactly one applied message.
                if (_silentSpatialRefresh)
                {
                    _silentSpatialRefresh = false;
                    return;
                }
                SetStatus(message);
                Msg.Notify(message, Lang.T(Strings.ciD(), Strings.cid()));
            });
        }

        private void OnDataLoaded()
        {
            Dispatcher.Invoke(() =>
            {
                familyBox.ItemsSource = _handler.Families;
                // Picking index 0 fires OnFamilyChanged. An empty list leaves both boxes
                // unselected.
                if (_handler.Families.Count > 0) familyBox.SelectedIndex = 0;
                levelBox.ItemsSource = _handler.Levels;
                if (_handler.Levels.Count > 0) levelBox.SelectedIndex = 0;
                SetStatus(Lang.T($"{Strings.Chw()}{_handler.Families.Count}{Strings.ChX()}{_handler.Levels.Count}{Strings.BiR()}", $"{Strings.bAr()}{_handler.Families.Count}{Strings.Chx()}{_handler.Levels.Count}{Strings.ChY()}"));
            });
        }

        private void OnTypesLoaded()
        {
            Dispatcher.Invoke(() =>
            {
                // The Load Types button stays disabled while the selected family has no types.
                loadTypesButton.IsEnabled = _handler.AvailableTypes.Count > 0;
                UpdateTypeCount();
                SetStatus(Lang.T($"{Strings.Chy()}{_handler.AvailableTypes.Count}{Strings.ChZ()}", $"{Strings.bAr()}{_handler.AvailableTypes.Count}{Strings.Chz()}"));
                // BeginInvoke defers the modal selector until this Invoke has returned. Otherwise
                // the thread that raised TypesLoaded would stay blocked for as long as the dialog
                // is open.
                if (_rev) { _rev = false; Dispatcher.BeginInvoke(new Action(ShowTypeSelector)); }
            });
        }

        private void OnCADPicked()
        {
            Dispatcher.Invoke(() =>
            {
                if (_handler.HasSelectedCAD)
                {
                    cadFileText.Text = _handler.SelectedCADFileName;
                    cadFileText.Foreground = (Brush)Resources[Strings.pg()];
                    // The CAD's level is matched by Id against the loaded levels. With no match,
                    // the current level selection is kept.
                    var cadLevel = _handler.Levels.FirstOrDefault(l => l.Id == _handler.CadLevelId);
                    if (cadLevel != null) levelBox.SelectedItem = cadLevel;
                }
                // The owner is shown again whether or not a CAD was actually picked, undoing the
                // Hide in OnPickCadClick.
                OwnerWindow.Show();
                OwnerWindow.Activate();
            });
        }

        private void OnPlacementCompleted(string result)
        {
            Dispatcher.Invoke(() =>
            {
                SetStatus(result);
                // In pipeline mode, success goes to PlacementFinished and no result dialog opens.
                if (_pipelinePlacing) { _pipelinePlacing = false; PlacementFinished?.Invoke(true, result); return; }
                var dlg = new QUANOVIO.Column.ColumnResultWindow(result, _handler.PlacedRows, _handler.SkippedRows, OwnerWindow);
                dlg.ShowDialog();
            });
        }

        private void OnError(string msg)
        {
            Dispatcher.Invoke(() =>
            {
                OwnerWindow.Show();
                OwnerWindow.Activate();
                SetStatus(Lang.T(Strings.EA() + msg, Strings.Ea() + msg));
                // In pipeline mode the error goes to listeners as false plus the message.
                // Otherwise a warning box is shown.
                if (_pipelinePlacing) { _pipelinePlacing = false; PlacementFinished?.Invoke(false, msg); return; }
                Msg.Notify(msg, Lang.T(Strings.aV(), Strings.av()), MessageBoxButton.OK, MessageBoxImage.Warning);
            });
        }

        private void UpdateTypeCount()
        {
            // A null type list counts as zero total and zero selected.
            int total = _handler.AvailableTypes?.Count ?? 0;
            int selected = _handler.AvailableTypes?.Count(x => x.IsChecked) ?? 0;
            if (total == 0)
            {
                typeCountText.Text = Lang.T(Strings.Chp(), Strings.ChQ());
                typeCountText.Foreground = (Brush)Resources[Strings.UZ()];
            }
            else
            {
                typeCountText.Text = Lang.T($"{selected}{Strings.eP()}{total}{Strings.Chq()}", $"{selected}{Strings.eP()}{total}{Strings.Eg()}");
                // The label turns OrangeRed when types exist but none is ticked. For example, 0 of
                // 5 ticked would block placement in DoValidateAndQueue.
                typeCountText.Foreground = selected > 0 ? (Brush)Resources[Strings.pg()] : new SolidColorBrush(Colors.OrangeRed);
            }
        }

        private void SetStatus(string text)
        {
            statusText.Text = text;
            // Empty or null text hides the status border entirely rather than showing an empty
            // bar.
            statusBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
