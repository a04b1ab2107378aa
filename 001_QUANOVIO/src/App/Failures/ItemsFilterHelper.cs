/*
 * Adds a type-to-filter search box to any WPF ItemsControl. CreateFilterBox builds a TextBox with
 * a hint laid over it. On each text change it sets a filter on the default collection view of the
 * control's ItemsSource that keeps items containing every typed word, and it reapplies the filter
 * when ItemsSource is replaced. The searchable text defaults to JoinStringProperties, which joins
 * a fixed set of string properties found by reflection and cached per type. WrapWithFilterBox
 * places the box above an existing element, and FindEnclosingBorder walks the logical tree to a
 * Border held in a Panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using QUANOVIO.Shared;
namespace App.Failures
{
    internal static class ItemsFilterHelper
    {
        /// <summary>
        /// Candidate property names, in the order their values are joined; a type need not have all
        /// of them.
        /// </summary>
        private static readonly string[] PropertyNames = [Resources.Strings.blw(), Resources.Strings.bMA(), Resources.Strings.bMa(), Resources.Strings.bIl(), Resources.Strings.BQ(), Resources.Strings.bMB(), Resources.Strings.bMb(), Resources.Strings.bMC(), Resources.Strings.bMc(), Resources.Strings.bMD(), Resources.Strings.aOy(), Resources.Strings.BAa()];

        /// <summary>
        /// Shared by all calls: each runtime type is reflected once, and its array is reused, even
        /// when the array is empty.
        /// </summary>
        private static readonly Dictionary<Type, PropertyInfo[]> PropertyCache = [];

        public static string JoinStringProperties(object item)
        {
            if (item == null)
                return Resources.Strings.p();
            Type type = item.GetType();
            if (!PropertyCache.TryGetValue(type, out var props))
            {
                // Only public, non-indexed instance properties of exact type string qualify, and
                // names a type lacks drop out. A type matching two names yields a two-element
                // array in PropertyNames order.
                props = PropertyNames.Select(name => type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public))
                    .Where(p => p != null && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
                    .ToArray();
                PropertyCache[type] = props;
            }
            if (props.Length == 0)
                return item.ToString() ?? Resources.Strings.p();
            List<string> parts = [];
            foreach (PropertyInfo prop in props)
            {
                try
                {
                    // Null or empty values and getters that throw add nothing, so values "Wall",
                    // "" and "Level 1" join to two parts.
                    if (prop!.GetValue(item) is string text && !string.IsNullOrEmpty(text))
                        parts.Add(text);
                }
                catch
                {
                }
            }
            return string.Join(Resources.Strings.gI(), parts);
        }

        /// <summary>
        /// Returns a Grid holding a TextBox with a hint laid over it. itemText maps an item to its
        /// searchable text and defaults to JoinStringProperties. width sets the width; NaN leaves the
        /// width to layout.
        /// </summary>
        public static FrameworkElement CreateFilterBox(ItemsControl itemsControl, Func<object, string> itemText = null, double width = double.NaN)
        {
            itemText = itemText ?? new Func<object, string>(JoinStringProperties);
            TextBox textBox = new TextBox
            {
                Height = 28.0,
                VerticalContentAlignment = VerticalAlignment.Center,
                Padding = new Thickness(6.0, 0.0, 6.0, 0.0),
                FontSize = 12.0
            };
            TextBlock textBlock = new TextBlock
            {
                Text = Lang.T(Resources.Strings.blZ(), Resources.Strings.blz()),
                FontSize = 12.0,
                Opacity = 0.5,
                IsHitTestVisible = false,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10.0, 0.0, 0.0, 0.0)
            };
            // The hint's foreground follows a TextBox property named by the resource path, so it
            // changes whenever that property does.
            textBlock.SetBinding(TextBlock.ForegroundProperty, new Binding(Resources.Strings.bGK())
            {
                Source = textBox
            });
            Grid grid = new Grid();
            if (!double.IsNaN(width))
            {
                grid.Width = width;
            }
            // Both children share the single grid cell. The hint is added second so it draws on
            // top, and because it is not hit-test visible, clicks still reach the TextBox.
            grid.Children.Add(textBox);
            grid.Children.Add(textBlock);
            void ApplyFilter()
            {
                textBlock.Visibility = string.IsNullOrEmpty(textBox.Text) ? Visibility.Visible : Visibility.Collapsed;
                // ItemsSource is read on every call, so the filter goes onto the current source's
                // view; with no source or a view that cannot filter, nothing changes.
                IEnumerable itemsSource = itemsControl.ItemsSource;
                if (itemsSource == null)
                {
                    return;
                }
                ICollectionView defaultView;
                try
                {
                    defaultView = CollectionViewSource.GetDefaultView(itemsSource);
                }
                catch
                {
                    return;
                }
                if (defaultView == null || !defaultView.CanFilter)
                {
                    return;
                }
                // A DataGrid row still being edited is committed first, since a collection view
                // refuses a new Filter while an edit or add transaction is open.
                if (itemsControl is DataGrid dataGrid)
                {
                    try
                    {
                        dataGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                    }
                    catch
                    {
                    }
                }
                // Words are split on spaces with empty entries dropped: "  wall   ext " gives
                // ["wall", "ext"], and text of spaces only gives none.
                string[] terms = (textBox.Text ?? Resources.Strings.p()).Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (terms.Length == 0)
                    {
                        // Assigning Filter refreshes the view, so it is only reset when a filter
                        // is present.
                        if (defaultView.Filter != null)
                        {
                            defaultView.Filter = null;
                        }
                    }
                    else
                    {
                        // Every word must occur in the item's text, ignoring case: with ["wall",
                        // "ext"], "Exterior Wall" passes and "Wall" fails. The delegate keeps this
                        // call's terms, and itemText runs for each item on every refresh.
                        defaultView.Filter = delegate (object o)
                        {
                            string searchable = itemText(o) ?? Resources.Strings.p();
                            foreach (string term in terms)
                            {
                                if (searchable.IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                                {
                                    return false;
                                }
                            }
                            return true;
                        };
                    }
                }
                catch
                {
                }
            }
            textBox.TextChanged += delegate
            {
                ApplyFilter();
            };
            DependencyPropertyDescriptor dependencyPropertyDescriptor = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(ItemsControl));
            // A new ItemsSource brings its own default view, whose Filter this box has not set, so
            // the filter is reapplied when the box holds text.
            EventHandler itemsSourceChanged = delegate
            {
                if (textBox.Text.Length > 0)
                {
                    ApplyFilter();
                }
            };
            // The attached flag makes Attach run at most once until Unloaded clears it, so the
            // handler is never registered twice.
            bool attached = false;
            void Attach()
            {
                if (!attached && dependencyPropertyDescriptor != null)
                {
                    dependencyPropertyDescriptor.AddValueChanged(itemsControl, itemsSourceChanged);
                    attached = true;
                }
            }
            Attach();
            // On a reload after an unload, the handler is registered again and run once, because
            // ItemsSource may have been replaced while nothing was listening.
            grid.Loaded += delegate
            {
                if (!attached)
                {
                    Attach();
                    itemsSourceChanged(itemsControl, EventArgs.Empty);
                }
            };
            // Unloading removes the registration, so an unloaded box ignores ItemsSource changes
            // until it is loaded again.
            grid.Unloaded += delegate
            {
                if (attached)
                {
                    dependencyPropertyDescriptor.RemoveValueChanged(itemsControl, itemsSourceChanged);
                    attached = false;
                }
            };
            return grid;
        }

        /// <summary>
        /// Puts target into a two-row Grid with the filter box above it, in target's old slot in its parent
        /// Panel. When target is null or not in a Panel, the box is returned unplaced and the caller
        /// must add it.
        /// </summary>
        public static FrameworkElement WrapWithFilterBox(ItemsControl itemsControl, FrameworkElement target, Func<object, string> itemText = null)
        {
            FrameworkElement result = CreateFilterBox(itemsControl, itemText);
            if (target?.Parent is Panel panel)
            {
                // The index is taken before removal, so the wrapper goes back into target's exact
                // position and sibling order is kept.
                int index = panel.Children.IndexOf(target);
                Grid grid = new Grid
                {
                    Margin = target.Margin,
                    HorizontalAlignment = target.HorizontalAlignment,
                    VerticalAlignment = target.VerticalAlignment
                };
                // The attached layout values are copied so the wrapper takes target's place in a
                // parent Grid or DockPanel.
                Grid.SetRow(grid, Grid.GetRow(target));
                Grid.SetColumn(grid, Grid.GetColumn(target));
                Grid.SetRowSpan(grid, Grid.GetRowSpan(target));
                Grid.SetColumnSpan(grid, Grid.GetColumnSpan(target));
                DockPanel.SetDock(grid, DockPanel.GetDock(target));
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = GridLength.Auto
                });
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = new GridLength(1.0, GridUnitType.Star)
                });
                // target must leave the panel before it joins the new grid, since an element can have
                // only one logical parent.
                panel.Children.RemoveAt(index);
                // target's margin now lives on the wrapper, so it is cleared here to avoid applying it
                // twice.
                target.Margin = new Thickness(0.0);
                // Only the box gets a bottom gap of 6, separating it from target in the star row
                // below.
                result.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                Grid.SetRow(result, 0);
                Grid.SetRow(target, 1);
                grid.Children.Add(result);
                grid.Children.Add(target);
                panel.Children.Insert(index, grid);
            }
            return result;
        }

        /// <summary>
        /// Walks up the logical tree and returns the first Border whose parent is a Panel. Returns
        /// element when there is none.
        /// </summary>
        public static FrameworkElement FindEnclosingBorder(FrameworkElement element)
        {
            DependencyObject current = element;
            while (current != null)
            {
                DependencyObject parent = LogicalTreeHelper.GetParent(current);
                // The test applies to current itself, so element is returned when it is itself a
                // Border directly inside a Panel.
                if (current is Border result && parent is Panel)
                {
                    return result;
                }
                current = parent;
            }
            return element;
        }
    }
}
