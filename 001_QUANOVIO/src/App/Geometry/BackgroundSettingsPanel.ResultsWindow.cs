/*
 * Builds and shows the results window for this panel and feeds it the sorted list of check pairs.
 * ShowWindow creates the window only once, through BuildContent2. BuildContent2 lays out five
 * rows: a header, a description with two toggles, the results DataGrid, a saved-list card, and a
 * footer with action buttons and a count line. AddColumn adds the grid's columns. It must run
 * after the grid's shared header and cell styles are set, because each accent style is based on
 * them. ApplyFilterChanges orders incoming matches into the shared checks field, then rebuilds the
 * rows and brings the window forward.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace App.Geometry
{
	internal sealed partial class BackgroundSettingsPanel
	{
		/// <summary>
		/// Chooses between two Lang.T string pairs by kind. Every kind other than Secondary gets
		/// the pair used as groupCheck's content in BuildContent2. Secondary gets the pair used for
		/// exactCheckBox.
		/// </summary>
		private static string GetLocalizedLabel(GroupKind kind)
		{
			if (kind != GroupKind.Secondary)
			{
				return Lang.T(Resources.Strings.aaS(), Resources.Strings.aas());
			}
			return Lang.T(Resources.Strings.aaT(), Resources.Strings.aat());
		}

		/// <summary>
		/// Resets the panel to an empty state. Checks is replaced with a new empty list before
		/// RebuildRows runs, so nothing from an earlier result carries over. The caption is only
		/// set when captionBlock already exists.
		/// </summary>
		private void Initialize()
		{
			isInitialized = true;
			checks = new List<CheckPair>();
			if (captionBlock != null)
			{
				captionBlock.Text = Resources.Strings.p();
			}
			RebuildRows();
		}

		/// <summary>
		/// Creates the window lazily on the first call and reuses it afterwards. Later calls only
		/// show it, restore it from minimized and activate it. Nothing here sets resultsWindow back
		/// to null, so a rebuild depends on OnWindowClosing.
		/// </summary>
		private void ShowWindow()
		{
			if (resultsWindow == null)
			{
				// The window is owned by ownerWindow and kept off the taskbar. With CenterOwner,
				// it opens centred over the owner and stays tied to it.
				Window window = new Window();
				window.Title = Lang.T(Resources.Strings.CoF(), Resources.Strings.Cof());
				window.Width = 780.0;
				window.Height = 680.0;
				window.MinWidth = 560.0;
				window.MinHeight = 420.0;
				window.Owner = ownerWindow;
				window.ShowInTaskbar = false;
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
				window.FontFamily = new FontFamily(Resources.Strings.BJ());
				window.FontSize = 13.0;
				window.Background = ToBrush(backgroundColor);
				// The field is assigned before BuildContent2 runs. RebuildRows and
				// RefreshSavedList run only after the content exists, because the controls they
				// work with (resultsGrid, categoryList, hintBlock, countBlock) are created inside
				// BuildContent2.
				resultsWindow = window;
				resultsWindow.Content = BuildContent2();
				resultsWindow.Closing += OnWindowClosing;
				RebuildRows();
				RefreshSavedList();
			}
			// Show alone does not un-minimize a window that was hidden earlier. The state check
			// and Activate bring it back to the front.
			resultsWindow.Show();
			if (resultsWindow.WindowState == WindowState.Minimized)
			{
				resultsWindow.WindowState = WindowState.Normal;
			}
			resultsWindow.Activate();
		}

		/// <summary>
		/// Builds the whole visual tree and stores the controls other methods update as fields. Row
		/// 2 is the only star row, with a 140 px floor, so the grid absorbs resizing and the other
		/// four rows stay at their natural height.
		/// </summary>
		private UIElement BuildContent2()
		{
			Grid root = new Grid();
			root.Background = ToBrush(backgroundColor);
			root.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			root.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			root.RowDefinitions.Add(new RowDefinition
			{
				Height = new GridLength(1.0, GridUnitType.Star),
				MinHeight = 140.0
			});
			root.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			root.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			Border header = new Border();
			header.Background = ToBrush(headerBackgroundColor);
			header.BorderBrush = ToBrush(borderColor);
			header.BorderThickness = new Thickness(0.0, 0.0, 0.0, 1.0);
			header.Padding = new Thickness(16.0, 14.0, 16.0, 14.0);
			header.Child = new TextBlock
			{
				Text = Lang.T(Resources.Strings.CoG(), Resources.Strings.Cog()),
				FontSize = 14.0,
				FontWeight = FontWeights.Bold,
				Foreground = ToBrush(textColor)
			};
			// The header gets no Grid.SetRow, so it lands in row 0 by default.
			root.Children.Add(header);
			StackPanel infoPanel = new StackPanel();
			infoPanel.Margin = new Thickness(16.0, 10.0, 16.0, 6.0);
			descriptionText = new TextBlock
			{
				FontSize = 12.0,
				Foreground = ToBrush(detailForeground),
				TextWrapping = TextWrapping.Wrap
			};
			infoPanel.Children.Add(descriptionText);
			StackPanel toggleRow = new StackPanel();
			toggleRow.Orientation = Orientation.Horizontal;
			toggleRow.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
			// Both toggles start checked. Their clicks go to OnDismissClick and OnResetClick.
			exactCheckBox = new CheckBox();
			exactCheckBox.Content = Lang.T(Resources.Strings.aaT(), Resources.Strings.aat());
			exactCheckBox.IsChecked = true;
			exactCheckBox.Foreground = ToBrush(ParseColor(Resources.Strings.abM()));
			exactCheckBox.Margin = new Thickness(0.0, 0.0, 12.0, 0.0);
			exactCheckBox.VerticalContentAlignment = VerticalAlignment.Center;
			groupCheck = new CheckBox();
			groupCheck.Content = Lang.T(Resources.Strings.aaS(), Resources.Strings.aas());
			groupCheck.IsChecked = true;
			groupCheck.Foreground = ToBrush(accentColor);
			groupCheck.VerticalContentAlignment = VerticalAlignment.Center;
			exactCheckBox.Click += OnDismissClick;
			groupCheck.Click += OnResetClick;
			toggleRow.Children.Add(exactCheckBox);
			toggleRow.Children.Add(groupCheck);
			infoPanel.Children.Add(toggleRow);
			Grid.SetRow(infoPanel, 1);
			root.Children.Add(infoPanel);
			resultsGrid = new DataGrid();
			resultsGrid.Background = Brushes.Transparent;
			resultsGrid.BorderThickness = new Thickness(0.0);
			resultsGrid.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
			resultsGrid.HorizontalGridLinesBrush = ToBrush(borderColor);
			resultsGrid.Foreground = ToBrush(textColor);
			resultsGrid.FontSize = 13.0;
			// The grid is read-only, with no user-added rows and full-row extended selection.
			// Users can select several rows at once, but cannot edit them.
			resultsGrid.EnableRowVirtualization = true;
			resultsGrid.Margin = new Thickness(4.0);
			resultsGrid.AutoGenerateColumns = false;
			resultsGrid.IsReadOnly = true;
			resultsGrid.SelectionMode = DataGridSelectionMode.Extended;
			resultsGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
			resultsGrid.HeadersVisibility = DataGridHeadersVisibility.Column;
			resultsGrid.CanUserResizeRows = false;
			resultsGrid.CanUserAddRows = false;
			Style headerStyle = new Style(typeof(DataGridColumnHeader));
			headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, ToBrush(badgeBackground)));
			headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, ToBrush(accentColor)));
			headerStyle.Setters.Add(new Setter(Control.FontSizeProperty, 11.0));
			headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
			headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8.0, 6.0, 8.0, 6.0)));
			headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0, 0.0, 1.0, 1.0)));
			headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, ToBrush(borderColor)));
			resultsGrid.ColumnHeaderStyle = headerStyle;
			Style rowStyle = new Style(typeof(DataGridRow));
			rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
			rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, ToBrush(textColor)));
			Trigger hoverTrigger = new Trigger();
			hoverTrigger.Property = UIElement.IsMouseOverProperty;
			hoverTrigger.Value = true;
			hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, ToBrush(badgeBackground)));
			rowStyle.Triggers.Add(hoverTrigger);
			Trigger selectedTrigger = new Trigger();
			selectedTrigger.Property = DataGridRow.IsSelectedProperty;
			selectedTrigger.Value = true;
			selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, ToBrush(ParseColor(Resources.Strings.CnW()))));
			selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
			rowStyle.Triggers.Add(selectedTrigger);
			// Hovered rows take the badge background. Selected rows take their own background and
			// white text. The selected trigger is added last, so it wins when a selected row is
			// also hovered.
			resultsGrid.RowStyle = rowStyle;
			Style cellStyle = new Style(typeof(DataGridCell));
			cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0.0)));
			cellStyle.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
			// Each cell's Foreground binds to a property of its enclosing DataGridRow, so cell
			// text follows what the row style and its triggers set.
			cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, new Binding(Resources.Strings.bGK())
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1)
			}));
			// A selected cell would otherwise paint its own background. Forcing it transparent
			// lets the row's selected background show through evenly.
			Trigger cellSelectedTrigger = new Trigger();
			cellSelectedTrigger.Property = DataGridCell.IsSelectedProperty;
			cellSelectedTrigger.Value = true;
			cellSelectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
			cellStyle.Triggers.Add(cellSelectedTrigger);
			resultsGrid.CellStyle = cellStyle;
			Color firstGroupColor = ParseColor(Resources.Strings.Bq());
			Color secondGroupColor = ParseColor(Resources.Strings.buU());
			resultsGrid.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			// Seven fixed-width columns are added: three tinted with the first group colour, three
			// with the second, and one untinted last column. The 1st, 4th and 7th are numeric, so
			// they are right-aligned and use a separate font. Each group spans 72 + 130 + 190 =
			// 392 px. The total width is 848 px, which is wider than the 780 px window, so the
			// horizontal scrollbar set to Auto above can appear.
			AddColumn(Lang.T(Resources.Strings.aCl(), Resources.Strings.aCl()), Resources.Strings.CoH(), 72.0, 0.0, true, firstGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCM(), Resources.Strings.aCm()), Resources.Strings.Coh(), 130.0, 0.0, false, firstGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCN(), Resources.Strings.aCn()), Resources.Strings.CoI(), 190.0, 0.0, false, firstGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCP(), Resources.Strings.aCP()), Resources.Strings.Coi(), 72.0, 0.0, true, secondGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCp(), Resources.Strings.aCQ()), Resources.Strings.CoJ(), 130.0, 0.0, false, secondGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCq(), Resources.Strings.aCR()), Resources.Strings.Coj(), 190.0, 0.0, false, secondGroupColor);
			AddColumn(Lang.T(Resources.Strings.aCs(), Resources.Strings.aCT()), Resources.Strings.CoK(), 64.0, 0.0, true);
			resultsGrid.SelectionChanged += OnPageSelected;
			Border gridBorder = new Border();
			gridBorder.Background = ToBrush(cardBackground);
			gridBorder.BorderBrush = ToBrush(borderColor);
			gridBorder.BorderThickness = new Thickness(1.0);
			gridBorder.CornerRadius = new CornerRadius(8.0);
			gridBorder.Margin = new Thickness(16.0, 0.0, 16.0, 8.0);
			gridBorder.Child = resultsGrid;
			Grid.SetRow(gridBorder, 2);
			root.Children.Add(gridBorder);
			StackPanel savedPanel = new StackPanel();
			Grid savedHeader = new Grid();
			savedHeader.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
			savedHeader.Children.Add(new TextBlock
			{
				Text = Lang.T(Resources.Strings.Cok(), Resources.Strings.CoL()),
				FontSize = 11.5,
				FontWeight = FontWeights.SemiBold,
				Foreground = ToBrush(detailForeground)
			});
			// The hint text is copied from statusText once, at build time. Later changes to
			// statusText only show up if something writes hintBlock.Text again. The hint shares
			// the same grid cell as the title and is right-aligned, so the two sit on one line.
			hintBlock = new TextBlock
			{
				FontSize = 11.5,
				Foreground = ToBrush(detailForeground),
				HorizontalAlignment = HorizontalAlignment.Right,
				Text = statusText
			};
			savedHeader.Children.Add(hintBlock);
			savedPanel.Children.Add(savedHeader);
			categoryList = new ListBox();
			categoryList.Height = 92.0;
			categoryList.Background = ToBrush(badgeBackground);
			categoryList.BorderThickness = new Thickness(0.0);
			categoryList.Foreground = ToBrush(textColor);
			categoryList.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
			categoryList.SelectionMode = SelectionMode.Extended;
			categoryList.ToolTip = Lang.T(Resources.Strings.Col(), Resources.Strings.CoM());
			// Disabling horizontal scrolling makes the list limit its items to its own width.
			categoryList.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
			categoryList.MouseDoubleClick += OnCategoryClicked;
			savedPanel.Children.Add(categoryList);
			// The filter box takes the star column and fills the remaining width. The save and
			// delete buttons size to their content in the two auto columns.
			Grid filterRow = new Grid();
			filterRow.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = new GridLength(1.0, GridUnitType.Star)
			});
			filterRow.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			filterRow.ColumnDefinitions.Add(new ColumnDefinition
			{
				Width = GridLength.Auto
			});
			filterTextBox = CreateTextBox(Resources.Strings.p(), double.NaN);
			filterTextBox.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
			filterTextBox.ToolTip = Lang.T(Resources.Strings.Bpp(), Resources.Strings.BpQ());
			filterRow.Children.Add(filterTextBox);
			Border saveButton = CreateButton(Lang.T(Resources.Strings.Com(), Resources.Strings.CoN()), SaveCurrentChecks, false, null);
			Grid.SetColumn(saveButton, 1);
			filterRow.Children.Add(saveButton);
			Border deleteButton = CreateButton(Lang.T(Resources.Strings.Zx(), Resources.Strings.Cjl()), DeleteSelectedChecks, false, null);
			// Zeroing the margin of the rightmost button keeps it flush with the card's right
			// padding.
			deleteButton.Margin = new Thickness(0.0);
			Grid.SetColumn(deleteButton, 2);
			filterRow.Children.Add(deleteButton);
			savedPanel.Children.Add(filterRow);
			Border savedBorder = new Border();
			savedBorder.Background = ToBrush(cardBackground);
			savedBorder.BorderBrush = ToBrush(borderColor);
			savedBorder.BorderThickness = new Thickness(1.0);
			savedBorder.CornerRadius = new CornerRadius(8.0);
			savedBorder.Margin = new Thickness(16.0, 0.0, 16.0, 8.0);
			savedBorder.Padding = new Thickness(12.0, 10.0, 12.0, 10.0);
			savedBorder.Child = savedPanel;
			Grid.SetRow(savedBorder, 3);
			root.Children.Add(savedBorder);
			Border footer = new Border();
			footer.Background = ToBrush(headerBackgroundColor);
			footer.BorderBrush = ToBrush(borderColor);
			footer.BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0);
			footer.Padding = new Thickness(16.0, 10.0, 16.0, 12.0);
			Grid footerGrid = new Grid();
			footerGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			footerGrid.RowDefinitions.Add(new RowDefinition
			{
				Height = GridLength.Auto
			});
			StackPanel buttonPanel = new StackPanel();
			buttonPanel.Orientation = Orientation.Horizontal;
			buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
			buttonPanel.Children.Add(CreateButton(Lang.T(Resources.Strings.Con(), Resources.Strings.CoO()), SelectCheckedInScene, false, Lang.T(Resources.Strings.Coo(), Resources.Strings.CoP())));
			// The export button is the last item in the right-aligned footer panel. Its margin is
			// cleared so it lines up with the footer edge. The count line sits on the row below.
			Border exportButton = CreateButton(Lang.T(Resources.Strings.Cop(), Resources.Strings.CoQ()), SaveToExcel, true, null);
			exportButton.Margin = new Thickness(0.0);
			buttonPanel.Children.Add(exportButton);
			footerGrid.Children.Add(buttonPanel);
			countBlock = new TextBlock
			{
				FontSize = 11.5,
				Margin = new Thickness(0.0, 8.0, 0.0, 0.0),
				Foreground = ToBrush(detailForeground),
				TextWrapping = TextWrapping.Wrap
			};
			Grid.SetRow(countBlock, 1);
			footerGrid.Children.Add(countBlock);
			footer.Child = footerGrid;
			Grid.SetRow(footer, 4);
			root.Children.Add(footer);
			return root;
		}

		/// <summary>
		/// Adds one text column to resultsGrid. A positive starWidth makes the column proportional;
		/// otherwise width is used in pixels. For example, starWidth 0 and width 130 give a 130 px
		/// column with MinWidth 30. StarWidth 2 gives 2* with MinWidth 70. Numeric columns are
		/// right-aligned in a separate font. Other columns get a tooltip bound to a property of the
		/// TextBlock itself. Long text is trimmed with an ellipsis either way.
		/// </summary>
		private void AddColumn(string header, string bindingPath, double width, double starWidth = 0.0, bool isNumeric = false, Color? accent = null)
		{
			Style textStyle = new Style(typeof(TextBlock));
			textStyle.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
			textStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			textStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4.0, 3.0, 4.0, 3.0)));
			if (isNumeric)
			{
				textStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right));
				textStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily(Resources.Strings.buR())));
			}
			else
			{
				textStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(Resources.Strings.SK())
				{
					RelativeSource = new RelativeSource(RelativeSourceMode.Self)
				}));
			}
			DataGridTextColumn column = new DataGridTextColumn();
			column.Header = header;
			column.Binding = new Binding(bindingPath);
			column.Width = ((!(starWidth > 0.0)) ? new DataGridLength(width) : new DataGridLength(starWidth, DataGridLengthUnitType.Star));
			column.MinWidth = ((starWidth > 0.0) ? 70 : 30);
			column.ElementStyle = textStyle;
			resultsGrid.Columns.Add(column);
			// The accent styles are BasedOn the grid's ColumnHeaderStyle and CellStyle, so they
			// keep the shared padding, borders and selection triggers. Those grid styles must be
			// assigned before this runs. The header tint uses alpha 48 (about 19% of 255) and the
			// cell tint uses alpha 22 (about 9%). For example, an accent of R=40,G=120,B=200 gives
			// a header background of ARGB(48,40,120,200).
			if (accent.HasValue)
			{
				// This is the column just added above, reached through the collection's last
				// index.
				DataGridColumn lastColumn = resultsGrid.Columns[resultsGrid.Columns.Count - 1];
				Color color = accent.Value;
				Style columnHeaderStyle = new Style(typeof(DataGridColumnHeader), resultsGrid.ColumnHeaderStyle);
				columnHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, ToBrush(color)));
				columnHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, ToBrush(Color.FromArgb((byte)48, color.R, color.G, color.B))));
				lastColumn.HeaderStyle = columnHeaderStyle;
				Style columnCellStyle = new Style(typeof(DataGridCell), resultsGrid.CellStyle);
				columnCellStyle.Setters.Add(new Setter(Control.BackgroundProperty, ToBrush(Color.FromArgb((byte)22, color.R, color.G, color.B))));
				lastColumn.CellStyle = columnCellStyle;
			}
		}

		/// <summary>
		/// Replaces checks with a new sorted copy of matches, then rebuilds the rows and shows the
		/// window. The sort uses two keys, both descending: first IsExact, then Score. When IsExact
		/// yields a bool, exact matches come before inexact ones, and higher scores come first
		/// within each group. For example, items (exact, 5), (inexact, 9) and (exact, 8) end up
		/// ordered as (exact, 8), (exact, 5), (inexact, 9). A null matches throws from LINQ before
		/// checks changes. An empty list still opens the window, with no rows.
		/// </summary>
		private void ApplyFilterChanges(List<CheckPair> matches)
		{
			checks = matches.OrderByDescending(DelegateCache.Instance.IsExact).ThenByDescending(DelegateCache.Instance.Score).ToList();
			RebuildRows();
			ShowWindow();
		}
	}
}
