using System.Windows;
using System.Windows.Input;

namespace QUANOVIO.Shared
{
    /// <summary>Esc closes the add-in's windows.</summary>
    public static class EscClose
    {
        static bool installed;

        public static void Install()
        {
            // A class handler stays for the whole process, so it is registered once.
            if (installed) return;
            installed = true;
            EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown));
        }

        static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Bubbling and unhandled only: a control that uses Esc itself (an open drop-down, an
            // edited cell) or a window with its own Esc handling has already marked it handled.
            if (e.Handled || e.Key != Key.Escape || Keyboard.Modifiers != ModifierKeys.None) return;
            var w = sender as Window;
            // Revit's own windows and those of other add-ins are left alone.
            if (w == null || w.GetType().Assembly != typeof(EscClose).Assembly || !w.IsVisible) return;
            e.Handled = true;
            try { w.Close(); } catch { }
        }
    }
}
