/*
 * Part of the background settings panel that manages a list of filter entries over the current
 * scene. It shows a modal checklist for picking items, adds or updates entries, and then either
 * refreshes the rows directly or posts a loader to SceneManager. Visibility is applied by hiding
 * the element indices that suppressed entries claim and unhiding those hidden on the previous
 * pass. Color overrides are kept twice: by a string element key, which can be remapped to indices
 * after the scene changes, and by current index. Entries persist as tab-separated lines in a file
 * beside the cache file, guarded by the isDirty flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace App.Geometry;

internal sealed partial class BackgroundSettingsPanel
{
	/// <summary>
	/// Same directory as cacheFilePath, with one substring of the file name replaced; null whenever
	/// no cache path is set, which disables both saving and loading.
	/// </summary>
	private string FiltersFile
	{
		get
		{
			if (cacheFilePath != null)
			{
				return Path.Combine(Path.GetDirectoryName(cacheFilePath), Path.GetFileName(cacheFilePath).Replace(Strings.Clk(), Strings.CpO()));
			}
			return null;
		}
	}

	/// <summary>
	/// A null list and an empty list each set their own status and open no window; otherwise it
	/// builds and blocks on a modal checklist whose handlers share state through the filter object.
	/// </summary>
	private void ApplyFilterChanges(List<ItemRecord> items)
	{
		CheckListFilter filter = new CheckListFilter();
		filter.Dialog = this;
		if (items == null)
		{
			SetStatus(Lang.T(Strings.CMg(), Strings.CMH()));
			return;
		}
		if (items.Count == 0)
		{
			SetStatus(Lang.T(Strings.CpF(), Strings.Cpf()));
			return;
		}
		SetStatus(Strings.p());
		Window window = new Window
		{
			Title = Lang.T(Strings.CpG(), Strings.Cpg()),
			Width = 460.0,
			Height = 560.0,
			MinWidth = 360.0,
			MinHeight = 360.0,
			Owner = ownerWindow,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			FontFamily = new FontFamily(Strings.BJ()),
			FontSize = 13.0,
			Background = ToBrush(backgroundColor)
		};
		filter.OwnerWindow = window;
		// Four rows: heading, search box, the star-sized scrolling list, and the button bar.
		Grid grid = new Grid
		{
			Margin = new Thickness(16.0)
		};
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = new GridLength(1.0, GridUnitType.Star)
		});
		grid.RowDefinitions.Add(new RowDefinition
		{
			Height = GridLength.Auto
		});
		StackPanel stackPanel = new StackPanel
		{
			Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
		};
		stackPanel.Children.Add(CreateHeading(Lang.T(Strings.CpH(), Strings.Cph())));
		grid.Children.Add(stackPanel);
		filter.SearchBox = CreateTextBox(Strings.p(), double.NaN);
		filter.SearchBox.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
		filter.SearchBox.ToolTip = Lang.T(Strings.SW(), Strings.Sw());
		Grid.SetRow(filter.SearchBox, 1);
		grid.Children.Add(filter.SearchBox);
		// Item ids matching this set, built from the current entries through
		// DelegateCache.Instance.RowId, get an extra accent-colored marker after their name.
		HashSet<long> sharedNow = new HashSet<long>(entries.Select(DelegateCache.Instance.RowId));
		filter.CheckedPairs = new List<KeyValuePair<CheckBox, ItemRecord>>();
		StackPanel listPanel = new StackPanel();
		// Single-element array starting at -1, reachable by every row handler through its Context.
		filter.Indices = new int[1] { -1 };
		foreach (ItemRecord item in items)
		{
			RangeCheckHandler handler = new RangeCheckHandler();
			handler.Context = filter;
			TextBlock textBlock = new TextBlock
			{
				Text = item.Name,
				Foreground = ToBrush(textColor),
				FontSize = 13.0,
				TextTrimming = TextTrimming.CharacterEllipsis
			};
			if (sharedNow.Contains(item.Id))
			{
				Run sharedRun = new Run(Lang.T(Strings.CpI(), Strings.Cpi()));
				sharedRun.Foreground = ToBrush(accentColor);
				sharedRun.FontSize = 11.0;
				textBlock.Inlines.Add(sharedRun);
			}
			if (!string.IsNullOrEmpty(item.Description))
			{
				Run descriptionRun = new Run(Strings.aPn() + item.Description);
				descriptionRun.Foreground = ToBrush(detailForeground);
				descriptionRun.FontSize = 11.0;
				textBlock.Inlines.Add(descriptionRun);
			}
			handler.CheckBox = new CheckBox
			{
				Content = textBlock,
				IsChecked = false,
				Margin = new Thickness(6.0, 4.0, 6.0, 4.0),
				VerticalContentAlignment = VerticalAlignment.Center
			};
			// Taken before the Add below, so it equals the row's position in CheckedPairs and in
			// listPanel.
			handler.RowIndex = handler.Context.CheckedPairs.Count;
			// Preview (tunneling) event, so the handler sees the click before the CheckBox handles
			// it.
			handler.CheckBox.PreviewMouseLeftButtonDown += handler.OnRowClick;
			handler.Context.CheckedPairs.Add(new KeyValuePair<CheckBox, ItemRecord>(handler.CheckBox, item));
			listPanel.Children.Add(handler.CheckBox);
		}
		Border border = new Border
		{
			Background = ToBrush(cardBackground),
			CornerRadius = new CornerRadius(6.0),
			Padding = new Thickness(4.0)
		};
		border.Child = new ScrollViewer
		{
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			Padding = scrollPadding,
			Content = listPanel
		};
		border.MouseLeftButtonDown += filter.OnPreviewClick;
		Grid.SetRow(border, 2);
		grid.Children.Add(border);
		filter.SearchBox.TextChanged += filter.OnSearchChanged;
		DockPanel dockPanel = new DockPanel
		{
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0),
			LastChildFill = false
		};
		// Select-all and clear dock left; confirm and cancel dock right, and because confirm is
		// added first it sits at the far right with no margin.
		Border selectAllButton = CreateButton(Lang.T(Strings.BM(), Strings.Bm()), filter.CheckVisible, false, null);
		Border clearButton = CreateButton(Lang.T(Strings.CpJ(), Strings.COd()), filter.UncheckAll, false, null);
		DockPanel.SetDock(selectAllButton, Dock.Left);
		DockPanel.SetDock(clearButton, Dock.Left);
		dockPanel.Children.Add(selectAllButton);
		dockPanel.Children.Add(clearButton);
		Border cancelButton = CreateButton(Lang.T(Strings.BR(), Strings.Br()), filter.CloseWindow, false, null);
		Border confirmButton = CreateButton(Lang.T(Strings.Blk(), Strings.BlL()), filter.Confirm, true, null);
		confirmButton.Margin = new Thickness(0.0);
		DockPanel.SetDock(confirmButton, Dock.Right);
		DockPanel.SetDock(cancelButton, Dock.Right);
		dockPanel.Children.Add(confirmButton);
		dockPanel.Children.Add(cancelButton);
		Grid.SetRow(dockPanel, 3);
		grid.Children.Add(dockPanel);
		filter.OwnerWindow.Content = grid;
		filter.OwnerWindow.PreviewKeyDown += filter.OnKeyDown;
		// Blocks until the window closes.
		filter.OwnerWindow.ShowDialog();
	}

	/// <summary>
	/// New items always become entries; existing ones are overwritten only when replace is true.
	/// Only ids that were added or changed go to the id overload of ApplyFilterChanges, so
	/// duplicates with replace false add nothing.
	/// </summary>
	private void AddOrUpdateEntries(List<ItemRecord> items, bool replace)
	{
		List<long> changedIds = new List<long>();
		foreach (ItemRecord item in items)
		{
			EntryState existing = FindEntry(item);
			if (existing == null)
			{
				entries.Add(new EntryState
				{
					ElementId = item.Id,
					Name = item.Name
				});
				changedIds.Add(item.Id);
			}
			else if (replace)
			{
				existing.ElementId = item.Id;
				existing.Name = item.Name;
				changedIds.Add(item.Id);
			}
		}
		ApplyFilterChanges(changedIds);
	}

	/// <summary>
	/// Returns the zero-based index of the clicked button, or -1 if the window closes without one;
	/// with buttons "Yes", "No", clicking "No" returns 1.
	/// </summary>
	private int ShowButtonDialog(Window owner, string title, string message, params string[] buttons)
	{
		EnterKeyCloser dialog = new EnterKeyCloser
		{
			Result = -1
		};
		Window w = new Window
		{
			Title = title + Strings.Cpj(),
			SizeToContent = SizeToContent.WidthAndHeight,
			MinWidth = 340.0,
			MaxWidth = 520.0,
			ResizeMode = ResizeMode.NoResize,
			Owner = owner,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.CenterOwner,
			FontFamily = new FontFamily(Strings.BJ()),
			FontSize = 13.0,
			Background = ToBrush(backgroundColor)
		};
		dialog.Dialog = w;
		StackPanel stackPanel = new StackPanel
		{
			Margin = new Thickness(18.0, 16.0, 18.0, 14.0)
		};
		stackPanel.Children.Add(new TextBlock
		{
			Text = message,
			Foreground = ToBrush(textColor),
			FontSize = 13.0,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 0.0, 0.0, 16.0)
		});
		StackPanel buttonRow = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right
		};
		for (int i = 0; i < buttons.Length; i++)
		{
			CloseWindowAction action = new CloseWindowAction();
			action.Closer = dialog;
			action.Result = i;
			// The first button is created with the true flag, as the confirm button in the picker
			// is; the last one drops its margin so the row ends flush.
			Border border = CreateButton(buttons[i], action.Execute, i == 0, null);
			if (i == buttons.Length - 1)
			{
				border.Margin = new Thickness(0.0);
			}
			buttonRow.Children.Add(border);
		}
		stackPanel.Children.Add(buttonRow);
		dialog.Dialog.Content = stackPanel;
		dialog.Dialog.PreviewKeyDown += dialog.OnKeyDown;
		dialog.Dialog.ShowDialog();
		return dialog.Result;
	}

	/// <summary>
	/// Visibility is reapplied in every case; refresh false only skips rebuilding and repainting
	/// the rows, so a caller can batch several removals.
	/// </summary>
	private void RemoveFilters(List<EntryState> removed, bool refresh = true)
	{
		foreach (EntryState entry in removed)
		{
			entries.Remove(entry);
		}
		ApplyFilterVisibility();
		if (!refresh)
		{
			return;
		}
		RebuildSlotRows();
		SyncCheckStates();
		RefreshRows();
		ApplyColorBuffer();
	}

	/// <summary>
	/// The key joins the source's path, its title when the path is null, or a fixed string for
	/// hidden sources, with the part's FirstKey, so the same element can be found again by key
	/// after its index changes.
	/// </summary>
	private static string GetElementKey(MeshModel scene, int index)
	{
		PartBounds bounds = scene.Bounds[index];
		PartInfo source = scene.Sources[bounds.PartIndex];
		string sourceKey;
		if (source.IsHidden)
		{
			sourceKey = Strings.abX();
		}
		else
		{
			sourceKey = (source.Path ?? source.Title);
		}
		return sourceKey + Strings.cE() + bounds.FirstKey;
	}

	/// <summary>
	/// Rebuilds the index map from the key map for the current scene; keys with no matching element
	/// stay in colorOverridesByKey but get no index.
	/// </summary>
	private void ReloadColorOverrides()
	{
		colorOverridesByIndex.Clear();
		MeshModel scene = sceneHost.Scene;
		if (scene != null && colorOverridesByKey.Count != 0)
		{
			for (int i = 0; i < scene.Bounds.Count; i++)
			{
				if (colorOverridesByKey.TryGetValue(GetElementKey(scene, i), out var value))
				{
					colorOverridesByIndex[i] = value;
				}
			}
		}
	}

	/// <summary>
	/// A null color removes the override; both maps are updated together so they stay consistent,
	/// then the buffer is reapplied once for the whole batch.
	/// </summary>
	private void ApplyColor(IEnumerable<int> indices, Color? color)
	{
		MeshModel scene = sceneHost.Scene;
		if (scene == null)
		{
			return;
		}
		foreach (int index in indices)
		{
			string key = GetElementKey(scene, index);
			if (color.HasValue)
			{
				colorOverridesByKey[key] = color.Value;
				colorOverridesByIndex[index] = color.Value;
			}
			else
			{
				colorOverridesByKey.Remove(key);
				colorOverridesByIndex.Remove(index);
			}
		}
		ApplyColorBuffer();
	}

	private void ShowContextMenu()
	{
		// Rows is a snapshot of the selection taken when the menu opens; with nothing selected no
		// menu is shown.
		ContextMenuHandlers handlers = new ContextMenuHandlers
		{
			Owner = this,
			Rows = sceneHost.Selection.ToList()
		};
		if (handlers.Rows.Count == 0)
		{
			return;
		}
		handlers.Menu = new ContextMenu();
		MenuItem headerItem = new MenuItem();
		string key = Strings.CpK() + handlers.Rows.Count.ToString(Strings.zJ()) + Strings.Tb();
		string fallback = Strings.Cpk() + handlers.Rows.Count.ToString(Strings.zJ()) + Strings.Eg();
		headerItem.Header = Lang.T(key, fallback);
		headerItem.IsEnabled = false;
		handlers.Menu.Items.Add(headerItem);
		// One 20-pixel swatch per hex string in fieldNames; a 182-pixel width lets the WrapPanel
		// fit several swatches per line.
		WrapPanel wrapPanel = new WrapPanel
		{
			Width = 182.0
		};
		foreach (string hex in fieldNames)
		{
			ColorPickHandler2 pick = new ColorPickHandler2();
			pick.Handlers = handlers;
			pick.Color = ParseColor(hex);
			Border border = new Border
			{
				Width = 20.0,
				Height = 20.0,
				Margin = new Thickness(3.0),
				CornerRadius = new CornerRadius(3.0),
				Background = ToBrush(pick.Color),
				Cursor = Cursors.Hand
			};
			border.MouseLeftButtonUp += pick.OnColorPick;
			wrapPanel.Children.Add(border);
		}
		handlers.Menu.Items.Add(new MenuItem
		{
			Header = wrapPanel,
			StaysOpenOnClick = true
		});
		// Enabled only if some selected row already has an override; reset is enabled only if any
		// override exists at all.
		MenuItem clearSelectedItem = new MenuItem
		{
			Header = Lang.T(Strings.CpL(), Strings.Cpl()),
			IsEnabled = handlers.Rows.Any(colorOverridesByIndex.ContainsKey)
		};
		clearSelectedItem.Click += handlers.OnClearColorClick;
		handlers.Menu.Items.Add(clearSelectedItem);
		MenuItem resetItem = new MenuItem
		{
			Header = Lang.T(Strings.CpM(), Strings.Cpm()),
			IsEnabled = (colorOverridesByKey.Count > 0)
		};
		resetItem.Click += handlers.OnResetClick;
		handlers.Menu.Items.Add(resetItem);
		handlers.Menu.Placement = PlacementMode.Mouse;
		handlers.Menu.IsOpen = true;
	}

	private void SetFilterElements(EntryState entry, List<int> indices, MeshModel scene)
	{
		LabelResolver resolver = new LabelResolver();
		resolver.Source = scene;
		entry.Indexes = indices;
		// The HashSet drops duplicate labels when several indices resolve to the same one.
		entry.Tags = new HashSet<string>(indices.Select(resolver.GetLabel));
	}

	private void ApplyFilterVisibility()
	{
		UnassignedFilter filter = new UnassignedFilter();
		filter.Source = sceneHost.Scene;
		if (filter.Source == null)
		{
			return;
		}
		// A new scene makes the previously hidden indices meaningless, so they are forgotten
		// rather than unhidden.
		if (filter.Source != activeSource)
		{
			lastSelection = new HashSet<int>();
			activeSource = filter.Source;
		}
		filter.ExcludedIndices = new HashSet<int>();
		// Entries are walked in RowIndex order and a later entry wins for a shared index: if entry
		// 0 is suppressed and entry 1 is not, both holding index 5, then 5 is not hidden. Indices
		// at or past Bounds.Count are skipped.
		foreach (EntryState entry in entries.OrderBy(DelegateCache.Instance.RowIndex))
		{
			foreach (int index in entry.Indexes)
			{
				if (index < filter.Source.Bounds.Count)
				{
					if (entry.IsSuppressed)
					{
						filter.ExcludedIndices.Add(index);
					}
					else
					{
						filter.ExcludedIndices.Remove(index);
					}
				}
			}
		}
		// Indices hidden on the last pass that filter.IsAvailable accepts are unhidden before the
		// new set is hidden and stored for the next call.
		List<int> toShow = lastSelection.Where(filter.IsAvailable).ToList();
		if (toShow.Count > 0)
		{
			sceneHost.SetItemsHidden(toShow, false);
		}
		if (filter.ExcludedIndices.Count > 0)
		{
			sceneHost.SetItemsHidden(filter.ExcludedIndices, true);
		}
		lastSelection = filter.ExcludedIndices;
	}

	private void ApplyFilterChanges(List<long> ids)
	{
		SceneLoader2 loader = new SceneLoader2();
		loader.Ids = ids;
		loader.Owner = this;
		loader.Scene = sceneHost.Scene;
		// Without a scene, entries or changed ids there is nothing to load, so the rows are
		// refreshed right away.
		if (loader.Scene == null || entries.Count == 0 || loader.Ids.Count == 0)
		{
			RebuildSlotRows();
			SyncCheckStates();
			RefreshRows();
			ApplyColorBuffer();
			return;
		}
		loader.ExtraIds = entries.Select(DelegateCache.Instance.RowTotal).ToList();
		// Each posted load takes a fresh pendingVersion value, carried on the loader.
		loader.Version = ++pendingVersion;
		SetStatus(Lang.T(Strings.CpN(), Strings.Cpn()));
		SceneManager.Post(loader.Load);
	}

	private void RefreshFilters()
	{
		ParameterLoader loader = new ParameterLoader();
		loader.Owner = this;
		loader.Scene = sceneHost.Scene;
		if (loader.Scene == null || entries.Count == 0)
		{
			RebuildSlotRows();
			return;
		}
		// Maps each element key to the first index that produces it; later duplicates are ignored.
		loader.IndexByName = new Dictionary<string, int>();
		for (int i = 0; i < loader.Scene.Bounds.Count; i++)
		{
			string key = GetElementKey(loader.Scene, i);
			if (!loader.IndexByName.ContainsKey(key))
			{
				loader.IndexByName[key] = i;
			}
		}
		foreach (EntryState entry in entries)
		{
			// Tags with no matching key in this scene are dropped from the entry's index list.
			entry.Indexes = entry.Tags.Where(loader.IndexByName.ContainsKey).Select(loader.GetIndex).ToList();
		}
		ApplyFilterVisibility();
		RebuildSlotRows();
		SyncCheckStates();
		RefreshRows();
		ApplyColorBuffer();
		// The rows are redrawn before the posted load runs, so they show the remapped indices
		// while it is pending.
		loader.Ids = entries.Select(DelegateCache.Instance.RowLongValue).ToList();
		loader.Version = ++pendingVersion;
		SceneManager.Post(loader.Load);
	}

	private void SaveFilters()
	{
		try
		{
			// Writes only when isDirty is set, the SceneManager host flag is set and a path
			// exists; one line per entry. Every exception is swallowed, so a failed save leaves
			// the panel unchanged.
			if (isDirty && SceneManager.HasRevit && FiltersFile != null)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(FiltersFile));
				File.WriteAllLines(FiltersFile, entries.Select(DelegateCache.Instance.RowDescription).ToArray());
			}
		}
		catch
		{
		}
	}

	private void LoadFilters()
	{
		SheetLoader loader = new SheetLoader();
		loader.Owner = this;
		// Once isDirty is set, loading is skipped.
		if (isDirty)
		{
			return;
		}
		loader.Items = new List<EntryState>();
		try
		{
			if (SceneManager.HasRevit && FiltersFile != null && File.Exists(FiltersFile))
			{
				foreach (string line in File.ReadAllLines(FiltersFile))
				{
					// At most five fields, so a name in the last field keeps any tabs of its own.
					// Lines with fewer fields or a non-numeric id are skipped.
					string[] fields = line.Split(new char[1] { '\t' }, 5);
					if (fields.Length >= 5 && long.TryParse(fields[0], out var id))
					{
						EntryState entry = new EntryState
						{
							ElementId = id,
							IsSuppressed = (fields[1] == Strings.W()),
							Name = fields[4]
						};
						// A weight that fails to parse becomes 0; an empty or unparsable color
						// field leaves OverrideColor unset.
						int.TryParse(fields[2], out var weight);
						entry.OverrideWeight = weight;
						if (fields[3].Length != 0)
						{
							try
							{
								entry.OverrideColor = ParseColor(fields[3]);
							}
							catch
							{
							}
						}
						loader.Items.Add(entry);
					}
				}
			}
		}
		catch
		{
			// Any read failure aborts without posting or setting isDirty.
			return;
		}
		// An empty result sets isDirty, so later calls skip loading.
		if (loader.Items.Count == 0)
		{
			isDirty = true;
		}
		else
		{
			SceneManager.Post(loader.Load);
		}
	}
}
