using System.Windows;

namespace QUANOVIO.Shared
{
    public static class WindowHelper
    {
        /// <summary>Brings an already open window back: shown, not minimized, in front and focused.</summary>
        public static void Restore(Window w)
        {
            if (w == null) return;
            if (!w.IsVisible) w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
            // Toggling Topmost lifts the window above Revit without keeping it there.
            if (!w.Topmost)
            {
                w.Topmost = true;
                w.Topmost = false;
            }
            w.Focus();
        }
    }
}
