using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CheckBoxSelection
{
    /// <summary>
    /// Class handlers apply to every Window in the process, but only windows of this assembly (or
    /// plain Windows it owns) are centred and raised. The weak tables do not keep closed windows
    /// alive.
    /// </summary>
    internal static class OwnedWindowCentering
    {
        private static bool _hooked;

        // Last visible window of our assembly that received keyboard focus
        private static WeakReference _lastFocused;

        // Windows already brought to the front once
        private static readonly ConditionalWeakTable<Window, object> _raised
            = new ConditionalWeakTable<Window, object>();

        // Windows already centered on their parent
        private static readonly ConditionalWeakTable<Window, object> _nudged
            = new ConditionalWeakTable<Window, object>();

        public static void Initialize()
        {
            // Class handlers cannot be removed, so a second registration would run each handler
            // twice per event.
            if (_hooked) return;
            _hooked = true;

            // SizeChanged fires after WPF computes the dialog's real size.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.SizeChangedEvent,
                new SizeChangedEventHandler((s, e) =>
                {
                    // Only catch initial size reveal (Width/Height go 0 → actual).
                    if (e.PreviousSize.Width == 0 && e.PreviousSize.Height == 0)
                        NudgeIfFresh(s as Window, e);
                }),
                true
            );

            // Loaded also centres, because either this or the first SizeChanged may arrive first;
            // the 2-DIP check in NudgeIfFresh keeps the second call from moving the window again.
            EventManager.RegisterClassHandler(
                typeof(Window),
                FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnLoaded),
                true
            );

            // Remember the window of our assembly that became active last;
            // it serves as parent for dialogs opened without an Owner.
            EventManager.RegisterClassHandler(
                typeof(Window),
                Keyboard.GotKeyboardFocusEvent,
                new KeyboardFocusChangedEventHandler((s, e) =>
                {
                    var w = s as Window;
                    if (w == null || !w.IsVisible) return;
                    // Topmost and non-activating windows are never recorded, so they never become
                    // the parent of a later dialog.
                    if (!IsOwnAssemblyWindow(w) || w.Topmost || !w.ShowActivated) return;
                    _lastFocused = new WeakReference(w);
                }),
                true
            );
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var w = sender as Window;
            // Skips Loaded events raised from any source other than the window itself.
            if (w == null || !ReferenceEquals(e.OriginalSource, w)) return;
            try
            {
                NudgeIfFresh(w, e);

                // The window is marked before the checks below, so it is raised at most once, and
                // a window that fails them is not raised on a later Loaded.
                if (_raised.TryGetValue(w, out _)) return;
                _raised.Add(w, null);

                if (!IsOwnAssemblyWindow(w) || w.Topmost || !w.ShowActivated || !w.IsVisible) return;

                // Bring the window to the front once; Topmost is dropped again when the application is idle
                w.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!w.IsVisible) return;
                        // Setting Topmost and clearing it at idle pushes the window above others
                        // without leaving it permanently on top.
                        w.Activate();
                        w.Topmost = true;
                        w.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                w.Topmost = false;
                            }
                            catch { }
                        }), DispatcherPriority.ApplicationIdle);
                    }
                    catch { }
                }), DispatcherPriority.Loaded);
            }
            catch { }
        }

        /// <summary>
        /// Runs only for own-assembly windows in Normal state that have a usable parent; otherwise
        /// the window keeps WPF's placement.
        /// </summary>
        private static void NudgeIfFresh(Window w, RoutedEventArgs e)
        {
            try
            {
                if (w == null) return;
                if (!ReferenceEquals(e.OriginalSource, w)) return;          // only our own Window

                if (!IsOwnAssemblyWindow(w)) return;

                if (w.Topmost) return;
                if (!w.ShowActivated) return;                               // tooltips/toasts never take focus

                // A manual position set by the caller is respected until the window has been centered once
                if (w.WindowStartupLocation == WindowStartupLocation.Manual
                    && !_nudged.TryGetValue(w, out _)) return;
                if (w.WindowState != WindowState.Normal) return;

                var parent = FindParentWindow(w);
                if (parent == null) return;

                // Use ActualWidth/Height (measured during layout pass) — Width/Height is often double.NaN
                double dw = (w.ActualWidth  > 0) ? w.ActualWidth  : w.Width;
                double dh = (w.ActualHeight > 0) ? w.ActualHeight : w.Height;
                // Width is NaN when not set and ActualWidth is 0 before layout; with no size there
                // is no centre to compute.
                if (double.IsNaN(dw) || double.IsNaN(dh) || dw <= 0 || dh <= 0) return;

                // Example: parent at Left 100 with width 1200 and a 400-wide dialog gives 100 +
                // (1200 - 400) / 2 = 500.
                double targetLeft = parent.Left + (parent.ActualWidth  - dw) / 2.0;
                double targetTop  = parent.Top  + (parent.ActualHeight - dh) / 2.0;

                // Clamp to the parent's monitor work area
                var area = GetWorkArea(parent);
                // Right and bottom are clamped first, so a dialog larger than the work area ends
                // up at the area's top-left corner and its title bar stays reachable.
                if (targetLeft + dw > area.Right)  targetLeft = area.Right  - dw;
                if (targetTop  + dh > area.Bottom) targetTop  = area.Bottom - dh;
                if (targetLeft < area.Left)        targetLeft = area.Left;
                if (targetTop  < area.Top)         targetTop  = area.Top;

                // Skip when an already centered window is still at its target.
                if (_nudged.TryGetValue(w, out _) &&
                    Math.Abs(w.Left - targetLeft) < 2.0 &&
                    Math.Abs(w.Top  - targetTop)  < 2.0)
                {
                    return;
                }

                // Manual makes WPF honour Left/Top. After the first centring, the Manual check
                // above no longer blocks later calls.
                w.WindowStartupLocation = WindowStartupLocation.Manual;
                w.Left = targetLeft;
                w.Top  = targetTop;

                if (!_nudged.TryGetValue(w, out _)) _nudged.Add(w, null);
            }
            catch { }
        }

        /// <summary>
        /// Find anchor window for centering. Owner first,
        /// then, while a modal loop runs, the window of our assembly that was focused last.
        /// </summary>
        private static Window FindParentWindow(Window w)
        {
            var owner = w.Owner;
            if (owner != null && IsUsableParent(owner, w)) return owner;

            // Without an Owner, the last focused window is used only while a modal loop such as
            // ShowDialog runs; otherwise nothing is centred.
            if (!System.Windows.Interop.ComponentDispatcher.IsThreadModal) return null;

            var target = _lastFocused?.Target as Window;
            if (target == null || !IsUsableParent(target, w)) return null;
            return target;
        }

        private static bool IsUsableParent(Window candidate, Window child)
        {
            // ActualWidth > 0 excludes windows that have not been laid out yet, whose centre would
            // be wrong.
            return !ReferenceEquals(candidate, child)
                && IsOwnAssemblyWindow(candidate)
                && candidate.IsVisible
                && candidate.WindowState != WindowState.Minimized
                && candidate.ActualWidth > 0;
        }

        private static Rect GetWorkArea(Window w)
        {
            try
            {
                var helper = new WindowInteropHelper(w);
                IntPtr mon = MonitorFromWindow(helper.Handle, 2); // MONITOR_DEFAULTTONEAREST
                var info = new NativeMonitorInfo();
                // cbSize must hold the struct size before GetMonitorInfo is called, or the call
                // fails.
                info.Size = Marshal.SizeOf(typeof(NativeMonitorInfo));
                if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref info))
                    return SystemParameters.WorkArea;

                // Work area is in physical pixels → convert to WPF DIPs
                var src = PresentationSource.FromVisual(w);
                double sx = 1.0, sy = 1.0;
                if (src?.CompositionTarget != null)
                {
                    // Example: at 150% scaling M11 is 1/1.5, so a 2560-pixel-wide work area
                    // becomes about 1706.7 DIPs.
                    sx = src.CompositionTarget.TransformFromDevice.M11;
                    sy = src.CompositionTarget.TransformFromDevice.M22;
                }
                var wr = info.WorkArea;
                return new Rect(wr.Left * sx, wr.Top * sy,
                                (wr.Right  - wr.Left) * sx,
                                (wr.Bottom - wr.Top)  * sy);
            }
            catch { return SystemParameters.WorkArea; }
        }

        [DllImport("user32.dll", EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, ref NativeMonitorInfo lpmi);

        /// <summary>
        /// Field order must match the Win32 RECT and MONITORINFO layouts for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left, Top, Right, Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NativeMonitorInfo
        {
            public int Size;
            public NativeRect Monitor;
            public NativeRect WorkArea;
            public uint Flags;
        }

        private static bool IsOwnAssemblyWindow(Window w)
        {
            var ownAsm = typeof(OwnedWindowCentering).Assembly;
            var t = w.GetType();

            if (t.Assembly == ownAsm) return true;

            // A plain Window counts as ours when its Owner comes from our assembly.
            if (t == typeof(Window))
            {
                var owner = w.Owner;
                return owner != null && owner.GetType().Assembly == ownAsm;
            }
            return false;
        }
    }
}
