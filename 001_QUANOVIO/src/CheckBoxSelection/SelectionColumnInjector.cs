using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace CheckBoxSelection
{
    /// <summary>
    /// Adds a checkbox selection column, or a leading checkbox, to this assembly's multi-select
    /// lists and grids, once per control.
    /// </summary>
    internal static class SelectionColumnInjector
    {
        private static bool initialized;

        internal static bool IsTracked(ItemsControl aa) { object ab; return aa != null && Tracked.TryGetValue(aa, out ab); }
        /// <summary>
        /// Add throws on an existing key, hence the lookup first.
        /// </summary>
        private static void MarkTracked(ItemsControl aa) { object ab; if (!Tracked.TryGetValue(aa, out ab)) Tracked.Add(aa, null); }

        public static void Initialize()
        {
            // Class handlers stay registered for the process's lifetime, so this guard keeps them
            // from being added twice.
            if (initialized) return;
            initialized = true;
            // handledEventsToo is true, so a control whose Loaded was already handled is still
            // reached.
            EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged), true);
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged), true);
        }

        private static void OnSizeChanged(object aa, SizeChangedEventArgs ab)
        {
            // A control first laid out after Loaded, growing from 0×0, takes the same path. The
            // Injected check stops a second insertion.
            if (ab.PreviousSize.Width == 0 && ab.PreviousSize.Height == 0)
                OnLoaded(aa, ab);
        }

        private static void OnLoaded(object aa, RoutedEventArgs ab)
        {
            FrameworkElement bb = aa as FrameworkElement;
            if (bb == null) return;
            object cc; if (Injected.TryGetValue(bb, out cc)) return;
            if (!SelectionBehaviors.IsOwnedByThisAssembly(bb)) return;
            // A Tag equal to a marker string, or a window whose type name ends with a given
            // suffix, opts out.
            if (bb.Tag as string == Resources.Strings.boC()) return;
            var ee = Window.GetWindow(bb);
            if (ee != null && ee.GetType().Name.EndsWith(Resources.Strings.boc(), StringComparison.Ordinal)) return;
            // Deferring to Loaded priority lets item containers be generated before they are
            // inspected.
            bb.Dispatcher.BeginInvoke((Action)delegate { TryInject(bb); }, DispatcherPriority.Loaded);
        }

        private static void TryInject(FrameworkElement aa)
        {
            object ab; if (Injected.TryGetValue(aa, out ab)) return;
            try
            {
                var dg = aa as DataGrid;
                // Injected is set only on a true result. ScheduleRetry returns false, so a control
                // awaiting items stays eligible.
                if (dg != null) { if (InjectDataGrid(dg)) Injected.Add(aa, null); return; }
                var lb = aa as ListBox;
                if (lb != null)
                {
                    var lv = aa as ListView;
                    if (lv != null && lv.View is GridView gv) { if (InjectGridView(lv, gv)) Injected.Add(aa, null); return; }
                    if (InjectListBox(lb)) Injected.Add(aa, null);
                }
            }
            catch { }
        }

        private static bool IsMultiSelect(ListBox aa) => aa.SelectionMode != SelectionMode.Single;

        /// <summary>
        /// Samples at most the first 5 items. Returns null when there are no items or no containers
        /// yet, true when a CheckBox or RadioButton already exists, and false otherwise.
        /// </summary>
        private static bool? HasToggleControl(ItemsControl aa)
        {
            if (aa.Items.Count == 0) return null;
            int cc = Math.Min(aa.Items.Count, 5);
            bool dd = false;
            for (int ee = 0; ee < cc; ee++)
            {
                DependencyObject ff = aa.ItemContainerGenerator.ContainerFromIndex(ee);
                if (ff != null)
                {
                    dd = true;
                    if (FindDescendant<CheckBox>(ff) != null || FindDescendant<RadioButton>(ff) != null) return true;
                }
            }
            return dd ? (bool?)false : null;
        }

        private static T FindDescendant<T>(DependencyObject aa) where T : DependencyObject
        {
            int ab = VisualTreeHelper.GetChildrenCount(aa);
            for (int cc = 0; cc < ab; cc++)
            {
                DependencyObject dd = VisualTreeHelper.GetChild(aa, cc);
                if (dd is T ee) return ee;
                T ff = FindDescendant<T>(dd);
                if (ff != null) return ff;
            }
            return null;
        }

        private static bool ScheduleRetry(ItemsControl aa)
        {
            // At most one retry timer runs per control.
            if (Pending.TryGetValue(aa, out _)) return false;
            Pending.Add(aa, null);
            // Polls every 50 ms for up to 10 minutes. It stops once the control is injected, time
            // runs out, or the control is unloaded and detached.
            var dd = new DispatcherTimer(DispatcherPriority.Loaded, aa.Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
            DateTime expiration = DateTime.Now.AddMinutes(10);
            dd.Tick += (s, t) =>
            {
                if (Injected.TryGetValue(aa, out _) || DateTime.Now > expiration || (!aa.IsLoaded && PresentationSource.FromVisual(aa) == null))
                {
                    dd.Stop(); Pending.Remove(aa); return;
                }
                if (aa.Items.Count == 0) return;
                // Pending is removed before TryInject, so a still-undecided control can start a
                // fresh timer.
                Pending.Remove(aa); dd.Stop(); TryInject(aa);
            };
            dd.Start();
            return false;
        }

        private static bool InjectDataGrid(DataGrid aa)
        {
            // Single-select grids, cell-unit grids and grids with a checkbox column are left
            // unchanged. Returning true marks them done so they are not rechecked.
            if (aa.SelectionMode == DataGridSelectionMode.Single || aa.SelectionUnit == DataGridSelectionUnit.Cell) return true;
            if (aa.Columns.Any(column => column is DataGridCheckBoxColumn)) return true;
            bool? cc = HasToggleControl(aa);
            if (!cc.HasValue) return ScheduleRetry(aa);
            if (cc.GetValueOrDefault()) return true;
            aa.Columns.Insert(0, new DataGridTemplateColumn { Width = 34, CanUserResize = false, CanUserSort = false, IsReadOnly = true, CellTemplate = CreateCellTemplate(typeof(DataGridRow)) });
            MarkTracked(aa);
            return true;
        }

        private static bool InjectGridView(ListView aa, GridView ab)
        {
            if (!IsMultiSelect(aa)) return true;
            bool? cc = HasToggleControl(aa);
            if (!cc.HasValue) return ScheduleRetry(aa);
            if (cc.GetValueOrDefault()) return true;
            ab.Columns.Insert(0, new GridViewColumn { Width = 34, CellTemplate = CreateCellTemplate(typeof(ListViewItem)) });
            MarkTracked(aa);
            return true;
        }

        private static bool InjectListBox(ListBox aa)
        {
            if (!IsMultiSelect(aa)) return true;
            bool? cc = HasToggleControl(aa);
            if (!cc.HasValue) return ScheduleRetry(aa);
            if (cc.GetValueOrDefault()) return true;
            var ee = new FrameworkElementFactory(typeof(ContentPresenter));
            ee.SetBinding(ContentPresenter.ContentProperty, new Binding());
            ee.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The item keeps its existing look, preferring ItemTemplate, then
            // ItemTemplateSelector, then DisplayMemberPath. With none of these, the presenter
            // shows the item directly.
            if (aa.ItemTemplate != null) ee.SetValue(ContentPresenter.ContentTemplateProperty, aa.ItemTemplate);
            else if (aa.ItemTemplateSelector != null) ee.SetValue(ContentPresenter.ContentTemplateSelectorProperty, aa.ItemTemplateSelector);
            else if (!string.IsNullOrEmpty(aa.DisplayMemberPath))
            {
                ee = new FrameworkElementFactory(typeof(TextBlock));
                ee.SetBinding(TextBlock.TextProperty, new Binding(aa.DisplayMemberPath));
                ee.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            }
            var ff = new FrameworkElementFactory(typeof(DockPanel));
            // The checkbox is docked first, at the left with a 6 px gap; the content, as the last
            // child, fills the rest.
            ff.AppendChild(CreateCheckBoxFactory(typeof(ListBoxItem), new Thickness(0, 0, 6, 0)));
            ff.AppendChild(ee);
            var gg = new DataTemplate { VisualTree = ff };
            // WPF throws if DisplayMemberPath and ItemTemplate are both set, so both the path and
            // the selector are cleared first.
            aa.ItemTemplateSelector = null; aa.DisplayMemberPath = null; aa.ItemTemplate = gg;
            MarkTracked(aa);
            return true;
        }

        private static DataTemplate CreateCellTemplate(Type aa)
        {
            var cc = new DataTemplate { VisualTree = CreateCheckBoxFactory(aa, new Thickness(0)) };
            return cc;
        }

        private static FrameworkElementFactory CreateCheckBoxFactory(Type aa, Thickness ab)
        {
            var cc = new FrameworkElementFactory(typeof(CheckBox));
            // One-way binding to the nearest ancestor container of the given type. The checkbox
            // never writes back; clicks go through OnCheckBoxMouseDown.
            cc.SetBinding(ToggleButton.IsCheckedProperty, new Binding(Resources.Strings.apY()) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, aa, 1), Mode = BindingMode.OneWay });
            cc.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cc.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cc.SetValue(FrameworkElement.MarginProperty, ab);
            // Not focusable, so a click does not move keyboard focus onto the checkbox.
            cc.SetValue(UIElement.FocusableProperty, false);
            cc.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            cc.SetValue(FrameworkElement.TagProperty, TagMarker);
            cc.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnCheckBoxMouseDown));
            return cc;
        }

        private static void OnCheckBoxMouseDown(object aa, MouseButtonEventArgs ab)
        {
            // Marked handled first, so the container's own click selection never runs, even if the
            // code below fails.
            ab.Handled = true;
            try
            {
                DependencyObject cc = (DependencyObject)aa;
                while (cc != null && !(cc is ListBoxItem) && !(cc is DataGridRow)) cc = VisualTreeHelper.GetParent(cc);
                if (cc == null) return;
                ItemsControl dd = ItemsControl.ItemsControlFromItemContainer(cc);
                if (dd == null) return;
                object ee = dd.ItemContainerGenerator.ItemFromContainer(cc);
                // The new state is the inverse of the container's current selection.
                bool ff = !(cc is DataGridRow cs ? cs.IsSelected : ((ListBoxItem)cc).IsSelected);
                // Shift+click applies that state to every item between the anchor and the clicked
                // item, inclusive, and leaves the anchor unchanged. With the anchor at 2 and a
                // click at 5, items 2 to 5 are set. If either item is not found, nothing changes.
                // A plain click toggles one item and makes it the new anchor.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && AnchorItems.TryGetValue(dd, out object[] gg) && gg[0] != null)
                {
                    // IndexOf finds the first equal item, so duplicate items resolve to their
                    // first occurrence.
                    List<object> hh = dd.Items.Cast<object>().ToList();
                    int ii = hh.IndexOf(gg[0]), jj = hh.IndexOf(ee);
                    if (ii >= 0 && jj >= 0) for (int kk = Math.Min(ii, jj); kk <= Math.Max(ii, jj); kk++) SetItemSelected(dd, hh[kk], ff);
                }
                else { SetItemSelected(dd, ee, ff); AnchorItems.Remove(dd); AnchorItems.Add(dd, new object[] { ee }); }
            }
            catch { }
        }

        internal static void SetItemSelected(ItemsControl aa, object ab, bool cc)
        {
            // Contains guards against adding an item that is already selected.
            if (aa is DataGrid dd) { if (cc) { if (!dd.SelectedItems.Contains(ab)) dd.SelectedItems.Add(ab); } else dd.SelectedItems.Remove(ab); }
            else if (aa is ListBox ee) { if (cc) { if (!ee.SelectedItems.Contains(ab)) ee.SelectedItems.Add(ab); } else ee.SelectedItems.Remove(ab); }
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, object> Injected = new System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, object>();
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object[]> AnchorItems = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object[]>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object> Tracked = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object> Pending = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object>();
        internal static readonly object TagMarker = new object();
    }
}
