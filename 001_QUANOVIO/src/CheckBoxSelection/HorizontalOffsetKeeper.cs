using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CheckBoxSelection
{
    /// <summary>
    /// Corrige el salto horizontal que ocurre al hacer click en un item de un
    /// ListBox o fila de DataGrid contenido en un ScrollViewer con scroll
    /// horizontal. WPF llama internamente a BringIntoView sobre el container
    /// (ListBoxItem / DataGridRow / DataGridCell) cuando recibe foco, y eso
    /// dispara un scroll horizontal forzado. Un handler de clase restaura el
    /// desplazamiento horizontal anterior.
    /// </summary>
    internal static class HorizontalOffsetKeeper
    {
        private static bool initialized;

        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            RequestBringIntoViewEventHandler handler = new RequestBringIntoViewEventHandler(OnRequestBringIntoView);
            // Registered with handledEventsToo, so a request that is already handled still records
            // the offset.
            EventManager.RegisterClassHandler(typeof(ListBoxItem), FrameworkElement.RequestBringIntoViewEvent, handler, true);
            EventManager.RegisterClassHandler(typeof(DataGridRow), FrameworkElement.RequestBringIntoViewEvent, handler, true);
            EventManager.RegisterClassHandler(typeof(DataGridCell), FrameworkElement.RequestBringIntoViewEvent, handler, true);
        }

        /// <summary>
        /// Acts only while a mouse button is down, so keyboard navigation still scrolls
        /// horizontally.
        /// </summary>
        private static void OnRequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            try
            {
                if (Mouse.LeftButton != MouseButtonState.Pressed && Mouse.RightButton != MouseButtonState.Pressed) return;
                DependencyObject element = sender as DependencyObject;
                if (element == null || !SelectionBehaviors.IsOwnedByThisAssembly(element)) return;
                System.Windows.Controls.ScrollViewer scrollViewer = null;
                // The nearest ScrollViewer ancestor is the one whose offset is kept.
                for (DependencyObject parent = VisualTreeHelper.GetParent(element); parent != null; parent = VisualTreeHelper.GetParent(parent))
                {
                    if (parent is System.Windows.Controls.ScrollViewer viewer) { scrollViewer = viewer; break; }
                }
                if (scrollViewer == null) return;
                // Read before the bring-into-view scroll takes effect, then restored at Loaded
                // priority once it has. The 0.5 tolerance skips subpixel differences. Vertical
                // scrolling is left untouched.
                double offset = scrollViewer.HorizontalOffset;
                scrollViewer.Dispatcher.BeginInvoke((Action)delegate
                {
                    try
                    {
                        if (Math.Abs(scrollViewer.HorizontalOffset - offset) > 0.5) scrollViewer.ScrollToHorizontalOffset(offset);
                    }
                    catch { }
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch { }
        }
    }
}
