/*
 * Class-wide WPF handlers, registered once, change how mouse clicks work in lists and grids hosted
 * by windows or user controls from this assembly. A row click toggles the row's bound check box,
 * or its selection when SelectionColumnInjector tracks the control. Shift extends the change over
 * the range from a per-control anchor item kept in SelectionColumnInjector.AnchorItems. A check
 * box click while several rows are selected copies the new value to every selected row, and a
 * click on empty space clears all ticks or selections. Static fields carry state from a preview
 * mouse-down to the later Click, and from a single click to the double-click that undoes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace CheckBoxSelection;

internal static class SelectionBehaviors
{
	/// <summary>
	/// Guards RegisterHandlers, because class handlers cannot be removed and would fire twice if
	/// added twice.
	/// </summary>
	private static bool isRegistered;

	/// <summary>
	/// Set on a check box press when its row is one of at least two selected rows. The next
	/// OnCheckBoxClick reads it and clears it, so it applies to one click only.
	/// </summary>
	private static List<object> pendingSelection;

	/// <summary>
	/// True only while RaiseCheckBoxClick raises a synthetic Click, so OnCheckBoxClick ignores that
	/// Click and does not copy values again.
	/// </summary>
	private static bool isRaisingClick;

	/// <summary>
	/// True while a preview mouse-down is forwarded to an inline check box, so the nested pass of
	/// the same handler returns early.
	/// </summary>
	private static bool isForwardingMouseDown;

	/// <summary>
	/// Held weakly so a row removed from the tree is not kept alive by the armed undo.
	/// </summary>
	private static WeakReference lastClickTarget;

	/// <summary>
	/// Undo for the last single click. A matching double-click runs it once and then clears it.
	/// </summary>
	private static Action pendingDoubleClickAction;

	/// <summary>
	/// Environment.TickCount when the undo was armed. A double-click counts only if it arrives less
	/// than 1500 ms later.
	/// </summary>
	private static int lastClickTick;

	/// <summary>
	/// Safe to call more than once. Each handler then filters to elements of this assembly, because
	/// class handlers fire for every instance in the process.
	/// </summary>
	public static void RegisterHandlers()
	{
		if (isRegistered)
		{
			return;
		}
		isRegistered = true;
		// handledEventsToo is true so presses and clicks are seen even after another handler
		// marked them handled.
		EventManager.RegisterClassHandler(typeof(CheckBox), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnCheckBoxPreviewMouseDown), handledEventsToo: true);
		EventManager.RegisterClassHandler(typeof(CheckBox), ButtonBase.ClickEvent, new RoutedEventHandler(OnCheckBoxClick), handledEventsToo: true);
		EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnListBoxLoaded), handledEventsToo: true);
		// A resize from zero size is treated like Loaded, which covers lists that get their first
		// real size only after loading.
		EventManager.RegisterClassHandler(typeof(ListBox), FrameworkElement.SizeChangedEvent, new SizeChangedEventHandler(delegate(object sender, SizeChangedEventArgs e)
		{
			if (e.PreviousSize.Width == 0.0 && e.PreviousSize.Height == 0.0)
			{
				OnListBoxLoaded(sender, e);
			}
		}), handledEventsToo: true);
		// handledEventsToo is false here, so rows whose press was already handled are left alone.
		EventManager.RegisterClassHandler(typeof(ListBoxItem), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemPreviewMouseDown), handledEventsToo: false);
		EventManager.RegisterClassHandler(typeof(DataGridRow), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemPreviewMouseDown), handledEventsToo: false);
		// The ListBox and DataGrid handlers see presses on the control itself, and
		// OnItemsControlPreviewMouseDown keeps only those outside any row.
		EventManager.RegisterClassHandler(typeof(ListBox), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemsControlPreviewMouseDown), handledEventsToo: false);
		EventManager.RegisterClassHandler(typeof(DataGrid), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnItemsControlPreviewMouseDown), handledEventsToo: false);
		SelectionColumnInjector.Initialize();
		HorizontalOffsetKeeper.Initialize();
	}

	internal static bool IsOwnedByThisAssembly(DependencyObject element)
	{
		return IsInOwnedControl(element);
	}

	/// <summary>
	/// Walks up to the nearest Window. The first UserControl whose type is in this assembly
	/// decides: true unless its full name is excluded. UserControls from other assemblies are
	/// passed over. Without such a control, the hosting window decides: a plain Window gives false,
	/// and a subclass from this assembly gives true unless excluded.
	/// </summary>
	private static bool IsInOwnedControl(DependencyObject element)
	{
		DependencyObject current = element;
		while (current != null)
		{
			if (current is UserControl userControl)
			{
				Type type = userControl.GetType();
				if (type.Assembly == typeof(SelectionBehaviors).Assembly)
				{
					return !ExcludedTypeNames.Contains(type.FullName ?? Resources.Strings.p());
				}
			}
			if (current is Window)
			{
				break;
			}
			// Uses the logical parent when there is no visual parent.
			current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current);
		}
		Window window = Window.GetWindow(element);
		if (window == null)
		{
			return false;
		}
		Type windowType = window.GetType();
		if (windowType == typeof(Window))
		{
			return false;
		}
		if (windowType.Assembly == typeof(SelectionBehaviors).Assembly)
		{
			return !ExcludedTypeNames.Contains(windowType.FullName ?? Resources.Strings.p());
		}
		return false;
	}

	/// <summary>
	/// Looser than IsInOwnedControl. It ignores user controls and the exclusion list, and it
	/// accepts a plain Window when that window's owner comes from this assembly.
	/// </summary>
	private static bool IsInOwnedWindow(DependencyObject element)
	{
		Window window = Window.GetWindow(element);
		if (window == null)
		{
			return false;
		}
		Type type = window.GetType();
		if (type == typeof(Window))
		{
			Window owner = window.Owner;
			return owner != null && owner.GetType().Assembly == typeof(SelectionBehaviors).Assembly;
		}
		return type.Assembly == typeof(SelectionBehaviors).Assembly;
	}

	/// <summary>
	/// Only single-mode ListBoxes in owned controls are considered. The check is deferred to Loaded
	/// priority so item containers may exist by then.
	/// </summary>
	private static void OnListBoxLoaded(object sender, RoutedEventArgs e)
	{
		ListBox listBox = sender as ListBox;
		if (listBox == null || listBox.SelectionMode != SelectionMode.Single || !IsInOwnedControl(listBox))
		{
			return;
		}
		listBox.Dispatcher.BeginInvoke(new Action(delegate
		{
			if (TryEnableMultiSelect(listBox))
			{
				return;
			}
			// When nothing could be checked yet, waits for the generator. Each time it reports
			// ContainersGenerated, one retry is queued. The retry unsubscribes and tries once, but
			// only after items exist, so an empty list keeps waiting.
			EventHandler statusHandler = null;
			Action retryAction = null;
			statusHandler = delegate
			{
				if (listBox.ItemContainerGenerator.Status != GeneratorStatus.ContainersGenerated)
				{
					return;
				}
				if (retryAction == null)
				{
					retryAction = delegate
					{
						if (listBox.Items.Count == 0)
						{
							return;
						}
						listBox.ItemContainerGenerator.StatusChanged -= statusHandler;
						TryEnableMultiSelect(listBox);
					};
				}
				listBox.Dispatcher.BeginInvoke(retryAction, DispatcherPriority.Loaded);
			};
			listBox.ItemContainerGenerator.StatusChanged += statusHandler;
		}), DispatcherPriority.Loaded);
	}

	/// <summary>
	/// True means no retry is needed: the mode was already not single, it was switched, some items
	/// were sampled, or an exception occurred. False only when the list has no items, since
	/// Math.Min(0, 5) is 0. Only the first five containers are checked, and ones not yet generated
	/// are skipped.
	/// </summary>
	private static bool TryEnableMultiSelect(ListBox listBox)
	{
		try
		{
			if (listBox.SelectionMode != SelectionMode.Single)
			{
				return true;
			}
			int sampleCount = Math.Min(listBox.Items.Count, 5);
			for (int i = 0; i < sampleCount; i++)
			{
				if (listBox.ItemContainerGenerator.ContainerFromIndex(i) is DependencyObject container && FindBoundCheckBox(container) != null)
				{
					listBox.SelectionMode = SelectionMode.Extended;
					return true;
				}
			}
			return sampleCount > 0;
		}
		catch
		{
			return true;
		}
	}

	/// <summary>
	/// Depth-first search of the visual tree. It returns the first CheckBox whose IsChecked has a
	/// binding expression and passes through unbound check boxes. Null when none is found.
	/// </summary>
	private static CheckBox FindBoundCheckBox(DependencyObject parent)
	{
		int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
		for (int i = 0; i < childrenCount; i++)
		{
			DependencyObject child = VisualTreeHelper.GetChild(parent, i);
			if (child is CheckBox result && BindingOperations.GetBindingExpression(result, ToggleButton.IsCheckedProperty) != null)
			{
				return result;
			}
			CheckBox nested = FindBoundCheckBox(child);
			if (nested != null)
			{
				return nested;
			}
		}
		return null;
	}

	/// <summary>
	/// Cleared first so a value from an earlier press cannot reach a later Click. With Ctrl held
	/// nothing is captured, so the Click changes only its own row.
	/// </summary>
	private static void OnCheckBoxPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		pendingSelection = null;
		try
		{
			CheckBox checkBox = sender as CheckBox;
			if (checkBox == null || !IsInOwnedControl(checkBox) || !TryGetOwningItem(checkBox, out var itemsControl, out var item) || (Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.None)
			{
				return;
			}
			// The snapshot is taken during the preview pass, before the row's own mouse handling
			// can change the selection.
			List<object> selectedItems = GetSelectedItems(itemsControl);
			if (selectedItems != null && selectedItems.Count >= 2 && selectedItems.Contains(item))
			{
				pendingSelection = selectedItems;
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Raises Click so listeners run after values were set through reflection. With no target, the
	/// first bound check box among the first 50 containers is used. The flag is reset in finally
	/// even if raising throws.
	/// </summary>
	private static void RaiseCheckBoxClick(ItemsControl itemsControl, CheckBox target)
	{
		try
		{
			CheckBox checkBox = target;
			if (checkBox == null)
			{
				int index = 0;
				while (index < Math.Min(itemsControl.Items.Count, 50) && checkBox == null)
				{
					checkBox = ((itemsControl.ItemContainerGenerator.ContainerFromIndex(index) is DependencyObject container) ? FindBoundCheckBox(container) : null);
					index++;
				}
			}
			if (checkBox != null)
			{
				isRaisingClick = true;
				checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, checkBox));
			}
		}
		catch
		{
		}
		finally
		{
			isRaisingClick = false;
		}
	}

	private static void OnCheckBoxClick(object sender, RoutedEventArgs e)
	{
		if (isRaisingClick)
		{
			return;
		}
		// Read and cleared before any checks, so the pending selection is used at most once.
		List<object> pendingItems = pendingSelection;
		pendingSelection = null;
		try
		{
			CheckBox checkBox = sender as CheckBox;
			if (checkBox == null || !IsInOwnedControl(checkBox) || !TryGetOwningItem(checkBox, out var itemsControl, out var item))
			{
				return;
			}
			BindingExpression bindingExpression = BindingOperations.GetBindingExpression(checkBox, ToggleButton.IsCheckedProperty);
			string path = bindingExpression?.ParentBinding?.Path?.Path;
			// Paths that are empty or contain either excluded substring are not set through
			// reflection.
			if (string.IsNullOrEmpty(path) || path.Contains(Resources.Strings.aiV()) || path.Contains(Resources.Strings.r()))
			{
				return;
			}
			// Values are copied only when the check box is bound directly to its own row item.
			if (bindingExpression.DataItem != item)
			{
				return;
			}
			bool isChecked = checkBox.IsChecked == true;
			List<object> targets = null;
			// Shift with a known anchor copies the value over the inclusive range. For example,
			// anchor index 7 and clicked index 3 give GetRange(3, 5), which is items 3 to 7.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None && SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out var anchorItems) && anchorItems[0] != null)
			{
				List<object> allItems = itemsControl.Items.Cast<object>().ToList();
				int anchorIndex = allItems.IndexOf(anchorItems[0]);
				int clickedIndex = allItems.IndexOf(item);
				if (anchorIndex >= 0 && clickedIndex >= 0)
				{
					targets = allItems.GetRange(Math.Min(anchorIndex, clickedIndex), Math.Abs(anchorIndex - clickedIndex) + 1);
				}
			}
			else if (pendingItems != null)
			{
				targets = pendingItems;
			}
			if (targets != null)
			{
				foreach (object other in targets)
				{
					// The clicked item is skipped because its own binding already updated it.
					if (other != item)
					{
						SetBoolProperty(other, path, isChecked);
					}
				}
			}
			// Without Shift the anchor moves to the clicked item. With Shift the existing anchor
			// is kept, so repeated Shift-clicks extend from the same item.
			if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.None)
			{
				SelectionColumnInjector.AnchorItems.Remove(itemsControl);
				SelectionColumnInjector.AnchorItems.Add(itemsControl, new object[1] { item });
			}
			else if (!SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out anchorItems))
			{
				SelectionColumnInjector.AnchorItems.Add(itemsControl, new object[1] { item });
			}
		}
		catch
		{
		}
	}

	private static void OnItemPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		try
		{
			// On the second click of a double-click, the undo armed by the first click runs, but
			// only on the same row and within 1500 ms.
			if (e.ClickCount == 2)
			{
				FrameworkElement frameworkElement = sender as FrameworkElement;
				if (pendingDoubleClickAction != null && lastClickTarget != null && lastClickTarget.Target == frameworkElement && Environment.TickCount - lastClickTick < 1500)
				{
					Action undo = pendingDoubleClickAction;
					pendingDoubleClickAction = null;
					lastClickTarget = null;
					undo();
				}
			}
			else
			{
				if (e.ClickCount != 1)
				{
					return;
				}
				// Any new single click first drops the armed undo, so it never survives past the
				// next click.
				pendingDoubleClickAction = null;
				lastClickTarget = null;
				FrameworkElement frameworkElement = sender as FrameworkElement;
				if (frameworkElement == null || !IsInOwnedWindow(frameworkElement))
				{
					return;
				}
				// Presses inside buttons, text boxes, combo boxes, thumbs or scroll bars are left
				// to those controls. CheckBox is a ButtonBase, so a direct hit on the box returns
				// here too.
				for (DependencyObject current = e.OriginalSource as DependencyObject; current != null && current != frameworkElement; current = GetParent(current))
				{
					if (current is ButtonBase || current is TextBoxBase || current is ComboBox || current is Thumb || current is System.Windows.Controls.Primitives.ScrollBar)
					{
						return;
					}
				}
				ItemsControl itemsControl = ItemsControl.ItemsControlFromItemContainer(frameworkElement);
				if (itemsControl == null)
				{
					return;
				}
				object item = itemsControl.ItemContainerGenerator.ItemFromContainer(frameworkElement);
				if (item == null || item == DependencyProperty.UnsetValue)
				{
					return;
				}
				bool useModifier = (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.None;
				// Inline means the window is owned but no owned user control encloses the row.
				// Inline rows never use Shift ranges or move the anchor.
				bool isInline = !IsInOwnedControl(frameworkElement);
				object[] anchorItems;
				List<object> targets = new List<object> { item };
				if (!isInline && useModifier && SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out anchorItems) && anchorItems[0] != null)
				{
					List<object> allItems = itemsControl.Items.Cast<object>().ToList();
					int anchorIndex = allItems.IndexOf(anchorItems[0]);
					int clickedIndex = allItems.IndexOf(item);
					if (anchorIndex >= 0 && clickedIndex >= 0)
					{
						targets = allItems.GetRange(Math.Min(anchorIndex, clickedIndex), Math.Abs(anchorIndex - clickedIndex) + 1);
					}
				}
				System.Action updateAnchor = delegate
				{
					if (!useModifier)
					{
						SelectionColumnInjector.AnchorItems.Remove(itemsControl);
						SelectionColumnInjector.AnchorItems.Add(itemsControl, new object[1] { item });
					}
					else if (!SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out anchorItems))
					{
						SelectionColumnInjector.AnchorItems.Add(itemsControl, new object[1] { item });
					}
				};
				// For tracked controls the row click changes selection instead of a tick. The
				// targets are selected unless all of them already are. With a Shift range, they
				// follow the anchor's selected state. The event is marked handled so the default
				// selection logic does not also run.
				if (SelectionColumnInjector.IsTracked(itemsControl))
				{
					List<object> selected = GetSelectedItems(itemsControl) ?? new List<object>();
					bool allSelected = targets.All(selected.Contains);
					bool select = !allSelected;
					if (useModifier && targets.Count > 1 && SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out anchorItems) && anchorItems[0] != null)
					{
						select = selected.Contains(anchorItems[0]);
					}
					foreach (object target in targets)
					{
						SelectionColumnInjector.SetItemSelected(itemsControl, target, select);
					}
					updateAnchor();
					List<object> selectionCapture = targets.ToList();
					// The double-click undo restores the opposite of what was applied.
					bool selectCapture = !select;
					ArmDoubleClick(frameworkElement, delegate
					{
						foreach (object target in selectionCapture)
						{
							SelectionColumnInjector.SetItemSelected(itemsControl, target, selectCapture);
						}
					});
					frameworkElement?.Focus();
					e.Handled = true;
					return;
				}
				// Untracked rows act through their bound check box. Rows without one, with the
				// injector's tagged box, or with a disabled box only reset the anchor when Shift
				// is up, and keep their default handling.
				CheckBox checkBox = FindBoundCheckBox(frameworkElement);
				BindingExpression bindingExpression = (checkBox != null) ? BindingOperations.GetBindingExpression(checkBox, ToggleButton.IsCheckedProperty) : null;
				string boundPath = bindingExpression?.ParentBinding?.Path?.Path;
				if (checkBox == null || checkBox.Tag == SelectionColumnInjector.TagMarker || !checkBox.IsEnabled)
				{
					if (!useModifier)
					{
						SelectionColumnInjector.AnchorItems.Remove(itemsControl);
						SelectionColumnInjector.AnchorItems.Add(itemsControl, new object[1] { item });
					}
					return;
				}
				// toggleOnly means the binding path cannot be set on the row item through
				// reflection, so only the check box itself can be toggled.
				bool toggleOnly = string.IsNullOrEmpty(boundPath) || boundPath.Contains(Resources.Strings.aiV()) || boundPath.Contains(Resources.Strings.r()) || bindingExpression.DataItem != item;
				// An inline Shift-press is first forwarded to the check box. If something there
				// handles it, this press is handled too.
				if (isInline && useModifier && !isForwardingMouseDown)
				{
					bool handled = false;
					try
					{
						isForwardingMouseDown = true;
						MouseButtonEventArgs forwarded = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
						{
							RoutedEvent = UIElement.PreviewMouseLeftButtonDownEvent,
							Source = checkBox
						};
						checkBox.RaiseEvent(forwarded);
						handled = forwarded.Handled;
					}
					catch
					{
					}
					finally
					{
						isForwardingMouseDown = false;
					}
					if (handled)
					{
						e.Handled = true;
						return;
					}
				}
				if (isForwardingMouseDown)
				{
					return;
				}
				// Single-row cases toggle through the check box itself, so its binding and Click
				// listeners update as if the box had been clicked.
				if (isInline || toggleOnly || targets.Count == 1)
				{
					ToggleCheckBox(checkBox);
					if (!isInline)
					{
						updateAnchor();
					}
					ArmDoubleClick(frameworkElement, delegate
					{
						ToggleCheckBox(checkBox);
					});
					return;
				}
				// A range is set to the opposite of "all true", unless Shift is held with a
				// different anchor item, whose current value is then copied. For example, if the
				// anchor is ticked, every row in the range becomes ticked.
				bool allTrue = targets.All((object target) => GetBoolProperty(target, boundPath));
				bool value = !allTrue;
				if (useModifier && SelectionColumnInjector.AnchorItems.TryGetValue(itemsControl, out anchorItems) && anchorItems[0] != null && anchorItems[0] != item)
				{
					value = GetBoolProperty(anchorItems[0], boundPath);
				}
				foreach (object target in targets)
				{
					SetBoolProperty(target, boundPath, value);
				}
				updateAnchor();
				// The synthetic Click is ignored by OnCheckBoxClick because isRaisingClick is set,
				// so values are not copied twice.
				RaiseCheckBoxClick(itemsControl, checkBox);
				List<object> targetsCapture = targets.ToList();
				// The double-click undo restores the opposite of what was applied.
				bool valueCapture = !value;
				ArmDoubleClick(frameworkElement, delegate
				{
					foreach (object target in targetsCapture)
					{
						SetBoolProperty(target, boundPath, valueCapture);
					}
				});
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Remembers the row and time, so only a double-click on this same row within 1500 ms runs the
	/// action.
	/// </summary>
	private static void ArmDoubleClick(FrameworkElement element, Action action)
	{
		lastClickTarget = new WeakReference(element);
		pendingDoubleClickAction = action;
		lastClickTick = Environment.TickCount;
	}

	private static void ToggleCheckBox(CheckBox checkBox)
	{
		// SetCurrentValue keeps the binding on IsChecked. A null state counts as unchecked, so it
		// becomes true.
		checkBox.SetCurrentValue(ToggleButton.IsCheckedProperty, !checkBox.IsChecked.GetValueOrDefault());
		// Cleared so the raised Click cannot copy the value to a selection captured by an earlier
		// press.
		pendingSelection = null;
		checkBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, checkBox));
	}

	/// <summary>
	/// Handles presses on empty space in a list or grid, outside any row, group, header, scroll
	/// part or editor.
	/// </summary>
	private static void OnItemsControlPreviewMouseDown(object sender, MouseButtonEventArgs e)
	{
		try
		{
			ItemsControl itemsControl = sender as ItemsControl;
			if (itemsControl == null || !IsInOwnedWindow(itemsControl))
			{
				return;
			}
			for (DependencyObject current = e.OriginalSource as DependencyObject; current != null && current != itemsControl; current = GetParent(current))
			{
				if (current is ListBoxItem || current is DataGridRow || current is GroupItem || current is System.Windows.Controls.Primitives.ScrollBar || current is Thumb || current is DataGridColumnHeader || current is ButtonBase || current is TextBoxBase || current is ComboBox)
				{
					return;
				}
			}
			// The walk above does not run when the source is not a DependencyObject, so such a
			// source is rejected here.
			if (!(e.OriginalSource is DependencyObject))
			{
				return;
			}
			if (SelectionColumnInjector.IsTracked(itemsControl))
			{
				if (itemsControl is ListBox listBox)
				{
					listBox.UnselectAll();
				}
				else if (itemsControl is DataGrid dataGrid)
				{
					dataGrid.UnselectAll();
				}
				return;
			}
			// The tick property is the first usable bound path found among the first 20
			// containers. Every item with that property true is set to false, the anchor is
			// dropped, and one synthetic Click is raised only if anything changed.
			string tickPath = null;
			for (int i = 0; i < Math.Min(itemsControl.Items.Count, 20) && tickPath == null; i++)
			{
				DependencyObject container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i);
				CheckBox checkBox = ((container != null) ? FindBoundCheckBox(container) : null);
				string path = ((checkBox != null && BindingOperations.GetBindingExpression(checkBox, ToggleButton.IsCheckedProperty) is BindingExpression bindingExpression) ? bindingExpression.ParentBinding?.Path?.Path : null);
				if (!string.IsNullOrEmpty(path) && !path.Contains(Resources.Strings.aiV()) && !path.Contains(Resources.Strings.r()))
				{
					tickPath = path;
				}
			}
			if (tickPath == null)
			{
				return;
			}
			bool changed = false;
			foreach (object x in itemsControl.Items.Cast<object>().ToList())
			{
				if (GetBoolProperty(x, tickPath))
				{
					SetBoolProperty(x, tickPath, value: false);
					changed = true;
				}
			}
			SelectionColumnInjector.AnchorItems.Remove(itemsControl);
			if (changed)
			{
				RaiseCheckBoxClick(itemsControl, null);
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// False when the target is null, the public instance property is missing, its value is not a
	/// bool, or it is a null bool?.
	/// </summary>
	private static bool GetBoolProperty(object target, string propertyName)
	{
		PropertyInfo property = target?.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
		return (property?.GetValue(target, null) is bool value) && value;
	}

	/// <summary>
	/// Writes only to writable public properties of type bool or bool?. Any other property is left
	/// unchanged without an error.
	/// </summary>
	private static void SetBoolProperty(object target, string propertyName, bool value)
	{
		if (target == null)
		{
			return;
		}
		PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
		if (property != null && property.CanWrite)
		{
			if (property.PropertyType == typeof(bool))
			{
				property.SetValue(target, value, null);
			}
			else if (property.PropertyType == typeof(bool?))
			{
				property.SetValue(target, value, null);
			}
		}
	}

	/// <summary>
	/// Walks up to the first element that is an item container. Containers of a
	/// DataGridCellsPresenter are skipped, so a cell resolves to its DataGridRow and the DataGrid.
	/// The walk stops at the first match and gives false when that container has no item.
	/// </summary>
	private static bool TryGetOwningItem(DependencyObject element, out ItemsControl owner, out object item)
	{
		owner = null;
		item = null;
		for (DependencyObject current = element; current != null; current = GetParent(current))
		{
			ItemsControl itemsControl = ItemsControl.ItemsControlFromItemContainer(current);
			if (itemsControl is DataGridCellsPresenter || itemsControl == null)
			{
				continue;
			}
			owner = itemsControl;
			item = itemsControl.ItemContainerGenerator.ItemFromContainer(current);
			if (item != null)
			{
				return item != DependencyProperty.UnsetValue;
			}
			return false;
		}
		return false;
	}

	/// <summary>
	/// Visual and Visual3D use the visual parent. Other elements, such as text content elements,
	/// fall back to the logical parent.
	/// </summary>
	private static DependencyObject GetParent(DependencyObject element)
	{
		if (element is Visual || element is Visual3D)
		{
			DependencyObject parent = VisualTreeHelper.GetParent(element);
			if (parent != null)
			{
				return parent;
			}
		}
		return LogicalTreeHelper.GetParent(element);
	}

	/// <summary>
	/// Returns a snapshot list. Null for a single-mode ListBox or a control without
	/// multi-selection, so no propagation happens there.
	/// </summary>
	private static List<object> GetSelectedItems(ItemsControl itemsControl)
	{
		if (itemsControl is MultiSelector multiSelector)
		{
			return multiSelector.SelectedItems.Cast<object>().ToList();
		}
		if (itemsControl is ListBox listBox && listBox.SelectionMode != SelectionMode.Single)
		{
			return listBox.SelectedItems.Cast<object>().ToList();
		}
		return null;
	}

	/// <summary>
	/// Full type names of windows and user controls that are treated as not owned, matched with
	/// ordinal comparison.
	/// </summary>
	private static readonly HashSet<string> ExcludedTypeNames = new HashSet<string>(StringComparer.Ordinal)
	{
		Resources.Strings.bML(),
		Resources.Strings.bMl(),
		Resources.Strings.bMM(),
		Resources.Strings.bMm(),
		Resources.Strings.bMN(),
		Resources.Strings.bMn(),
		Resources.Strings.bMO(),
		Resources.Strings.bMo(),
		Resources.Strings.bMP(),
		Resources.Strings.bMp(),
		Resources.Strings.bMQ()
	};

	private static readonly ConditionalWeakTable<ItemsControl, object[]> itemStates = new ConditionalWeakTable<ItemsControl, object[]>();
}
