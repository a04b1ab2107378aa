/*
 * Backs a Revit tool that takes one source element and a list of target elements and then asks for
 * an apply step, showing each picked element as a row of category, type, level and id. The window
 * never calls the Revit API itself. Each button hides the window and queues an external event, and
 * the handlers call back into SetSource, SetTargets, SetStatus, ShowResult and OnApplyFinished
 * when they are done. The apply button stays disabled until a valid source and at least one target
 * are stored. Status and result updates are marshalled onto the window's dispatcher when they come
 * from another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

using App.Failures;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Utils;   // ★ ElementIdHelper

using Color = System.Windows.Media.Color;
using Strings = Resources.Strings;

namespace QUANOVIO.CopyShape
{
    /// <summary>
    /// Display row bound into the source and target lists, with every column already turned into a
    /// string.
    /// </summary>
    public class ShapeRow
    {
        public string Category { get; set; }
        public string Type    { get; set; }
        public string Level   { get; set; }
        public string Id      { get; set; }

        /// <summary>
        /// Reads each column through ShapeHelper, and takes the id as the numeric value that
        /// ElementIdHelper returns for the element id.
        /// </summary>
        public static ShapeRow From(Document doc, Element e)
        {
            return new ShapeRow
            {
                Category = ShapeHelper.CategoryLabel(e),
                Type     = ShapeHelper.TypeName(doc, e),
                Level    = ShapeHelper.LevelName(doc, e),
                Id       = ElementIdHelper.GetValue(e.Id).ToString()
            };
        }
    }

    public partial class CopyShapeWindow : Window
    {
        private readonly UIApplication _uiApp;
        /// <summary>
        /// Captured in the constructor, so it is the dispatcher of the thread that created the
        /// window; SetStatus and ShowResult compare against it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly ExternalEvent _pickSourceEvent;
        private readonly ExternalEvent _pickTargetsEvent;
        private readonly ExternalEvent _applyEvent;
        private readonly PickElementHandler _pickSourceHandler;
        private readonly PickElementsHandler _pickTargetsHandler;
        private readonly CopyShapeEventHandler _applyHandler;

        /// <summary>
        /// InvalidElementId means no source is picked, and BtnApply_Click and Refresh both test for
        /// it.
        /// </summary>
        private ElementId _sourceId = ElementId.InvalidElementId;
        /// <summary>
        /// Starts empty and is replaced as a whole by each SetTargets call.
        /// </summary>
        private List<ElementId> _targetIds = new List<ElementId>();

        /// <summary>
        /// Each handler gets a reference to this window before its external event is created, so
        /// the handler can report picks and results back through the public callback methods.
        /// </summary>
        public CopyShapeWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            _pickSourceHandler = new PickElementHandler { Window = this };
            _pickTargetsHandler = new PickElementsHandler { Window = this };
            _applyHandler = new CopyShapeEventHandler { Window = this };
            _pickSourceEvent = SafeEvent.Create(_pickSourceHandler);
            _pickTargetsEvent = SafeEvent.Create(_pickTargetsHandler);
            _applyEvent = SafeEvent.Create(_applyHandler);

            // Theme state is read per window, so the toggle button and the brushes are set from
            // the same value.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));

            string vStr = "";
            try { vStr = uiApp.Application.VersionNumber; } catch { }
            // A version that does not parse, or parses below 2022, clears vOk. For example "2024"
            // gives the plain range, while "2021" or a non-numeric string shows the range followed
            // by the current value. An empty string from a failed read also falls back to the
            // plain range.
            int v; bool vOk = int.TryParse(vStr, out v); if (vOk && v < 2022) vOk = false;
            versionNoticeText.Text = vOk || string.IsNullOrEmpty(vStr)
                ? Lang.T("버전: 2022 ~ 2027", "Ver: 2022 ~ 2027")
                : Lang.T("버전: 2022 ~ 2027 (현재 " + vStr + " — 미확인)", "버전: 2022 ~ 2027 (현재 " + vStr + " — not verified)");
            hintText.Text = Lang.T("자유형, 마스, 제네릭모델을 제외한 특정 종류 타입만 지원 (지붕/천장/벽/바닥/보/기둥/구조기초/루버/미리컷)", "Only certain family types are supported (excluding freeform, mass, generic model) — roof / ceiling / wall / floor / beam / column / structural foundation / louver / precut");
        }

        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Both branches write the same set of resource keys and differ only in the colour strings,
        /// so a toggle replaces every themed brush and leaves none from the previous theme.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (isDark)
            {
                SetBrush(Strings.DZ(), Strings.Dz());
                SetBrush(Strings.eI(), Strings.da());
                SetBrush(Strings.dB(), Strings.db());
                SetBrush(Strings.dC(), Strings.dc());
                SetBrush(Strings.BUz(), Strings.ek());
                SetBrush(Strings.YE(), Strings.dd());
                SetBrush(Strings.Ye(), Strings.ek());
                SetBrush(Strings.dG(), Strings.db());
                SetBrush(Strings.dg(), Strings.dc());
                SetBrush(Strings.aJJ(), Strings.db());
                SetBrush(Strings.aJj(), Strings.di());
                SetBrush(Strings.BuA(), Strings.BH());
                SetBrush(Strings.Bua(), Strings.aDa());
                SetBrush(Strings.BuB(), Strings.de());
                SetBrush(Strings.apN(), Strings.aWy());
                SetBrush(Strings.apm(), Strings.awG());
                SetBrush(Strings.dl(), Strings.aWY());
                SetBrush(Strings.Bub(), Strings.Ej());
                SetBrush(Strings.BuC(), Strings.di());
                SetBrush(Strings.Buc(), Strings.BuD());
                SetBrush(Strings.Bud(), Strings.BuE());
            }
            else
            {
                SetBrush(Strings.DZ(), Strings.eo());
                SetBrush(Strings.eI(), Strings.BH());
                SetBrush(Strings.dB(), Strings.BH());
                SetBrush(Strings.dC(), Strings.BK());
                SetBrush(Strings.BUz(), Strings.BN());
                SetBrush(Strings.YE(), Strings.@do());
                SetBrush(Strings.Ye(), Strings.Bo());
                SetBrush(Strings.dG(), Strings.dP());
                SetBrush(Strings.dg(), Strings.Bg());
                SetBrush(Strings.aJJ(), Strings.dP());
                SetBrush(Strings.aJj(), Strings.dp());
                SetBrush(Strings.BuA(), Strings.Bue());
                SetBrush(Strings.Bua(), Strings.eo());
                SetBrush(Strings.BuB(), Strings.Bk());
                SetBrush(Strings.apN(), Strings.aWy());
                SetBrush(Strings.apm(), Strings.BsC());
                SetBrush(Strings.dl(), Strings.BS());
                SetBrush(Strings.Bub(), Strings.BuF());
                SetBrush(Strings.BuC(), Strings.Buf());
                SetBrush(Strings.Buc(), Strings.YT());
                SetBrush(Strings.Bud(), Strings.Bk());
            }
        }

        /// <summary>
        /// Replaces the window-level resource under key, so controls that look the brush up
        /// dynamically pick up the new colour. A colour string that ColorConverter cannot parse
        /// throws here.
        /// </summary>
        private void SetBrush(string key, string hex)
        {
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            SafeEvent.RaiseQueued(_pickSourceEvent);
        }

        /// <summary>
        /// The window is hidden so the user can select in the Revit view, and SetTargets shows it
        /// again.
        /// </summary>
        private void BtnPickTargets_Click(object sender, RoutedEventArgs e)
        {
            Hide();
            SafeEvent.RaiseQueued(_pickTargetsEvent);
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there is no source or no target, which matches the disabled state
            // set by Refresh.
            if (_sourceId == ElementId.InvalidElementId || !_targetIds.Any()) return;
            ClearResult();
            SetStatus(Lang.T("적용 중...", "Applying..."));
            // Stays disabled until OnApplyFinished or a later pick calls Refresh.
            applyButton.IsEnabled = false;
            _applyHandler.SourceId = _sourceId;
            // The handler gets a copy, so a later SetTargets replacing _targetIds cannot change
            // the list a queued apply will use.
            _applyHandler.TargetIds = new List<ElementId>(_targetIds);
            SafeEvent.RaiseQueued(_applyEvent);
        }

        // ── External event 결과 콜백 ──
        public void SetSource(Element element)
        {
            // Show and Activate bring the window back after it was hidden for picking.
            Show();
            Activate();
            if (element == null)
            {
                _sourceId = ElementId.InvalidElementId;
                // The source's category id is handed to the target-pick handler before targets are
                // picked. It is invalid when nothing was picked and null when the element has no
                // category.
                _pickTargetsHandler.SourceCategoryId = ElementId.InvalidElementId;
                sourceList.ItemsSource = null;
            }
            else
            {
                _sourceId = element.Id;
                _pickTargetsHandler.SourceCategoryId = element.Category?.Id;
                var list = new List<ShapeRow> { ShapeRow.From(element.Document, element) };
                sourceList.ItemsSource = list;
            }
            Refresh();
        }

        public void SetTargets(List<Element> elements)
        {
            Show();
            Activate();
            // A null list clears the targets, and ids are kept in pick order.
            _targetIds = elements?.Select(e => e.Id).ToList() ?? new List<ElementId>();
            hintText.Text = Lang.T($"{_targetIds.Count}{Strings.Tb()}", $"{_targetIds.Count}");
            // Rows are built from the same elements as the ids, so row order matches _targetIds.
            targetList.ItemsSource = (elements ?? new List<Element>()).Select(e => ShapeRow.From(e.Document, e)).ToList();
            Refresh();
        }

        public void OnApplyFinished()
        {
            Refresh();
        }

        /// <summary>
        /// Runs directly on the dispatcher thread and otherwise uses a synchronous Invoke, so the
        /// text is updated before the call returns. Errors use a fixed colour, and normal messages
        /// use the themed TextPrimaryBrush resource.
        /// </summary>
        public void SetStatus(string msg, bool isError = false)
        {
            if (_dispatcher.CheckAccess())
            {
                statusText.Text = msg ?? "";
                statusText.Foreground = isError
                    ? new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26))
                    : (Brush)Resources["TextPrimaryBrush"];
            }
            else
            {
                _dispatcher.Invoke(() =>
                {
                    statusText.Text = msg ?? "";
                    statusText.Foreground = isError
                        ? new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26))
                        : (Brush)Resources["TextPrimaryBrush"];
                });
            }
        }

        /// <summary>
        /// Same thread rule as SetStatus: ApplyResult always runs on the window's dispatcher.
        /// </summary>
        public void ShowResult(int ok, List<string> fails)
        {
            if (_dispatcher.CheckAccess()) ApplyResult(ok, fails);
            else _dispatcher.Invoke(() => ApplyResult(ok, fails));
        }

        private void ClearResult()
        {
            failureList.Items.Clear();
            failurePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Single place that derives the apply button state from the stored source and targets.
        /// </summary>
        private void Refresh()
        {
            applyButton.IsEnabled = _sourceId != ElementId.InvalidElementId && _targetIds.Any();
        }

        /// <summary>
        /// A null fails list counts as zero failures. When there are failures, the messages are
        /// grouped through ReasonGroup.Lines with 20 as its limit argument, and the panel is shown.
        /// For example ok=5 with two failure strings gives a status containing 5 and 2 in the error
        /// colour plus a notification. With no failures the panel collapses and only the success
        /// count is reported.
        /// </summary>
        private void ApplyResult(int ok, List<string> fails)
        {
            int fAll = fails?.Count ?? 0;
            failureList.Items.Clear();
            if (fAll > 0)
                foreach (var l in ReasonGroup.Lines(fails, Strings.Cx(), 20)) failureList.Items.Add(l);
            failurePanel.Visibility = fAll > 0 ? Visibility.Visible : Visibility.Collapsed;
            SetStatus(fAll > 0
                ? Lang.T($"{Strings.ceS()}{ok}{Strings.ceT()}{fAll}", $"{Strings.ces()}{ok}{Strings.cet()}{fAll}")
                : Lang.T($"{Strings.ceS()}{ok}", $"{Strings.ces()}{ok}"), fAll > 0);
            Msg.Notify(this, fAll > 0
                ? Lang.T($"{ok}{Strings.cev()}{fAll}{Strings.ceW()}", $"{Strings.ceu()}{ok}{Strings.cew()}{fAll}{Strings.ceX()}")
                : Lang.T($"{ok}{Strings.ceU()}", $"{Strings.ceu()}{ok}{Strings.ceV()}"), Strings.hp());
        }
    }
}
