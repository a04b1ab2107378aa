/*
 * Collects deck-creation options and a beam selection, then hands the work to Revit through a
 * shared handler and an external event. Each button writes its settings into the handler, sets its
 * Action and queues the event, so the handler reads those values later in Revit's API context. The
 * handler's results come back through the public methods (LoadData, SetBeamCount, ShowResult,
 * ShowResultError), which move themselves onto the UI thread through the Dispatcher when needed.
 * Beams must be picked before creating, because OnCreate refuses to run while the handler holds no
 * selected beam ids. Light and dark colours are swapped by replacing brushes in the window's
 * resource dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using QUANOVIO.Shared;

using Btn = System.Windows.Controls.Button;
using Cb = System.Windows.Controls.ComboBox;

namespace QUANOVIO.AutoSlab
{
    /// <summary>الطابق</summary>
    public class LevelItem
    {
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public LevelItem(ElementId id, string name) { Id = id; Name = name; }
        /// <summary>
        /// ToString returns the name, so a combo box bound to these items shows the name even
        /// without DisplayMemberPath.
        /// </summary>
        public override string ToString() => Name;
    }

    /// <summary>نوع الأرضية</summary>
    public class FloorTypeItem
    {
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        public string FamilyName { get; private set; }
        /// <summary>
        /// FamilyName is stored, but the combo box in this window displays only Name, through
        /// DisplayMemberPath and ToString.
        /// </summary>
        public FloorTypeItem(ElementId id, string name, string familyName) { Id = id; Name = name; FamilyName = familyName; }
        public override string ToString() => Name;
    }

    /// <summary>تصفية اختيار الجوائز: تسمح فقط بعناصر الجوائز الإنشائية (StructuralFraming).</summary>
    public class BeamSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Element e)
        {
            // A null element or an element with no category is rejected here, before its category
            // id is read.
            if (e?.Category == null) return false;
            return e.Category.Id.Value == (long)BuiltInCategory.OST_StructuralFraming;
        }
        /// <summary>
        /// Returning false for every reference limits picking to whole elements and never to faces
        /// or edges.
        /// </summary>
        public bool AllowReference(Reference reference, XYZ position) => false;
    }

    public partial class AutoSlabWindow : Window
    {
        /// <summary>
        /// The handler is shared state between this window and the event: handler fields must be
        /// fully set before the event is raised, because the handler reads them only when Revit
        /// runs it.
        /// </summary>
        private readonly ExternalEvent _apiEvent;
        private readonly AutoSlabHandler _handler;
        private List<FloorTypeItem> _floorTypeItems = new List<FloorTypeItem>();
        /// <summary>
        /// Starts as SelectedBeams, the same mode the non-merged branch of OnModeChanged picks, and
        /// reaches the handler only in OnCreate.
        /// </summary>
        private CreationMode _mode = CreationMode.SelectedBeams;

        public AutoSlabWindow(ExternalEvent apiEvent, AutoSlabHandler handler)
        {
            InitializeComponent();
            _apiEvent = apiEvent;
            _handler = handler;
            ThemeManager.Initialize();
            ApplyThemeColors(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
            // Units: degree / mm inputs
            ProjUnits.BindDeg(spanDegBox, 0, spanDegLabel);
            // The extension box defaults to 2000 mm, and the other length boxes default to 0.
            ProjUnits.BindMm(extensionBox, 2000, extensionLabel);
            ProjUnits.BindMm(offsetBox, 0, offsetLabel);
            ProjUnits.BindMm(edgeOffsetBox, 0, edgeOffsetLabel);
            ProjUnits.BindMm(columnOffsetBox, 0, columnOffsetLabel);
            // Stored option values are applied after the unit bindings, so they overwrite those
            // defaults; Closing captures the current values again.
            WindowOptionStore.Apply(this);
            Closing += (s, e) => WindowOptionStore.Capture(this);
        }

        // ---------- زر الوضع الداكن ----------
        private void OnThemeToggle(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyThemeColors(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
        }

        private void ApplyThemeColors(bool dark)
        {
            // Both branches set the same eleven resource keys, so switching theme replaces every
            // brush the other theme had set.
            if (dark)
            {
                Set("LRow_box", "#2b2d32"); Set("LRow_border", "#4a4d57"); Set("LText", "#e3e4e8");
                Set("LMuted", "#9aa0ac"); Set("LIconBg", "#363942"); Set("LIconFg", "#7aa2ff");
                Set("LField_box", "#252730"); Set("LFieldBorder", "#44474f"); Set("LAccent", "#7aa2ff");
                Set("LBtn_box", "#363942"); Set("LBtn_border", "#5a5e68");
            }
            else
            {
                Set("LRow_box", "#f4f5f8"); Set("LRow_border", "#dcdfe6"); Set("LText", "#1f2329");
                Set("LMuted", "#7a7f8a"); Set("LIconBg", "#e9edfb"); Set("LIconFg", "#2a6dd8");
                Set("LField_box", "#fbfbfd"); Set("LFieldBorder", "#d8dbe3"); Set("LAccent", "#2a6dd8");
                Set("LBtn_box", "#eef0f4"); Set("LBtn_border", "#c8ccd4");
            }
        }

        /// <summary>
        /// ConvertFromString parses the hex text into a Color, and each call stores a new
        /// SolidColorBrush under the key.
        /// </summary>
        private void Set(string key, string hex) =>
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));

        /// <summary>يحقن البيانات من الـ Handler بعد المسح الأولي.</summary>
        public void LoadData(List<FloorTypeItem> floorTypes)
        {
            // When called off the UI thread, it re-enters itself synchronously on the Dispatcher
            // and returns, so the list and label are only touched on the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => LoadData(floorTypes)); return; }
            _floorTypeItems = floorTypes;
            PopulateLists();
            statusLabel.Text = Lang.T($"جاهز — {floorTypes.Count} جائز محدد", $"{floorTypes.Count} floor types");
        }

        private void PopulateLists()
        {
            // The current selection is read before ItemsSource is replaced, because replacing the
            // source clears it.
            var prevSel = GetSelectedId(floorTypeCombo);
            floorTypeCombo.ItemsSource = _floorTypeItems;
            floorTypeCombo.DisplayMemberPath = "Name";
            // أعد تحديد ما كان مختاراً سابقاً (للوضع المستمر)
            if (prevSel != null)
            {
                var match = _floorTypeItems.FirstOrDefault(i => i.Id == prevSel);
                // If the earlier type is no longer in the new list, the first item is selected
                // instead, or nothing when the list is empty.
                floorTypeCombo.SelectedItem = match ?? (_floorTypeItems.Any() ? _floorTypeItems[0] : null);
            }
            else
            {
                // On a first load, index 0 is selected, or -1 (no selection) when there are no
                // floor types.
                floorTypeCombo.SelectedIndex = _floorTypeItems.Any() ? 0 : -1;
            }
        }

        private ElementId GetSelectedId(Cb cb)
        {
            // Any other item type, or no selection, returns null, which PopulateLists treats as a
            // first load.
            if (cb.SelectedItem is LevelItem li) return li.Id;
            if (cb.SelectedItem is FloorTypeItem fti) return fti.Id;
            return null;
        }

        public void AppendLog(string message) { }

        /// <summary>يعرض نافذة النتائج بعد التنفيذ — تفاصيل كل عنصر (تم/تجاوز + السبب).</summary>
        public void ShowResult(string summary, List<QUANOVIO.Column.ColumnResultRow> placed, List<QUANOVIO.Column.ColumnResultRow> skipped)
        {
            if (!Dispatcher.CheckAccess())
            { Dispatcher.Invoke(() => ShowResult(summary, placed, skipped)); return; }
            statusLabel.Text = summary ?? Lang.T("انتهت العملية", "Finished");
            var win = new QUANOVIO.Column.ColumnResultWindow(summary, placed, skipped, this);
            // ShowDialog blocks until the result window closes, and only then is this window
            // restored.
            win.ShowDialog();
            QUANOVIO.Shared.WindowHelper.Restore(this);
        }
        public void ShowResultError(string message)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowResultError(message)); return; }
            statusLabel.Text = Lang.T("خطأ", "Error");
            QUANOVIO.Shared.Msg.Notify(message, "AutoSlab", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------- الأحداث ----------

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            statusLabel.Text = Lang.T("جاري تحديث البيانات...", "Refreshing data...");
            // The refresh runs later through the handler; the new floor types are expected back
            // through LoadData.
            _handler.Action = ApiAction.RefreshData;
            SafeEvent.RaiseQueued(_apiEvent);
        }

        private void ShowWarning(string message)
        {
            statusLabel.Text = Lang.T("خطأ", "Error");
            QUANOVIO.Shared.Msg.Notify(message, "AutoSlab", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // ---------- تنفيذ ----------

        private void OnCreate(object sender, RoutedEventArgs e)
        {
            var floorType = floorTypeCombo.SelectedItem as FloorTypeItem;
            // The checks stop at the first failure with a warning, and no handler field is written
            // until the floor type, the beams, the angle and all three offsets have passed.
            if (floorType == null) { ShowWarning(Lang.T("اختر نوع الأرضية", "Select a floor type")); return; }
            if (_handler.SelectedBeamIds == null || _handler.SelectedBeamIds.Count == 0)
            {
                ShowWarning(Lang.T("اختر الجوائز أولاً (زر \"اختيار جوائز\")", "Pick beams first (click \"Pick beams\")")); return;
            }
            if (!ProjUnits.TryReadDeg(spanDegBox, out double ang)) { ShowWarning(Lang.T("زاوية غير صحيحة", "Invalid angle")); return; }
            // Only the extension is range-checked, and it must not be negative; the angle and the
            // offsets accept any value that parses.
            if (!ProjUnits.TryReadMm(extensionBox, out double ext) || ext < 0) { ShowWarning(Lang.T("امتداد غير صحيح", "Invalid extension")); return; }
            if (!ProjUnits.TryReadMm(offsetBox, out double off)) { ShowWarning(Lang.T("إزاحة غير صحيحة", "Invalid offset")); return; }
            if (!ProjUnits.TryReadMm(edgeOffsetBox, out double edgeOff)) { ShowWarning(Lang.T("نقطة بداية/نهاية غير صحيحة", "Invalid start/end offset")); return; }

            // The handler fields are assigned before Action and the event, so the queued run sees
            // one complete set of inputs.
            _handler.SelectedTypeId = floorType.Id;
            _handler.SpanDirectionDeg = ang;
            _handler.ExtensionMm = ext;
            _handler.OffsetMm = off;
            _handler.EdgeOffsetMm = edgeOff;
            _handler.EdgeOffsetOuterOnly = outerOnlyCheck.IsChecked == true;
            _handler.CloseOpenEnds = closeOpenEndsCheck.IsChecked == true;
            _handler.EdgeFromBeamFace = edgeFromFaceCheck.IsChecked == true;
            _handler.CutColumns = cutColumnsCheck.IsChecked == true;
            // إزاحة قاطع الأعمدة (فقط عند التفعيل)
            double colOff = 0;
            // Because of the short-circuit, the column offset box is read only when cutting is
            // enabled, and otherwise colOff stays 0. If this read fails, the earlier fields are
            // already written, but Action is not set and no event is raised.
            if (_handler.CutColumns && !ProjUnits.TryReadMm(columnOffsetBox, out colOff))
            { ShowWarning(Lang.T("إزاحة قاطع الأعمدة غير صحيحة", "Invalid column-cut offset")); return; }
            _handler.ColumnOffsetMm = colOff;

            _handler.Mode = _mode;
            // Action is set last, just before the event is queued.
            _handler.Action = ApiAction.CreateDecks;
            statusLabel.Text = Lang.T("جاري إنشاء الطليات...", "Creating decks...");
            SafeEvent.RaiseQueued(_apiEvent);
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            // Returns early while InitializeComponent is still creating controls and radio events
            // fire before these fields exist.
            if (beamModeRadio == null || modeHintLabel == null) return;
            if (mergedModeRadio.IsChecked == true)
            {
                _mode = CreationMode.SelectedBeamsMerged;
                modeHintLabel.Text = Lang.T("كل الجوائز تتحول إلى طليات فصل 2م — الزاوية تُحسب مرة واحدة لكل الطليات", "All beams become 2m-split decks — the angle is computed once for all decks");
            }
            else
            {
                _mode = CreationMode.SelectedBeams;
                modeHintLabel.Text = Lang.T("حدد في الرسم عدة جوائز بزر اختيار جوائز — كل الجوائز تتحول إلى طليات فصل 2م، وتُنشأ كل طليات جائز قبل الانتقال للتالي", "Select several beams in the view with the pick-beams button — all beams become 2m-split decks, and each beam's decks are created before moving to the next");
            }
            // خيار «الخارجي فقط» معطّل في وضع الطليات المدمجة أو عند القياس من وجه الجائز
            if (outerOnlyCheck != null)
            {
                // Outer-only is allowed only in SelectedBeams mode with face measuring off. For
                // example, merged mode gives IsEnabled false, and the next line then clears the
                // check so a hidden true value never reaches the handler.
                outerOnlyCheck.IsEnabled = _mode == CreationMode.SelectedBeams &&
                                      edgeFromFaceCheck?.IsChecked != true;
                if (!outerOnlyCheck.IsEnabled) outerOnlyCheck.IsChecked = false;
            }
        }

        private void OnGeomOptionChanged(object sender, RoutedEventArgs e)
        {
            if (outerOnlyCheck == null || edgeFromFaceCheck == null) return; // أثناء InitializeComponent
            // Toggling face measuring reuses OnModeChanged, so outer-only is re-evaluated against
            // the current mode.
            OnModeChanged(sender, e);
        }

        private void OnCutColumnsChanged(object sender, RoutedEventArgs e)
        {
            if (columnOffsetBox == null || cutColumnsCheck == null) return; // أثناء InitializeComponent
            // The offset box is enabled only while column cutting is checked, which matches
            // OnCreate reading it only in that case.
            columnOffsetBox.IsEnabled = cutColumnsCheck.IsChecked == true;
        }

        private void OnPickBeamsClick(object sender, RoutedEventArgs e)
        {
            // Queues the handler's interactive beam pick; OnCreate depends on the handler's
            // SelectedBeamIds containing at least one id.
            _handler.Action = ApiAction.PickBeams;
            SafeEvent.RaiseQueued(_apiEvent);
        }

        /// <summary>يعرض عدد الجوائز المختارة.</summary>
        public void SetBeamCount(int count)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetBeamCount(count)); return; }
            // A count of zero or less shows the pick prompt and puts error text in the status
            // line, while a positive count shows the number of selected beams.
            beamCountLabel.Text = count <= 0 ? Lang.T("لم يتم اختيار جوائز — اضغط \"اختيار جوائز\"", "No beams selected — click \"Pick beams\"") : Lang.T($"محدد: {count} جائز", $"{count} beams selected");
            statusLabel.Text = count <= 0 ? Lang.T("خطأ", "Error") : Lang.T($"محدد: {count} جائز في وضع الطلية", $"{count} beams ready in deck mode");
        }
    }
}
