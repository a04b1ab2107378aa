/*
 * Provides a modeless window that drives a PeelEventHandler through an ExternalEvent. The buttons
 * set the handler's Action, plus Options when running, then raise the event. The handler reports
 * back through delegates assigned in the constructor. Each of those passes through
 * Dispatcher.Invoke, which runs the update on this window's thread and blocks the caller until it
 * finishes. Type-conflict answers are kept for the window's lifetime and copied into every run's
 * options.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;
using CheckBoxSelection;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoPeel;

public partial class AutoPeelWindow : Window
{
	private readonly ExternalEvent peelEvent;

	private readonly PeelEventHandler peelHandler;

	private readonly Action closedCallback;

	private readonly ObservableCollection<PeelResultRow> rows = new ObservableCollection<PeelResultRow>();

	/// <summary>
	/// This dictionary is case-insensitive and lives as long as the window. A later dialog answer
	/// for the same name replaces the earlier one, and a cancelled dialog adds nothing.
	/// </summary>
	private readonly Dictionary<string, TypeConflictAction> conflictDecisions = new Dictionary<string, TypeConflictAction>(StringComparer.OrdinalIgnoreCase);

	public AutoPeelWindow(ExternalEvent evt, PeelEventHandler handler, Action onClosed)
	{
		InitializeComponent();
		peelEvent = evt;
		peelHandler = handler;
		closedCallback = onClosed;
		resultsGrid.ItemsSource = rows;
		// These hooks are overwritten on the shared handler, so the most recently constructed
		// window receives the callbacks.
		peelHandler.OnRequestHide = new Action(RequestHide);
		peelHandler.OnRequestShow = new Action(RequestShow);
		peelHandler.OnSelected = new Action<int, string>(MarshalSelected);
		peelHandler.OnPreview = new Action<List<PeelWallPlan>>(MarshalPreview);
		peelHandler.OnRun = new Action<PeelRunOutcome>(MarshalRun);
		// Unlike the other hooks this one returns a value: the dialog's decisions, or null on
		// cancel.
		peelHandler.OnConflicts = new Func<List<TypeConflict>, Dictionary<string, TypeConflictAction>>(ResolveConflicts);
		ThemeManager.Initialize();
		ApplyTheme(ThemeManager.ForWindow(this));
		ThemeManager.SetToggle(themeButton, ThemeManager.ForWindow(this));
		Closed += Window_Closed;
	}

	private void ThemeButton_Click(object sender, RoutedEventArgs e)
	{
		ThemeManager.ToggleWindow(this);
		bool flag = ThemeManager.ForWindow(this);
		ApplyTheme(flag);
		ThemeManager.SetToggle(themeButton, flag);
		// The tooltip is only set here, after the first toggle.
		themeButton.ToolTip = flag ? Lang.T("Switch to light mode", "切换到浅色模式") : Lang.T("Switch to dark mode", "切换到深色模式");
	}

	/// <summary>
	/// Replaces the window's brush resources by key. The two themes also use different accent
	/// colours.
	/// </summary>
	private void ApplyTheme(bool dark)
	{
		if (dark)
		{
			SetBrush("WinBg", "#FF0F1117");
			SetBrush("BarBg", "#FF1A1C24");
			SetBrush("CardBg", "#FF1F2230");
			SetBrush("CardBd", "#FF262A36");
			SetBrush("InputBg", "#FF262A36");
			SetBrush("Chip", "#FF2A2F3D");
			SetBrush("Tx1", "#FFE4E8F0");
			SetBrush("Tx2", "#FFA0A6B4");
			SetBrush("Tx3", "#FF6E7383");
			SetBrush("Acc", "#FF7AABFF");
			SetBrush("AccBg", "#FF3D4A5E");
		}
		else
		{
			SetBrush("WinBg", "#F7F9FC");
			SetBrush("BarBg", "#FFFFFFFF");
			SetBrush("CardBg", "#F0F5FA");
			SetBrush("CardBd", "#E0E8F0");
			SetBrush("InputBg", "#EDF2F8");
			SetBrush("Chip", "#E8F0F7");
			SetBrush("Tx1", "#FF273547");
			SetBrush("Tx2", "#FF556479");
			SetBrush("Tx3", "#FF8A96A8");
			SetBrush("Acc", "#FF3875D7");
			SetBrush("AccBg", "#FFFFFFFF");
		}
	}

	private void SetBrush(string key, string color)
	{
		// Six-digit colours parse as fully opaque.
		Resources[key] = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
	}

	private PeelOptions BuildOptions()
	{
		PeelOptions result = new PeelOptions
		{
			DeleteOriginal = deleteOriginalBox.IsChecked == true,
			TrimSameMaterial = false
		};
		// Every decision gathered so far in this window goes into each run, not just the latest
		// dialog's.
		foreach (KeyValuePair<string, TypeConflictAction> item in conflictDecisions)
		{
			result.ConflictDecisions[item.Key] = item.Value;
		}
		return result;
	}

	private void SelectWalls_Click(object sender, RoutedEventArgs e)
	{
		peelHandler.Action = PeelAction.SelectWalls;
		SafeEvent.RaiseQueued(peelEvent);
	}

	private void Run_Click(object sender, RoutedEventArgs e)
	{
		peelHandler.Action = PeelAction.Run;
		peelHandler.Options = BuildOptions();
		SafeEvent.RaiseQueued(peelEvent);
	}

	private void ShowSelection(int selectedCount, string selectionText)
	{
		// A null description falls back to the count text. Rows are cleared because any earlier
		// preview no longer matches the selection.
		selectionStatusText.Text = selectionText ?? string.Format(Lang.T("{0} wall(s) selected", "已选择 {0} 面墙"), selectedCount);
		rows.Clear();
	}

	private void ShowPreview(List<PeelWallPlan> plans)
	{
		rows.Clear();
		int peelable = 0;
		int skipped = 0;
		foreach (PeelWallPlan item in plans)
		{
			PeelResultRow peelResultRow = new PeelResultRow
			{
				WallName = item.WallTypeName,
				WallId = QUANOVIO.IssueRecord.Utils.ElementIdHelper.GetValue(item.WallId)
			};
			if (item.CanPeel)
			{
				peelable++;
				peelResultRow.Ok = true;
				peelResultRow.CreatedCount = item.Layers.Count;
				// Peelable walls list each layer as function and formatted width. For example, two
				// layers give a status like "A 1 + B 2" joined by " + ".
				peelResultRow.Status = string.Join(" + ", item.Layers.Select((PeelLayerPlan l) => string.Format("{0} {1}", l.Function, ProjUnits.Len(l.Width, true))));
				if (item.DroppedZeroWidth > 0)
				{
					peelResultRow.Status += string.Format(Lang.T("  (skipped {0} zero-width)", "（跳过 {0} 个零宽层）"), item.DroppedZeroWidth);
				}
				if (item.IsProfiled)
				{
					// Profiled walls report their inner-loop count as openings, or "no openings"
					// when there are none.
					peelResultRow.Status += ((item.InnerLoops.Count > 0) ? string.Format(Lang.T("  (preserve {0} opening)", "（保留 {0} 个开洞）"), item.InnerLoops.Count) : Lang.T("  (no openings)", "（无开洞）"));
				}
			}
			else
			{
				skipped++;
				peelResultRow.Ok = false;
				peelResultRow.CreatedCount = 0;
				peelResultRow.Status = PeelEventHandler.DescribeSkip(item.Skip);
			}
			rows.Add(peelResultRow);
		}
		// Every plan is counted once, so peelable plus skipped equals plans.Count.
		summaryText.Text = string.Format(Lang.T("Found {0} peelable wall(s), skipping {1}", "找到 {0} 面可拆分的墙，跳过 {1} 面"), peelable, skipped);
	}

	private void ShowRunOutcome(PeelRunOutcome outcome)
	{
		// An error only replaces the summary and leaves the current rows in place.
		if (!string.IsNullOrEmpty(outcome.Error))
		{
			summaryText.Text = outcome.Error;
			return;
		}
		rows.Clear();
		foreach (PeelResultRow row in outcome.Rows)
		{
			rows.Add(row);
		}
		summaryText.Text = string.Format(Lang.T("Done — {0} wall(s), {1} layer(s), skipped {2}", "完成 — {0} 面墙，{1} 个图层，跳过 {2}"), outcome.PeeledWalls, outcome.CreatedWalls, outcome.SkippedWalls);
		string text = string.Format(Lang.T("Done!  {0} wall(s), {1} layer(s).", "完成！{0} 面墙，{1} 个图层。"), outcome.PeeledWalls, outcome.CreatedWalls);
		if (outcome.SkippedWalls > 0)
		{
			text += string.Format(Lang.T("  Skipped {0}.", "  跳过 {0} 个。"), outcome.SkippedWalls);
		}
		Msg.Notify(this, text);
	}

	private void RequestHide()
	{
		Dispatcher.Invoke(new Action(HideWindow));
	}

	private void HideWindow()
	{
		Hide();
	}

	private void RequestShow()
	{
		Dispatcher.Invoke(new Action(ShowWindow));
	}

	private void ShowWindow()
	{
		Show();
		Activate();
	}

	private void MarshalSelected(int selected, string description)
	{
		Dispatcher.Invoke(new Action(delegate
		{
			ShowSelection(selected, description);
		}));
	}

	private void MarshalPreview(List<PeelWallPlan> plans)
	{
		Dispatcher.Invoke(new Action(delegate
		{
			ShowPreview(plans);
		}));
	}

	private void MarshalRun(PeelRunOutcome outcome)
	{
		Dispatcher.Invoke(new Action(delegate
		{
			ShowRunOutcome(outcome);
		}));
	}

	private Dictionary<string, TypeConflictAction> ResolveConflicts(List<TypeConflict> conflicts)
	{
		// This is the typed Dispatcher.Invoke. Because ShowDialog blocks, the calling handler
		// waits for the user's answer, and decisions are merged before being returned.
		return Dispatcher.Invoke(delegate
		{
			Dictionary<string, TypeConflictAction> dictionary = ConflictDialog.ShowConflictDialog(conflicts, this);
			if (dictionary != null)
			{
				foreach (KeyValuePair<string, TypeConflictAction> item in dictionary)
				{
					conflictDecisions[item.Key] = item.Value;
				}
			}
			return dictionary;
		});
	}

	private void Window_Closed(object sender, EventArgs e)
	{
		// Lets the command that opened the window drop its reference.
		closedCallback?.Invoke();
	}
}
