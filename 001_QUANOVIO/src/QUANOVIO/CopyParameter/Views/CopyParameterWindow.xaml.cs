using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using QUANOVIO.CopyParameter.Handlers;
using QUANOVIO.CopyParameter.Models;
using QUANOVIO.CopyParameter.Services;
using QUANOVIO.Shared;
using Microsoft.Win32;
using App.Failures;

namespace QUANOVIO.CopyParameter.Views
{
	public partial class CopyParameterWindow : Window
	{
		private readonly UIApplication uiApp;

		private readonly CopyParamHandler handler;

		private readonly ExternalEvent externalEvent;

		private bool busy;

		private readonly List<SharedParamItem> paramItems = new List<SharedParamItem>();

		private readonly List<CategoryPick> categories = new List<CategoryPick>();

		private readonly List<TargetFileItem> folderTargets = new List<TargetFileItem>();

		private readonly List<TargetFileItem> collectedTargets = new List<TargetFileItem>();

		private ListCollectionView paramView;

		private readonly List<string> paramFiles = new List<string>();

		private string docKey = "";

		private int nextOrder;

		private List<object> dragSelection = new List<object>();

		private readonly Dictionary<ListBox, int> listIndexes = new Dictionary<ListBox, int>();

		private DuplicateParameterWindow queueWindow;

		private Action<CopyParamLinkResult?> linkChosen;

		private bool deliveryMode;

		private bool linkMode;

		private CopyParamLinkResult? linkExisting;

		private static bool hostSkipDefault;

		private bool sortByName;

		private DispatcherTimer scanTimer;

		private bool suppressEvents;

		/// <summary>
		/// ApplySort and ApplyGrouping are set before the view is bound, so the list first appears
		/// sorted and grouped. The handler callbacks are assigned here and are replaced for each
		/// new window.
		/// </summary>
		public CopyParameterWindow(UIApplication uiApp, CopyParamHandler handler, ExternalEvent ev)
		{
		  this.InitializeComponent();
		  this.uiApp = uiApp;
		  this.handler = handler;
		  this.externalEvent = ev;
		  FontScaler.Attach(this);
		  TypeAhead.Attach(this);
		  ThemeManager.Initialize();
		  this.ApplyTheme(ThemeManager.ForWindow(this));
		  ThemeManager.SetToggle(this.themeButton, ThemeManager.ForWindow(this));
		  this.handler.OnCollected = this.HandleCollected;
		  this.handler.OnProgress = this.HandleProgress;
		  this.handler.OnFileDone = this.HandleFileDone;
		  this.handler.OnDone = this.HandleDone;
		  this.paramView = new ListCollectionView(this.paramItems);
		  this.paramView.Filter = new Predicate<object>(this.ParamFilter);
		  this.ApplySort();
		  this.ApplyGrouping();
		  this.paramList.ItemsSource = this.paramView;
		  this.categoryList.ItemsSource = this.categories;
		  this.hostPanel.Visibility = (HostSwap.Available ? Visibility.Visible : Visibility.Collapsed);
		  this.hostSkipCheck.IsChecked = hostSkipDefault;
		  // Writes the static default, so later windows in the same session start with the same
		  // host choice.
		  this.StoreHostSkip();
		  this.worksetSkipButton.Content = WorksetSkip.ButtonText();
		  this.Loaded += new RoutedEventHandler(this.Window_Loaded);
		  this.openWindowButton.Visibility = ((App.CopyParamQueue != null) ? Visibility.Visible : Visibility.Collapsed);
		}

		/// <summary>
		/// An open queue window is brought back instead of creating a second one. When it closes,
		/// the data is collected again, and any failure of that new collection is ignored.
		/// </summary>
		private void OpenWindowButton_Click(object o, RoutedEventArgs p)
		{
		  RevitQueue queue = App.CopyParamQueue;
		  if (queue == null)
		  {
		    return;
		  }
		  if (this.queueWindow != null && this.queueWindow.IsLoaded)
		  {
		    WindowHelper.Restore(this.queueWindow);
		    return;
		  }
		  this.queueWindow = new DuplicateParameterWindow(new Action<Action<UIApplication>>(action => queue.Post(action)), true)
		  {
		    Owner = this
		  };
		  this.queueWindow.Closed += delegate
		  {
		    this.queueWindow = null;
		    try
		    {
		      this.StartCollect();
		    }
		    catch
		    {
		    }
		  };
		  this.queueWindow.Show();
		}

		/// <summary>
		/// Must be called before the window loads, because it adds a Loaded handler. That handler
		/// runs after Window_Loaded, so collection has already been requested when the folder tab
		/// is disabled.
		/// </summary>
		public void EnterScheduleLinkMode(Action<CopyParamLinkResult?> onChosen, string caller = "Schedule Plus", CopyParamLinkResult? current = null)
		{
		  this.linkChosen = onChosen;
		  this.linkMode = true;
		  this.linkExisting = current;
		  base.Title = "選定項目差入 - " + caller + Lang.T(" へのリンク設定", " Link");
		  this.startButton.Content = Lang.T(caller + " へリンク", "Link to " + caller);
		  this.hostPanel.Visibility = Visibility.Collapsed;
		  this.Loaded += new RoutedEventHandler(this.ScheduleLinkMode_Loaded);
		}

		public void EnterDeliveryLinkMode(Action<CopyParamLinkResult?> onChosen, CopyParamLinkResult? current = null)
		{
		  this.linkChosen = onChosen;
		  this.linkMode = true;
		  this.linkExisting = current;
		  this.deliveryMode = true;
		  base.Title = "選定項目差入 - " + Lang.T("⇒ 位置合わせ納品調書 へのリンク設定", "⇒ Delivery Schedule Link");
		  this.startButton.Content = Lang.T("納品調書へリンク", "Link to Delivery Schedule");
		  this.hostPanel.Visibility = Visibility.Collapsed;
		  this.Loaded += new RoutedEventHandler(this.DeliveryLinkMode_Loaded);
		}

		/// <summary>
		/// Runs after RestoreState in ApplyCollected, so in link mode the caller's existing
		/// selection replaces the stored per-document state. With no existing result, every
		/// parameter is unchecked and collected targets are cleared.
		/// </summary>
		private void ApplyLinkState()
		{
		  if (!this.linkMode)
		  {
		    return;
		  }
		  this.suppressEvents = true;
		  try
		  {
		    CopyParamLinkResult? val = this.linkExisting;
		    // Maps a Guid to its 1-based position in the existing plans. The first occurrence
		    // wins, so plans [A, B, A] give A=1, B=2.
		    Dictionary<Guid, int> val2 = new Dictionary<Guid, int>();
		    if (val != null)
		    {
		      for (int i = 0; i < val.Plans.Count; i++)
		      {
		        if (!val2.ContainsKey(val.Plans[i].Guid))
		        {
		          val2[val.Plans[i].Guid] = i + 1;
		        }
		      }
		    }
		    foreach (SharedParamItem item in this.paramItems)
		    {
		      int value;
		      item.Selected = val2.TryGetValue(item.Guid, out value);
		      item.Order = (item.Selected ? value : 0);
		    }
		    // The next checked parameter gets Order = count + 1, after the restored ones.
		    this.nextOrder = val2.Count;
		    if (val != null)
		    {
		      if (val.Mode == ExistingParamMode.Overwrite)
		      {
		        this.overwriteRadio.IsChecked = true;
		      }
		      else if (val.Mode == ExistingParamMode.Skip)
		      {
		        this.skipExistingRadio.IsChecked = true;
		      }
		      else
		      {
		        this.ignoreExistingRadio.IsChecked = true;
		      }
		      // In delivery mode, targets are neither restored nor cleared, because no target
		      // files are passed back there.
		      if (!this.deliveryMode)
		      {
		        foreach (TargetFileItem item2 in this.collectedTargets)
		        {
		          TargetFileItem q = item2;
		          q.Selected = val.Targets.Any((TargetFileItem t) => string.Equals(t.FullPath, q.FullPath, StringComparison.OrdinalIgnoreCase));
		        }
		      }
		    }
		    else if (!this.deliveryMode)
		    {
		      foreach (TargetFileItem item3 in this.collectedTargets)
		      {
		        item3.Selected = false;
		      }
		    }
		  }
		  catch
		  {
		  }
		  finally
		  {
		    this.suppressEvents = false;
		  }
		}

		private void HostSkipCheck_Click(object o, RoutedEventArgs p)
		{
		  this.StoreHostSkip();
		}

		/// <summary>
		/// The workset dialog gets the checked files, or all files on the current tab when none are
		/// checked.
		/// </summary>
		private void WorksetSkipButton_Click(object o, RoutedEventArgs p)
		{
		  List<TargetFileItem> q = this.CurrentTargets();
		  List<string> list = q.Where((TargetFileItem i) => i.Selected).Select((TargetFileItem i) => i.FullPath).ToList();
		  if (list.Count == 0)
		  {
		    list = q.Select((TargetFileItem i) => i.FullPath).ToList();
		  }
		  if (WorksetSkip.Pick(this, list, "Copy Parameter"))
		  {
		    this.worksetSkipButton.Content = WorksetSkip.ButtonText();
		  }
		}

		private void StoreHostSkip()
		{
		  hostSkipDefault = this.hostSkipCheck.IsChecked.GetValueOrDefault();
		}

		private void StartCollect()
		{
		  this.SetBusy(true, Lang.T("項目・カテゴリー・ファイルを収集中…", "Collecting parameters, categories and files…"));
		  this.handler.Mode = CopyParamMode.Collect;
		  SafeEvent.RaiseQueued(this.externalEvent);
		}

		/// <summary>
		/// On error, the previous lists stay as they were and only the message changes. Stored
		/// state is restored before link state, and both are applied before the views refresh.
		/// </summary>
		private void ApplyCollected(List<SharedParamItem>? o, List<CategoryPick>? p, List<TargetFileItem>? q, string? r)
		{
		  this.SetBusy(false, null);
		  if (r != null)
		  {
		    this.SetMessage(Lang.T("エラー: ", "Error: ") + r);
		    return;
		  }
		  this.docKey = this.handler.DocKey ?? "";
		  this.paramItems.Clear();
		  if (o != null)
		  {
		    foreach (SharedParamItem item in o)
		    {
		      this.paramItems.Add(item);
		    }
		  }
		  this.categories.Clear();
		  if (p != null)
		  {
		    this.categories.AddRange(p);
		  }
		  this.collectedTargets.Clear();
		  if (q != null)
		  {
		    this.collectedTargets.AddRange(q);
		  }
		  this.LoadParamFiles();
		  this.RestoreState();
		  this.ApplyLinkState();
		  this.paramView.Refresh();
		  this.categoryList.Items.Refresh();
		  this.BindTargetList();
		  bool flag = !this.UseSourceCats;
		  this.categorySearchBox.IsEnabled = flag;
		  this.categoryList.IsEnabled = flag;
		  this.categoryList.Opacity = (flag ? 1.0 : 0.45);
		  this.UpdateCategoryText();
		  string obj = Lang.T("項目 " + this.paramItems.Count + " 件 / カテゴリー " + this.categories.Count + " 件 / ファイル " + this.collectedTargets.Count + " 件 を取得しました。", this.paramItems.Count + " params / " + this.categories.Count + " categories / " + this.collectedTargets.Count + " files collected.");
		  this.SetMessage(obj);
		  // With no parameters, this warning replaces the count message.
		  if (this.paramItems.Count == 0)
		  {
		    this.SetMessage(Lang.T("⚠ 共有パラメーター項目がありません。ファイルタブ ⑨ で共有パラメーターファイルを読み込むか、パラメーター管理を開き、共有パラメーターファイル未設定でも出る「エクスポート」から作成してください。", "⚠ No shared parameters. Load a file in Files tab ⑨ or, in Manage Parameters, use \"Export\" (available also without a shared file) to create one."));
		  }
		}

		private void CollectButton_Click(object o, RoutedEventArgs p)
		{
		  if (!this.busy)
		  {
		    this.StartCollect();
		  }
		}

		private void ParamSearchBox_TextChanged(object o, TextChangedEventArgs p)
		{
		  if (this.paramView != null)
		  {
		    this.paramView.Refresh();
		  }
		}

		/// <summary>
		/// An empty search shows everything. Items with a null name never match a non-empty search.
		/// </summary>
		private bool ParamFilter(object o)
		{
		  if (!(o is SharedParamItem sharedParamItem))
		  {
		    return false;
		  }
		  string text = ((this.paramSearchBox == null) ? "" : (this.paramSearchBox.Text ?? "").Trim());
		  if (text.Length == 0)
		  {
		    return true;
		  }
		  string name = sharedParamItem.Name;
		  return name != null && name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}

		private void GroupByFileCheck_Click(object o, RoutedEventArgs p)
		{
		  this.ApplyGrouping();
		}

		private void ApplyGrouping()
		{
		  if (this.paramView == null)
		  {
		    return;
		  }
		  try
		  {
		    this.paramView.GroupDescriptions.Clear();
		    if (this.groupByFileCheck == null || this.groupByFileCheck.IsChecked.GetValueOrDefault())
		    {
		      this.paramView.GroupDescriptions.Add(new PropertyGroupDescription("SourceFile"));
		    }
		  }
		  catch
		  {
		  }
		}

		/// <summary>
		/// The handler's current shared parameter file comes first, then files stored for this
		/// document. Duplicates are removed case-insensitively.
		/// </summary>
		private void LoadParamFiles()
		{
		  CopyParamStore.State state = CopyParamStore.For(this.docKey);
		  this.paramFiles.Clear();
		  if (!string.IsNullOrWhiteSpace(this.handler.SharedParamFilePath))
		  {
		    this.paramFiles.Add(this.handler.SharedParamFilePath);
		  }
		  foreach (string paramFile in state.ParamFiles)
		  {
		    if (!this.paramFiles.Any((string a) => string.Equals(a, paramFile, StringComparison.OrdinalIgnoreCase)))
		    {
		      this.paramFiles.Add(paramFile);
		    }
		  }
		  this.RefreshSourceGroups();
		}

		/// <summary>
		/// When a Guid appears in several files, the first file wins. Files that cannot be read or
		/// are empty are skipped and left out of the summary.
		/// </summary>
		private void RefreshSourceGroups()
		{
		  Dictionary<Guid, SharedParamFileReader.Entry> dictionary = new Dictionary<Guid, SharedParamFileReader.Entry>();
		  List<string> list = new List<string>();
		  foreach (string mu in this.paramFiles)
		  {
		    Dictionary<Guid, SharedParamFileReader.Entry> dictionary2;
		    try
		    {
		      dictionary2 = SharedParamFileReader.Read(mu);
		    }
		    catch
		    {
		      continue;
		    }
		    if (dictionary2.Count == 0)
		    {
		      continue;
		    }
		    list.Add(Path.GetFileName(mu));
		    foreach (KeyValuePair<Guid, SharedParamFileReader.Entry> item in dictionary2)
		    {
		      if (!dictionary.ContainsKey(item.Key))
		      {
		        dictionary[item.Key] = item.Value;
		      }
		    }
		  }
		  foreach (SharedParamItem item2 in this.paramItems)
		  {
		    if (dictionary.TryGetValue(item2.Guid, out var value))
		    {
		      item2.SourceFile = value.File;
		      item2.SourceGroup = value.Group;
		    }
		    else
		    {
		      item2.SourceFile = null;
		      item2.SourceGroup = null;
		    }
		    string file = string.IsNullOrWhiteSpace(item2.SourceFile) ? null : item2.SourceFile;
		    string group = string.IsNullOrWhiteSpace(item2.RevitGroup) ? null : item2.RevitGroup;
		    // The header is "file / group" when both exist, otherwise whichever exists, otherwise
		    // "(No group)". The XAML group header shows the first item's header in each file
		    // group.
		    if (file == null || group == null)
		    {
		      item2.GroupHeader = group ?? file ?? Lang.T("（グループなし）", "(No group)");
		    }
		    else
		    {
		      item2.GroupHeader = file + " / " + group;
		    }
		  }
		  if (this.fileSummaryText != null)
		  {
		    this.fileSummaryText.Text = ((list.Count == 0) ? Lang.T("未読込（ファイルなし・作成はエクスポート）", "Not loaded (no file — create one with Export)") : Lang.T("読込中: ", "Loaded: ") + string.Join(", ", list.ToArray()));
		  }
		}

		private void LoadParamFileButton_Click(object o, RoutedEventArgs p)
		{
		  OpenFileDialog val = new OpenFileDialog();
		  val.Title = Lang.T("共有パラメーターファイルを読み込む", "Load shared parameter file");
		  val.Filter = Lang.T("共有パラメーターファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*", "Shared parameter file (*.txt)|*.txt|All files (*.*)|*.*");
		  val.Multiselect = true;
		  OpenFileDialog val2 = val;
		  if (!val2.ShowDialog(this).GetValueOrDefault())
		  {
		    return;
		  }
		  CopyParamStore.State state = CopyParamStore.For(this.docKey);
		  string[] fileNames = val2.FileNames;
		  // New paths are also added to the per-document store, so they are read again on the next
		  // collect.
		  foreach (string path in fileNames)
		  {
		    if (!this.paramFiles.Any((string a) => string.Equals(a, path, StringComparison.OrdinalIgnoreCase)))
		    {
		      this.paramFiles.Add(path);
		      state.ParamFiles.Add(path);
		    }
		  }
		  this.RefreshSourceGroups();
		  this.paramView.Refresh();
		}

		/// <summary>
		/// Keeps the ordering rule: checked items hold Order 1..n with no gaps, and unchecked items
		/// hold 0. Checked items still at 0 go to the end. For example, orders 3, 0, 7 become 1
		/// (was 3), 2 (was 7), 3 (was 0).
		/// </summary>
		private void CompactOrder()
		{
		  int num = 0;
		  foreach (SharedParamItem item in from i in this.paramItems
		    where i.Selected
		    orderby (i.Order != 0) ? i.Order : int.MaxValue
		    select i)
		  {
		    item.Order = ++num;
		  }
		  foreach (SharedParamItem item2 in this.paramItems.Where((SharedParamItem i) => !i.Selected))
		  {
		    item2.Order = 0;
		  }
		  this.nextOrder = num;
		}

		private void MoveUpButton_Click(object o, RoutedEventArgs p)
		{
		  this.MoveOrder(-1);
		}

		private void MoveDownButton_Click(object o, RoutedEventArgs p)
		{
		  this.MoveOrder(1);
		}

		/// <summary>
		/// Numbers the checked items by their position in the source, not by the order they were
		/// checked. Any manual order is discarded.
		/// </summary>
		private void RenumberButton_Click(object o, RoutedEventArgs p)
		{
		  int num = 0;
		  foreach (SharedParamItem item in from i in this.paramItems
		    where i.Selected
		    orderby i.SourceIndex
		    select i)
		  {
		    item.Order = ++num;
		  }
		  this.nextOrder = num;
		  this.SetMessage(Lang.T("選定した項目に 1〜" + num + " の差入順を付けました。", "Numbered the selected params 1–" + num + "."));
		}

		private void SortToggleButton_Click(object o, RoutedEventArgs p)
		{
		  this.sortByName = !this.sortByName;
		  this.ApplySort();
		}

		private void ApplySort()
		{
		  if (this.paramView == null)
		  {
		    return;
		  }
		  try
		  {
		    this.paramView.CustomSort = new ParamSortComparer(this.sortByName);
		    if (this.sortToggleButton != null)
		    {
		      this.sortToggleButton.Content = ((!this.sortByName) ? Lang.T("名前順へ切替", "Switch to name order") : Lang.T("差入順へ切替", "Switch to stored order"));
		    }
		  }
		  catch
		  {
		  }
		}

		/// <summary>
		/// The swap only works because CompactOrder keeps orders contiguous. Moving the first item
		/// up or the last item down finds no neighbour and does nothing.
		/// </summary>
		private void MoveOrder(int o)
		{
		  if (!(this.paramList.SelectedItem is SharedParamItem sharedParamItem) || !sharedParamItem.Selected || sharedParamItem.Order <= 0)
		  {
		    this.SetMessage(Lang.T("順序を変えたい項目を选択してください。", "Select a parameter whose order you want to change."));
		    return;
		  }
		  int target = sharedParamItem.Order + o;
		  SharedParamItem sharedParamItem2 = this.paramItems.FirstOrDefault((SharedParamItem i) => i.Selected && i.Order == target);
		  if (sharedParamItem2 != null)
		  {
		    sharedParamItem2.Order = sharedParamItem.Order;
		    sharedParamItem.Order = target;
		  }
		}

		/// <summary>
		/// Only items passing the search filter are affected. Newly checked items are added after
		/// the existing order before it is compacted.
		/// </summary>
		private void SelectAllParams_Click(object o, RoutedEventArgs p)
		{
		  foreach (SharedParamItem item in this.VisibleParams())
		  {
		    item.Selected = true;
		    if (item.Order == 0)
		    {
		      item.Order = ++this.nextOrder;
		    }
		  }
		  this.CompactOrder();
		  this.UpdateCategoryText();
		}

		private void ClearParams_Click(object o, RoutedEventArgs p)
		{
		  foreach (SharedParamItem item in this.VisibleParams())
		  {
		    item.Selected = false;
		    item.Order = 0;
		  }
		  this.CompactOrder();
		  this.UpdateCategoryText();
		}

		/// <summary>
		/// Returns a list of the filtered view's current items, so callers work on a fixed set
		/// while they change Selected and Order.
		/// </summary>
		private IEnumerable<SharedParamItem> VisibleParams()
		{
		  if (this.paramView != null)
		  {
		    return this.paramView.Cast<SharedParamItem>().ToList();
		  }
		  return this.paramItems;
		}

		private void ParamCheck_Click(object o, RoutedEventArgs p)
		{
		  this.ApplyCheckToSelection<SharedParamItem>(o, this.paramList, this.SetParamChecked);
		  this.CompactOrder();
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void ParamCategoryButton_Click(object o, RoutedEventArgs p)
		{
		  Button val = o as Button;
		  if (!(((val == null) ? null : val.Tag) is SharedParamItem q))
		  {
		    return;
		  }
		  if (new CategoryPickDialog(this.categories, q, this.GetCategoriesFor(q))
		  {
		    Owner = this
		  }.ShowDialog().GetValueOrDefault())
		  {
		    this.UpdateCategoryText();
		    this.UpdateStartButton();
		  }
		}

		/// <summary>
		/// Defaults to source categories while the radio button does not exist yet during
		/// initialization.
		/// </summary>
		private bool UseSourceCats
		{
		  get
		  {
		    if (this.useSourceRadio != null)
		    {
		      return this.useSourceRadio.IsChecked.GetValueOrDefault();
		    }
		    return true;
		  }
		}

		/// <summary>
		/// The XAML IsChecked="True" raises Checked during InitializeComponent, before the other
		/// controls exist. Events before Loaded are therefore ignored. TargetTab_Checked follows
		/// the same rule.
		/// </summary>
		private void CategoryMode_Checked(object o, RoutedEventArgs p)
		{
		  if (!base.IsLoaded)
		  {
		    return;
		  }
		  bool flag = !this.UseSourceCats;
		  this.categorySearchBox.IsEnabled = flag;
		  this.categoryList.IsEnabled = flag;
		  this.categoryList.Opacity = (flag ? 1.0 : 0.45);
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void CategorySearchBox_TextChanged(object o, TextChangedEventArgs p)
		{
		  string text = (this.categorySearchBox.Text ?? "").Trim();
		  foreach (CategoryPick mun in this.categories)
		  {
		    mun.Visible = text.Length == 0 || (mun.Name != null && mun.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0);
		  }
		}

		/// <summary>
		/// Only categories visible under the current search are cleared. Select All follows the
		/// same rule.
		/// </summary>
		private void ClearCategories_Click(object o, RoutedEventArgs p)
		{
		  foreach (CategoryPick mun in this.categories)
		  {
		    if (mun.Visible)
		    {
		      mun.Selected = false;
		    }
		  }
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void CategoryCheck_Click(object o, RoutedEventArgs p)
		{
		  this.ApplyCheckToSelection<CategoryPick>(o, this.categoryList, delegate(CategoryPick i, bool v)
		  {
		    i.Selected = v;
		  });
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void SelectAllCategories_Click(object o, RoutedEventArgs p)
		{
		  foreach (CategoryPick mun in this.categories)
		  {
		    if (mun.Visible)
		    {
		      mun.Selected = true;
		    }
		  }
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private List<int> CheckedCategoryIds()
		{
		  return (from i in this.categories
		    where i.Selected
		    select i.Bic).ToList();
		}

		private void UpdateCategoryText()
		{
		  List<string> list = (from i in this.categories
		    where i.Selected
		    select i.Name).ToList();
		  string text = ((list.Count == 0) ? Lang.T("（未選択）", "(none)") : string.Join(", ", list.ToArray()));
		  // ToDictionary throws if two categories share a Bic, so the collected categories must be
		  // unique by Bic. Own category ids not in this list are left out of the text.
		  Dictionary<int, string> names = this.categories.ToDictionary((CategoryPick i) => i.Bic, (CategoryPick i) => i.Name);
		  bool useSourceCats = this.UseSourceCats;
		  foreach (SharedParamItem mum in this.paramItems)
		  {
		    if (mum.UseOwn)
		    {
		      List<string> list2 = mum.OwnCategories.Select((int id) => names.ContainsKey(id) ? names[id] : null).Where((string n) => n != null).ToList();
		      mum.CategoryText = "カテゴリー: " + ((list2.Count == 0) ? Lang.T("（個別・未設定）", "(custom, not set)") : string.Join(", ", list2.ToArray()));
		    }
		    else if (useSourceCats)
		    {
		      mum.CategoryText = "カテゴリー: " + ((mum.SourceCategoryIds.Count != 0) ? mum.SourceCategories : Lang.T("（ソースにカテゴリーなし）", "(no categories in source)"));
		    }
		    else
		    {
		      mum.CategoryText = "カテゴリー: " + text;
		    }
		  }
		}

		/// <summary>
		/// Category priority for a parameter: its own categories first, then the source categories
		/// in source mode, then the common checked categories. A copy is returned each time.
		/// </summary>
		private List<int> GetCategoriesFor(SharedParamItem o)
		{
		  if (o.UseOwn)
		  {
		    return o.OwnCategories.ToList();
		  }
		  if (this.UseSourceCats)
		  {
		    return o.SourceCategoryIds.ToList();
		  }
		  return this.CheckedCategoryIds();
		}

		private void TargetTab_Checked(object o, RoutedEventArgs p)
		{
		  if (!base.IsLoaded)
		  {
		    return;
		  }
		  bool num = this.folderTabRadio.IsChecked.GetValueOrDefault();
		  this.folderPanel.Visibility = (num ? Visibility.Visible : Visibility.Collapsed);
		  this.BindTargetList();
		  this.UpdateStartButton();
		}

		/// <summary>
		/// The source is set to null first because reassigning the same plain List would not
		/// regenerate the items.
		/// </summary>
		private void BindTargetList()
		{
		  bool flag = this.folderTabRadio == null || this.folderTabRadio.IsChecked.GetValueOrDefault();
		  this.targetList.ItemsSource = null;
		  this.targetList.ItemsSource = (flag ? this.folderTargets : this.collectedTargets);
		}

		private List<TargetFileItem> CurrentTargets()
		{
		  if (!this.folderTabRadio.IsChecked.GetValueOrDefault())
		  {
		    return this.collectedTargets;
		  }
		  return this.folderTargets;
		}

		private void BrowseFolder_Click(object o, RoutedEventArgs p)
		{
		  string picked = ExplorerFolderPicker.Pick(Lang.T("図面フォルダーを選択してください", "Select the drawing folder"), this.folderBox.Text);
		  if (!string.IsNullOrEmpty(picked))
		  {
		    this.folderBox.Text = picked;
		    this.ScanFolder(interactive: false);
		  }
		}

		/// <summary>
		/// Debounces typing: each change restarts a 400 ms timer, so only the last edit triggers a
		/// scan. Changes before Loaded or during restore are ignored.
		/// </summary>
		private void FolderBox_TextChanged(object o, TextChangedEventArgs p)
		{
		  if (!base.IsLoaded || this.suppressEvents)
		  {
		    return;
		  }
		  if (this.scanTimer == null)
		  {
		    this.scanTimer = new DispatcherTimer
		    {
		      Interval = TimeSpan.FromMilliseconds(400)
		    };
		    this.scanTimer.Tick += new EventHandler(this.ScanTimer_Tick);
		  }
		  this.scanTimer.Stop();
		  this.scanTimer.Start();
		}

		/// <summary>
		/// When interactive is false (the Browse path), a missing folder also produces a message.
		/// Typing and restore clear the list without a message.
		/// </summary>
		private void ScanFolder(bool interactive)
		{
		  string text = (this.folderBox.Text ?? "").Trim();
		  if (!Directory.Exists(text))
		  {
		    this.folderTargets.Clear();
		    this.BindTargetList();
		    this.UpdateStartButton();
		    if (!interactive)
		    {
		      this.SetMessage(Lang.T("フォルダーが存在しません。ファイルタブ セクション ① からセットしてください。", "The folder doesn't exist. Set one in Files tab section ①."));
		    }
		    return;
		  }
		  this.folderTargets.Clear();
		  int cancelled = 0;
		  try
		  {
		    foreach (string text2 in SafeScan.FilesWithProgress(text, "*.rvt", out cancelled))
		    {
		      if (!IsNumberedBackup(Path.GetFileNameWithoutExtension(text2)))
		      {
		        // The path relative to the chosen folder. Trailing separators are trimmed so
		        // "C:\a" and "C:\a\" both give "b\c.dwg" for "C:\a\b\c.dwg".
		        string subText = text2.Length > text.Length ? text2.Substring(text.TrimEnd('\\', '/').Length).TrimStart('\\', '/') : text2;
		        this.folderTargets.Add(new TargetFileItem
		        {
		          Selected = true,
		          Name = Path.GetFileName(text2),
		          FullPath = text2,
		          SubText = subText
		        });
		      }
		    }
		  }
		  catch (Exception ex)
		  {
		    this.SetMessage(Lang.T("フォルダースキャンエラー: ", "Folder scan error: ") + ex.Message);
		    return;
		  }
		  this.folderTargets.Sort((TargetFileItem a, TargetFileItem b) => string.Compare(a.SubText, b.SubText, StringComparison.CurrentCulture));
		  this.BindTargetList();
		  this.UpdateStartButton();
		  string text3 = Lang.T("検出: " + this.folderTargets.Count + " 件", "Detected: " + this.folderTargets.Count + " files");
		  // A positive cancelled value is the cap at which the scan stopped, so the list may be
		  // incomplete.
		  string text4 = ((cancelled <= 0) ? "" : Lang.T("  （上限 " + cancelled + " 件で打ち切り・ファイルを減らしてください）", "  (capped at " + cancelled + " — narrow the folder)"));
		  this.SetMessage(text3 + text4);
		}

		/// <summary>
		/// True only when the text after the last dot is exactly four digits. "plan.0012" is true,
		/// while "plan.12", "plan.12345" and "plan" are false. Callers pass the name without its
		/// extension, so "plan.0012.dwg" is skipped.
		/// </summary>
		private static bool IsNumberedBackup(string value)
		{
		  if (string.IsNullOrEmpty(value))
		  {
		    return false;
		  }
		  int num = value.LastIndexOf('.');
		  if (num < 0 || value.Length - num - 1 != 4)
		  {
		    return false;
		  }
		  for (int i = num + 1; i < value.Length; i++)
		  {
		    if (!char.IsDigit(value[i]))
		    {
		      return false;
		    }
		  }
		  return true;
		}

		private void SelectAllTargets_Click(object o, RoutedEventArgs p)
		{
		  foreach (TargetFileItem item in this.CurrentTargets())
		  {
		    item.Selected = true;
		  }
		  this.UpdateStartButton();
		}

		private void ClearTargets_Click(object o, RoutedEventArgs p)
		{
		  foreach (TargetFileItem item in this.CurrentTargets())
		  {
		    item.Selected = false;
		  }
		  this.UpdateStartButton();
		}

		private void TargetCheck_Click(object o, RoutedEventArgs p)
		{
		  this.ApplyCheckToSelection<TargetFileItem>(o, this.targetList, delegate(TargetFileItem i, bool v)
		  {
		    i.Selected = v;
		  });
		  this.UpdateStartButton();
		}

		private void StartButton_Click(object o, RoutedEventArgs p)
		{
		  if (this.busy)
		  {
		    return;
		  }
		  this.CompactOrder();
		  List<SharedParamItem> list = (from i in this.paramItems
		    where i.Selected && i.Order > 0
		    orderby i.Order
		    select i).ToList();
		  if (list.Count == 0)
		  {
		    Msg.Notify(this, Lang.T("コピーする共有パラメーター項目を選択してください。", "Select the shared parameter(s) to copy."), "Copy Parameter");
		    return;
		  }
		  // Parameters that resolve to no categories are left out of the plans and listed as "Not
		  // set" in the confirmation. If none remain, nothing runs.
		  List<ParamPlan> list2 = new List<ParamPlan>();
		  List<string> list3 = new List<string>();
		  foreach (SharedParamItem item in list)
		  {
		    List<int> list4 = this.GetCategoriesFor(item);
		    if (list4.Count == 0)
		    {
		      list3.Add(item.Name);
		    }
		    else
		    {
		      list2.Add(new ParamPlan
		      {
		        Guid = item.Guid,
		        Name = item.Name,
		        IsInstance = item.IsInstance,
		        Categories = list4
		      });
		    }
		  }
		  if (list2.Count == 0)
		  {
		    Msg.Notify(this, UseSourceCats ? Lang.T("選択した項目にソースのカテゴリーがありません（「カスタム」に切替で個別指定できます）。", "The selected parameters have no categories in the source (use \"Custom\" to assign them individually).") : Lang.T("カテゴリーを選択してください。", "Select at least one category."), "Copy Parameter");
		    return;
		  }
		  // Delivery mode always sends an empty target list and skips the target check.
		  List<TargetFileItem> list6 = this.deliveryMode ? new List<TargetFileItem>() : this.CurrentTargets().Where((TargetFileItem i) => i.Selected).ToList();
		  if (list6.Count == 0 && !this.deliveryMode)
		  {
		    Msg.Notify(this, Lang.T("コピー先の図面ファイルをファイルタブでチェックしてください。", "Check the target drawing files in the Files tab."), "Copy Parameter");
		    return;
		  }
		  // Link mode returns the selection instead of copying. The callback is taken into a local
		  // and called only after Close, so the caller receives the result once this window has
		  // closed. Window_Closing saves state again during Close.
		  if (this.linkChosen != null)
		  {
		    this.SaveState();
		    CopyParamLinkResult result = new CopyParamLinkResult
		    {
		      Plans = list2,
		      Targets = list6,
		      Mode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? ExistingParamMode.Skip : ExistingParamMode.Keep) : ExistingParamMode.Overwrite)
		    };
		    Action<CopyParamLinkResult?> chosen = this.linkChosen;
		    base.Close();
		    chosen(result);
		    return;
		  }
		  string text = Lang.T("対象ファイル: " + list6.Count + " 件 / 選択項目: " + list2.Count + " 件" + "\n\nコピーを実行しますか?", list2.Count + " params will be copied to " + list6.Count + " files." + "\n\nRun the copy?");
		  if (list3.Count > 0)
		  {
		    text = Lang.T("⚠未設定: " + string.Join(", ", list3.ToArray()) + "\n", "⚠ Not set: " + string.Join(", ", list3.ToArray()) + "\n") + text;
		  }
		  // The confirmation lists at most six names. With 9 plans it shows six names, then "… 9
		  // in total".
		  string more = (list2.Count <= 6) ? "" : Lang.T("\n      …全 " + list2.Count + " 件", "\n      … " + list2.Count + " in total");
		  text = Lang.T("項目: ", "Params: ") + string.Join("\n      ", list2.Take(6).Select((ParamPlan q) => q.Name).ToArray()) + more + "\n" + text;
		  if (this.overwriteRadio.IsChecked.GetValueOrDefault())
		  {
		    text = Lang.T("⚠ 既存のパラメーター値も上書きします。\n", "⚠ Existing parameter values will be overwritten.\n") + text;
		  }
		  if (Msg.Show(text, "Copy Parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		  {
		    return;
		  }
		  this.SaveState();
		  // Statuses are cleared before the run, so the per-file refreshes only show results from
		  // this run.
		  foreach (TargetFileItem item2 in list6)
		  {
		    item2.Status = "";
		  }
		  this.targetList.Items.Refresh();
		  this.handler.Mode = CopyParamMode.Apply;
		  this.handler.Plans = list2;
		  this.handler.Targets = list6;
		  // Overwrite takes precedence over Skip. With neither checked, the mode is Keep.
		  // SaveState uses the same choice, stored as 0 = Keep, 1 = Overwrite, 2 = Skip.
		  this.handler.ExistingMode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? ExistingParamMode.Skip : ExistingParamMode.Keep) : ExistingParamMode.Overwrite);
		  // Closing the host is requested only when the host panel is shown. It is hidden when
		  // HostSwap is unavailable and in both link modes.
		  this.handler.CloseHost = (this.hostPanel.Visibility == Visibility.Visible && this.hostSkipCheck.IsChecked.GetValueOrDefault()) ? HostCloseMode.Copy : HostCloseMode.None;
		  this.SetBusy(true, Lang.T("コピーを逐次実行しています…", "Copying sequentially…"));
		  SafeEvent.RaiseQueued(this.externalEvent);
		}

		private void Window_Closing(object? sender, CancelEventArgs e)
		{
		  this.SaveState();
		}

		private void SaveState()
		{
		  try
		  {
		    CopyParamStore.State state = CopyParamStore.For(this.docKey);
		    // Compacting first means the stored Guid list is in order with no gaps, so
		    // RestoreState can rebuild Order from list position.
		    this.CompactOrder();
		    state.Order = (from i in this.paramItems
		      where i.Selected
		      orderby i.Order
		      select i.Guid).ToList();
		    // Rebuilt from scratch, so a parameter that no longer uses its own categories loses
		    // its stored entry.
		    state.OwnCats.Clear();
		    foreach (SharedParamItem item in this.paramItems.Where((SharedParamItem i) => i.UseOwn))
		    {
		      state.OwnCats[item.Guid] = item.OwnCategories.ToList();
		    }
		    state.UseSourceCats = this.UseSourceCats;
		    state.CommonCats = this.CheckedCategoryIds();
		    state.ExistingMode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? 2 : 0) : 1);
		    state.GroupByFile = this.groupByFileCheck.IsChecked.GetValueOrDefault();
		    state.SortByName = this.sortByName;
		    state.FolderTab = this.folderTabRadio.IsChecked.GetValueOrDefault();
		    state.Folder = this.folderBox.Text ?? "";
		    // Only the selection on the current tab is stored. RestoreState applies this one set
		    // to both the folder list and the collected list.
		    state.Targets = this.CurrentTargets().Where((TargetFileItem i) => i.Selected).Select((TargetFileItem i) => i.FullPath).ToList();
		    state.Saved = true;
		  }
		  catch
		  {
		  }
		}

		private void RestoreState()
		{
		  // Stops the folder box assignment below from starting the debounced scan. The folder is
		  // scanned directly instead, and only when the folder tab was active and the folder
		  // exists.
		  this.suppressEvents = true;
		  try
		  {
		    CopyParamStore.State state = CopyParamStore.For(this.docKey);
		    if (!state.Saved)
		    {
		      // If nothing was ever saved for this document, the collected defaults stay as they
		      // are.
		      return;
		    }
		    Dictionary<Guid, int> dictionary = new Dictionary<Guid, int>();
		    for (int i = 0; i < state.Order.Count; i++)
		    {
		      if (!dictionary.ContainsKey(state.Order[i]))
		      {
		        dictionary[state.Order[i]] = i + 1;
		      }
		    }
		    foreach (SharedParamItem item in this.paramItems)
		    {
		      int value;
		      item.Selected = dictionary.TryGetValue(item.Guid, out value);
		      item.Order = (item.Selected ? value : 0);
		      // Stored own categories only switch UseOwn on. An item without a stored entry keeps
		      // the UseOwn value it was collected with.
		      if (state.OwnCats.TryGetValue(item.Guid, out var value2) && value2 != null && value2.Count > 0)
		      {
		        item.OwnCategories = new HashSet<int>(value2);
		        item.UseOwn = true;
		      }
		    }
		    this.nextOrder = state.Order.Count;
		    HashSet<int> hashSet = new HashSet<int>(state.CommonCats);
		    foreach (CategoryPick item2 in this.categories)
		    {
		      item2.Selected = hashSet.Contains(item2.Bic);
		    }
		    if (state.UseSourceCats)
		    {
		      this.useSourceRadio.IsChecked = true;
		    }
		    else
		    {
		      this.useOwnRadio.IsChecked = true;
		    }
		    if (state.ExistingMode == 1)
		    {
		      this.overwriteRadio.IsChecked = true;
		    }
		    else if (state.ExistingMode == 2)
		    {
		      this.skipExistingRadio.IsChecked = true;
		    }
		    else
		    {
		      this.ignoreExistingRadio.IsChecked = true;
		    }
		    this.groupByFileCheck.IsChecked = state.GroupByFile;
		    this.sortByName = state.SortByName;
		    this.ApplySort();
		    this.ApplyGrouping();
		    if (state.FolderTab)
		    {
		      this.folderTabRadio.IsChecked = true;
		    }
		    else
		    {
		      this.fileTabRadio.IsChecked = true;
		    }
		    this.folderBox.Text = state.Folder ?? "";
		    HashSet<string> hashSet2 = new HashSet<string>(state.Targets ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
		    if (state.FolderTab && !string.IsNullOrWhiteSpace(state.Folder) && Directory.Exists(state.Folder))
		    {
		      // The scan checks every file it finds. The loop below then sets each check from the
		      // saved paths, compared case-insensitively.
		      this.ScanFolder(interactive: true);
		    }
		    foreach (TargetFileItem item3 in this.folderTargets)
		    {
		      item3.Selected = hashSet2.Contains(item3.FullPath);
		    }
		    foreach (TargetFileItem item4 in this.collectedTargets)
		    {
		      item4.Selected = hashSet2.Contains(item4.FullPath);
		    }
		  }
		  catch
		  {
		  }
		  finally
		  {
		    this.suppressEvents = false;
		  }
		}

		/// <summary>
		/// The status line drops the check mark, while the notification shows the full text.
		/// </summary>
		private void ApplyDone(string? o)
		{
		  this.SetBusy(false, null);
		  this.targetList.Items.Refresh();
		  this.SetMessage(o.Replace("✅ ", ""));
		  Msg.Notify(this, o, "Copy Parameter");
		}

		/// <summary>
		/// The preview event runs before the ListBox changes its selection, so this keeps a
		/// selection of two or more items as it stood before the click. A single selection is
		/// stored as empty.
		/// </summary>
		private void List_PreviewMouseLeftButtonDown(object o, MouseButtonEventArgs p)
		{
		  if (!(o is ListBox listBox))
		  {
		    return;
		  }
		  List<object> list = listBox.SelectedItems.Cast<object>().ToList();
		  this.dragSelection = ((list.Count >= 2) ? list : new List<object>());
		}

		private void UpdateStartButton()
		{
		  if (this.startButton != null)
		  {
		    this.startButton.IsEnabled = !this.busy;
		  }
		}

		/// <summary>
		/// While busy, Start and Collect are both disabled. UpdateStartButton only repeats the busy
		/// state.
		/// </summary>
		private void SetBusy(bool busy, string? status)
		{
		  this.busy = busy;
		  this.startButton.IsEnabled = !busy;
		  this.collectButton.IsEnabled = !busy;
		  if (status != null)
		  {
		    this.SetMessage(status);
		  }
		}

		private void SetMessage(string? message)
		{
		  if (this.messageText != null)
		  {
		    this.messageText.Text = message;
		  }
		}

		private void CloseButton_Click(object o, RoutedEventArgs p)
		{
		  base.Close();
		}

		private void ThemeButton_Click(object o, RoutedEventArgs p)
		{
		  ThemeManager.ToggleWindow(this);
		  this.ApplyTheme(ThemeManager.ForWindow(this));
		  ThemeManager.SetToggle(this.themeButton, ThemeManager.ForWindow(this));
		}

		/// <summary>
		/// When on is true, the light palette is used. The keys must match the DynamicResource
		/// names used in the XAML.
		/// </summary>
		internal void ApplyTheme(bool on)
		{
		  if (on)
		  {
		    this.SetBrush("Fill_White", "#ffffff");
		    this.SetBrush("Bg_Window", "#F0F0F0");
		    this.SetBrush("LVBg_Normal", "#ffffff");
		    this.SetBrush("TBBg_Focused", "#ADD8F0");
		    this.SetBrush("Text_Primary", "#000000");
		    this.SetBrush("Text_Highlight", "#000000");
		    this.SetBrush("Bg_Control", "#F2F3F4");
		    this.SetBrush("Border_Normal", "#ACA899");
		    this.SetBrush("Border_Focus", "#4A86E8");
		    this.SetBrush("Btn_Bg", "#F2F3F4");
		    this.SetBrush("Btn_Border", "#ACA899");
		    this.SetBrush("Btn_Hover_Bg", "#C3D9FF");
		    this.SetBrush("Btn_Hover_Border", "#4A86E8");
		    this.SetBrush("Header_Row_Bg", "#F2F2F2");
		    this.SetBrush("Col_Sep_Color", "#DDDDDD");
		    this.SetBrush("LV_Grid_Color", "#DDDDDD");
		    this.SetBrush("LVBg_Alternate", "#F6F8FF");
		    this.SetBrush("Progress_Fill", "#1A9E3F");
		    return;
		  }
		  this.SetBrush("Fill_White", "#1F1F1F");
		  this.SetBrush("Bg_Window", "#272727");
		  this.SetBrush("LVBg_Normal", "#1F1F1F");
		  this.SetBrush("TBBg_Focused", "#1A3A5C");
		  this.SetBrush("Text_Primary", "#E6E6E6");
		  this.SetBrush("Text_Highlight", "#E6E6E6");
		  this.SetBrush("Bg_Control", "#2C2C2C");
		  this.SetBrush("Border_Normal", "#454545");
		  this.SetBrush("Border_Focus", "#789950");
		  this.SetBrush("Btn_Bg", "#3a3a3d");
		  this.SetBrush("Btn_Border", "#454545");
		  this.SetBrush("Btn_Hover_Bg", "#303F28");
		  this.SetBrush("Btn_Hover_Border", "#789950");
		  this.SetBrush("Header_Row_Bg", "#262626");
		  this.SetBrush("Col_Sep_Color", "#333333");
		  this.SetBrush("LV_Grid_Color", "#333333");
		  this.SetBrush("LVBg_Alternate", "#333333");
		  this.SetBrush("Progress_Fill", "#4CBB6C");
		}

		private void SetBrush(string key, string color)
		{
		  base.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
		}

		private void HandleCollected(List<SharedParamItem> o, List<CategoryPick> p, List<TargetFileItem> q, string r)
		{
		  // Handler callbacks are queued onto this window's dispatcher with BeginInvoke, so the
		  // handler never waits on the window and all list and control changes happen on the
		  // window's thread.
		  base.Dispatcher.BeginInvoke(new Action(() => this.ApplyCollected(o, p, q, r)));
		}

		private void HandleProgress(string o)
		{
		  base.Dispatcher.BeginInvoke(new Action(() => this.SetMessage(o)));
		}

		private void HandleFileDone(TargetFileItem o, string p)
		{
		  // The file item and text are ignored; the handler changes items in place (for example
		  // Status), and the plain List source raises no change events, so the list is re-rendered
		  // as a whole.
		  base.Dispatcher.BeginInvoke(new Action(this.RefreshTargetList));
		}

		private void RefreshTargetList()
		{
		  this.targetList.Items.Refresh();
		}

		private void HandleDone(string o)
		{
		  base.Dispatcher.BeginInvoke(new Action(() => this.ApplyDone(o)));
		}

		private void Window_Loaded(object o, RoutedEventArgs p)
		{
		  this.StartCollect();
		}

		/// <summary>
		/// Schedule link mode works only from the collected file list.
		/// </summary>
		private void ScheduleLinkMode_Loaded(object o, RoutedEventArgs p)
		{
		  try
		  {
		    this.fileTabRadio.IsChecked = true;
		    this.folderTabRadio.IsEnabled = false;
		  }
		  catch
		  {
		  }
		}

		/// <summary>
		/// Relies on the XAML layout of the target border. Everything except the row 3 panel is
		/// hidden, row 2 shrinks to Auto so the star row takes no space, and in row 3 the first
		/// child (Select All/Clear) and the last (workset button) are hidden. Only the
		/// existing-value choice remains.
		/// </summary>
		private void DeliveryLinkMode_Loaded(object o, RoutedEventArgs p)
		{
		  try
		  {
		    Grid hostGrid = this.contentBorder.Child as Grid;
		    Panel tailRow = null;
		    if (hostGrid != null)
		    {
		      foreach (UIElement child in hostGrid.Children)
		      {
		        if (Grid.GetRow(child) == 3 && child is Panel panel)
		        {
		          tailRow = panel;
		          continue;
		        }
		        child.Visibility = Visibility.Collapsed;
		      }
		      if (hostGrid.RowDefinitions.Count > 2)
		      {
		        hostGrid.RowDefinitions[2].Height = GridLength.Auto;
		      }
		    }
		    if (tailRow != null && tailRow.Children.Count > 0)
		    {
		      tailRow.Children[0].Visibility = Visibility.Collapsed;
		      tailRow.Children[tailRow.Children.Count - 1].Visibility = Visibility.Collapsed;
		    }
		    this.hostPanel.Visibility = Visibility.Collapsed;
		    this.worksetSkipButton.Visibility = Visibility.Collapsed;
		  }
		  catch
		  {
		  }
		}

		/// <summary>
		/// A re-checked item keeps its Order if it still has one. Otherwise it gets the next free
		/// number. Unchecking always resets it to 0.
		/// </summary>
		private void SetParamChecked(SharedParamItem item, bool isChecked)
		{
		  item.Selected = isChecked;
		  if (isChecked)
		  {
		    if (item.Order == 0)
		    {
		      item.Order = ++this.nextOrder;
		    }
		  }
		  else
		  {
		    item.Order = 0;
		  }
		}

		private void ScanTimer_Tick(object? sender, EventArgs e)
		{
		  // Stopped first so a single pause in typing scans once.
		  this.scanTimer.Stop();
		  this.ScanFolder(interactive: true);
		}

		private class ParamSortComparer : System.Collections.IComparer
		{
		  private readonly bool byName;

		  public ParamSortComparer(bool byName)
		  {
		    this.byName = byName;
		  }

		  /// <summary>
		  /// Non-parameter objects compare as equal. Stored order means source order (SourceIndex),
		  /// not the numbered Order.
		  /// </summary>
		  public int Compare(object x, object y)
		  {
		    SharedParamItem a = x as SharedParamItem;
		    SharedParamItem b = y as SharedParamItem;
		    if (a == null || b == null)
		    {
		      return 0;
		    }
		    if (this.byName)
		    {
		      return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture);
		    }
		    return a.SourceIndex.CompareTo(b.SourceIndex);
		  }
		}
	}
}
