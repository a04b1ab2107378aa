/*
 * Lets the user pick shared parameters, their categories and target Revit drawing files, then runs
 * the copy through an external event. On load it puts the handler in Collect mode and raises the
 * event. The handler's callbacks are re-posted to this window's Dispatcher, and ApplyCollected
 * fills the lists from them. Ticked parameters get a running insertion order. Target files come
 * either from a scanned folder or from the collected list. Start either gives the built plan to a
 * link callback and closes the window, or sets the handler's Mode, Plans, Targets and ExistingMode
 * and raises the event again. Choices are saved to and restored from a CopyParamStore state chosen
 * by the handler's DocKey, so restoring has to wait until each collection has refilled the lists.
 */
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

		/// <summary>
		/// Shared with the external event. Its Mode and inputs are set here before each raise, and
		/// its four result callbacks are wired in the constructor.
		/// </summary>
		private readonly CopyParamHandler handler;

		/// <summary>
		/// Raised through SafeEvent.RaiseQueued, both for collection and for the copy, so the
		/// handler runs in Revit's API context.
		/// </summary>
		private readonly ExternalEvent externalEvent;

		/// <summary>
		/// True from a collect or copy request until its result callback arrives. While set, Start
		/// and Collect do nothing and both buttons are disabled.
		/// </summary>
		private bool busy;

		/// <summary>
		/// Backing list of paramView. It is cleared and refilled in place on each collection, so
		/// the view keeps the same source.
		/// </summary>
		private readonly List<SharedParamItem> paramItems = new List<SharedParamItem>();

		private readonly List<CategoryPick> categories = new List<CategoryPick>();

		/// <summary>
		/// Filled by ScanFolder with every non-backup .rvt file under the chosen folder, each
		/// ticked by default.
		/// </summary>
		private readonly List<TargetFileItem> folderTargets = new List<TargetFileItem>();

		/// <summary>
		/// Files returned by the handler's collection. The folder-tab radio decides whether this
		/// list or folderTargets is shown and used.
		/// </summary>
		private readonly List<TargetFileItem> collectedTargets = new List<TargetFileItem>();

		/// <summary>
		/// Filtered by ParamFilter, sorted by ParamSortComparer and grouped by SourceFile. It needs
		/// Refresh after bulk changes to paramItems.
		/// </summary>
		private ListCollectionView paramView;

		/// <summary>
		/// Shared parameter files used to look up each item's SourceFile and SourceGroup. The
		/// handler's current file comes first, then the files remembered for this document, with
		/// case-insensitive duplicates dropped.
		/// </summary>
		private readonly List<string> paramFiles = new List<string>();

		/// <summary>
		/// Chooses which CopyParamStore state is loaded and saved. It is reset from handler.DocKey
		/// on each successful collection.
		/// </summary>
		private string docKey = "";

		/// <summary>
		/// Highest insertion order handed out so far. A newly ticked item gets ++nextOrder, which
		/// places it after every earlier pick.
		/// </summary>
		private int nextOrder;

		/// <summary>
		/// Snapshot of the list's selected items, taken on mouse down before the click can change
		/// the selection. It is kept only when two or more items are selected, otherwise it is
		/// empty.
		/// </summary>
		private List<object> dragSelection = new List<object>();

		private readonly Dictionary<ListBox, int> listIndexes = new Dictionary<ListBox, int>();

		/// <summary>
		/// The single open queue window. While it is loaded it is restored instead of created
		/// again, and it is cleared when it closes.
		/// </summary>
		private DuplicateParameterWindow queueWindow;

		/// <summary>
		/// Set only by the link-mode entry methods. When present, Start returns the built result
		/// through it instead of running the copy.
		/// </summary>
		private Action<CopyParamLinkResult?> linkChosen;

		/// <summary>
		/// In delivery link mode no target files are needed or returned, and ApplyLinkState leaves
		/// target ticks alone.
		/// </summary>
		private bool deliveryMode;

		private bool linkMode;

		/// <summary>
		/// Result of an earlier link, used to pre-tick parameters, the existing-value mode and
		/// targets after collection.
		/// </summary>
		private CopyParamLinkResult? linkExisting;

		/// <summary>
		/// Static, so the host-close checkbox choice carries over to the next window opened in the
		/// same process.
		/// </summary>
		private static bool hostSkipDefault;

		/// <summary>
		/// False sorts by SourceIndex, true sorts by Name.
		/// </summary>
		private bool sortByName;

		/// <summary>
		/// Created lazily on the first folder text change. It debounces typing so a scan runs only
		/// after input pauses.
		/// </summary>
		private DispatcherTimer scanTimer;

		/// <summary>
		/// Set while RestoreState or ApplyLinkState write to controls, so FolderBox_TextChanged
		/// does not queue a scan for those writes.
		/// </summary>
		private bool suppressEvents;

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
		  // The handler may call these off the UI thread. Each Handle method therefore re-posts
		  // its work with Dispatcher.BeginInvoke.
		  this.handler.OnCollected = this.HandleCollected;
		  this.handler.OnProgress = this.HandleProgress;
		  this.handler.OnFileDone = this.HandleFileDone;
		  this.handler.OnDone = this.HandleDone;
		  // The view has to exist before ApplySort and ApplyGrouping, which return early while
		  // paramView is null.
		  this.paramView = new ListCollectionView(this.paramItems);
		  this.paramView.Filter = new Predicate<object>(this.ParamFilter);
		  this.ApplySort();
		  this.ApplyGrouping();
		  this.paramList.ItemsSource = this.paramView;
		  this.categoryList.ItemsSource = this.categories;
		  // The host panel is shown only when HostSwap.Available is true. Start also checks this
		  // visibility before asking the handler to close the host.
		  this.hostPanel.Visibility = (HostSwap.Available ? Visibility.Visible : Visibility.Collapsed);
		  this.hostSkipCheck.IsChecked = hostSkipDefault;
		  this.StoreHostSkip();
		  this.worksetSkipButton.Content = WorksetSkip.ButtonText();
		  // The first collection starts on Loaded. Link-mode methods add their own Loaded handlers
		  // later, and those run after this one.
		  this.Loaded += new RoutedEventHandler(this.Window_Loaded);
		  // The button only appears when a shared RevitQueue exists, because the queue window
		  // posts its work through that queue.
		  this.openWindowButton.Visibility = ((App.CopyParamQueue != null) ? Visibility.Visible : Visibility.Collapsed);
		}

		private void OpenWindowButton_Click(object sender, RoutedEventArgs e)
		{
		  RevitQueue queue = App.CopyParamQueue;
		  if (queue == null)
		  {
		    return;
		  }
		  // A second click brings the already open window forward instead of opening another one.
		  if (this.queueWindow != null && this.queueWindow.IsLoaded)
		  {
		    WindowHelper.Restore(this.queueWindow);
		    return;
		  }
		  // The queue window gets a delegate that posts each action to the RevitQueue, so its
		  // Revit work runs through the queue.
		  this.queueWindow = new DuplicateParameterWindow(new Action<Action<UIApplication>>(action => queue.Post(action)), true)
		  {
		    Owner = this
		  };
		  // After the queue window closes, collection runs again so the lists match the document.
		  // Any exception from starting it is swallowed so closing never throws.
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
		/// Call this before the window is shown. A Loaded handler added after the window has loaded
		/// never fires, so the tab lock in ScheduleLinkMode_Loaded would not happen.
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

		/// <summary>
		/// Same as schedule link mode, but also sets deliveryMode. Start then requires no target
		/// files, and DeliveryLinkMode_Loaded hides most of the layout.
		/// </summary>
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
		/// Runs after RestoreState in ApplyCollected, so in link mode the earlier link result
		/// replaces whatever selection was stored for the document.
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
		    CopyParamLinkResult? existing = this.linkExisting;
		    // Maps each plan Guid to its 1-based position, and the first occurrence wins. For
		    // example, plans [A, B, A] give A=1 and B=2.
		    Dictionary<Guid, int> positions = new Dictionary<Guid, int>();
		    if (existing != null)
		    {
		      for (int i = 0; i < existing.Plans.Count; i++)
		      {
		        if (!positions.ContainsKey(existing.Plans[i].Guid))
		        {
		          positions[existing.Plans[i].Guid] = i + 1;
		        }
		      }
		    }
		    foreach (SharedParamItem item in this.paramItems)
		    {
		      int position;
		      // Items whose Guid is missing from the map end up unticked with Order 0. This also
		      // clears every tick when there is no existing result.
		      item.Selected = positions.TryGetValue(item.Guid, out position);
		      item.Order = (item.Selected ? position : 0);
		    }
		    // Matches the highest position given out, because positions are numbered 1 to Count.
		    this.nextOrder = positions.Count;
		    if (existing != null)
		    {
		      if (existing.Mode == ExistingParamMode.Overwrite)
		      {
		        this.overwriteRadio.IsChecked = true;
		      }
		      else if (existing.Mode == ExistingParamMode.Skip)
		      {
		        this.skipExistingRadio.IsChecked = true;
		      }
		      else
		      {
		        // Any mode other than Overwrite or Skip, including Keep, ticks the ignore-existing
		        // radio.
		        this.ignoreExistingRadio.IsChecked = true;
		      }
		      if (!this.deliveryMode)
		      {
		        foreach (TargetFileItem target in this.collectedTargets)
		        {
		          // A collected file is ticked when an existing target has the same path, compared
		          // case-insensitively. Folder-tab targets are not touched here.
		          target.Selected = existing.Targets.Any((TargetFileItem t) => string.Equals(t.FullPath, target.FullPath, StringComparison.OrdinalIgnoreCase));
		        }
		      }
		    }
		    else if (!this.deliveryMode)
		    {
		      foreach (TargetFileItem target in this.collectedTargets)
		      {
		        target.Selected = false;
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

		private void HostSkipCheck_Click(object sender, RoutedEventArgs e)
		{
		  this.StoreHostSkip();
		}

		/// <summary>
		/// Offers the ticked targets of the current tab to the workset picker. If none are ticked
		/// it offers every target on that tab.
		/// </summary>
		private void WorksetSkipButton_Click(object sender, RoutedEventArgs e)
		{
		  List<TargetFileItem> targets = this.CurrentTargets();
		  List<string> paths = targets.Where((TargetFileItem i) => i.Selected).Select((TargetFileItem i) => i.FullPath).ToList();
		  if (paths.Count == 0)
		  {
		    paths = targets.Select((TargetFileItem i) => i.FullPath).ToList();
		  }
		  if (WorksetSkip.Pick(this, paths, "Copy Parameter"))
		  {
		    // The button caption is refreshed only when the picker reports a change.
		    this.worksetSkipButton.Content = WorksetSkip.ButtonText();
		  }
		}

		private void StoreHostSkip()
		{
		  hostSkipDefault = this.hostSkipCheck.IsChecked.GetValueOrDefault();
		}

		/// <summary>
		/// Sets busy before raising the event. The result arrives through HandleCollected, and
		/// ApplyCollected clears busy again.
		/// </summary>
		private void StartCollect()
		{
		  this.SetBusy(true, Lang.T("項目・カテゴリー・ファイルを収集中…", "Collecting parameters, categories and files…"));
		  this.handler.Mode = CopyParamMode.Collect;
		  SafeEvent.RaiseQueued(this.externalEvent);
		}

		private void ApplyCollected(List<SharedParamItem>? items, List<CategoryPick>? cats, List<TargetFileItem>? targets, string? error)
		{
		  // Busy is cleared even on error so the user can collect again. After an error the
		  // previous lists stay as they were.
		  this.SetBusy(false, null);
		  if (error != null)
		  {
		    this.SetMessage(Lang.T("エラー: ", "Error: ") + error);
		    return;
		  }
		  // The document key is reset before LoadParamFiles and RestoreState, because both read
		  // the store for this key.
		  this.docKey = this.handler.DocKey ?? "";
		  this.paramItems.Clear();
		  if (items != null)
		  {
		    foreach (SharedParamItem item in items)
		    {
		      this.paramItems.Add(item);
		    }
		  }
		  this.categories.Clear();
		  if (cats != null)
		  {
		    this.categories.AddRange(cats);
		  }
		  this.collectedTargets.Clear();
		  if (targets != null)
		  {
		    this.collectedTargets.AddRange(targets);
		  }
		  // This order matters. Source groups need the new items, RestoreState needs the new
		  // lists, and ApplyLinkState has to override RestoreState, all before the views refresh.
		  this.LoadParamFiles();
		  this.RestoreState();
		  this.ApplyLinkState();
		  this.paramView.Refresh();
		  this.categoryList.Items.Refresh();
		  this.BindTargetList();
		  // When source categories are used, the common category list is greyed out and disabled
		  // because it has no effect.
		  bool customCats = !this.UseSourceCats;
		  this.categorySearchBox.IsEnabled = customCats;
		  this.categoryList.IsEnabled = customCats;
		  this.categoryList.Opacity = (customCats ? 1.0 : 0.45);
		  this.UpdateCategoryText();
		  this.SetMessage(Lang.T("項目 " + this.paramItems.Count + " 件 / カテゴリー " + this.categories.Count + " 件 / ファイル " + this.collectedTargets.Count + " 件 を取得しました。", this.paramItems.Count + " params / " + this.categories.Count + " categories / " + this.collectedTargets.Count + " files collected."));
		  // With no parameters, the count message is replaced by a hint on how to load or create a
		  // shared parameter file.
		  if (this.paramItems.Count == 0)
		  {
		    this.SetMessage(Lang.T("⚠ 共有パラメーター項目がありません。ファイルタブ ⑨ で共有パラメーターファイルを読み込むか、パラメーター管理を開き、共有パラメーターファイル未設定でも出る「エクスポート」から作成してください。", "⚠ No shared parameters. Load a file in Files tab ⑨ or, in Manage Parameters, use \"Export\" (available also without a shared file) to create one."));
		  }
		}

		private void CollectButton_Click(object sender, RoutedEventArgs e)
		{
		  if (!this.busy)
		  {
		    this.StartCollect();
		  }
		}

		private void ParamSearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
		  if (this.paramView != null)
		  {
		    this.paramView.Refresh();
		  }
		}

		/// <summary>
		/// Shows items whose Name contains the trimmed search text, ignoring case. An empty search
		/// shows all items, and items with a null Name are hidden while searching.
		/// </summary>
		private bool ParamFilter(object obj)
		{
		  if (!(obj is SharedParamItem item))
		  {
		    return false;
		  }
		  string search = ((this.paramSearchBox == null) ? "" : (this.paramSearchBox.Text ?? "").Trim());
		  if (search.Length == 0)
		  {
		    return true;
		  }
		  string name = item.Name;
		  return name != null && name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
		}

		private void GroupByFileCheck_Click(object sender, RoutedEventArgs e)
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
		    // A checkbox that does not exist yet counts as ticked. Grouping uses SourceFile, so
		    // items with no known source file fall into one group.
		    if (this.groupByFileCheck == null || this.groupByFileCheck.IsChecked.GetValueOrDefault())
		    {
		      this.paramView.GroupDescriptions.Add(new PropertyGroupDescription("SourceFile"));
		    }
		  }
		  catch
		  {
		  }
		}

		private void LoadParamFiles()
		{
		  // Restarts the file list from the handler's current shared parameter file, then adds
		  // this document's remembered files that are not already listed, ignoring case.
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
		/// Files are read in list order, so the first file defining a Guid supplies its file and
		/// group. A file that throws or yields no entries is skipped and left out of the summary.
		/// </summary>
		private void RefreshSourceGroups()
		{
		  Dictionary<Guid, SharedParamFileReader.Entry> entries = new Dictionary<Guid, SharedParamFileReader.Entry>();
		  List<string> loadedNames = new List<string>();
		  foreach (string path in this.paramFiles)
		  {
		    Dictionary<Guid, SharedParamFileReader.Entry> fileEntries;
		    try
		    {
		      fileEntries = SharedParamFileReader.Read(path);
		    }
		    catch
		    {
		      continue;
		    }
		    if (fileEntries.Count == 0)
		    {
		      continue;
		    }
		    loadedNames.Add(Path.GetFileName(path));
		    foreach (KeyValuePair<Guid, SharedParamFileReader.Entry> entry in fileEntries)
		    {
		      if (!entries.ContainsKey(entry.Key))
		      {
		        entries[entry.Key] = entry.Value;
		      }
		    }
		  }
		  foreach (SharedParamItem item in this.paramItems)
		  {
		    if (entries.TryGetValue(item.Guid, out var value))
		    {
		      item.SourceFile = value.File;
		      item.SourceGroup = value.Group;
		    }
		    else
		    {
		      item.SourceFile = null;
		      item.SourceGroup = null;
		    }
		    // Builds the header text from source file and Revit group. For example, file "a.txt"
		    // with group "Data" gives "a.txt / Data". If only one is set it is used alone, and
		    // with neither a "no group" label is used.
		    string file = string.IsNullOrWhiteSpace(item.SourceFile) ? null : item.SourceFile;
		    string group = string.IsNullOrWhiteSpace(item.RevitGroup) ? null : item.RevitGroup;
		    if (file == null || group == null)
		    {
		      item.GroupHeader = group ?? file ?? Lang.T("（グループなし）", "(No group)");
		    }
		    else
		    {
		      item.GroupHeader = file + " / " + group;
		    }
		  }
		  if (this.fileSummaryText != null)
		  {
		    this.fileSummaryText.Text = ((loadedNames.Count == 0) ? Lang.T("未読込（ファイルなし・作成はエクスポート）", "Not loaded (no file — create one with Export)") : Lang.T("読込中: ", "Loaded: ") + string.Join(", ", loadedNames.ToArray()));
		  }
		}

		/// <summary>
		/// Several files can be chosen at once. Files not yet listed are added both to this window
		/// and to the stored state, so the next collection loads them again.
		/// </summary>
		private void LoadParamFileButton_Click(object sender, RoutedEventArgs e)
		{
		  OpenFileDialog dialog = new OpenFileDialog();
		  dialog.Title = Lang.T("共有パラメーターファイルを読み込む", "Load shared parameter file");
		  dialog.Filter = Lang.T("共有パラメーターファイル (*.txt)|*.txt|すべてのファイル (*.*)|*.*", "Shared parameter file (*.txt)|*.txt|All files (*.*)|*.*");
		  dialog.Multiselect = true;
		  if (!dialog.ShowDialog(this).GetValueOrDefault())
		  {
		    return;
		  }
		  CopyParamStore.State state = CopyParamStore.For(this.docKey);
		  string[] fileNames = dialog.FileNames;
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
		/// Renumbers the ticked items 1..n in their current relative order and puts ticked items
		/// with Order 0 last. For example, orders 3, 7 and 0 become 1, 2 and 3. Unticked items get
		/// 0, and nextOrder becomes n.
		/// </summary>
		private void CompactOrder()
		{
		  int order = 0;
		  foreach (SharedParamItem item in from i in this.paramItems
		    where i.Selected
		    orderby (i.Order != 0) ? i.Order : int.MaxValue
		    select i)
		  {
		    item.Order = ++order;
		  }
		  foreach (SharedParamItem item in this.paramItems.Where((SharedParamItem i) => !i.Selected))
		  {
		    item.Order = 0;
		  }
		  this.nextOrder = order;
		}

		private void MoveUpButton_Click(object sender, RoutedEventArgs e)
		{
		  this.MoveOrder(-1);
		}

		private void MoveDownButton_Click(object sender, RoutedEventArgs e)
		{
		  this.MoveOrder(1);
		}

		/// <summary>
		/// Drops the user's chosen order and numbers the ticked items 1..n by SourceIndex, meaning
		/// their order in the source.
		/// </summary>
		private void RenumberButton_Click(object sender, RoutedEventArgs e)
		{
		  int order = 0;
		  foreach (SharedParamItem item in from i in this.paramItems
		    where i.Selected
		    orderby i.SourceIndex
		    select i)
		  {
		    item.Order = ++order;
		  }
		  this.nextOrder = order;
		  this.SetMessage(Lang.T("選定した項目に 1〜" + order + " の差入順を付けました。", "Numbered the selected params 1–" + order + "."));
		}

		private void SortToggleButton_Click(object sender, RoutedEventArgs e)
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
		    // A new comparer is assigned each time. Setting CustomSort makes the view re-sort
		    // straight away.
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
		/// Swaps the selected item's order with the ticked item whose order is one step away. For
		/// example, moving item 3 up swaps it with item 2. At either end no neighbour exists and
		/// nothing changes.
		/// </summary>
		private void MoveOrder(int step)
		{
		  if (!(this.paramList.SelectedItem is SharedParamItem item) || !item.Selected || item.Order <= 0)
		  {
		    this.SetMessage(Lang.T("順序を変えたい項目を选択してください。", "Select a parameter whose order you want to change."));
		    return;
		  }
		  int target = item.Order + step;
		  SharedParamItem neighbour = this.paramItems.FirstOrDefault((SharedParamItem i) => i.Selected && i.Order == target);
		  if (neighbour != null)
		  {
		    neighbour.Order = item.Order;
		    item.Order = target;
		  }
		}

		/// <summary>
		/// Affects only the items that pass the current search filter. Newly ticked items are
		/// appended to the order, and CompactOrder then closes any gaps.
		/// </summary>
		private void SelectAllParams_Click(object sender, RoutedEventArgs e)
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

		private void ClearParams_Click(object sender, RoutedEventArgs e)
		{
		  // Unticks only the visible items. CompactOrder then renumbers the remaining ticked items
		  // without gaps.
		  foreach (SharedParamItem item in this.VisibleParams())
		  {
		    item.Selected = false;
		    item.Order = 0;
		  }
		  this.CompactOrder();
		  this.UpdateCategoryText();
		}

		/// <summary>
		/// The result is copied to a list so that changing items while looping does not enumerate
		/// the live view.
		/// </summary>
		private IEnumerable<SharedParamItem> VisibleParams()
		{
		  if (this.paramView != null)
		  {
		    return this.paramView.Cast<SharedParamItem>().ToList();
		  }
		  return this.paramItems;
		}

		private void ParamCheck_Click(object sender, RoutedEventArgs e)
		{
		  // SetParamChecked is applied to the clicked item or selection. CompactOrder then closes
		  // the gap left by any untick.
		  this.ApplyCheckToSelection<SharedParamItem>(sender, this.paramList, this.SetParamChecked);
		  this.CompactOrder();
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void ParamCategoryButton_Click(object sender, RoutedEventArgs e)
		{
		  if (!((sender as Button)?.Tag is SharedParamItem item))
		  {
		    return;
		  }
		  // The dialog opens with the item's current effective categories. Text and start button
		  // are updated only when it returns true.
		  if (new CategoryPickDialog(this.categories, item, this.GetCategoriesFor(item))
		  {
		    Owner = this
		  }.ShowDialog().GetValueOrDefault())
		  {
		    this.UpdateCategoryText();
		    this.UpdateStartButton();
		  }
		}

		/// <summary>
		/// Treated as true until the radio exists.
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

		private void CategoryMode_Checked(object sender, RoutedEventArgs e)
		{
		  // Radio changes that happen before the window loads are ignored, so nothing here acts on
		  // controls or lists that are not ready yet.
		  if (!base.IsLoaded)
		  {
		    return;
		  }
		  bool customCats = !this.UseSourceCats;
		  this.categorySearchBox.IsEnabled = customCats;
		  this.categoryList.IsEnabled = customCats;
		  this.categoryList.Opacity = (customCats ? 1.0 : 0.45);
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void CategorySearchBox_TextChanged(object sender, TextChangedEventArgs e)
		{
		  // Filters by setting each category's Visible flag, using a case-insensitive substring
		  // match on the trimmed text. Empty text shows every category.
		  string text = (this.categorySearchBox.Text ?? "").Trim();
		  foreach (CategoryPick category in this.categories)
		  {
		    category.Visible = text.Length == 0 || (category.Name != null && category.Name.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0);
		  }
		}

		private void ClearCategories_Click(object sender, RoutedEventArgs e)
		{
		  // Only categories visible under the current search are unticked. Hidden ticks are kept.
		  foreach (CategoryPick category in this.categories)
		  {
		    if (category.Visible)
		    {
		      category.Selected = false;
		    }
		  }
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void CategoryCheck_Click(object sender, RoutedEventArgs e)
		{
		  this.ApplyCheckToSelection<CategoryPick>(sender, this.categoryList, delegate(CategoryPick i, bool v)
		  {
		    i.Selected = v;
		  });
		  this.UpdateCategoryText();
		  this.UpdateStartButton();
		}

		private void SelectAllCategories_Click(object sender, RoutedEventArgs e)
		{
		  // Ticks only the categories visible under the current search.
		  foreach (CategoryPick category in this.categories)
		  {
		    if (category.Visible)
		    {
		      category.Selected = true;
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

		/// <summary>
		/// Each item's label comes from, in order of priority, its own categories, then its source
		/// categories when source mode is on, then the common ticked categories.
		/// </summary>
		private void UpdateCategoryText()
		{
		  List<string> commonNames = (from i in this.categories
		    where i.Selected
		    select i.Name).ToList();
		  string commonText = ((commonNames.Count == 0) ? Lang.T("（未選択）", "(none)") : string.Join(", ", commonNames.ToArray()));
		  // Name lookup by Bic. ToDictionary needs each Bic to appear only once in the categories
		  // list.
		  Dictionary<int, string> names = this.categories.ToDictionary((CategoryPick i) => i.Bic, (CategoryPick i) => i.Name);
		  bool useSourceCats = this.UseSourceCats;
		  foreach (SharedParamItem item in this.paramItems)
		  {
		    if (item.UseOwn)
		    {
		      // Own category ids that have no entry in the categories list are left out of the
		      // label.
		      List<string> ownNames = item.OwnCategories.Select((int id) => names.ContainsKey(id) ? names[id] : null).Where((string n) => n != null).ToList();
		      item.CategoryText = "カテゴリー: " + ((ownNames.Count == 0) ? Lang.T("（個別・未設定）", "(custom, not set)") : string.Join(", ", ownNames.ToArray()));
		    }
		    else if (useSourceCats)
		    {
		      item.CategoryText = "カテゴリー: " + ((item.SourceCategoryIds.Count != 0) ? item.SourceCategories : Lang.T("（ソースにカテゴリーなし）", "(no categories in source)"));
		    }
		    else
		    {
		      item.CategoryText = "カテゴリー: " + commonText;
		    }
		  }
		}

		/// <summary>
		/// Uses the same priority as UpdateCategoryText and always returns a new list, so callers
		/// may keep it or change it.
		/// </summary>
		private List<int> GetCategoriesFor(SharedParamItem item)
		{
		  if (item.UseOwn)
		  {
		    return item.OwnCategories.ToList();
		  }
		  if (this.UseSourceCats)
		  {
		    return item.SourceCategoryIds.ToList();
		  }
		  return this.CheckedCategoryIds();
		}

		private void TargetTab_Checked(object sender, RoutedEventArgs e)
		{
		  if (!base.IsLoaded)
		  {
		    return;
		  }
		  // The folder panel is shown only on the folder tab, and the bound list is switched to
		  // match the tab.
		  bool folderTab = this.folderTabRadio.IsChecked.GetValueOrDefault();
		  this.folderPanel.Visibility = (folderTab ? Visibility.Visible : Visibility.Collapsed);
		  this.BindTargetList();
		  this.UpdateStartButton();
		}

		private void BindTargetList()
		{
		  bool folderTab = this.folderTabRadio == null || this.folderTabRadio.IsChecked.GetValueOrDefault();
		  // The source is cleared first so that binding the same list again still rebuilds the
		  // shown rows.
		  this.targetList.ItemsSource = null;
		  this.targetList.ItemsSource = (folderTab ? this.folderTargets : this.collectedTargets);
		}

		private List<TargetFileItem> CurrentTargets()
		{
		  if (!this.folderTabRadio.IsChecked.GetValueOrDefault())
		  {
		    return this.collectedTargets;
		  }
		  return this.folderTargets;
		}

		private void BrowseFolder_Click(object sender, RoutedEventArgs e)
		{
		  // The picker starts at the current folder text. The scan is not interactive, so a
		  // missing folder produces a message.
		  string picked = ExplorerFolderPicker.Pick(Lang.T("図面フォルダーを選択してください", "Select the drawing folder"), this.folderBox.Text);
		  if (!string.IsNullOrEmpty(picked))
		  {
		    this.folderBox.Text = picked;
		    this.ScanFolder(interactive: false);
		  }
		}

		private void FolderBox_TextChanged(object sender, TextChangedEventArgs e)
		{
		  if (!base.IsLoaded || this.suppressEvents)
		  {
		    return;
		  }
		  // Debounce: each change restarts a 400 ms timer, so the scan runs once, 400 ms after the
		  // last keystroke.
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
		/// With interactive set, a missing folder clears the list without a message. Typing and
		/// RestoreState use that setting.
		/// </summary>
		private void ScanFolder(bool interactive)
		{
		  string folder = (this.folderBox.Text ?? "").Trim();
		  if (!Directory.Exists(folder))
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
		    // Scans recursively for .rvt files. A positive cancelled value is the cap at which the
		    // scan stopped, and it is reported after the count.
		    foreach (string path in SafeScan.FilesWithProgress(folder, "*.rvt", out cancelled))
		    {
		      if (!IsNumberedBackup(Path.GetFileNameWithoutExtension(path)))
		      {
		        // Relative path shown under the name. For example, folder "C:\A\" and file
		        // "C:\A\sub\x.rvt" give "sub\x.rvt".
		        string subText = path.Length > folder.Length ? path.Substring(folder.TrimEnd('\\', '/').Length).TrimStart('\\', '/') : path;
		        this.folderTargets.Add(new TargetFileItem
		        {
		          Selected = true,
		          Name = Path.GetFileName(path),
		          FullPath = path,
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
		  // Sorted by relative path so files in the same subfolder sit together.
		  this.folderTargets.Sort((TargetFileItem a, TargetFileItem b) => string.Compare(a.SubText, b.SubText, StringComparison.CurrentCulture));
		  this.BindTargetList();
		  this.UpdateStartButton();
		  string detected = Lang.T("検出: " + this.folderTargets.Count + " 件", "Detected: " + this.folderTargets.Count + " files");
		  string capNote = ((cancelled <= 0) ? "" : Lang.T("  （上限 " + cancelled + " 件で打ち切り・ファイルを減らしてください）", "  (capped at " + cancelled + " — narrow the folder)"));
		  this.SetMessage(detected + capNote);
		}

		/// <summary>
		/// Checks whether the name without extension ends in '.' and exactly four digits. For
		/// example, "Plan.0003" is true, while "Plan.003" and "Plan" are false.
		/// </summary>
		private static bool IsNumberedBackup(string value)
		{
		  if (string.IsNullOrEmpty(value))
		  {
		    return false;
		  }
		  int dot = value.LastIndexOf('.');
		  if (dot < 0 || value.Length - dot - 1 != 4)
		  {
		    return false;
		  }
		  for (int i = dot + 1; i < value.Length; i++)
		  {
		    if (!char.IsDigit(value[i]))
		    {
		      return false;
		    }
		  }
		  return true;
		}

		private void SelectAllTargets_Click(object sender, RoutedEventArgs e)
		{
		  foreach (TargetFileItem item in this.CurrentTargets())
		  {
		    item.Selected = true;
		  }
		  this.UpdateStartButton();
		}

		private void ClearTargets_Click(object sender, RoutedEventArgs e)
		{
		  foreach (TargetFileItem item in this.CurrentTargets())
		  {
		    item.Selected = false;
		  }
		  this.UpdateStartButton();
		}

		private void TargetCheck_Click(object sender, RoutedEventArgs e)
		{
		  this.ApplyCheckToSelection<TargetFileItem>(sender, this.targetList, delegate(TargetFileItem i, bool v)
		  {
		    i.Selected = v;
		  });
		  this.UpdateStartButton();
		}

		/// <summary>
		/// Every run first compacts the order, so each ticked item has Order 1..n and the plans
		/// follow that order.
		/// </summary>
		private void StartButton_Click(object sender, RoutedEventArgs e)
		{
		  if (this.busy)
		  {
		    return;
		  }
		  this.CompactOrder();
		  List<SharedParamItem> selected = (from i in this.paramItems
		    where i.Selected && i.Order > 0
		    orderby i.Order
		    select i).ToList();
		  if (selected.Count == 0)
		  {
		    Msg.Notify(this, Lang.T("コピーする共有パラメーター項目を選択してください。", "Select the shared parameter(s) to copy."), "Copy Parameter");
		    return;
		  }
		  List<ParamPlan> plans = new List<ParamPlan>();
		  List<string> notSet = new List<string>();
		  foreach (SharedParamItem item in selected)
		  {
		    List<int> categoryIds = this.GetCategoriesFor(item);
		    // Items that end up with no categories are left out of the plans and listed as not set
		    // in the confirmation.
		    if (categoryIds.Count == 0)
		    {
		      notSet.Add(item.Name);
		    }
		    else
		    {
		      plans.Add(new ParamPlan
		      {
		        Guid = item.Guid,
		        Name = item.Name,
		        IsInstance = item.IsInstance,
		        Categories = categoryIds
		      });
		    }
		  }
		  if (plans.Count == 0)
		  {
		    Msg.Notify(this, UseSourceCats ? Lang.T("選択した項目にソースのカテゴリーがありません（「カスタム」に切替で個別指定できます）。", "The selected parameters have no categories in the source (use \"Custom\" to assign them individually).") : Lang.T("カテゴリーを選択してください。", "Select at least one category."), "Copy Parameter");
		    return;
		  }
		  // Delivery mode sends an empty target list. Otherwise only ticked files on the current
		  // tab are used.
		  List<TargetFileItem> targets = this.deliveryMode ? new List<TargetFileItem>() : this.CurrentTargets().Where((TargetFileItem i) => i.Selected).ToList();
		  if (targets.Count == 0 && !this.deliveryMode)
		  {
		    Msg.Notify(this, Lang.T("コピー先の図面ファイルをファイルタブでチェックしてください。", "Check the target drawing files in the Files tab."), "Copy Parameter");
		    return;
		  }
		  if (this.linkChosen != null)
		  {
		    // In link mode state is saved and the window closed before the callback runs. The
		    // callback gets the result and the copy is not started here.
		    this.SaveState();
		    CopyParamLinkResult result = new CopyParamLinkResult
		    {
		      Plans = plans,
		      Targets = targets,
		      Mode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? ExistingParamMode.Skip : ExistingParamMode.Keep) : ExistingParamMode.Overwrite)
		    };
		    Action<CopyParamLinkResult?> chosen = this.linkChosen;
		    base.Close();
		    chosen(result);
		    return;
		  }
		  // The confirmation is built by prepending to this text: first the not-set list, then up
		  // to six parameter names with a total when there are more, then the overwrite warning on
		  // top.
		  string text = Lang.T("対象ファイル: " + targets.Count + " 件 / 選択項目: " + plans.Count + " 件" + "\n\nコピーを実行しますか?", plans.Count + " params will be copied to " + targets.Count + " files." + "\n\nRun the copy?");
		  if (notSet.Count > 0)
		  {
		    text = Lang.T("⚠未設定: " + string.Join(", ", notSet.ToArray()) + "\n", "⚠ Not set: " + string.Join(", ", notSet.ToArray()) + "\n") + text;
		  }
		  string more = (plans.Count <= 6) ? "" : Lang.T("\n      …全 " + plans.Count + " 件", "\n      … " + plans.Count + " in total");
		  text = Lang.T("項目: ", "Params: ") + string.Join("\n      ", plans.Take(6).Select((ParamPlan plan) => plan.Name).ToArray()) + more + "\n" + text;
		  if (this.overwriteRadio.IsChecked.GetValueOrDefault())
		  {
		    text = Lang.T("⚠ 既存のパラメーター値も上書きします。\n", "⚠ Existing parameter values will be overwritten.\n") + text;
		  }
		  if (Msg.Show(text, "Copy Parameter", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		  {
		    return;
		  }
		  this.SaveState();
		  foreach (TargetFileItem target in targets)
		  {
		    // Clears each target's previous status before the list is redrawn for the new run.
		    target.Status = "";
		  }
		  this.targetList.Items.Refresh();
		  this.handler.Mode = CopyParamMode.Apply;
		  this.handler.Plans = plans;
		  this.handler.Targets = targets;
		  // Overwrite wins if its radio is ticked, then Skip. Anything else means Keep.
		  this.handler.ExistingMode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? ExistingParamMode.Skip : ExistingParamMode.Keep) : ExistingParamMode.Overwrite);
		  // The handler is asked to close the host only when the host panel is visible and its box
		  // is ticked.
		  this.handler.CloseHost = (this.hostPanel.Visibility == Visibility.Visible && this.hostSkipCheck.IsChecked.GetValueOrDefault()) ? HostCloseMode.Copy : HostCloseMode.None;
		  this.SetBusy(true, Lang.T("コピーを逐次実行しています…", "Copying sequentially…"));
		  SafeEvent.RaiseQueued(this.externalEvent);
		}

		private void Window_Closing(object? sender, CancelEventArgs e)
		{
		  this.SaveState();
		}

		/// <summary>
		/// Errors are swallowed so saving never blocks closing. Compacting first makes the stored
		/// Guid list match the displayed order exactly.
		/// </summary>
		private void SaveState()
		{
		  try
		  {
		    CopyParamStore.State state = CopyParamStore.For(this.docKey);
		    this.CompactOrder();
		    state.Order = (from i in this.paramItems
		      where i.Selected
		      orderby i.Order
		      select i.Guid).ToList();
		    state.OwnCats.Clear();
		    foreach (SharedParamItem item in this.paramItems.Where((SharedParamItem i) => i.UseOwn))
		    {
		      state.OwnCats[item.Guid] = item.OwnCategories.ToList();
		    }
		    state.UseSourceCats = this.UseSourceCats;
		    state.CommonCats = this.CheckedCategoryIds();
		    // The mode is stored as an int. RestoreState compares it against the same enum values
		    // cast to int.
		    state.ExistingMode = ((!this.overwriteRadio.IsChecked.GetValueOrDefault()) ? (this.skipExistingRadio.IsChecked.GetValueOrDefault() ? (int)ExistingParamMode.Skip : (int)ExistingParamMode.Keep) : (int)ExistingParamMode.Overwrite);
		    state.GroupByFile = this.groupByFileCheck.IsChecked.GetValueOrDefault();
		    state.SortByName = this.sortByName;
		    state.FolderTab = this.folderTabRadio.IsChecked.GetValueOrDefault();
		    state.Folder = this.folderBox.Text ?? "";
		    // Only the ticked paths of the current tab are stored. RestoreState applies this one
		    // list to both tabs.
		    state.Targets = this.CurrentTargets().Where((TargetFileItem i) => i.Selected).Select((TargetFileItem i) => i.FullPath).ToList();
		    state.Saved = true;
		  }
		  catch
		  {
		  }
		}

		/// <summary>
		/// Does nothing until a state for this document has been saved. suppressEvents stays set
		/// through the finally block even on early return or error.
		/// </summary>
		private void RestoreState()
		{
		  this.suppressEvents = true;
		  try
		  {
		    CopyParamStore.State state = CopyParamStore.For(this.docKey);
		    if (!state.Saved)
		    {
		      return;
		    }
		    Dictionary<Guid, int> positions = new Dictionary<Guid, int>();
		    // Stored Guids become 1-based positions with the first occurrence winning, and items
		    // absent from the list end up unticked with Order 0.
		    for (int i = 0; i < state.Order.Count; i++)
		    {
		      if (!positions.ContainsKey(state.Order[i]))
		      {
		        positions[state.Order[i]] = i + 1;
		      }
		    }
		    foreach (SharedParamItem item in this.paramItems)
		    {
		      int position;
		      item.Selected = positions.TryGetValue(item.Guid, out position);
		      item.Order = (item.Selected ? position : 0);
		      // Own categories are restored only when a non-empty list was saved. Items without
		      // one keep their current UseOwn flag.
		      if (state.OwnCats.TryGetValue(item.Guid, out var ownCats) && ownCats != null && ownCats.Count > 0)
		      {
		        item.OwnCategories = new HashSet<int>(ownCats);
		        item.UseOwn = true;
		      }
		    }
		    this.nextOrder = state.Order.Count;
		    HashSet<int> commonCats = new HashSet<int>(state.CommonCats);
		    foreach (CategoryPick category in this.categories)
		    {
		      category.Selected = commonCats.Contains(category.Bic);
		    }
		    if (state.UseSourceCats)
		    {
		      this.useSourceRadio.IsChecked = true;
		    }
		    else
		    {
		      this.useOwnRadio.IsChecked = true;
		    }
		    if (state.ExistingMode == (int)ExistingParamMode.Overwrite)
		    {
		      this.overwriteRadio.IsChecked = true;
		    }
		    else if (state.ExistingMode == (int)ExistingParamMode.Skip)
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
		    // Written while suppressEvents is set, so FolderBox_TextChanged does not queue a
		    // debounce scan.
		    this.folderBox.Text = state.Folder ?? "";
		    HashSet<string> targetPaths = new HashSet<string>(state.Targets ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
		    // A rescan happens only when the folder tab was saved and the folder still exists. The
		    // saved ticks below then replace ScanFolder's default of ticking every file.
		    if (state.FolderTab && !string.IsNullOrWhiteSpace(state.Folder) && Directory.Exists(state.Folder))
		    {
		      this.ScanFolder(interactive: true);
		    }
		    foreach (TargetFileItem target in this.folderTargets)
		    {
		      target.Selected = targetPaths.Contains(target.FullPath);
		    }
		    foreach (TargetFileItem target in this.collectedTargets)
		    {
		      target.Selected = targetPaths.Contains(target.FullPath);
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
		/// The status line shows the message without its check-mark prefix, and the notice shows
		/// the full text.
		/// </summary>
		private void ApplyDone(string? message)
		{
		  this.SetBusy(false, null);
		  this.targetList.Items.Refresh();
		  this.SetMessage(message.Replace("✅ ", ""));
		  Msg.Notify(this, message, "Copy Parameter");
		}

		private void List_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
		  if (!(sender is ListBox listBox))
		  {
		    return;
		  }
		  List<object> selected = listBox.SelectedItems.Cast<object>().ToList();
		  // Keeps a multi-selection from before the click. A single selection gives an empty
		  // snapshot.
		  this.dragSelection = ((selected.Count >= 2) ? selected : new List<object>());
		}

		private void UpdateStartButton()
		{
		  if (this.startButton != null)
		  {
		    // The start button is enabled whenever no request is running.
		    this.startButton.IsEnabled = !this.busy;
		  }
		}

		private void SetBusy(bool busy, string? status)
		{
		  this.busy = busy;
		  // The start and collect buttons are toggled together, so neither can queue a second
		  // request while one is running.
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

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
		  base.Close();
		}

		private void ThemeButton_Click(object sender, RoutedEventArgs e)
		{
		  ThemeManager.ToggleWindow(this);
		  this.ApplyTheme(ThemeManager.ForWindow(this));
		  ThemeManager.SetToggle(this.themeButton, ThemeManager.ForWindow(this));
		}

		/// <summary>
		/// True applies the light palette and false the dark one. Both branches replace the same 18
		/// window-level brush keys, so switching fully overrides the previous theme.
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
		  // Parses a "#RRGGBB" string into an opaque color and stores a new brush under the key in
		  // this window's resources.
		  base.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
		}

		private void HandleCollected(List<SharedParamItem> items, List<CategoryPick> cats, List<TargetFileItem> targets, string error)
		{
		  // Posted asynchronously, so the handler does not wait for the UI update.
		  base.Dispatcher.BeginInvoke(new Action(() => this.ApplyCollected(items, cats, targets, error)));
		}

		private void HandleProgress(string message)
		{
		  base.Dispatcher.BeginInvoke(new Action(() => this.SetMessage(message)));
		}

		private void HandleFileDone(TargetFileItem item, string text)
		{
		  // Redraws the target list so per-file results shown in it update while the copy runs.
		  base.Dispatcher.BeginInvoke(new Action(this.RefreshTargetList));
		}

		private void RefreshTargetList()
		{
		  this.targetList.Items.Refresh();
		}

		private void HandleDone(string message)
		{
		  base.Dispatcher.BeginInvoke(new Action(() => this.ApplyDone(message)));
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		  this.StartCollect();
		}

		/// <summary>
		/// A schedule link keeps only the collected file list: the file tab is selected and the
		/// folder tab is disabled.
		/// </summary>
		private void ScheduleLinkMode_Loaded(object sender, RoutedEventArgs e)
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

		private void DeliveryLinkMode_Loaded(object sender, RoutedEventArgs e)
		{
		  try
		  {
		    // Hides every child of the content grid except a Panel in row 3 and lets row 2 size to
		    // content. In that panel it also hides the first and last children.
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
		/// Ticking appends the item to the end of the order unless it already has one. Unticking
		/// clears its order, and CompactOrder closes the gap afterwards.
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
		  // Stopped before scanning so each burst of typing causes one scan.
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
		  /// Values that are not SharedParamItem compare as equal. Name order is culture-aware, and
		  /// the default order follows SourceIndex.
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
