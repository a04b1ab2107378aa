/*
 * Collects beam-placement settings from the window's controls, copies them onto a shared
 * BeamEventHandler and queues a Revit external event, so the model work runs in the Revit API
 * context. Results come back as handler events, and each one is moved onto the UI thread with
 * Dispatcher.Invoke. The usual order is: pick a CAD link, load families and levels, load types for
 * the chosen family, then place. Revision compare and apply use the same event. A second set of
 * handler/event pairs picks beams and grids and aligns the beams to the grids, with tolerances
 * converted to feet and radians. Flags set before a raise tell the later callback how to report
 * its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Column;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.Shared;
using Strings = global::Resources.Strings;

namespace QUANOVIO.Beam
{
    public partial class BeamWindow : Window
    {
        /// <summary>
        /// A single external event serves every BeamAction. The handler runs whatever
        /// handler.Action holds when it fires, so each caller sets Action just before raising.
        /// </summary>
        private readonly Autodesk.Revit.UI.ExternalEvent _ev;
        private readonly BeamEventHandler handler;
        /// <summary>
        /// One shared list backs both the text and the beam colour combos. The steel combo gets a
        /// copy with a -1 entry in front. Selection is written and read back as a short, so the
        /// chosen value has to box a short.
        /// </summary>
        private static readonly List<ColorOption> colors = new()
        {
            new() { Value=0, Display=Strings.akQ(),                                  ColorHex=Strings.uB() },
            new() { Value=1, Display=Lang.T(Strings.Chr(), Strings.akR()), ColorHex=Strings.akr() },
            new() { Value=2, Display=Lang.T(Strings.akS(), Strings.aks()), ColorHex=Strings.akT() },
            new() { Value=3, Display=Lang.T(Strings.ChS(), Strings.akU()), ColorHex=Strings.aku() },
            new() { Value=4, Display=Lang.T(Strings.Chs(), Strings.akv()), ColorHex=Strings.akW() },
            new() { Value=5, Display=Lang.T(Strings.ChT(), Strings.akX()), ColorHex=Strings.akx() },
            new() { Value=6, Display=Lang.T(Strings.Cht(), Strings.aky()), ColorHex=Strings.akZ() },
            new() { Value=7, Display=Strings.akz(),                        ColorHex=Strings.afS() },
            new() { Value=8, Display=Lang.T(Strings.aLA(), Strings.aLa()), ColorHex=Strings.aLB() },
            new() { Value=9, Display=Lang.T(Strings.ChU(), Strings.aLC()), ColorHex=Strings.uA() },
        };
        public BeamWindow(Autodesk.Revit.UI.ExternalEvent externalEvent, BeamEventHandler handler)
        {
            // Has to run first, because every named control below is null until the markup is
            // loaded.
            InitializeComponent();
            // Restore + persist the cross-tool TypeOnly checkbox state.
            TypeOnlyCheck.IsChecked = TypeOnlyMatch.Enabled;
            // IsChecked is restored before these handlers are attached, so the restore itself does
            // not write back to TypeOnlyMatch.Enabled.
            TypeOnlyCheck.Checked   += (_, _) => TypeOnlyMatch.Enabled = true;
            TypeOnlyCheck.Unchecked += (_, _) => TypeOnlyMatch.Enabled = false;

            // The checkbox only renders on the placement tab; mirror the saved
            // state each time it becomes visible so a change made on another
            // tool's window still shows up here.
            TypeOnlyCheck.IsVisibleChanged += (_, _) =>
            {
                if (TypeOnlyCheck.IsVisible)
                    TypeOnlyCheck.IsChecked = TypeOnlyMatch.Enabled;
            };
            this._ev    = externalEvent;
            this.handler = handler;

            // Each subscription has a matching removal in OnClosing, so handler events raised
            // later do not reach a closed window.
            this.handler.DataLoaded             += OnDataLoaded;
            this.handler.TypesLoaded            += OnTypesLoaded;
            this.handler.CADPicked              += OnCADPicked;
            this.handler.PlacementCompleted     += OnPlacementCompleted;
            this.handler.ErrorOccurred          += OnError;
            this.handler.RevisionCompared       += OnRevisionCompared;
            this.handler.RevisionApplied        += OnRevisionApplied;

            ColorComboBox.ItemsSource   = colors;
            // 4 is the start value for both combos and also the fallback OnPlaceBeams uses when
            // nothing is selected.
            ColorComboBox.SelectedValue = (short)4;
            BeamColorComboBox.ItemsSource = colors;
            BeamColorComboBox.SelectedValue = (short)4;
            // The extra -1 entry is the steel combo's default. H-beam placement always sends -1
            // whatever this combo shows.
            SteelColorComboBox.ItemsSource = new[]
            {
                new ColorOption { Value = -1, Display = Lang.T(Strings.afZ(), Strings.Ef()), ColorHex = Strings.aJh() }
            }.Concat(colors).ToList();
            SteelColorComboBox.SelectedValue = (short)(-1);
            // Called once here to set the label and visibility for the initial radio state. The
            // method's null guard covers calls made while controls are still being created.
            SyncPlacementOptions();
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggle, ThemeManager.ForWindow(this));
            InitExtensionHandlers();

            // Binds the alignment tolerance boxes to their unit labels, passing 20 mm and 5
            // degrees.
            ProjUnits.BindMm(ExtToleranceBox, 20, ExtToleranceUnit);
            ProjUnits.BindDeg(ExtAngleTolBox, 5, ExtAngleTolUnit);
            // Runs after all the defaults above, so saved options override them. SaveWindowOptions
            // captures them again on Closing.
            WindowOptionStore.Apply(this);
            ModelingColorSync.Attach(this, Strings.CiL(), new Dictionary<string, string>
            {
                [Strings.aWp()] = Strings.Cil(),
                [Strings.SK()] = Strings.ChD(),
                [Strings.boD()] = Strings.CiM(),
                [Strings.Cim()] = Strings.CiN(),
            });
            // A second Closing handler that only captures options. Unsubscribing is done in
            // OnClosing.
            Closing += SaveWindowOptions;
        }
        public void SetMode(BeamMode mode)
        {
            RectangularRadio.IsChecked = mode == BeamMode.Rectangular;
            HBeamRadio.IsChecked       = mode == BeamMode.H;
        }
        private void OnThemeToggle(object s, RoutedEventArgs e)
        {
            // Flips this window's theme, then repaints the brushes and resyncs the toggle from the
            // stored state instead of the toggle's own value.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggle, ThemeManager.ForWindow(this));
        }
        /// <summary>
        /// Both branches write the same thirteen resource keys. Switching theme therefore replaces
        /// every brush the other branch set.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                Set(Strings.DZ(), Strings.Dz());
                Set(Strings.eJ(), Strings.da());
                Set(Strings.Uy(), Strings.dc());
                Set(Strings.pg(), Strings.dd());
                Set(Strings.qy(), Strings.ek());
                Set(Strings.UZ(), Strings.ek());
                Set(Strings.eO(), Strings.db());
                Set(Strings.Uz(), Strings.uA());
                Set(Strings.rH(), Strings.ua());
                Set(Strings.rh(), Strings.uB());
                Set(Strings.dG(), Strings.db());
                Set(Strings.dg(), Strings.dc());
                Set(Strings.ub(), Strings.db());
            }
            else
            {
                Set(Strings.DZ(), Strings.Bj());
                Set(Strings.eJ(), Strings.BH());
                Set(Strings.Uy(), Strings.uC());
                Set(Strings.pg(), Strings.Bp());
                Set(Strings.qy(), Strings.uc());
                Set(Strings.UZ(), Strings.uc());
                Set(Strings.eO(), Strings.BK());
                Set(Strings.Uz(), Strings.uD());
                Set(Strings.rH(), Strings.ud());
                Set(Strings.rh(), Strings.uE());
                Set(Strings.dG(), Strings.BH());
                Set(Strings.dg(), Strings.uC());
                Set(Strings.ub(), Strings.dP());
            }
        }
        /// <summary>
        /// Each call puts a new brush object into Resources. A Foreground that was already given
        /// the old brush keeps it, as the count display and CAD status do. ConvertFromString throws
        /// if a hex string is invalid.
        /// </summary>
        private void Set(string key, string hex) =>
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        /// <summary>
        /// The optional parameters let this serve as a routed-event handler and also be called
        /// directly. It returns early while the referenced controls are still null.
        /// </summary>
        private void SyncPlacementOptions(object? s = null, RoutedEventArgs? e = null)
        {
            if (SteelColorComboBox == null || RectSteelSection == null || RectAutoLabelSection == null) return;
            RectAutoLabelSection.Text = HBeamRadio.IsChecked == true
                ? Lang.T(Strings.Cio(), Strings.CiP()) : Lang.T(Strings.Cin(), Strings.CiO());
            // Steel section and steel colour are hidden for H beams. This matches OnPlaceBeams
            // forcing the steel colour to -1 in that mode.
            RectSteelSection.Visibility = SteelColorComboBox.Visibility =
                HBeamRadio.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        }
        private void OnPickCAD(object s, RoutedEventArgs e)
        {
            // Hides the window so the user can pick in the model. OnCADPicked or OnError shows it
            // again.
            Window.Hide();
            handler.Action = BeamAction.PickCAD;
            SafeEvent.RaiseQueued(_ev);
        }
        private void OnFamilyChanged(object s, SelectionChangedEventArgs e)
        {
            // Only a Family item triggers a type load. A cleared selection (null) does nothing.
            if (FamilyComboBox.SelectedItem is not Autodesk.Revit.DB.Family f) return;
            handler.SelectedFamily = f;
            handler.Action = BeamAction.LoadTypes;
            SafeEvent.RaiseQueued(_ev);
        }
        private void OnReload(object s, RoutedEventArgs e)
        {
            // Reloading needs a family, because LoadTypes reads handler.SelectedFamily.
            if (FamilyComboBox.SelectedItem == null)
            {
                Msg.Notify(Lang.T(Strings.Chd(), Strings.ChE()), Lang.T(Strings.Cd(), Strings.CE()));
                return;
            }
            // Tells OnTypesLoaded to open the type selection dialog once this reload finishes. The
            // family-change path never sets this flag.
            _typesReloadFromSearch = true;
            handler.Action = BeamAction.LoadTypes;
            SafeEvent.RaiseQueued(_ev);
        }
        /// <summary>
        /// One-shot flag, set by OnReload and cleared by OnTypesLoaded.
        /// </summary>
        private bool _typesReloadFromSearch = false;
        /// <summary>
        /// Does nothing when no types are loaded. The type count label is refreshed only when the
        /// dialog returns true.
        /// </summary>
        private void AutoShowTypeSelectIfFamilyType()
        {
            if (handler.AvailableTypes == null || handler.AvailableTypes.Count == 0) return;
            var dlg = new TypeSelectWindow(handler.AvailableTypes, Window);
            if (dlg.ShowDialog() == true) { UpdateTypeCountDisplay(); }
        }
        private void OnLoadDataClick(object s, RoutedEventArgs e)
        {
            handler.Action = BeamAction.LoadData;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Che(), Strings.ChF()));
        }
        /// <summary>
        /// When set, the Window property below targets this window instead, for hide, show, close
        /// and dialog ownership.
        /// </summary>
        internal Window? _childWindow;
        private Window Window =>
            _childWindow ?? (Window)this;
        /// <summary>
        /// Set only by ValidationError. It routes the next completion or error to
        /// PrecisionPlaceOutcome instead of a result dialog or message box. Either callback clears
        /// it.
        /// </summary>
        private bool _placeFromExport;
        /// <summary>
        /// Set when an apply is queued silently after an empty comparison. OnRevisionApplied
        /// consumes it once, so no notice is shown for that apply.
        /// </summary>
        private bool _suppressApplyNotice;
        /// <summary>
        /// Kept so the status can be shown again when the user returns to the placement tab.
        /// </summary>
        private string? _statusText;
        /// <summary>
        /// Reports (success, message) for a placement started through ValidationError.
        /// </summary>
        internal event Action<bool, string>? PrecisionPlaceOutcome;
        /// <summary>
        /// Returns null once placement has been queued, or a message for the first unmet
        /// requirement. For example, with no CAD picked it returns the first message without
        /// checking anything else. The real outcome arrives later through PrecisionPlaceOutcome.
        /// </summary>
        internal string? ValidationError()
        {
            if (!handler.HasSelectedCAD)               return Lang.T(Strings.Chf(), Strings.ChG());
            if (FamilyComboBox.SelectedItem == null)   return Lang.T(Strings.Chg(), Strings.ChH());
            if (LevelComboBox.SelectedItem == null)    return Lang.T(Strings.Chh(), Strings.ChI());
            // The pattern treats a null or empty type list as "none" and binds the list to `all`
            // for the IsChecked test.
            if (handler.AvailableTypes is not { Count: > 0 } all
                || !all.Any(t => t.IsChecked))         return Lang.T(Strings.Chi(), Strings.ChJ());
            // The flag has to be set before OnPlaceBeams raises the event, and it is reset if that
            // call refuses to place.
            _placeFromExport = true;
            if (OnPlaceBeams(null, null)) return null;     // success
            _placeFromExport = false;
            return Lang.T(Strings.Chj(), Strings.ChK());
        }
        private void OnPlaceClick(object s, RoutedEventArgs e)
        {
            OnPlaceBeams(s, e);
        }
        /// <summary>
        /// Returns whether the placement was queued, so ValidationError can use the same path.
        /// Validate shows its own notices on failure.
        /// </summary>
        private bool OnPlaceBeams(object? s, EventArgs? e)
        {
            if (!Validate()) return false;
            var selected = handler.AvailableTypes.Where(t => t.IsChecked).Select(t => t.Symbol).ToList();
            if (selected.Count == 0)
            { Msg.Notify(Lang.T(Strings.Chk(), Strings.ChL()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            // All options are copied into the handler before the raise, because the handler reads
            // them when the event runs.
            handler.Mode          = HBeamRadio.IsChecked==true ? BeamMode.H : BeamMode.Rectangular;
            handler.SelectedLevel = LevelComboBox.SelectedItem as Autodesk.Revit.DB.Level;
            handler.TextColor     = (short?)ColorComboBox.SelectedValue ?? 4;
            handler.BeamColor     = (short?)BeamColorComboBox.SelectedValue ?? 4;
            // The conditional binds looser than ??, so H mode always yields -1. Otherwise the
            // steel combo's value is used, falling back to -1.
            handler.SteelColor    = HBeamRadio.IsChecked==true ? (short)-1 : (short?)SteelColorComboBox.SelectedValue ?? -1;
            handler.SelectedTypes = selected;
            handler.Action        = BeamAction.PlaceBeams;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Chm(), Strings.ChN()));
            return true;
        }
        private void OnClose(object s, RoutedEventArgs e) => Window.Close();
        /// <summary>
        /// Detaches every handler event attached in the constructor.
        /// </summary>
        private void OnClosing(object? s, System.ComponentModel.CancelEventArgs e)
        {
            handler.DataLoaded         -= OnDataLoaded;
            handler.TypesLoaded        -= OnTypesLoaded;
            handler.CADPicked          -= OnCADPicked;
            handler.PlacementCompleted -= OnPlacementCompleted;
            handler.ErrorOccurred      -= OnError;
            handler.RevisionCompared   -= OnRevisionCompared;
            handler.RevisionApplied    -= OnRevisionApplied;
        }
        private void SaveWindowOptions(object? s, System.ComponentModel.CancelEventArgs e)
        {
            WindowOptionStore.Capture(this);
        }
        /// <summary>
        /// Shows a notice and stops at the first missing requirement: CAD, then family, then level.
        /// </summary>
        private bool Validate()
        {
            if (!handler.HasSelectedCAD)
            { Msg.Notify(Lang.T(Strings.CHp(), Strings.CHQ()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            if (FamilyComboBox.SelectedItem == null)
            { Msg.Notify(Lang.T(Strings.Cho(), Strings.ChP()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            if (LevelComboBox.SelectedItem == null)
            { Msg.Notify(Lang.T(Strings.CHr(), Strings.CHS()), Lang.T(Strings.Chl(), Strings.ChM())); return false; }
            return true;
        }
        /// <summary>
        /// Example: 10 types with 3 checked gives text built from 3, the separator and 10, in the
        /// pg brush. 0 checked uses OrangeRed. With no types at all a fixed message in the UZ brush
        /// is shown.
        /// </summary>
        private void UpdateTypeCountDisplay()
        {
            int total    = handler.AvailableTypes?.Count ?? 0;
            int selected = handler.AvailableTypes?.Count(t => t.IsChecked) ?? 0;
            if (total == 0) { TypeCountDisplay.Text = Lang.T(Strings.Chp(), Strings.ChQ()); TypeCountDisplay.Foreground = (Brush)Resources[Strings.UZ()]; return; }
            TypeCountDisplay.Text = Lang.T(selected + Strings.eP() + total + Strings.Chq(), selected + Strings.eP() + total + Strings.Eg());
            TypeCountDisplay.Foreground = selected > 0 ? (Brush)Resources[Strings.pg()] : new SolidColorBrush(Colors.OrangeRed);
        }
        private void SetStatus(string msg)
        {
            _statusText = msg;
            UpdateStatusDisplay();
        }
        /// <summary>
        /// Status shows only on tab 0, and a null tab control counts as tab 0. An empty or null
        /// text collapses the border.
        /// </summary>
        private void UpdateStatusDisplay()
        {
            if (StatusText == null || StatusBorder == null) return;
            string? shown = ContentTabControl == null || ContentTabControl.SelectedIndex == 0 ? _statusText : null;
            StatusText.Text = shown ?? string.Empty;
            StatusBorder.Visibility = string.IsNullOrEmpty(shown) ? Visibility.Collapsed : Visibility.Visible;
        }
        private void OnCompareRevision(object s, RoutedEventArgs e)
        {
            // Comparison needs a picked CAD link, just like placement.
            if (!handler.HasSelectedCAD)
            {
                Msg.Notify(Lang.T(Strings.CHp(), Strings.CHQ()), Lang.T(Strings.Chl(), Strings.ChM()));
                return;
            }
            handler.Action = BeamAction.CompareRevision;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Chn(), Strings.ChO()));
        }
        /// <summary>
        /// The summary is always shown as status. With no differing rows, a silent refresh may
        /// still be applied without a notice. Otherwise a modeless dialog is opened, and its apply
        /// action calls ApplyRevision.
        /// </summary>
        private void OnRevisionCompared() => Dispatcher.Invoke(() =>
        {
            SetStatus(handler.RevisionSummary);
            if (handler.RevisionRows.Count == 0)
            {
                Msg.Notify(Lang.T(Strings.Chu(), Strings.ChV()), Strings.HX());
                if (handler.HasSilentRefresh)
                {
                    _suppressApplyNotice = true;
                    handler.Action = BeamAction.ApplyRevision;
                    SafeEvent.RaiseQueued(_ev);
                }
                return;
            }
            var dlg = new ColumnRevisionWindow(handler.RevisionSummary, handler.RevisionRows, Window);
            dlg.ShowModeless(ApplyRevision);
        });
        /// <summary>
        /// Queued from the revision dialog's callback. The result comes back through
        /// OnRevisionApplied.
        /// </summary>
        private void ApplyRevision()
        {
            handler.Action = BeamAction.ApplyRevision;
            SafeEvent.RaiseQueued(_ev);
            SetStatus(Lang.T(Strings.Chv(), Strings.ChW()));
        }
        /// <summary>
        /// Swallows only the first result after a silent apply, then resets the flag.
        /// </summary>
        private void OnRevisionApplied(string msg) => Dispatcher.Invoke(() =>
        {
            if (_suppressApplyNotice)
            {
                _suppressApplyNotice = false;
                return;
            }
            SetStatus(msg);
            Msg.Notify(msg, Lang.T(Strings.ciD(), Strings.cid()));
        });
        /// <summary>
        /// Status is always updated. The result dialog is shown only for placements started from
        /// this window.
        /// </summary>
        private void OnPlacementCompleted(string msg) => Dispatcher.Invoke(() =>
        {
            SetStatus(msg);
            if (_placeFromExport)
            {
                _placeFromExport = false;
                PrecisionPlaceOutcome?.Invoke(true, msg);
                return;
            }
            var dlg = new ColumnResultWindow(msg, handler.PlacedRows, handler.SkippedRows, Window);
            dlg.ShowDialog();
        });
        /// <summary>
        /// Shows the window again because a pick may have hidden it. The error is then reported
        /// either to PrecisionPlaceOutcome or in a warning box.
        /// </summary>
        private void OnError(string msg) => Dispatcher.Invoke(() =>
        {
            Window.Show(); Window.Activate();
            SetStatus(Lang.T(Strings.EA() + msg, Strings.Ea() + msg));
            if (_placeFromExport)
            {
                _placeFromExport = false;
                PrecisionPlaceOutcome?.Invoke(false, msg);
                return;
            }
            Msg.Notify(msg, Lang.T(Strings.aV(), Strings.av()), MessageBoxButton.OK, MessageBoxImage.Warning);
        });
        /// <summary>
        /// Each list gets its first entry pre-selected when it is not empty. The status reports
        /// both counts.
        /// </summary>
        private void OnDataLoaded()      => Dispatcher.Invoke(() =>
        {
            FamilyComboBox.ItemsSource = handler.Families;
            if (handler.Families.Count > 0) FamilyComboBox.SelectedIndex = 0;
            LevelComboBox.ItemsSource  = handler.Levels;
            if (handler.Levels.Count  > 0) LevelComboBox.SelectedIndex  = 0;
            SetStatus(Lang.T(Strings.Chw() + handler.Families.Count + Strings.ChX() + handler.Levels.Count + Strings.BiR(), Strings.bAr() + handler.Families.Count + Strings.Chx() + handler.Levels.Count + Strings.ChY()));
        });
        /// <summary>
        /// Type loading is enabled only when types exist.
        /// </summary>
        private void OnTypesLoaded() => Dispatcher.Invoke(() =>
        {
            LoadTypesBtn.IsEnabled = handler.AvailableTypes.Count > 0;
            UpdateTypeCountDisplay();
            SetStatus(Lang.T(Strings.Chy() + handler.AvailableTypes.Count + Strings.ChZ(), Strings.bAr() + handler.AvailableTypes.Count + Strings.Chz()));
            if (_typesReloadFromSearch)
            {
                _typesReloadFromSearch = false;
                // BeginInvoke defers the modal dialog until this Invoke has returned. Otherwise
                // the caller's Dispatcher.Invoke would stay blocked while the dialog is open.
                Dispatcher.BeginInvoke(new Action(AutoShowTypeSelectIfFamilyType));
            }
        });
        /// <summary>
        /// Selects the level whose Id equals handler.CadLevelId. If no level matches, the current
        /// selection is kept.
        /// </summary>
        private void OnCADPicked()       => Dispatcher.Invoke(() =>
        {
            if (handler.HasSelectedCAD)
            {
                CADStatus.Text       = handler.SelectedCADFileName;
                CADStatus.Foreground = (Brush)Resources[Strings.pg()];
                var sameLevel = handler.Levels.FirstOrDefault(l => l.Id == handler.CadLevelId);
                if (sameLevel != null) LevelComboBox.SelectedItem = sameLevel;
            }
            Window.Show(); Window.Activate();
        });
        /// <summary>
        /// Each alignment tool has its own handler and external event, so they do not share the
        /// placement handler's Action.
        /// </summary>
        private Autodesk.Revit.UI.ExternalEvent? _pickFromCadEv;
        private PickBeamsHandler?              _pickFromCadHandler;
        private Autodesk.Revit.UI.ExternalEvent? _pickGridEv;
        private PickGridsHandler?              _pickGridHandler;
        private Autodesk.Revit.UI.ExternalEvent? _filterPickEv;
        private FilterPlusPickHandler?         _filterPickHandler;
        private Autodesk.Revit.UI.ExternalEvent? _alignEv;
        private BeamAlignHandler?              _alignHandler;
        /// <summary>
        /// Both lists are replaced wholesale by picks and by clearing, never edited in place.
        /// </summary>
        private List<Autodesk.Revit.DB.ElementId> _pickedBeamIds      = new();
        private List<Autodesk.Revit.DB.ElementId> _pickedGridIds      = new();
        private void UpdateBeamCountLabel()
        {
            // Both counts are formatted with the same format string, zJ, in either language.
            BeamCountLabel.Text = _pickedBeamIds.Count > 0
                ? Lang.T(Strings.bxq() + _pickedBeamIds.Count.ToString(Strings.zJ()) + Strings.EG(),
                         _pickedBeamIds.Count.ToString(Strings.zJ()) + Strings.Cip())
                : Lang.T(Strings.CiQ(), Strings.Ciq());
        }
        private void UpdateGridCountLabel()
        {
            GridCountLabel.Text = _pickedGridIds.Count > 0
                ? Lang.T(Strings.aWB() + _pickedGridIds.Count.ToString(Strings.zJ()) + Strings.EG(),
                         _pickedGridIds.Count.ToString(Strings.zJ()) + Strings.CiR())
                : Lang.T(Strings.aKj(), Strings.aKK());
        }
        /// <summary>
        /// The radio's Tag must parse to a valid tab index. A non-numeric tag or an out-of-range
        /// index is ignored.
        /// </summary>
        private void OnTabRadioChecked(object s, RoutedEventArgs e)
        {
            if (ContentTabControl == null) return;
            if (s is not RadioButton rb || !int.TryParse(rb.Tag as string, out int index)) return;
            if (index >= 0 && index < ContentTabControl.Items.Count)
                ContentTabControl.SelectedIndex = index;
        }
        private void OnContentTabChanged(object s, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from selectors inside the tabs, such as combo boxes.
            // Only the tab control's own changes are handled here.
            if (e.OriginalSource != ContentTabControl) return;
            bool placeTab = ContentTabControl.SelectedIndex == 0;
            if (PlacementFooter != null)
                PlacementFooter.Visibility = placeTab ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatusDisplay();
            if (HeaderTitle != null)
                HeaderTitle.Text = placeTab ? Lang.T(Strings.Cis(), Strings.CiT()) : Lang.T(Strings.Cir(), Strings.CiS());
        }
        /// <summary>
        /// Picks minimize the window instead of hiding it, and ShowWindowAfterPick restores and
        /// activates it.
        /// </summary>
        private void HideWindowForPick() =>
            Dispatcher.Invoke(() => Window.WindowState = WindowState.Minimized);
        private void ShowWindowAfterPick() => Dispatcher.Invoke(() =>
        {
            Window.WindowState = WindowState.Normal;
            Window.Activate();
        });
        /// <summary>
        /// _alignEv is created last, so a second call returns before making duplicate handlers and
        /// events.
        /// </summary>
        private void InitExtensionHandlers()
        {
            if (_alignEv != null) return;
            _pickFromCadHandler = new PickBeamsHandler
            {
                OnRequestHide = () => HideWindowForPick(),
                OnRequestShow = () => ShowWindowAfterPick(),
                OnPicked      = ids =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        // A null result leaves the earlier beam selection as it was.
                        if (ids == null) return;
                        _pickedBeamIds = ids;
                        UpdateBeamCountLabel();
                    });
                }
            };
            _pickFromCadEv = SafeEvent.Create(_pickFromCadHandler);

            _pickGridHandler = new PickGridsHandler
            {
                OnRequestHide = () => HideWindowForPick(),
                OnRequestShow = () => ShowWindowAfterPick(),
                OnPicked      = (ids, _) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        if (ids == null) return;
                        _pickedGridIds = ids;
                        UpdateGridCountLabel();
                    });
                }
            };
            _pickGridEv = SafeEvent.Create(_pickGridHandler);

            _filterPickHandler = new FilterPlusPickHandler
            {
                IncludeLinked = false,
                WholeModel    = false,
                OnFailed      = msg => Dispatcher.Invoke(() => SetStatus(msg)),
                OnPicked      = (ids, linked) => Dispatcher.Invoke(() =>
                {
                    // Unlike the CAD pick, a null result here clears the beam selection. Linked
                    // elements only add a status note.
                    _pickedBeamIds = ids ?? new List<Autodesk.Revit.DB.ElementId>();
                    UpdateBeamCountLabel();
                    if (linked != null && linked.Count > 0)
                        SetStatus(Lang.T(Strings.cLJ() + linked.Count + Strings.cLj(), linked.Count + Strings.cLK()));
                })
            };
            _filterPickEv = SafeEvent.Create(_filterPickHandler);

            _alignHandler = new BeamAlignHandler
            {
                OnComplete = r => Dispatcher.Invoke(() => OnAlignComplete(r)),
            };
            _alignEv = SafeEvent.Create(_alignHandler);
        }
        private void OnPickBeamsFromCad(object s, RoutedEventArgs e)
        {
            // The ! relies on InitExtensionHandlers having run in the constructor.
            SafeEvent.RaiseQueued(_pickFromCadEv!);
        }
        private void OnPickFilter(object s, RoutedEventArgs e)
        {
            SafeEvent.RaiseQueued(_filterPickEv!);
        }
        private void OnPickGrids(object s, RoutedEventArgs e)
        {
            SafeEvent.RaiseQueued(_pickGridEv!);
        }
        private void OnClearGrids(object s, RoutedEventArgs e)
        {
            _pickedGridIds = new List<Autodesk.Revit.DB.ElementId>();
            UpdateGridCountLabel();
        }
        private void OnAlignBeams(object s, RoutedEventArgs e)
        {
            // Beams are required, but grids may be empty.
            if (_pickedBeamIds.Count == 0)
            {
                Msg.Notify(this, Lang.T(Strings.Cit(), Strings.Cig()), Strings.HX());
                return;
            }
            if (!ProjUnits.TryReadMm(ExtToleranceBox, out double tolMm) || tolMm < 0)
            {
                Msg.Notify(this, Lang.T(Strings.CiU(), Strings.Ciu()), Strings.HX());
                ExtToleranceBox.Focus();
                return;
            }
            // Angles must lie in [0, 90). The message shows 90 in the project's angle format.
            if (!ProjUnits.TryReadDeg(ExtAngleTolBox, out double angDeg) || angDeg < 0 || angDeg >= 90)
            {
                Msg.Notify(this, Lang.T(Strings.CiV() + ProjUnits.AngDeg(90, true) + Strings.Civ(), Strings.CiW() + ProjUnits.AngDeg(90, true) + Strings.aiV()), Strings.HX());
                ExtAngleTolBox.Focus();
                return;
            }

            // Copies are passed so later picks or clears cannot change the lists while the
            // alignment is still queued.
            _alignHandler!.BeamIds      = new List<Autodesk.Revit.DB.ElementId>(_pickedBeamIds);
            _alignHandler.GridIds       = new List<Autodesk.Revit.DB.ElementId>(_pickedGridIds);
            // There are 304.8 mm in a foot, so the default 20 mm becomes about 0.0656 ft. The
            // default 5 degrees becomes about 0.0873 rad.
            _alignHandler.ToleranceFt   = tolMm / 304.8;
            _alignHandler.AngleTolRad   = angDeg * Math.PI / 180.0;

            ExtBeamResult.Text = Lang.T(Strings.Ciw(), Strings.CiX());
            SafeEvent.RaiseQueued(_alignEv!);
        }
        /// <summary>
        /// A null result is ignored. An error replaces the whole summary and shows a warning.
        /// </summary>
        private void OnAlignComplete(BeamAlignResult r)
        {
            if (r == null) return;
            if (!string.IsNullOrEmpty(r.Error))
            {
                ExtBeamResult.Text = Lang.T(Strings.EA(), Strings.Ea()) + r.Error;
                Msg.Notify(this, r.Error, Strings.HX(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var parts = new List<string>();
            // Only non-zero counts are listed. For example, Moved 3 and TooFar 2 gives the head
            // plus one bracketed part.
            if (r.AlreadyOn > 0)
                parts.Add(Lang.T(Strings.Cix() + r.AlreadyOn.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CiY() + r.AlreadyOn.ToString(Strings.zJ())));
            if (r.TooFar > 0)
                parts.Add(Lang.T(Strings.Ciy() + r.TooFar.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CiZ() + r.TooFar.ToString(Strings.zJ())));
            if (r.NotParallel > 0)
                parts.Add(Lang.T(Strings.Ciz() + r.NotParallel.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CJA() + r.NotParallel.ToString(Strings.zJ())));
            if (r.NoShape > 0)
                parts.Add(Lang.T(Strings.CJa() + r.NoShape.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CJB() + r.NoShape.ToString(Strings.zJ())));
            if (r.NotBeam > 0)
                parts.Add(Lang.T(Strings.CJb() + r.NotBeam.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CJC() + r.NotBeam.ToString(Strings.zJ())));
            if (r.Failed > 0)
                parts.Add(Lang.T(Strings.CJc() + r.Failed.ToString(Strings.zJ()) + Strings.Tb(),
                              Strings.CJD() + r.Failed.ToString(Strings.zJ())));

            string head = Lang.T(Strings.CJd() + r.Moved.ToString(Strings.zJ()) + Strings.CJE(), Strings.aim() + r.Moved.ToString(Strings.zJ()) + Strings.CJe());
            string summary = parts.Count == 0
                ? head
                : head + Strings.CJF() + string.Join(Strings.om(), parts) + Strings.bA();

            ExtBeamResult.Text = summary;
            // An Information icon is used when at least one beam moved, and a Warning icon
            // otherwise.
            Msg.Notify(this, summary, Strings.HX(),
                MessageBoxButton.OK,
                r.Moved > 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
