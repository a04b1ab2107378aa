using System;
using System.Windows;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.Shared
{
    /// <summary>Per-document result isolation: evaluate the active Revit document every time a
    /// live tool window is (re)activated, and let the caller decide what a document change
    /// means for that window's own state. Revit can change the active document while a
    /// modeless tool window is open.</summary>
    public static class DocWatch
    {
        public static void Attach(Window window, UIApplication uiApp, Action<string> onChanged)
        {
            if (window == null || uiApp == null || onChanged == null) return;
            // `bound` is captured per window. Updating it on each change makes onChanged fire once
            // per switch, not on every activation.
            string bound = DocKeyOf(uiApp);
            window.Activated += (s, e) =>
            {
                try
                {
                    string now = DocKeyOf(uiApp);
                    // An empty key also covers a null document, so a switch is reported only when
                    // a real document is active.
                    if (string.IsNullOrEmpty(now)) return;   // transient / no active doc — leave alone
                    if (string.Equals(now, bound, StringComparison.OrdinalIgnoreCase)) return;
                    bound = now;
                    onChanged(now);
                }
                catch { }
            };
        }

        private static string DocKeyOf(UIApplication d)
        {
            try { return DocKey.For(d?.ActiveUIDocument?.Document); } catch { return null; }
        }
    }
}
