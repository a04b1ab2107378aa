/*
 * Sorts and groups list box items through their shared default collection view, and widens the
 * right padding of scroll viewers while a vertical scrollbar is shown. ListBoxSorter.Attach
 * configures the view at once and again after every ItemsSource change or reload.
 * ScrollBarPaddingAdjuster.Register installs one class handler for ScrollChanged on all scroll
 * viewers. The handler acts only on top-level viewers in this add-in's windows and keeps each
 * viewer's original padding in a weak table until the scrollbar hides.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Data;

namespace CheckBoxSelection
{
    internal static class ListBoxSorter
    {
        public static void Attach(ListBox listBox)
        {
            ListBox target = listBox;
            if (target == null)
                return;

            ApplyGrouping(target);
            // Grouping lives on the source collection's default view, so it is applied again
            // whenever ItemsSource is replaced.
            // The handler is detached while the list box is unloaded and attached again when it loads.
            DependencyPropertyDescriptor descriptor =
                DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ListBox));
            if (descriptor == null)
                return;
            System.EventHandler handler = (s, e) => ApplyGrouping(target);
            descriptor.AddValueChanged(target, handler);
            target.Unloaded += (s, e) => descriptor.RemoveValueChanged(target, handler);
            target.Loaded += (s, e) =>
            {
                // Removing before adding keeps a single registration even if Loaded fires again
                // without an Unloaded in between.
                descriptor.RemoveValueChanged(target, handler);
                descriptor.AddValueChanged(target, handler);
                // Catches any ItemsSource change made while the handler was detached.
                ApplyGrouping(target);
            };
        }

        private static void ApplyGrouping(ListBox listBox)
        {
            try
            {
                if (listBox.ItemsSource == null)
                    return;
                ICollectionView view = CollectionViewSource.GetDefaultView(listBox.ItemsSource);
                if (view == null || view.GroupDescriptions == null)
                    return;
                // A group description on Resources.Strings.bMq() means this view is already
                // configured, possibly through another list box sharing the same source
                // collection, so nothing is added twice.
                foreach (GroupDescription existing in view.GroupDescriptions)
                {
                    PropertyGroupDescription pgd = existing as PropertyGroupDescription;
                    if (pgd != null && pgd.PropertyName == Resources.Strings.bMq())
                        return;
                }
                // Existing sort descriptions are replaced, not merged: items are ordered by
                // Resources.Strings.bMR(), then Resources.Strings.bMr(), both ascending, and then
                // grouped.
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new SortDescription(Resources.Strings.bMR(), ListSortDirection.Ascending));
                view.SortDescriptions.Add(new SortDescription(Resources.Strings.bMr(), ListSortDirection.Ascending));
                view.GroupDescriptions.Add(new PropertyGroupDescription(Resources.Strings.bMq()));
            }
            catch { }
        }
    }
    internal static class ScrollBarPaddingAdjuster
    {
        /// <summary>
        /// Right padding, in device-independent units, applied while the scrollbar shows; existing
        /// padding or content margin at least this wide is left as is.
        /// </summary>
        private const double GutterWidth = 10.0;
        private static bool registered;
        /// <summary>
        /// Keys are held weakly, so a discarded ScrollViewer is not kept alive by its entry; the
        /// value is the boxed Thickness from before the change.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollViewer, object> originalPaddings =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ScrollViewer, object>();

        // Reserves a right-hand gutter for the vertical scrollbar in this add-in's windows
        // and restores the original padding once the scrollbar disappears.
        public static void Register()
        {
            if (registered) return;
            registered = true;
            // The final true delivers ScrollChanged even when another handler already marked it
            // handled.
            EventManager.RegisterClassHandler(typeof(ScrollViewer), ScrollViewer.ScrollChangedEvent,
                new ScrollChangedEventHandler(OnScrollChanged), true);
        }

        private static void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                ScrollViewer viewer = sender as ScrollViewer;
                // ScrollChanged bubbles, so events from nested viewers are skipped, and viewers
                // created by a control template (TemplatedParent set) are left to that control.
                if (viewer == null || e.OriginalSource != viewer || viewer.TemplatedParent != null)
                    return;
                // Scrolling that only moves the offsets leaves these sizes unchanged, and the
                // padding is then left alone.
                if (e.ExtentHeightChange == 0.0 && e.ViewportHeightChange == 0.0 &&
                    e.ViewportWidthChange == 0.0)
                    return;
                if (!IsOwnWindow(viewer))
                    return;

                object original;
                if (viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
                {
                    if (originalPaddings.TryGetValue(viewer, out original))
                        return; // Padding has already been adjusted.
                    Thickness padding = viewer.Padding;
                    if (padding.Right >= GutterWidth)
                        return;
                    FrameworkElement content = viewer.Content as FrameworkElement;
                    if (content != null && content.Margin.Right >= GutterWidth)
                        return;
                    // Recorded before Padding changes, because the new padding triggers another
                    // layout and ScrollChanged, which the TryGetValue check above then ends early.
                    originalPaddings.Add(viewer, padding);
                    viewer.Padding = new Thickness(padding.Left, padding.Top, GutterWidth, padding.Bottom);
                }
                else if (originalPaddings.TryGetValue(viewer, out original))
                {
                    originalPaddings.Remove(viewer);
                    viewer.Padding = (Thickness)original;
                }
            }
            catch { }
        }

        /// <summary>
        /// True for windows whose type lives in this assembly, and for plain Window instances whose
        /// owner's type lives in it.
        /// </summary>
        private static bool IsOwnWindow(DependencyObject dependencyObject)
        {
            Window window = Window.GetWindow(dependencyObject);
            if (window == null) return false;

            global::System.Reflection.Assembly entryAssembly = typeof(ScrollBarPaddingAdjuster).Assembly;
            if (window.GetType().Assembly == entryAssembly) return true;
            return window.GetType() == typeof(Window) && window.Owner != null &&
                window.Owner.GetType().Assembly == entryAssembly;
        }
    }
}
