/*
 * Wraps a Revit IExternalEventHandler in a decorator that snapshots the handler's public writable
 * state each time the event is raised. Several raises made before Revit runs the event are then
 * replayed, each with the values it was raised with. Create links each ExternalEvent to its
 * decorator in a weak table, and RaiseQueued captures a snapshot, raises, then arms a watcher.
 * Execute drains the queued snapshots under a lock and restores and runs each one, skipping one
 * equal to the snapshot just run. Capture only happens when callers use RaiseQueued instead of
 * Raise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Autodesk.Revit.UI;

namespace QUANOVIO.Shared
{
    public static class SafeEvent
    {
        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            StateCapturingHandler decorator = new StateCapturingHandler(handler);
            var revitEvent = ExternalEvent.Create(decorator);
            try
            {
                // If registration fails, the exception is swallowed and the event is still
                // returned, but its raises capture nothing.
                registry.Add(revitEvent, decorator);
            }
            catch
            {
            }
            return revitEvent;
        }

        private static readonly ConditionalWeakTable<ExternalEvent, StateCapturingHandler> registry =
            new ConditionalWeakTable<ExternalEvent, StateCapturingHandler>();

        public static ExternalEventRequest RaiseQueued(this ExternalEvent ev)
        {
            // A null event returns Denied without raising.
            if (ev == null)
                return ExternalEventRequest.Denied;

            StateCapturingHandler decorator;
            if (registry.TryGetValue(ev, out decorator))
                decorator.CaptureState();

            ExternalEventRequest result = ev.Raise();
            // Armed after every raise whatever the result; for an unregistered event the decorator
            // is null and only the window check gates the watcher.
            ArmModalModelessWatcher(decorator);
            return result;
        }

        private sealed class StateCapturingHandler : IExternalEventHandler
        {
            private readonly IExternalEventHandler inner;
            /// <summary>
            /// Public non-indexed properties with a public getter and setter, plus public mutable
            /// fields. They are fixed at construction, so every snapshot has the same length and
            /// order, which SnapshotsEquivalent relies on.
            /// </summary>
            private readonly MemberInfo[] settableMembers;
            private readonly List<KeyValuePair<MemberInfo, object>[]> pendingSnapshots =
                new List<KeyValuePair<MemberInfo, object>[]>();

            /// <summary>
            /// Incremented on each Execute; the watcher compares it with the value read when it was
            /// armed.
            /// </summary>
            public int ExecutionCount;

            public StateCapturingHandler(IExternalEventHandler d)
            {
                inner = d;
                var type = d.GetType();
                var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 &&
                                p.GetSetMethod() != null && p.GetGetMethod() != null).Cast<MemberInfo>();
                var fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(f => !f.IsInitOnly && !f.IsLiteral).Cast<MemberInfo>();
                settableMembers = props.Concat(fields).ToArray();
            }

            public void CaptureState()
            {
                var values = new KeyValuePair<MemberInfo, object>[settableMembers.Length];
                for (int i = 0; i < settableMembers.Length; i++)
                {
                    object v = null;
                    // A failed read is stored as null and is later restored as null. The value
                    // objects themselves are stored, so a snapshot shares any reference-type value
                    // with the handler.
                    try { v = (settableMembers[i] is PropertyInfo p) ? p.GetValue(inner, null) : ((FieldInfo)settableMembers[i]).GetValue(inner); } catch { }
                    values[i] = new KeyValuePair<MemberInfo, object>(settableMembers[i], v);
                }
                // Locked because raises and the draining in Execute can run on different threads.
                lock (pendingSnapshots)
                {
                    pendingSnapshots.Add(values);
                }
            }

            private void Restore(KeyValuePair<MemberInfo, object>[] s)
            {
                foreach (var kv in s)
                {
                    try { if (kv.Key is PropertyInfo p) p.SetValue(inner, kv.Value, null); else ((FieldInfo)kv.Key).SetValue(inner, kv.Value); } catch { }
                }
            }

            public void Execute(UIApplication app)
            {
                Interlocked.Increment(ref ExecutionCount);
                List<KeyValuePair<MemberInfo, object>[]> snapshots;
                lock (pendingSnapshots)
                {
                    snapshots = new List<KeyValuePair<MemberInfo, object>[]>(pendingSnapshots);
                    pendingSnapshots.Clear();
                }

                // With no queued snapshot the handler runs once with its current state.
                if (snapshots.Count == 0)
                {
                    try { inner.Execute(app); } catch { }
                    return;
                }

                KeyValuePair<MemberInfo, object>[] lastSnapshot = null;
                foreach (var snapshot in snapshots)
                {
                    // Only adjacent duplicates collapse: snapshots A, A, B run the handler twice,
                    // while A, B, A run it three times.
                    if (lastSnapshot != null && SnapshotsEquivalent(lastSnapshot, snapshot)) continue;
                    lastSnapshot = snapshot;
                    Restore(snapshot);
                    // Exceptions are swallowed so that one failing replay does not stop the rest.
                    try { inner.Execute(app); } catch { }
                }
            }

            private static bool SnapshotsEquivalent(KeyValuePair<MemberInfo, object>[] a, KeyValuePair<MemberInfo, object>[] b)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    // Values are compared by position with object.Equals, so reference types
                    // without an Equals override compare by identity.
                    if (!object.Equals(a[i].Value, b[i].Value)) return false;
                }
                return true;
            }

            public string GetName() => inner.GetName();
        }

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        private const uint GW_OWNER = 4;

        /// <summary>
        /// Posts WM_NULL to Revit's main window, then waits 2.5 s once. If the event has not run by
        /// then and the main window is disabled, as it is while a modal dialog is open, the watcher
        /// brings a window forward. That window is the first visible, enabled window of this
        /// process owned by the main window. The timer disposes itself after its single callback.
        /// </summary>
        private static void ArmModalModelessWatcher(StateCapturingHandler decorator)
        {
            try
            {
                IntPtr mainWindow = Process.GetCurrentProcess().MainWindowHandle;
                if (mainWindow == IntPtr.Zero)
                    return;
                int armedGeneration = decorator == null ? -1 : decorator.ExecutionCount;
                PostMessage(mainWindow, 0x0000, IntPtr.Zero, IntPtr.Zero); // WM_NULL
                Timer timeout = null;
                timeout = new Timer(delegate(object state)
                {
                    try
                    {
                        PostMessage(mainWindow, 0x0000, IntPtr.Zero, IntPtr.Zero);
                        if (decorator != null && decorator.ExecutionCount != armedGeneration) return;
                        if (IsWindowEnabled(mainWindow)) return;

                        uint pid = (uint)Process.GetCurrentProcess().Id;
                        EnumWindowsProc watch = delegate(IntPtr hwnd, IntPtr lParam)
                        {
                            uint ownerPid;
                            GetWindowThreadProcessId(hwnd, out ownerPid);
                            if (ownerPid != pid || hwnd == mainWindow) return true;
                            if (!IsWindowVisible(hwnd) || !IsWindowEnabled(hwnd)) return true;
                            if (GetWindow(hwnd, GW_OWNER) != mainWindow) return true;
                            SetForegroundWindow(hwnd);
                            // Returning false stops EnumWindows after the first matching window.
                            return false;
                        };
                        EnumWindows(watch, IntPtr.Zero);
                    }
                    catch { }
                    finally
                    {
                        try { timeout?.Dispose(); } catch { }
                    }
                }, null, 2500, Timeout.Infinite);
            }
            catch
            {
            }
        }

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr lParam);
    }
}
