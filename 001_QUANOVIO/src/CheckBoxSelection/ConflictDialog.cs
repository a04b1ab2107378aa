/*
 * Shows a borderless modal dialog that lists wall-type name conflicts between the project and a
 * loaded file. For each conflict it offers a two-item combo box: use the file's version or keep
 * the project's type. ShowConflictDialog builds the window, tries to centre it on the owner, and
 * blocks in ShowDialog until Apply, Cancel or Escape closes it. It then returns Result. Apply
 * fills Result from the combo boxes. Every other way of closing leaves it null, so callers must
 * treat null as "no decisions".
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using QUANOVIO.AutoPeel;
using QUANOVIO.Shared;

namespace CheckBoxSelection;

internal class ConflictDialog : Window
{
	/// <summary>
	/// Stays null unless Apply runs, so closing any other way reports a cancel.
	/// </summary>
	private Dictionary<string, TypeConflictAction> result;

	/// <summary>
	/// Keyed by the case-sensitive type name. Apply later merges these into a case-insensitive
	/// result.
	/// </summary>
	private readonly Dictionary<string, ComboBox> choiceBoxes = new Dictionary<string, ComboBox>();

	public Dictionary<string, TypeConflictAction> Result
	{
		get
		{
			return result;
		}
		private set
		{
			result = value;
		}
	}

	public static Dictionary<string, TypeConflictAction> ShowConflictDialog(List<TypeConflict> conflicts, Window owner)
	{
		ConflictDialog dialog = new ConflictDialog(conflicts);
		try
		{
			// Owner is only attached when the window is loaded. Any exception from setting it is
			// swallowed, and the dialog keeps its screen-centred startup location.
			if (owner != null && owner.IsLoaded)
			{
				dialog.Owner = owner;
				dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			}
		}
		catch
		{
		}
		// Blocks until Close, so Result has been set by the time the next line reads it.
		dialog.ShowDialog();
		return dialog.Result;
	}

	private ConflictDialog(List<TypeConflict> conflicts)
	{
		WindowStyle = WindowStyle.None;
		// WPF only allows a transparent window when WindowStyle is None. The transparent
		// background lets the rounded card and its shadow show without a frame.
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		ResizeMode = ResizeMode.NoResize;
		// Width is fixed at 560, and the height grows with the number of conflict rows.
		SizeToContent = SizeToContent.Height;
		Width = 560.0;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		ShowInTaskbar = false;
		FontFamily = new FontFamily("Segoe UI");
		ThemeManager.Initialize();
		// The dark or light flag picks each palette colour below. The accent brush is the same in
		// both themes.
		bool isDark = ThemeManager.ForWindow(this);
		SolidColorBrush cardBrush = CreateBrush(isDark ? "#FF1F2230" : "#F0F5FA");
		SolidColorBrush surfaceBrush = CreateBrush(isDark ? "#FF262A36" : "#FFFFFFFF");
		SolidColorBrush borderBrush = CreateBrush(isDark ? "#FF262A36" : "#E0E8F0");
		SolidColorBrush primaryText = CreateBrush(isDark ? "#FFE4E8F0" : "#FF273547");
		SolidColorBrush secondaryText = CreateBrush(isDark ? "#FFA0A6B4" : "#FF556479");
		SolidColorBrush mutedText = CreateBrush(isDark ? "#FF6E7383" : "#FF8A96A8");
		SolidColorBrush accentBrush = CreateBrush("#FF7AABFF");
		StackPanel content = new StackPanel
		{
			Margin = new Thickness(22.0, 18.0, 22.0, 18.0)
		};
		content.Children.Add(new TextBlock
		{
			Text = Lang.T("Conflicting wall types", "冲突的墙类型"),
			FontSize = 15.0,
			FontWeight = FontWeights.SemiBold,
			Foreground = primaryText
		});
		content.Children.Add(new TextBlock
		{
			Text = Lang.T("These type names exist with a different structure or thickness in this project. Choose, per type, whether to load the file's version (reusing the same name) or keep the existing project type.", "以下类型名在本项目中已存在且结构或厚度不同。请为每个类型决定：采用文件里的版本（复用同名）还是保留本项目原有类型。"),
			FontSize = 12.0,
			Foreground = secondaryText,
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0.0, 8.0, 0.0, 14.0)
		});
		foreach (TypeConflict item in conflicts)
		{
			Border itemBorder = new Border
			{
				Background = surfaceBrush,
				BorderBrush = borderBrush,
				BorderThickness = new Thickness(1.0),
				CornerRadius = new CornerRadius(8.0),
				Padding = new Thickness(13.0, 11.0, 13.0, 11.0),
				Margin = new Thickness(0.0, 0.0, 0.0, 8.0)
			};
			StackPanel itemPanel = new StackPanel();
			itemPanel.Children.Add(new TextBlock
			{
				Text = item.TypeName,
				FontSize = 13.0,
				FontWeight = FontWeights.SemiBold,
				Foreground = primaryText
			});
			// The line contrasts the project's material and width with the file's for the same
			// type name.
			string format = Lang.T("project: {0} / {1}     ·     file: {2} / {3}", "项目：{0} / {1}    ·    文件：{2} / {3}");
			itemPanel.Children.Add(new TextBlock
			{
				Text = string.Format(format, item.OldMaterial, ProjUnits.LenMm(item.OldWidthMm, true), item.NewMaterial, ProjUnits.LenMm(item.NewWidthMm, true)),
				FontSize = 11.0,
				Foreground = mutedText,
				Margin = new Thickness(0.0, 4.0, 0.0, 8.0)
			});
			ComboBox choiceBox = new ComboBox
			{
				FontSize = 12.0,
				Width = 300.0,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			choiceBox.Items.Add(Lang.T("Load from file (with openings)", "采用文件版本（含开洞）"));
			choiceBox.Items.Add(Lang.T("Keep project's existing type", "保留本项目原有类型"));
			// Defaults to index 0, so pressing Apply without touching anything gives UseFile for
			// every conflict.
			choiceBox.SelectedIndex = 0;
			// If two conflicts share a name, both rows are shown but only the later combo box is
			// kept. Only that box's choice reaches the result.
			choiceBoxes[item.TypeName] = choiceBox;
			itemPanel.Children.Add(choiceBox);
			itemBorder.Child = itemPanel;
			content.Children.Add(itemBorder);
		}
		StackPanel buttonPanel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
		};
		buttonPanel.Children.Add(CreateButton(Lang.T("Cancel", "取消"), false, accentBrush, surfaceBrush, borderBrush, primaryText, new Action(Cancel)));
		buttonPanel.Children.Add(CreateButton(Lang.T("Apply", "应用"), true, accentBrush, surfaceBrush, borderBrush, primaryText, new Action(Apply)));
		content.Children.Add(buttonPanel);
		Border card = new Border
		{
			CornerRadius = new CornerRadius(12.0),
			Background = cardBrush,
			BorderBrush = borderBrush,
			BorderThickness = new Thickness(1.0)
		};
		card.Child = content;
		// The window has no title bar, so dragging the card moves it.
		card.MouseLeftButtonDown += Card_MouseLeftButtonDown;
		Grid root = new Grid
		{
			Margin = new Thickness(12.0)
		};
		// A separate border of the same shape carries the drop shadow behind the card. The root's
		// 12-unit margin leaves room inside the window for the blur.
		Border shadow = new Border
		{
			CornerRadius = new CornerRadius(12.0),
			Background = cardBrush
		};
		shadow.Effect = new DropShadowEffect
		{
			BlurRadius = 26.0,
			ShadowDepth = 3.0,
			Opacity = 0.28,
			Color = Colors.Black
		};
		root.Children.Add(shadow);
		root.Children.Add(card);
		Content = root;
		// Preview (tunnelling) key handling catches Escape even while a combo box has focus.
		PreviewKeyDown += Dialog_PreviewKeyDown;
	}

	/// <summary>
	/// Builds a clickable Border in place of a Button. The primary style is filled with the accent
	/// and white text; the other is transparent with a 1-unit outline.
	/// </summary>
	private Border CreateButton(string text, bool isPrimary, Brush accent, Brush surface, Brush border, Brush foreground, Action action)
	{
		Border button = new Border
		{
			Background = (isPrimary ? accent : Brushes.Transparent),
			BorderBrush = (isPrimary ? null : border),
			BorderThickness = new Thickness(isPrimary ? 0.0 : 1.0),
			CornerRadius = new CornerRadius(7.0),
			Padding = new Thickness(20.0, 8.0, 20.0, 8.0),
			Cursor = Cursors.Hand,
			Margin = new Thickness(8.0, 0.0, 0.0, 0.0)
		};
		button.Child = new TextBlock
		{
			Text = text,
			Foreground = (isPrimary ? Brushes.White : foreground),
			FontSize = 13.0,
			FontWeight = FontWeights.SemiBold
		};
		button.MouseLeftButtonDown += delegate(object _, MouseButtonEventArgs e)
		{
			// Marking the press handled stops it bubbling to the card, where it would start a
			// DragMove.
			e.Handled = true;
		};
		button.MouseLeftButtonUp += delegate
		{
			// The action runs on release, after the press was consumed above.
			action();
		};
		return button;
	}

	private static SolidColorBrush CreateBrush(string color)
	{
		// Accepts both #AARRGGBB and #RRGGBB. Six-digit values such as "#F0F5FA" come out fully
		// opaque.
		return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
	}

	private void Cancel()
	{
		Result = null;
		Close();
	}

	private void Apply()
	{
		// Names that differ only in case had separate boxes but collapse into one key here, and
		// the later one enumerated overwrites the other.
		Dictionary<string, TypeConflictAction> dictionary = new Dictionary<string, TypeConflictAction>(StringComparer.OrdinalIgnoreCase);
		foreach (KeyValuePair<string, ComboBox> item in choiceBoxes)
		{
			// Index 1 maps to KeepProject. Index 0, or -1 if nothing is selected, maps to UseFile.
			dictionary[item.Key] = ((item.Value.SelectedIndex == 1) ? TypeConflictAction.KeepProject : TypeConflictAction.UseFile);
		}
		Result = dictionary;
		Close();
	}

	private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		try
		{
			// DragMove throws unless the left button is still down; that case is ignored.
			DragMove();
		}
		catch
		{
		}
	}

	private void Dialog_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key == Key.Escape)
		{
			Result = null;
			Close();
		}
	}
}
