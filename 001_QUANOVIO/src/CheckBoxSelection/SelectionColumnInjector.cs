/*
 * Adds a checkbox selector to multi-select ListBox, GridView-based ListView and DataGrid controls
 * that show no CheckBox or RadioButton of their own. Class handlers for Loaded and for a first
 * size change queue TryInject at Loaded priority. TryInject picks an Inject method by control
 * type; that method returns true when the control needs no further work, or starts a timer retry
 * while no item containers exist yet. Per-control state lives in weak tables keyed by the control,
 * so it disappears when the control is collected. The checkbox only mirrors selection; a
 * mouse-down handler changes the selection itself, and Shift extends a range from the last anchor
 * item.
 */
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
    internal static class SelectionColumnInjector
    {
        /// <summary>
        /// Makes Initialize register the class handlers at most once per process.
        /// </summary>
        private static bool initialized;

        /// <summary>
        /// True only for controls that received an injected column or template; a null control
        /// yields false.
        /// </summary>
        internal static bool IsTracked(ItemsControl control) { object marker; return control != null && Tracked.TryGetValue(control, out marker); }
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so the key is checked first.
        /// </summary>
        private static void MarkTracked(ItemsControl control) { object marker; if (!Tracked.TryGetValue(control, out marker)) Tracked.Add(control, null); }

        public static void Initialize()
        {
            if (initialized) return;
            initialized = true;
            // Passing true for handledEventsToo makes the handler run even when another handler
            // has already marked Loaded as handled.
            EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
            EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged), true);
            EventManager.RegisterClassHandler(typeof(DataGrid), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(OnSizeChanged), true);
        }

        private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A change from a 0 x 0 size marks the first real layout, for example a control that
            // was collapsed when Loaded fired. It is given another injection attempt, and
            // OnLoaded's own checks stop a second injection.
            if (e.PreviousSize.Width == 0 && e.PreviousSize.Height == 0)
                OnLoaded(sender, e);
        }

        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null) return;
            object marker; if (Injected.TryGetValue(element, out marker)) return;
            if (!SelectionBehaviors.IsOwnedByThisAssembly(element)) return;
            // These are opt-out checks: an element whose Tag equals one resource string is
            // skipped, and so is an element in a window whose type name ends with another.
            if (element.Tag as string == Resources.Strings.boC()) return;
            var window = Window.GetWindow(element);
            if (window != null && window.GetType().Name.EndsWith(Resources.Strings.boc(), StringComparison.Ordinal)) return;
            // Deferring to Loaded priority gives the item containers a chance to be generated
            // before HasToggleControl samples them.
            element.Dispatcher.BeginInvoke((Action)delegate { TryInject(element); }, DispatcherPriority.Loaded);
        }

        private static void TryInject(FrameworkElement element)
        {
            // Checked again because several Loaded or SizeChanged events can queue TryInject
            // before the first call runs.
            object marker; if (Injected.TryGetValue(element, out marker)) return;
            try
            {
                var dg = element as DataGrid;
                // The control is recorded only when the Inject method returns true; false leaves
                // it open to a later attempt. Any exception is swallowed below and leaves the
                // control unrecorded.
                if (dg != null) { if (InjectDataGrid(dg)) Injected.Add(element, null); return; }
                var lb = element as ListBox;
                if (lb != null)
                {
                    // ListView derives from ListBox, so a GridView view is tested before falling
                    // back to the plain ListBox template.
                    var lv = element as ListView;
                    if (lv != null && lv.View is GridView gv) { if (InjectGridView(lv, gv)) Injected.Add(element, null); return; }
                    if (InjectListBox(lb)) Injected.Add(element, null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Both Multiple and Extended count as multi-select.
        /// </summary>
        private static bool IsMultiSelect(ListBox listBox) => listBox.SelectionMode != SelectionMode.Single;

        /// <summary>
        /// Samples at most the first five containers. Returns true when any of them holds a
        /// CheckBox or RadioButton, and false when containers exist but none holds one. Returns
        /// null when there are no items or no sampled container has been generated. Example: 12
        /// items with containers 0 to 4 realized and no toggle gives false.
        /// </summary>
        private static bool? HasToggleControl(ItemsControl control)
        {
            if (control.Items.Count == 0) return null;
            int sampleCount = Math.Min(control.Items.Count, 5);
            bool anyContainer = false;
            for (int index = 0; index < sampleCount; index++)
            {
                DependencyObject container = control.ItemContainerGenerator.ContainerFromIndex(index);
                if (container != null)
                {
                    anyContainer = true;
                    if (FindDescendant<CheckBox>(container) != null || FindDescendant<RadioButton>(container) != null) return true;
                }
            }
            return anyContainer ? false : null;
        }

        /// <summary>
        /// Depth-first search in child order that returns the first match. The parent itself is not
        /// tested.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject parent) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                if (child is T match) return match;
                T descendant = FindDescendant<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Pending allows only one timer per control. Every 50 ms the timer either gives up or,
        /// once items exist, calls TryInject once. It returns false so the caller does not record
        /// the control as injected.
        /// </summary>
        private static bool ScheduleRetry(ItemsControl control)
        {
            if (Pending.TryGetValue(control, out _)) return false;
            Pending.Add(control, null);
            var timer = new DispatcherTimer(DispatcherPriority.Loaded, control.Dispatcher) { Interval = TimeSpan.FromMilliseconds(50) };
            DateTime expiration = DateTime.Now.AddMinutes(10);
            timer.Tick += (s, t) =>
            {
                // The timer stops when the control is already injected, after ten minutes, or when
                // the control is neither loaded nor attached to a presentation source.
                if (Injected.TryGetValue(control, out _) || DateTime.Now > expiration || (!control.IsLoaded && PresentationSource.FromVisual(control) == null))
                {
                    timer.Stop(); Pending.Remove(control); return;
                }
                if (control.Items.Count == 0) return;
                // Pending is cleared before TryInject so that a probe that still returns null can
                // arm a new timer.
                Pending.Remove(control); timer.Stop(); TryInject(control);
            };
            timer.Start();
            return false;
        }

        private static bool InjectDataGrid(DataGrid grid)
        {
            // Single selection, cell-unit selection and grids that already have a checkbox column
            // all count as finished with nothing added.
            if (grid.SelectionMode == DataGridSelectionMode.Single || grid.SelectionUnit == DataGridSelectionUnit.Cell) return true;
            if (grid.Columns.Any(column => column is DataGridCheckBoxColumn)) return true;
            bool? hasToggle = HasToggleControl(grid);
            if (!hasToggle.HasValue) return ScheduleRetry(grid);
            if (hasToggle.GetValueOrDefault()) return true;
            // A fixed 34-wide read-only column at index 0 shifts every existing column one place
            // right.
            grid.Columns.Insert(0, new DataGridTemplateColumn { Width = 34, CanUserResize = false, CanUserSort = false, IsReadOnly = true, CellTemplate = CreateCellTemplate(typeof(DataGridRow)) });
            MarkTracked(grid);
            return true;
        }

        private static bool InjectGridView(ListView listView, GridView gridView)
        {
            if (!IsMultiSelect(listView)) return true;
            bool? hasToggle = HasToggleControl(listView);
            if (!hasToggle.HasValue) return ScheduleRetry(listView);
            if (hasToggle.GetValueOrDefault()) return true;
            // Mirrors the DataGrid case for a GridView, using ListViewItem as the ancestor the
            // checkbox binds to.
            gridView.Columns.Insert(0, new GridViewColumn { Width = 34, CellTemplate = CreateCellTemplate(typeof(ListViewItem)) });
            MarkTracked(listView);
            return true;
        }

        /// <summary>
        /// Rebuilds the item template as a DockPanel: the checkbox sits first on the left and the
        /// last child fills the rest. The item's own look is kept through, in order, ItemTemplate,
        /// ItemTemplateSelector or DisplayMemberPath, and otherwise a default ContentPresenter.
        /// </summary>
        private static bool InjectListBox(ListBox listBox)
        {
            if (!IsMultiSelect(listBox)) return true;
            bool? hasToggle = HasToggleControl(listBox);
            if (!hasToggle.HasValue) return ScheduleRetry(listBox);
            if (hasToggle.GetValueOrDefault()) return true;
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // A Binding with no path binds to the whole item.
            content.SetBinding(ContentPresenter.ContentProperty, new Binding());
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            if (listBox.ItemTemplate != null) content.SetValue(ContentPresenter.ContentTemplateProperty, listBox.ItemTemplate);
            else if (listBox.ItemTemplateSelector != null) content.SetValue(ContentPresenter.ContentTemplateSelectorProperty, listBox.ItemTemplateSelector);
            else if (!string.IsNullOrEmpty(listBox.DisplayMemberPath))
            {
                content = new FrameworkElementFactory(typeof(TextBlock));
                content.SetBinding(TextBlock.TextProperty, new Binding(listBox.DisplayMemberPath));
                content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            }
            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(CreateCheckBoxFactory(typeof(ListBoxItem), new Thickness(0, 0, 6, 0)));
            panel.AppendChild(content);
            var template = new DataTemplate { VisualTree = panel };
            // WPF rejects ItemTemplate set together with DisplayMemberPath, and ignores the
            // selector once a template is set. Both are therefore cleared before the new template
            // is assigned.
            listBox.ItemTemplateSelector = null; listBox.DisplayMemberPath = null; listBox.ItemTemplate = template;
            MarkTracked(listBox);
            return true;
        }

        private static DataTemplate CreateCellTemplate(Type containerType)
        {
            return new DataTemplate { VisualTree = CreateCheckBoxFactory(containerType, new Thickness(0)) };
        }

        private static FrameworkElementFactory CreateCheckBoxFactory(Type containerType, Thickness margin)
        {
            var checkBox = new FrameworkElementFactory(typeof(CheckBox));
            // IsChecked follows a property of the nearest containerType ancestor, found by a
            // resource-string path, one way only. A click therefore never writes back, and the
            // selection changes only in OnCheckBoxMouseDown.
            checkBox.SetBinding(ToggleButton.IsCheckedProperty, new Binding(Resources.Strings.apY()) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, containerType, 1), Mode = BindingMode.OneWay });
            checkBox.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            checkBox.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            checkBox.SetValue(FrameworkElement.MarginProperty, margin);
            // Not focusable, so a click does not move keyboard focus onto the checkbox.
            checkBox.SetValue(UIElement.FocusableProperty, false);
            checkBox.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
            // Tags each injected checkbox with the shared TagMarker object.
            checkBox.SetValue(FrameworkElement.TagProperty, TagMarker);
            checkBox.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnCheckBoxMouseDown));
            return checkBox;
        }

        private static void OnCheckBoxMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the preview press handled first keeps the CheckBox and its container from
            // reacting to it. The selection then changes only through the code below, even if that
            // code throws.
            e.Handled = true;
            try
            {
                DependencyObject container = (DependencyObject)sender;
                while (container != null && !(container is ListBoxItem) && !(container is DataGridRow)) container = VisualTreeHelper.GetParent(container);
                if (container == null) return;
                ItemsControl owner = ItemsControl.ItemsControlFromItemContainer(container);
                if (owner == null) return;
                object item = owner.ItemContainerGenerator.ItemFromContainer(container);
                // The new state is the opposite of the container's current IsSelected, and a range
                // click applies that same state to every item in the range.
                bool select = !(container is DataGridRow cs ? cs.IsSelected : ((ListBoxItem)container).IsSelected);
                // Example: the anchor is at index 7 and the user Shift-clicks unselected index 3,
                // so items 3 to 7 become selected and the anchor stays at 7. IndexOf uses Equals,
                // so duplicate items resolve to their first position.
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && AnchorItems.TryGetValue(owner, out object[] anchor) && anchor[0] != null)
                {
                    List<object> items = owner.Items.Cast<object>().ToList();
                    int anchorIndex = items.IndexOf(anchor[0]), itemIndex = items.IndexOf(item);
                    if (anchorIndex >= 0 && itemIndex >= 0) for (int index = Math.Min(anchorIndex, itemIndex); index <= Math.Max(anchorIndex, itemIndex); index++) SetItemSelected(owner, items[index], select);
                }
                else { SetItemSelected(owner, item, select); AnchorItems.Remove(owner); AnchorItems.Add(owner, new object[] { item }); }
            }
            catch { }
        }

        /// <summary>
        /// Adds only when absent, so an item is not added twice. ItemsControls other than DataGrid
        /// and ListBox are left unchanged.
        /// </summary>
        internal static void SetItemSelected(ItemsControl owner, object item, bool selected)
        {
            if (owner is DataGrid grid) { if (selected) { if (!grid.SelectedItems.Contains(item)) grid.SelectedItems.Add(item); } else grid.SelectedItems.Remove(item); }
            else if (owner is ListBox listBox) { if (selected) { if (!listBox.SelectedItems.Contains(item)) listBox.SelectedItems.Add(item); } else listBox.SelectedItems.Remove(item); }
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, object> Injected = new System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, object>();
        /// <summary>
        /// Each value is a one-element array that holds the last item clicked without Shift.
        /// </summary>
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object[]> AnchorItems = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object[]>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object> Tracked = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object> Pending = new System.Runtime.CompilerServices.ConditionalWeakTable<ItemsControl, object>();
        /// <summary>
        /// Its identity alone marks injected checkboxes.
        /// </summary>
        internal static readonly object TagMarker = new object();
    }
}
