/*
 * Shows a floating tooltip with chosen parameter values for the model element under the mouse
 * cursor in Revit, including elements inside loaded links. A 50 ms DispatcherTimer drives Poll,
 * which checks that the cursor is over the Revit window, moves the tooltip, and raises an
 * ExternalEvent when the cursor has settled on a new point. Revit then calls Execute in API
 * context: FindElementAt picks the view under the cursor and maps the pixel to a model point, and
 * DescribeElement turns the hit into text lines. The timer side and the handler share
 * _requestedPoint, _pending, _raisedAt, _answeredAt and _shownKey. GetOrCreate must run before
 * Start, because Start and Poll raise the event it creates.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace App.Failures
{
    // 悬浮提示：定时读取光标位置，经外部事件在 Revit 中取光标下的构件（含链接模型中的构件）并显示其参数。
    // 平面/剖面视图按视图范围内的几何自行求交；3D 视图用 ReferenceIntersector 沿视线取最近命中。
    internal sealed class HoverProbe : IExternalEventHandler
    {
        /// <summary>
        /// GetAncestor flags: the root window, and the root reached through the owner chain. Both
        /// are used to test whether a window belongs to the Revit main window.
        /// </summary>
        private const uint GA_ROOT = 2;
        private const uint GA_ROOTOWNER = 3;
        /// <summary>
        /// ShowWindow command that hides a window; used by HideStrayWindows.
        /// </summary>
        private const int SW_HIDE = 0;
        /// <summary>
        /// Cap on the faces triangulated for one element in TryMeasure. Once it is exceeded, the
        /// element's remaining faces and solids are skipped.
        /// </summary>
        private const int MaxFaces = 4000;
        /// <summary>
        /// One millimetre in feet, Revit's internal length unit. TryMeasure and FindInPlanOrSection
        /// use it as the band within which two depths count as equal.
        /// </summary>
        private const double OneMillimeter = 0.0032808398950131233;
        /// <summary>
        /// Slack in model units allowed outside crop and section boxes, so that points on a
        /// boundary still count as inside.
        /// </summary>
        private const double EdgeTolerance = 0.001;

        /// <summary>
        /// Created once in GetOrCreate with this instance as its handler; each Raise queues one
        /// call to Execute.
        /// </summary>
        private ExternalEvent _externalEvent;
        /// <summary>
        /// Created lazily by Start and kept across Stop/Start cycles, so only one Tick subscription
        /// ever exists.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Replaced by EnsureTooltip whenever it is missing or reports Dead.
        /// </summary>
        private FloatingTooltip _tooltip;
        /// <summary>
        /// Multicast listeners invoked after Start or Stop changes Running; exceptions they throw
        /// are swallowed.
        /// </summary>
        private Action _stateChanged;
        /// <summary>
        /// Screen point handed to Execute. Poll or Start writes it just before Raise, and Execute
        /// copies it on entry.
        /// </summary>
        private ScreenPoint _requestedPoint;
        /// <summary>
        /// Cursor position the tooltip was last moved to, so Reposition runs only when the cursor
        /// actually moves.
        /// </summary>
        private ScreenPoint _lastCursor;
        /// <summary>
        /// Cursor point that the current answer was computed for. Poll hides the tooltip once the
        /// cursor drifts more than 3 pixels from it.
        /// </summary>
        private ScreenPoint _shownPoint;
        /// <summary>
        /// True from Raise until Execute finishes. Poll gives up waiting after 2 seconds, so a
        /// request that is never answered cannot stop polling for good.
        /// </summary>
        private bool _pending;
        private DateTime _raisedAt;
        /// <summary>
        /// Time Execute last finished. The condition _answeredAt &gt;= _raisedAt means the latest
        /// request has been answered.
        /// </summary>
        private DateTime _answeredAt;
        /// <summary>
        /// Identity of the element currently displayed: document hash code, Resources.Strings.cE(),
        /// then element id. Show is called again only when this changes or the tooltip is hidden;
        /// every path that hides the tooltip resets it to null.
        /// </summary>
        private string _shownKey;
        /// <summary>
        /// Revit main window handle, captured by the first Execute from UIApplication. It stays
        /// zero until then and is used as the tooltip owner.
        /// </summary>
        private static IntPtr s_mainWindow;
        /// <summary>
        /// Window registered through SetExcludedWindow. A cursor directly over it does not count as
        /// over Revit, and HideStrayWindows never hides it.
        /// </summary>
        private static IntPtr s_excludedWindow;

        /// <summary>
        /// Enumerates the top-level windows of a thread; called with the current thread id.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hwnd, int command);

        /// <summary>
        /// Returns false on failure, in which case Poll treats the cursor as being outside Revit.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out ScreenPoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint(ScreenPoint point);

        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Single shared instance, assigned only by GetOrCreate.
        /// </summary>
        public static HoverProbe Instance { get; private set; }

        /// <summary>
        /// True between Start and Stop. Poll does nothing while it is false, and Execute still
        /// records timing but skips display.
        /// </summary>
        public bool Running { get; private set; }

        public void AddCallback(Action callback)
        {
            _stateChanged += callback;
        }

        public void RemoveCallback(Action callback)
        {
            _stateChanged -= callback;
        }

        /// <summary>
        /// Creates the singleton and its ExternalEvent on the first call; later calls return the
        /// same instance.
        /// </summary>
        public static HoverProbe GetOrCreate()
        {
            if (Instance == null)
            {
                var probe = new HoverProbe();
                probe._externalEvent = ExternalEvent.Create(probe);
                Instance = probe;
            }
            return Instance;
        }

        public void Start()
        {
            // The setting is written before the Running check, so a repeated Start still records
            // it without creating a second timer or tooltip.
            RegistrySettings.On = true;
            if (Running)
            {
                return;
            }
            Running = true;
            EnsureTooltip();
            if (_timer == null)
            {
                // Background priority lets ticks yield to input and rendering; 50 ms is the
                // polling rate.
                _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
                _timer.Tick += OnTimerTick;
            }
            // Clearing the key forces the next answer to call Show even if it hits the same
            // element as before the last Stop.
            _shownKey = null;
            _timer.Start();
            try
            {
                // The main handle is only captured inside Execute. An immediate request lets
                // IsCursorOverRevit and the tooltip owner use the real handle from the first poll
                // onwards.
                if (s_mainWindow == IntPtr.Zero)
                {
                    // The return value is ignored; if the call fails, _requestedPoint keeps its
                    // previous value.
                    GetCursorPos(out _requestedPoint);
                    _pending = true;
                    _raisedAt = DateTime.Now;
                    _externalEvent.Raise();
                }
            }
            catch
            {
            }
            try
            {
                _stateChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps a live tooltip. Otherwise it moves the old one offscreen and builds a new one
        /// owned by the current main handle, which may still be zero on the first Start; Execute
        /// later replaces a tooltip whose owner differs.
        /// </summary>
        private void EnsureTooltip()
        {
            if (_tooltip != null && !_tooltip.Dead)
            {
                return;
            }
            try
            {
                _tooltip?.MoveOffscreen();
            }
            catch
            {
            }
            _tooltip = new FloatingTooltip(s_mainWindow);
            _shownKey = null;
        }

        /// <summary>
        /// Mirrors Start: the setting is cleared even when already stopped. The timer is stopped
        /// but kept, and the tooltip is moved offscreen rather than closed. An Execute already
        /// queued still runs but returns before touching the display.
        /// </summary>
        public void Stop()
        {
            RegistrySettings.On = false;
            if (!Running)
            {
                return;
            }
            Running = false;
            try
            {
                _timer?.Stop();
            }
            catch
            {
            }
            try
            {
                _tooltip?.MoveOffscreen();
            }
            catch
            {
            }
            _shownKey = null;
            try
            {
                _stateChanged?.Invoke();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on every tick in a fixed order: hide when off Revit, follow the cursor, hide stray
        /// windows, hide a stale answer, then decide whether to request a new one. At most one
        /// request is outstanding, and new requests are spaced at least 90 ms apart. Example: raise
        /// at t=0, answer at t=40, cursor moves at t=60; 60 &lt; 90, so the request waits until the
        /// tick at about t=100.
        /// </summary>
        private void Poll()
        {
            try
            {
                if (!Running)
                {
                    return;
                }
                ScreenPoint cursor;
                // Forgetting _shownKey makes the tooltip appear again when the cursor returns to
                // the same element.
                if (!GetCursorPos(out cursor) || !IsCursorOverRevit(cursor))
                {
                    _tooltip.MoveOffscreen();
                    _shownKey = null;
                    return;
                }
                if (cursor.X != _lastCursor.X || cursor.Y != _lastCursor.Y)
                {
                    _lastCursor = cursor;
                    _tooltip.Reposition(cursor.X, cursor.Y);
                }
                // Stray windows are hidden only while the tooltip is visible.
                if (_tooltip.Shown)
                {
                    HideStrayWindows();
                }
                // Hides an answer that no longer matches the cursor, but only 400 ms after it
                // arrived, so a fresh answer is not dropped at once. Example: answer for
                // (100,100), cursor at (105,100) 500 ms later; hidden until the next answer, whose
                // Show is forced because Shown is false.
                if (_tooltip.Shown
                    && (Math.Abs(cursor.X - _shownPoint.X) > 3 || Math.Abs(cursor.Y - _shownPoint.Y) > 3)
                    && (DateTime.Now - _answeredAt).TotalMilliseconds > 400)
                {
                    _tooltip.MoveOffscreen();
                }
                // A request older than 2 seconds is treated as lost.
                if (_pending && (DateTime.Now - _raisedAt).TotalSeconds > 2)
                {
                    _pending = false;
                }
                if (_pending)
                {
                    return;
                }
                // No new request is needed when the cursor is still on the answered point.
                if (cursor.X == _requestedPoint.X && cursor.Y == _requestedPoint.Y && _answeredAt >= _raisedAt)
                {
                    return;
                }
                // Throttle measured from the last raise, not from the last answer.
                if ((DateTime.Now - _raisedAt).TotalMilliseconds < 90)
                {
                    return;
                }
                _requestedPoint = cursor;
                _pending = true;
                _raisedAt = DateTime.Now;
                _externalEvent.Raise();
            }
            catch
            {
            }
        }

        private static bool IsCursorOverRevit(ScreenPoint point)
        {
            try
            {
                // Before the first Execute, the process main window handle stands in for the Revit
                // handle.
                IntPtr main = s_mainWindow != IntPtr.Zero ? s_mainWindow : Process.GetCurrentProcess().MainWindowHandle;
                if (main == IntPtr.Zero)
                {
                    return false;
                }
                IntPtr hit = WindowFromPoint(point);
                if (hit == IntPtr.Zero)
                {
                    return false;
                }
                // The window under the cursor must have the Revit main window as its root or root
                // owner. This also covers owned floating windows.
                if (GetAncestor(hit, GA_ROOT) != main && GetAncestor(hit, GA_ROOTOWNER) != main)
                {
                    return false;
                }
                // Only the exact excluded handle is compared, not its child windows.
                if (hit == s_excludedWindow)
                {
                    return false;
                }
                IntPtr foreground = GetForegroundWindow();
                // Requires Revit, or a window it owns, to be in the foreground, so another active
                // application hides the tooltip even when Revit is visible under the cursor.
                return foreground == main || GetAncestor(foreground, GA_ROOTOWNER) == main;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces any previously excluded window.
        /// </summary>
        internal static void SetExcludedWindow(IntPtr hwnd)
        {
            s_excludedWindow = hwnd;
        }

        private static void HideStrayWindows()
        {
            try
            {
                // Walks the visible top-level windows of the current thread and hides those whose
                // class name equals Resources.Strings.cDH(), ignoring case. The callback returns
                // true so that enumeration continues over all windows.
                EnumThreadWindows(GetCurrentThreadId(), (hwnd, lParam) =>
                {
                    if (hwnd != s_excludedWindow && IsWindowVisible(hwnd))
                    {
                        var className = new StringBuilder(64);
                        GetClassName(hwnd, className, className.Capacity);
                        if (string.Equals(className.ToString(), Resources.Strings.cDH(), StringComparison.OrdinalIgnoreCase))
                        {
                            ShowWindow(hwnd, SW_HIDE);
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs in Revit API context. The point is copied first, so Poll may change _requestedPoint
        /// meanwhile. The finally block clears _pending whether or not lookup throws. _shownPoint
        /// and _answeredAt are set before the Running check, so Poll's bookkeeping stays consistent
        /// after a Stop.
        /// </summary>
        public void Execute(UIApplication app)
        {
            ScreenPoint point = _requestedPoint;
            List<string> lines = null;
            string key = null;
            try
            {
                if (s_mainWindow == IntPtr.Zero)
                {
                    // First capture of the main window handle; later calls keep the first value.
                    s_mainWindow = app.MainWindowHandle;
                }
            }
            catch
            {
            }
            try
            {
                Element element = FindElementAt(app, point);
                if (element != null)
                {
                    // Key combines the document and the element id, so the same id in a host and
                    // in a link yields different keys.
                    key = element.Document.GetHashCode().ToString() + Resources.Strings.cE() + element.Id?.ToString();
                    lines = DescribeElement(element);
                }
            }
            catch
            {
            }
            finally
            {
                _pending = false;
            }
            _shownPoint = point;
            _answeredAt = DateTime.Now;
            if (!Running)
            {
                return;
            }
            try
            {
                // No element, an empty parameter list, or a failure all end with the tooltip
                // hidden.
                if (lines == null || lines.Count == 0)
                {
                    _tooltip.MoveOffscreen();
                    _shownKey = null;
                    return;
                }
                // && binds tighter than ||: the tooltip is rebuilt when it is Dead, or when the
                // main handle is known and differs from its owner. This replaces the tooltip
                // created with a zero owner on the first Start.
                if (_tooltip.Dead || s_mainWindow != IntPtr.Zero && _tooltip.OwnerHwnd != s_mainWindow)
                {
                    try
                    {
                        _tooltip.Close();
                    }
                    catch
                    {
                    }
                    _tooltip.Hide();
                    EnsureTooltip();
                }
                if (key != _shownKey || !_tooltip.Shown)
                {
                    // A failed Show is retried once on a rebuilt tooltip; a second failure falls
                    // through to the outer catch.
                    try
                    {
                        _tooltip.Show(lines);
                    }
                    catch
                    {
                        _tooltip.Hide();
                        EnsureTooltip();
                        _tooltip.Show(lines);
                    }
                }
                _shownKey = key;
                ScreenPoint current;
                // The cursor may have moved while the query ran, so the tooltip follows the
                // current position, not the requested one.
                if (GetCursorPos(out current))
                {
                    _tooltip.Reposition(current.X, current.Y);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one line per configured name in RegistrySettings.Params order. Each name is
        /// looked up on the instance first, then on its type. A line is name,
        /// Resources.Strings.cM(), then the value or Resources.Strings.gs() when empty. Names found
        /// on neither are skipped. No configured names gives an empty list (tooltip hidden);
        /// configured names with no match give a single line from QUANOVIO.Shared.Lang.T.
        /// </summary>
        private static List<string> DescribeElement(Element element)
        {
            List<string> names = RegistrySettings.Params;
            var lines = new List<string>();
            if (names.Count == 0)
            {
                return lines;
            }
            Element type = null;
            try
            {
                // Elements without a type return InvalidElementId, which leaves type null so only
                // instance parameters are searched.
                ElementId typeId = element.GetTypeId();
                if (typeId != null && typeId != ElementId.InvalidElementId)
                {
                    type = element.Document.GetElement(typeId);
                }
            }
            catch
            {
            }
            foreach (string name in names)
            {
                Parameter parameter = null;
                try
                {
                    parameter = element.LookupParameter(name);
                }
                catch
                {
                }
                if (parameter == null && type != null)
                {
                    try
                    {
                        parameter = type.LookupParameter(name);
                    }
                    catch
                    {
                    }
                }
                if (parameter != null)
                {
                    string value = null;
                    try
                    {
                        value = FormatValue(parameter);
                    }
                    catch
                    {
                    }
                    lines.Add(name + Resources.Strings.cM() + (string.IsNullOrEmpty(value) ? Resources.Strings.gs() : value));
                }
            }
            if (lines.Count == 0)
            {
                lines.Add(QUANOVIO.Shared.Lang.T(Resources.Strings.atV(), Resources.Strings.atv()));
            }
            return lines;
        }

        /// <summary>
        /// Returns null when the parameter has no value. Text is returned raw. An ElementId is
        /// resolved to the target's Name in the parameter's own document, so a linked element
        /// resolves inside its link. For example, a level reference shows the level name; if the id
        /// cannot be resolved, the unit-formatted value string is used. Other storage types use the
        /// unit-formatted value string.
        /// </summary>
        private static string FormatValue(Parameter parameter)
        {
            if (parameter == null || !parameter.HasValue)
            {
                return null;
            }
            switch (parameter.StorageType)
            {
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.ElementId:
                    ElementId id = parameter.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId)
                    {
                        return null;
                    }
                    Element target = parameter.Element?.Document?.GetElement(id);
                    if (target == null)
                    {
                        return parameter.AsValueString();
                    }
                    return target.Name;
                default:
                    return parameter.AsValueString();
            }
        }

        private static Element FindElementAt(UIApplication app, ScreenPoint cursor)
        {
            UIDocument active = app.ActiveUIDocument;
            if (active == null)
            {
                return null;
            }
            Document document = null;
            View view = null;
            UIView uiView = null;
            Rectangle rect = null;
            // The active document comes first, then every other open non-linked document, each
            // wrapped in a UIDocument so its open views can be listed.
            var uiDocuments = new List<UIDocument> { active };
            try
            {
                foreach (Document doc in app.Application.Documents)
                {
                    if (!doc.IsLinked && !doc.Equals(active.Document))
                    {
                        uiDocuments.Add(new UIDocument(doc));
                    }
                }
            }
            catch
            {
            }
            foreach (UIDocument uiDocument in uiDocuments)
            {
                IList<UIView> openViews;
                try
                {
                    openViews = uiDocument.GetOpenUIViews();
                }
                catch
                {
                    continue;
                }
                View activeView = uiDocument.Document.ActiveView;
                // The document's active view is tried first, so it wins when several view
                // rectangles contain the cursor.
                foreach (UIView candidate in openViews.OrderBy(v => activeView != null && v.ViewId == activeView.Id ? 0 : 1))
                {
                    Rectangle bounds;
                    try
                    {
                        bounds = candidate.GetWindowRectangle();
                    }
                    catch
                    {
                        continue;
                    }
                    // Degenerate rectangles are skipped; containment includes the borders.
                    if (bounds.Right > bounds.Left && bounds.Bottom > bounds.Top
                        && cursor.X >= bounds.Left && cursor.X <= bounds.Right
                        && cursor.Y >= bounds.Top && cursor.Y <= bounds.Bottom)
                    {
                        View candidateView = uiDocument.Document.GetElement(candidate.ViewId) as View;
                        if (candidateView != null)
                        {
                            document = uiDocument.Document;
                            view = candidateView;
                            uiView = candidate;
                            rect = bounds;
                            break;
                        }
                    }
                }
                // Stops at the first document that has a view under the cursor.
                if (uiView != null)
                {
                    break;
                }
            }
            if (uiView == null)
            {
                return null;
            }
            View3D view3D = view as View3D;
            // Perspective 3D views yield no element; only orthographic 3D, plan and section views
            // are handled.
            if (view3D != null && view3D.IsPerspective)
            {
                return null;
            }
            if (!(view is ViewPlan) && !(view is ViewSection) && view3D == null)
            {
                return null;
            }
            // Two diagonal corners of the visible region in model coordinates, lower-left first.
            IList<XYZ> corners = uiView.GetZoomCorners();
            XYZ lowerLeft = corners[0];
            XYZ upperRight = corners[1];
            XYZ right = view.RightDirection;
            XYZ up = view.UpDirection;
            XYZ viewDirection = view.ViewDirection;
            // Extent of the visible region along the view's right and up directions.
            double width = (upperRight - lowerLeft).DotProduct(right);
            double height = (upperRight - lowerLeft).DotProduct(up);
            // u runs from the left edge and v from the bottom edge, because screen Y grows
            // downward. Example: rectangle 0..1000 by 0..500, cursor (250,100): u=0.25,
            // v=(500-100)/500=0.8, so modelPoint = lowerLeft + right*(0.25*width) +
            // up*(0.8*height).
            double u = (double)(cursor.X - rect.Left) / (rect.Right - rect.Left);
            double v = (double)(rect.Bottom - cursor.Y) / (rect.Bottom - rect.Top);
            XYZ modelPoint = lowerLeft + right * (u * width) + up * (v * height);
            // Three screen pixels converted to model length. Example: width 50 ft over 1000 px
            // gives 0.05 ft per pixel, so tolerance = 0.15 ft.
            double tolerance = Math.Abs(width) / (rect.Right - rect.Left) * 3.0;
            // A cursor over the part of the window outside the crop region finds nothing.
            if (!IsInsideCrop(view, modelPoint))
            {
                return null;
            }
            if (view3D != null)
            {
                return FindInView3D(document, view3D, modelPoint, viewDirection);
            }
            return FindInPlanOrSection(document, view, modelPoint, right, up, viewDirection, tolerance);
        }

        /// <summary>
        /// Tests only the crop box's local X and Y with EdgeTolerance; depth is ignored. An
        /// inactive crop, a null box or any exception counts as inside.
        /// </summary>
        private static bool IsInsideCrop(View view, XYZ point)
        {
            try
            {
                if (!view.CropBoxActive)
                {
                    return true;
                }
                BoundingBoxXYZ crop = view.CropBox;
                if (crop == null)
                {
                    return true;
                }
                XYZ local = crop.Transform.Inverse.OfPoint(point);
                return local.X >= crop.Min.X - EdgeTolerance && local.X <= crop.Max.X + EdgeTolerance
                    && local.Y >= crop.Min.Y - EdgeTolerance && local.Y <= crop.Max.Y + EdgeTolerance;
            }
            catch
            {
                return true;
            }
        }

        private static Element FindInView3D(Document document, View3D view, XYZ point, XYZ viewDirection)
        {
            // Linked models are included, and only face references are returned.
            var intersector = new ReferenceIntersector(view) { FindReferencesInRevitLinks = true };
            intersector.TargetType = FindReferenceTarget.Face;
            // Starts 30000 ft along the view direction, toward the viewer, and casts back along
            // its negation. The model point lies on the ray, so geometry in front of the picked
            // plane is hit as well.
            XYZ origin = point + viewDirection * 30000.0;
            IList<ReferenceWithContext> hits;
            try
            {
                hits = intersector.Find(origin, viewDirection.Negate());
            }
            catch
            {
                return null;
            }
            if (hits == null)
            {
                return null;
            }
            BoundingBoxXYZ sectionBox = null;
            try
            {
                if (view.IsSectionBoxActive)
                {
                    sectionBox = view.GetSectionBox();
                }
            }
            catch
            {
            }
            // Nearest hits are tried first, and the first hit that survives the filters is
            // returned.
            foreach (ReferenceWithContext hit in hits.OrderBy(r => r.Proximity))
            {
                Reference reference = hit.GetReference();
                if (reference == null)
                {
                    continue;
                }
                // With an active section box, hits outside it are skipped. The hit position comes
                // from GlobalPoint, or is rebuilt from the origin and the proximity when that is
                // unavailable.
                if (sectionBox != null)
                {
                    XYZ hitPoint = null;
                    try
                    {
                        hitPoint = reference.GlobalPoint;
                    }
                    catch
                    {
                    }
                    if (hitPoint == null)
                    {
                        hitPoint = origin + viewDirection.Negate() * hit.Proximity;
                    }
                    if (!IsInsideBox(sectionBox, hitPoint))
                    {
                        continue;
                    }
                }
                Element element = document.GetElement(reference.ElementId);
                // For a link hit, the host element is the RevitLinkInstance and the hit is
                // resolved inside the linked document.
                if (reference.LinkedElementId != null && reference.LinkedElementId != ElementId.InvalidElementId)
                {
                    RevitLinkInstance link = element as RevitLinkInstance;
                    Element linked = link?.GetLinkDocument()?.GetElement(reference.LinkedElementId);
                    if (linked == null || !IsLinkedElementVisible(document, view, link, linked))
                    {
                        continue;
                    }
                    return linked;
                }
                if (element != null)
                {
                    try
                    {
                        // Host elements hidden in the view are skipped; if the check throws, the
                        // element is accepted.
                        if (element.IsHidden(view))
                        {
                            continue;
                        }
                    }
                    catch
                    {
                    }
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Tests all three axes in the box's own coordinates; a null transform is treated as
        /// identity.
        /// </summary>
        private static bool IsInsideBox(BoundingBoxXYZ box, XYZ point)
        {
            XYZ local = (box.Transform ?? Transform.Identity).Inverse.OfPoint(point);
            return local.X >= box.Min.X - EdgeTolerance && local.X <= box.Max.X + EdgeTolerance
                && local.Y >= box.Min.Y - EdgeTolerance && local.Y <= box.Max.Y + EdgeTolerance
                && local.Z >= box.Min.Z - EdgeTolerance && local.Z <= box.Max.Z + EdgeTolerance;
        }

        /// <summary>
        /// Returns false when the element's category is hidden in the view. Otherwise it asks a
        /// collector scoped to the view and link instance whether the element is among those it
        /// returns. If that collector throws, the element counts as visible.
        /// </summary>
        private static bool IsLinkedElementVisible(Document document, View view, RevitLinkInstance link, Element linked)
        {
            try
            {
                if (linked.Category != null && view.GetCategoryHidden(linked.Category.Id))
                {
                    return false;
                }
            }
            catch
            {
            }
            try
            {
                return new FilteredElementCollector(document, view.Id, link.Id)
                    .WherePasses(new ElementIdSetFilter(new List<ElementId> { linked.Id }))
                    .Any();
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Picks an element by projecting geometry into the view plane around the cursor. depthAxis
        /// = right × up increases toward the viewer, and maxDepth, the nearer end of the depth
        /// range, caps every measured depth. Host model elements are considered first, then
        /// elements of each loaded link placed by its total transform. Candidates are prefiltered
        /// by a thin box around the depth segment, widened by the tolerance.
        /// </summary>
        private static Element FindInPlanOrSection(Document document, View view, XYZ point, XYZ right, XYZ up, XYZ viewDirection, double tolerance)
        {
            XYZ bottom, top;
            if (!TryGetDepthRange(document, view, point, viewDirection, out bottom, out top))
            {
                return null;
            }
            double rightOffset = point.DotProduct(right);
            double upOffset = point.DotProduct(up);
            XYZ depthAxis = right.CrossProduct(up);
            double maxDepth = Math.Max(bottom.DotProduct(depthAxis), top.DotProduct(depthAxis));
            Element best = null;
            double bestCoverage = double.MaxValue;
            double bestDepth = double.MinValue;

            // 取最靠近视点（深度最大）的构件；深度相同时取投影面积较小者
            Action<Element, Transform, Options> consider = (element, transform, options) =>
            {
                try
                {
                    double coverage, depth;
                    if (!TryMeasure(element, transform, options, right, up, rightOffset, upOffset, tolerance, maxDepth, out coverage, out depth))
                    {
                        return;
                    }
                    // Example: slab at depth 10.0 with coverage 400 against a chair at 10.0005
                    // with coverage 2. The difference is within one millimetre, so the smaller
                    // coverage wins and the chair is chosen.
                    bool deeper = depth > bestDepth + OneMillimeter;
                    bool sameDepth = Math.Abs(depth - bestDepth) <= OneMillimeter;
                    if (deeper || sameDepth && coverage < bestCoverage)
                    {
                        best = element;
                        bestCoverage = coverage;
                        bestDepth = depth;
                    }
                }
                catch
                {
                }
            };

            // Host geometry is taken as displayed in this view.
            var viewOptions = new Options { View = view };
            foreach (Element element in new FilteredElementCollector(document, view.Id)
                .WhereElementIsNotElementType()
                .WherePasses(new BoundingBoxIntersectsFilter(ExpandedOutline(bottom, top, tolerance))))
            {
                // Link instances and imports are skipped here; links are handled in the loop
                // below.
                if (IsModelElement(element) && !(element is RevitLinkInstance) && !(element is ImportInstance))
                {
                    consider(element, null, viewOptions);
                }
            }
            foreach (RevitLinkInstance link in new FilteredElementCollector(document, view.Id).OfClass(typeof(RevitLinkInstance)))
            {
                Document linkDocument = null;
                try
                {
                    linkDocument = link.GetLinkDocument();
                }
                catch
                {
                }
                if (linkDocument == null)
                {
                    continue;
                }
                Transform linkTransform = link.GetTotalTransform();
                Transform inverse = linkTransform.Inverse;
                // Link geometry uses only the view's detail level (Medium when undefined), not the
                // view itself.
                var linkOptions = new Options
                {
                    DetailLevel = view.DetailLevel == ViewDetailLevel.Undefined ? ViewDetailLevel.Medium : view.DetailLevel
                };
                FilteredElementCollector collector;
                try
                {
                    // Scoped to the view and link instance when possible; if that throws, every
                    // element of the link document is scanned and only the category check below
                    // filters for visibility.
                    collector = new FilteredElementCollector(document, view.Id, link.Id);
                }
                catch
                {
                    collector = new FilteredElementCollector(linkDocument);
                }
                foreach (Element element in collector
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(ExpandedOutline(inverse.OfPoint(bottom), inverse.OfPoint(top), tolerance))))
                {
                    if (IsModelElement(element) && !(element is RevitLinkInstance) && !(element is ImportInstance))
                    {
                        try
                        {
                            if (view.GetCategoryHidden(element.Category.Id))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                        }
                        consider(element, linkTransform, linkOptions);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// True only for elements in a model category that are not view-specific, so annotations
        /// and detail items are excluded. Any exception counts as false.
        /// </summary>
        private static bool IsModelElement(Element element)
        {
            try
            {
                return element.Category != null && element.Category.CategoryType == CategoryType.Model && !element.ViewSpecific;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Axis-aligned box spanning both points, grown by margin on every axis. Example: (0,0,-5)
        /// and (0,0,10) with margin 0.15 give (-0.15,-0.15,-5.15) to (0.15,0.15,10.15).
        /// </summary>
        private static Outline ExpandedOutline(XYZ first, XYZ second, double margin)
        {
            return new Outline(
                new XYZ(Math.Min(first.X, second.X) - margin, Math.Min(first.Y, second.Y) - margin, Math.Min(first.Z, second.Z) - margin),
                new XYZ(Math.Max(first.X, second.X) + margin, Math.Max(first.Y, second.Y) + margin, Math.Max(first.Z, second.Z) + margin));
        }

        /// <summary>
        /// Always returns true, with a segment through the point along the view depth. Plan views
        /// get a vertical segment at the point's X and Y. Other views use the crop box's local Z
        /// range, and fall back to 1000 back and 10 forward along the view direction if that
        /// throws.
        /// </summary>
        private static bool TryGetDepthRange(Document document, View view, XYZ point, XYZ viewDirection, out XYZ bottom, out XYZ top)
        {
            bottom = top = null;
            ViewPlan plan = view as ViewPlan;
            if (plan != null)
            {
                // Defaults used when a plane has no level or the view range cannot be read.
                double low = -10000.0;
                double high = 10000.0;
                try
                {
                    PlanViewRange range = plan.GetViewRange();
                    double cut = PlaneElevation(document, range, PlanViewPlane.CutPlane, double.NaN);
                    // Ceiling plans look upward: from the cut plane up to the higher of view depth
                    // and top clip.
                    if (plan.ViewType == ViewType.CeilingPlan)
                    {
                        low = double.IsNaN(cut) ? low : cut;
                        high = Math.Max(PlaneElevation(document, range, PlanViewPlane.ViewDepthPlane, high),
                                        PlaneElevation(document, range, PlanViewPlane.TopClipPlane, high));
                    }
                    else
                    {
                        // Other plans run from view depth up to the cut plane, or to the top clip
                        // when the cut elevation is NaN. Example: level at 0, cut offset 4, view
                        // depth offset -1 give low -1 and high 4.
                        low = PlaneElevation(document, range, PlanViewPlane.ViewDepthPlane, low);
                        high = double.IsNaN(cut) ? PlaneElevation(document, range, PlanViewPlane.TopClipPlane, high) : cut;
                    }
                    // The bounds are swapped so that low never exceeds high.
                    if (high < low)
                    {
                        double swap = high;
                        high = low;
                        low = swap;
                    }
                }
                catch
                {
                }
                bottom = new XYZ(point.X, point.Y, low);
                top = new XYZ(point.X, point.Y, high);
                return true;
            }
            try
            {
                BoundingBoxXYZ crop = view.CropBox;
                Transform cropTransform = crop.Transform;
                XYZ local = cropTransform.Inverse.OfPoint(point);
                // Keeps the point's local X and Y and moves it to the crop box's far and near Z,
                // then converts back to model coordinates.
                bottom = cropTransform.OfPoint(new XYZ(local.X, local.Y, crop.Min.Z));
                top = cropTransform.OfPoint(new XYZ(local.X, local.Y, crop.Max.Z));
                return true;
            }
            catch
            {
                bottom = point - viewDirection * 1000.0;
                top = point + viewDirection * 10.0;
                return true;
            }
        }

        /// <summary>
        /// Level project elevation plus the plane offset. Returns fallback when the plane has no
        /// level element.
        /// </summary>
        private static double PlaneElevation(Document document, PlanViewRange range, PlanViewPlane plane, double fallback)
        {
            ElementId levelId = range.GetLevelId(plane);
            Level level = levelId == null ? null : document.GetElement(levelId) as Level;
            if (level == null)
            {
                return fallback;
            }
            return level.ProjectElevation + range.GetOffset(plane);
        }

        /// <summary>
        /// Reports whether the element's geometry, projected onto right and up, covers the cursor,
        /// and if so the depth of the nearest covering surface and a coverage area. Solids are
        /// searched first. Curve-only geometry is tested against its projected extent. When neither
        /// gives a result and a view was set, geometry is fetched again at detail level only,
        /// looking for solids.
        /// </summary>
        private static bool TryMeasure(Element element, Transform transform, Options options, XYZ right, XYZ up,
            double rightOffset, double upOffset, double tolerance, double limit, out double coverage, out double depth)
        {
            coverage = 0.0;
            depth = double.MinValue;
            XYZ depthAxis = right.CrossProduct(up);

            // Depth of the bounding-box corner nearest the viewer, capped at limit. An element
            // without a box is placed at the limit itself.
            double ComputeDepth()
            {
                BoundingBoxXYZ box = null;
                try
                {
                    box = element.get_BoundingBox(null);
                }
                catch
                {
                }
                if (box == null)
                {
                    return limit;
                }
                // The box's own transform places it in element space; the link transform, if any,
                // then places it in host space.
                Transform boxTransform = (transform ?? Transform.Identity).Multiply(box.Transform ?? Transform.Identity);
                double deepest = double.MinValue;
                // The corner index bits choose Min or Max per axis. Example: corner 5 (binary 101)
                // gives Max.X, Min.Y, Max.Z.
                for (int corner = 0; corner < 8; corner++)
                {
                    XYZ cornerPoint = new XYZ(
                        (corner & 1) == 0 ? box.Min.X : box.Max.X,
                        (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                        (corner & 4) == 0 ? box.Min.Z : box.Max.Z);
                    deepest = Math.Max(deepest, boxTransform.OfPoint(cornerPoint).DotProduct(depthAxis));
                }
                return Math.Min(deepest, limit);
            }

            GeometryElement geometry;
            try
            {
                geometry = element.get_Geometry(options);
            }
            catch
            {
                return false;
            }
            if (geometry == null)
            {
                return false;
            }
            double minRight = double.MaxValue;
            double minUp = double.MaxValue;
            double maxRight = double.MinValue;
            double maxUp = double.MinValue;
            bool hit = false;
            int faceCount = 0;
            // Materialized because the list is counted and may be replaced by the fallback below.
            List<Tuple<Solid, Transform>> solids = CollectSolids(geometry, transform ?? Transform.Identity).ToList();
            if (solids.Count == 0)
            {
                foreach (Curve curve in CollectCurves(geometry, transform ?? Transform.Identity))
                {
                    IList<XYZ> points;
                    try
                    {
                        points = curve.Tessellate();
                    }
                    catch
                    {
                        continue;
                    }
                    for (int i = 1; i < points.Count; i++)
                    {
                        double r0, u0, r1, u1;
                        Project(points[i - 1], right, up, out r0, out u0);
                        Project(points[i], right, up, out r1, out u1);
                        minRight = Math.Min(minRight, Math.Min(r0, r1));
                        maxRight = Math.Max(maxRight, Math.Max(r0, r1));
                        minUp = Math.Min(minUp, Math.Min(u0, u1));
                        maxUp = Math.Max(maxUp, Math.Max(u0, u1));
                    }
                }
                // Curves count when they have extent along at least one axis; the hit test uses
                // their bounding rectangle widened by the tolerance. A straight horizontal line of
                // length 10 has height 0, so its coverage becomes 1e-9, and it wins depth ties
                // against any solid.
                if (minRight < maxRight || minUp < maxUp)
                {
                    if (rightOffset >= minRight - tolerance && rightOffset <= maxRight + tolerance
                        && upOffset >= minUp - tolerance && upOffset <= maxUp + tolerance)
                    {
                        coverage = Math.Max(1e-9, (maxRight - minRight) * (maxUp - minUp));
                        depth = ComputeDepth();
                        return true;
                    }
                    return false;
                }
                // Reached only when curves gave no extent; the retry fetches solids using the
                // view's detail level instead of the view.
                if (options.View != null)
                {
                    var fallbackOptions = new Options
                    {
                        DetailLevel = options.View.DetailLevel == ViewDetailLevel.Undefined ? ViewDetailLevel.Medium : options.View.DetailLevel
                    };
                    try
                    {
                        GeometryElement fallbackGeometry = element.get_Geometry(fallbackOptions);
                        if (fallbackGeometry != null)
                        {
                            solids = CollectSolids(fallbackGeometry, transform ?? Transform.Identity).ToList();
                        }
                    }
                    catch
                    {
                    }
                }
            }
            foreach (Tuple<Solid, Transform> pair in solids)
            {
                foreach (Face face in pair.Item1.Faces)
                {
                    if (IsEdgeOn(face, pair.Item2, depthAxis))
                    {
                        continue;
                    }
                    // Counted after the edge-on check, so only triangulated faces use up the
                    // MaxFaces budget.
                    if (++faceCount > MaxFaces)
                    {
                        break;
                    }
                    Mesh mesh;
                    try
                    {
                        // Level-of-detail argument in the range 0 to 1; faces that fail to
                        // triangulate are skipped.
                        mesh = face.Triangulate(0.3);
                    }
                    catch
                    {
                        continue;
                    }
                    if (mesh == null)
                    {
                        continue;
                    }
                    for (int t = 0; t < mesh.NumTriangles; t++)
                    {
                        MeshTriangle triangle = mesh.get_Triangle(t);
                        XYZ p0 = pair.Item2.OfPoint(triangle.get_Vertex(0));
                        XYZ p1 = pair.Item2.OfPoint(triangle.get_Vertex(1));
                        XYZ p2 = pair.Item2.OfPoint(triangle.get_Vertex(2));
                        double r0, u0, r1, u1, r2, u2;
                        Project(p0, right, up, out r0, out u0);
                        Project(p1, right, up, out r1, out u1);
                        Project(p2, right, up, out r2, out u2);
                        // The extent grows over every triangle examined, not only the hit ones; it
                        // is replaced by the bounding-box projection when one exists.
                        minRight = Math.Min(minRight, Math.Min(r0, Math.Min(r1, r2)));
                        maxRight = Math.Max(maxRight, Math.Max(r0, Math.Max(r1, r2)));
                        minUp = Math.Min(minUp, Math.Min(u0, Math.Min(u1, u2)));
                        maxUp = Math.Max(maxUp, Math.Max(u0, Math.Max(u1, u2)));
                        if (TriangleContains(rightOffset, upOffset, r0, u0, r1, u1, r2, u2, tolerance))
                        {
                            hit = true;
                            double d0 = p0.DotProduct(depthAxis);
                            double d1 = p1.DotProduct(depthAxis);
                            double d2 = p2.DotProduct(depthAxis);
                            double hitDepth;
                            // Twice the signed projected area of the triangle. Near zero, the
                            // triangle is seen edge-on and its nearest vertex depth is used.
                            double det = (u1 - u2) * (r0 - r2) + (r2 - r1) * (u0 - u2);
                            if (Math.Abs(det) < 1e-12)
                            {
                                hitDepth = Math.Max(d0, Math.Max(d1, d2));
                            }
                            else
                            {
                                // Barycentric weights of the cursor, with the third weight 1 - w0
                                // - w1. At vertex p0, w0 = 1 and w1 = 0, so hitDepth = d0.
                                double w0 = ((u1 - u2) * (rightOffset - r2) + (r2 - r1) * (upOffset - u2)) / det;
                                double w1 = ((u2 - u0) * (rightOffset - r2) + (r0 - r2) * (upOffset - u2)) / det;
                                hitDepth = w0 * d0 + w1 * d1 + (1.0 - w0 - w1) * d2;
                            }
                            // The deepest value over all covering triangles is the surface nearest
                            // the viewer, capped at limit.
                            depth = Math.Max(depth, Math.Min(hitDepth, limit));
                        }
                    }
                    // Once depth reaches the limit within a millimetre, nothing nearer can exist,
                    // so the search stops.
                    if (hit && depth >= limit - OneMillimeter)
                    {
                        break;
                    }
                }
                if (hit && depth >= limit - OneMillimeter)
                {
                    break;
                }
                if (faceCount > MaxFaces)
                {
                    break;
                }
            }
            if (!hit)
            {
                return false;
            }
            double boxMinRight, boxMinUp, boxMaxRight, boxMaxUp;
            // Coverage comes from the projected bounding box when available, otherwise from the
            // triangle extent.
            if (TryProjectBounds(element, transform, right, up, out boxMinRight, out boxMinUp, out boxMaxRight, out boxMaxUp))
            {
                minRight = boxMinRight;
                minUp = boxMinUp;
                maxRight = boxMaxRight;
                maxUp = boxMaxUp;
            }
            coverage = Math.Max(1e-9, (maxRight - minRight) * (maxUp - minUp));
            return true;
        }

        // 与视线平行（侧视）的面不参与求交
        private static bool IsEdgeOn(Face face, Transform transform, XYZ depthAxis)
        {
            try
            {
                PlanarFace planar = face as PlanarFace;
                if (planar != null)
                {
                    // A planar face is skipped when its transformed normal is perpendicular to the
                    // depth axis within 0.0001.
                    return Math.Abs(transform.OfVector(planar.FaceNormal).Normalize().DotProduct(depthAxis)) < 0.0001;
                }
                CylindricalFace cylindrical = face as CylindricalFace;
                if (cylindrical != null)
                {
                    // A cylindrical face is skipped when its axis lies along the depth axis. Other
                    // face types, and any exception, count as not edge-on.
                    return Math.Abs(transform.OfVector(cylindrical.Axis).Normalize().DotProduct(depthAxis)) > 0.9999;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Projects the eight corners of the element's model bounding box, after any link
        /// transform, onto right and up. Returns false only when there is no box.
        /// </summary>
        private static bool TryProjectBounds(Element element, Transform transform, XYZ right, XYZ up,
            out double minRight, out double minUp, out double maxRight, out double maxUp)
        {
            minRight = minUp = double.MaxValue;
            maxRight = maxUp = double.MinValue;
            BoundingBoxXYZ box = null;
            try
            {
                box = element.get_BoundingBox(null);
            }
            catch
            {
            }
            if (box == null)
            {
                return false;
            }
            Transform boxTransform = (transform ?? Transform.Identity).Multiply(box.Transform ?? Transform.Identity);
            for (int corner = 0; corner < 8; corner++)
            {
                XYZ cornerPoint = new XYZ(
                    (corner & 1) == 0 ? box.Min.X : box.Max.X,
                    (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (corner & 4) == 0 ? box.Min.Z : box.Max.Z);
                double r, u;
                Project(boxTransform.OfPoint(cornerPoint), right, up, out r, out u);
                minRight = Math.Min(minRight, r);
                maxRight = Math.Max(maxRight, r);
                minUp = Math.Min(minUp, u);
                maxUp = Math.Max(maxUp, u);
            }
            return true;
        }

        /// <summary>
        /// Lazily walks geometry, yielding each solid that has faces and volume above 1e-9 together
        /// with the transform that places it. Instance symbol geometry is searched recursively,
        /// with the parent transform multiplied by the instance transform at each level.
        /// </summary>
        private static IEnumerable<Tuple<Solid, Transform>> CollectSolids(GeometryElement geometry, Transform transform)
        {
            foreach (GeometryObject item in geometry)
            {
                Solid solid = item as Solid;
                if (solid != null)
                {
                    if (solid.Faces.Size > 0 && solid.Volume > 1e-9)
                    {
                        yield return Tuple.Create(solid, transform);
                    }
                    continue;
                }
                GeometryInstance instance = item as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }
                GeometryElement symbolGeometry = null;
                try
                {
                    symbolGeometry = instance.GetSymbolGeometry();
                }
                catch
                {
                }
                if (symbolGeometry == null)
                {
                    continue;
                }
                foreach (Tuple<Solid, Transform> nested in CollectSolids(symbolGeometry, transform.Multiply(instance.Transform)))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Same walk as CollectSolids, but curves are transformed as they are found. A curve whose
        /// transform fails is dropped.
        /// </summary>
        private static IEnumerable<Curve> CollectCurves(GeometryElement geometry, Transform transform)
        {
            foreach (GeometryObject item in geometry)
            {
                Curve curve = item as Curve;
                if (curve != null)
                {
                    Curve transformed = null;
                    try
                    {
                        transformed = curve.CreateTransformed(transform);
                    }
                    catch
                    {
                    }
                    if (transformed != null)
                    {
                        yield return transformed;
                    }
                    continue;
                }
                GeometryInstance instance = item as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }
                GeometryElement symbolGeometry = null;
                try
                {
                    symbolGeometry = instance.GetSymbolGeometry();
                }
                catch
                {
                }
                if (symbolGeometry == null)
                {
                    continue;
                }
                foreach (Curve nested in CollectCurves(symbolGeometry, transform.Multiply(instance.Transform)))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Coordinates of a point along the view's right and up directions.
        /// </summary>
        private static void Project(XYZ point, XYZ right, XYZ up, out double r, out double u)
        {
            r = point.DotProduct(right);
            u = point.DotProduct(up);
        }

        /// <summary>
        /// Uses the signs of the edge cross products. When no two signs disagree (zeros allowed),
        /// the point is inside or on an edge, whatever the winding. Otherwise it still counts as
        /// inside if it lies within tolerance of any edge.
        /// </summary>
        private static bool TriangleContains(double px, double py, double ax, double ay, double bx, double by, double cx, double cy, double tolerance)
        {
            double s0 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            double s1 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            double s2 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool hasNegative = s0 < 0.0 || s1 < 0.0 || s2 < 0.0;
            bool hasPositive = s0 > 0.0 || s1 > 0.0 || s2 > 0.0;
            if (!(hasNegative & hasPositive))
            {
                return true;
            }
            return SegmentDistance(px, py, ax, ay, bx, by) <= tolerance
                || SegmentDistance(px, py, bx, by, cx, cy) <= tolerance
                || SegmentDistance(px, py, cx, cy, ax, ay) <= tolerance;
        }

        /// <summary>
        /// Clamps the projection parameter t to [0,1] and measures to that point. A
        /// near-zero-length segment measures to its first end. Example: segment (0,0)-(10,0), point
        /// (12,3): t=1.2 is clamped to 1, giving sqrt(4+9) ≈ 3.606.
        /// </summary>
        private static double SegmentDistance(double px, double py, double x1, double y1, double x2, double y2)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double lengthSquared = dx * dx + dy * dy;
            double t = lengthSquared < 1e-18 ? 0.0 : Math.Max(0.0, Math.Min(1.0, ((px - x1) * dx + (py - y1) * dy) / lengthSquared));
            double ex = x1 + t * dx - px;
            double ey = y1 + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>
        /// Name reported to Revit for this external event handler.
        /// </summary>
        public string GetName()
        {
            return Resources.Strings.atW();
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            Poll();
        }

        /// <summary>
        /// Callback signature for EnumThreadWindows; returning true continues the enumeration.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

        /// <summary>
        /// Two ints in sequence, matching the Win32 POINT layout, so it can be passed to
        /// GetCursorPos and WindowFromPoint.
        /// </summary>
        internal struct ScreenPoint
        {
            public int X;
            public int Y;
        }
    }
}
