/*
 * Keeps a per-document list of saved viewport positions and hands Revit work to a shared
 * external-event handler. Each action button fills the handler's fields (action, target, options,
 * success and error callbacks) and then queues the external event. The callbacks run their UI work
 * through the dispatcher to update the list, persist it and show a status. The list is loaded from
 * and saved to ViewEditStore under a key taken from the active document, and it is swapped when
 * the document watcher reports a change. Sheet and view selections arrive through SelectionBroker
 * events and drive the auto-match page estimate and button state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace QUANOVIO.ViewEdit
{
    public partial class ViewEditWindow : Window
    {
        /// <summary>
        /// _exEvent and _handler are one pair shared by every action. Each click overwrites the
        /// handler's settings, so settings from one click do not survive the next.
        /// </summary>
        private readonly ExternalEvent _exEvent;
        private readonly ViewEditHandler _handler;
        private readonly UIApplication _uiApp;
        /// <summary>
        /// The grid's source. Its ViewPositionItem wrappers hold the Position objects that are
        /// written to the store.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<ViewPositionItem> _items;
        /// <summary>
        /// Key under which _items is saved and loaded. It follows the active document and changes
        /// in RefreshForCurrentDoc.
        /// </summary>
        private string _docKey;
        /// <summary>
        /// Latest confirmed sheet selection. Together with _viewIds it starts empty and is reset on
        /// a document change, which keeps auto-match disabled until both are confirmed again.
        /// </summary>
        private List<Autodesk.Revit.DB.ElementId> _sheetIds = new List<Autodesk.Revit.DB.ElementId>();
        private List<Autodesk.Revit.DB.ElementId> _viewIds = new List<Autodesk.Revit.DB.ElementId>();

        public ViewEditWindow(ExternalEvent externalEvent, ViewEditHandler handler, UIApplication uiApp)
        {
            InitializeComponent();
            _exEvent = externalEvent;
            _handler = handler;
            _uiApp = uiApp;
            // The null-conditional chain lets a key be requested even with no active document.
            // What GetDocKey returns for null is decided by ViewEditStore.
            _docKey = ViewEditStore.GetDocKey(uiApp?.ActiveUIDocument?.Document);
            _items = new System.Collections.ObjectModel.ObservableCollection<ViewPositionItem>();
            positionGrid.ItemsSource = _items;

            foreach (var saved in ViewEditStore.Load(_docKey))
                _items.Add(new ViewPositionItem(saved));

            // Runs after loading so the empty-state panel matches the loaded list.
            UpdateEmptyState();

            // On a document change the current list is saved and the new document's list is
            // loaded. The doc argument is not used, because the active document is read again
            // inside the refresh.
            DocWatch.Attach(this, uiApp, doc =>
            {
                RefreshForCurrentDoc();
            });

            // SelectionBroker events are static, so the handlers are removed on Closed to stop the
            // broker from keeping a reference to this window.
            SelectionBroker.SheetsConfirmed += OnSheetsConfirmed;
            SelectionBroker.ViewsConfirmed += OnViewsConfirmed;
            Closed += (s, ev) =>
            {
                SelectionBroker.SheetsConfirmed -= OnSheetsConfirmed;
                SelectionBroker.ViewsConfirmed -= OnViewsConfirmed;
            };

            // The theme state is read per window, and the toggle button is set from the same value
            // so its look matches the brushes.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        private void RefreshForCurrentDoc()
        {
            try
            {
                // Saving must come first: it stores the list under the old key before _docKey
                // changes. Otherwise the edits would be lost or filed under the new document.
                SaveCurrentItems();
                _docKey = ViewEditStore.GetDocKey(_uiApp?.ActiveUIDocument?.Document);
                _items.Clear();
                foreach (var saved in ViewEditStore.Load(_docKey))
                    _items.Add(new ViewPositionItem(saved));

                // Selections belong to the previous document, so they are dropped and auto-match
                // becomes disabled again.
                _sheetIds      = new List<Autodesk.Revit.DB.ElementId>();
                _viewIds       = new List<Autodesk.Revit.DB.ElementId>();
                UpdateEmptyState();
                UpdateWorkflowState();
                UpdateAutoMatchState();
                SetStatus(Lang.T(
                    "\u898B\u89D2\u5408\u308F\u305B" + " — " + DocKey.TitleOf(_uiApp?.ActiveUIDocument?.Document),
                    "Views & Sheets Match — "             + DocKey.TitleOf(_uiApp?.ActiveUIDocument?.Document)));
            }
            catch { }
        }

        private void UpdateEmptyState()
        {
            emptyStateBorder.Visibility = _items.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateWorkflowState()
        {
            // Apply, rename, delete and find-view all act on one selected row, so they are enabled
            // and disabled together.
            var selectedItem = positionGrid.SelectedItem != null;
            applyPositionButton.IsEnabled  = selectedItem;
            renamePositionButton.IsEnabled = selectedItem;
            deletePositionButton.IsEnabled = selectedItem;
            findViewButton.IsEnabled       = selectedItem;
        }

        private void UpdateAutoMatchState()
        {
            autoMatchButton.IsEnabled = _sheetIds.Count > 0 && _viewIds.Count > 0;
        }

        private void SetStatus(string msg) => messageText.Text = msg;

        // ----- 保存 -----
        private void SaveCurrentItems()
        {
            // Writes the whole list in grid order, not a change set, so a removed item is absent
            // from the next save.
            ViewEditStore.Save(_docKey, _items.Select(i => i.Position));
        }

        // ----- 列表選択変更 -----
        private void PositionList_SelectionChanged(object sender,
            SelectionChangedEventArgs e)
        {
            UpdateWorkflowState();
        }

        // ダブルクリック → 名前変更
        private void PositionList_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click on a row opens the same rename flow as the button.
            if (positionGrid.SelectedItem != null)
                BtnRename_Click(sender, e);
        }

        // ----- ビューポート読み取り -----
        private void BtnReadVP_Click(object sender, RoutedEventArgs e)
        {
            // The ReadViewport action fills _handler.ReadResult. A new item is built from it only
            // inside the success callback.
            _handler.Action       = ViewEditAction.ReadViewport;
            // Dispatcher.Invoke runs the UI updates on the window's dispatcher thread, whatever
            // thread calls the callback. A null ReadResult leaves the list untouched.
            _handler.OnSuccess    = msg => Dispatcher.Invoke(() =>
            {
                if (_handler.ReadResult == null) return;
                var newItem = new ViewPositionItem(_handler.ReadResult);
                _items.Add(newItem);
                // Selecting the new row also fires SelectionChanged, which enables the row
                // buttons.
                positionGrid.SelectedItem = newItem;
                positionGrid.ScrollIntoView(newItem);
                SaveCurrentItems();
                UpdateEmptyState();
                SetStatus($"\u2705 {msg}");
            });
            _handler.OnError      = msg => Dispatcher.Invoke(() =>
                SetStatus($"\u274c {msg}"));
            SafeEvent.RaiseQueued(_exEvent);
        }

        // ----- 位置を適用 -----
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (positionGrid.SelectedItem is not ViewPositionItem item) return;

            _handler.Action       = ViewEditAction.ApplyPosition;
            _handler.TargetPosition = item.Position;
            // OverrideViewportIds は nullにして「全件適用」を保証する
            // (item.Position.AppliedViewportIds に過去のデータが残っていても無視する)
            _handler.OverrideViewportIds = null;
            // IsChecked is a nullable bool, so an indeterminate checkbox counts as off.
            _handler.ApplyPositionOption  = positionOptionCheck.IsChecked == true;
            _handler.ApplyScaleOption     = scaleOptionCheck.IsChecked == true;
            _handler.ApplyRotationOption  = rotationOptionCheck.IsChecked == true;
            _handler.ApplyLabelOption     = labelOptionCheck.IsChecked == true;
            _handler.ApplyCropOption      = cropOptionCheck.IsChecked == true;
            _handler.OnSuccess    = msg => Dispatcher.Invoke(() =>
            {
                // Only a non-empty result changes the record. The ids just applied are unioned
                // with earlier ones, e.g. stored {10, 11} plus applied {11, 12} gives {10, 11,
                // 12}, so repeated applies never add duplicates.
                if (_handler.LastAppliedViewportIds != null
                    && _handler.LastAppliedViewportIds.Count > 0)
                {
                    var _merged = new HashSet<long>(
                        item.Position.AppliedViewportIds ?? new List<long>());
                    foreach (var vpId in _handler.LastAppliedViewportIds)
                        _merged.Add(vpId);
                    // HashSet order is not defined, so the stored id order may differ from the
                    // order of application.
                    item.Position.AppliedViewportIds
                        = new List<long>(_merged);
                    SaveCurrentItems();
                }
                SetStatus($"\u2705 {msg}");
                Msg.Notify(msg, "QUANOVIO — View Position Editor");
            });
            _handler.OnError      = msg => Dispatcher.Invoke(() =>
                SetStatus($"\u274c {msg}"));
            SafeEvent.RaiseQueued(_exEvent);
        }

        // ----- 位置を更新 -----
        private void BtnUpdatePosition_Click(object sender, RoutedEventArgs e)
        {
            if (positionGrid.SelectedItem is not ViewPositionItem item) return;

            // 適用済みビューポートがある場合は確認
            int vpCount = item.Position.AppliedViewportIds?.Count ?? 0;
            // The confirmation appears only when the preset has recorded targets, because only
            // then does updating also change sheets.
            if (vpCount > 0)
            {
                var confirm = Msg.Show(
                    Lang.T(
                        "\u5b9a\u4f4d\u7f6e\u300c" + item.Position.Name + "\u300d\u306f" +
                        vpCount + " \u500b\u306e\u30b7\u30fc\u30c8\u306b\u9069\u7528\u3055\u308c\u3066\u3044\u307e\u3059\u3002\n\n",
                        vpCount + " viewport(s) were applied with the position preset named " +
                        item.Position.Name + ".\n\n") +
                    Lang.T(
                        "\u66f4\u65b0\u3059\u308b\u3068\u3001\u3053\u308c\u3089\u306e\u30d3\u30e5\u30fc\u30dd\u30fc\u30c8\u306b\u3082\u518d\u9069\u7528\u3055\u308c\u307e\u3059\u3002\n" +
                        "\u3088\u308d\u3057\u3044\u3067\u3059\u304b\uff1f",
                        "Updating will re-apply the position to those viewports.\n" +
                        "Continue?"),
                    Lang.T("適用確認", "Confirm Apply"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Any answer but Yes, including closing the box, cancels before Revit is touched.
                if (confirm != MessageBoxResult.Yes) return;
            }

            // Updating takes up to two external-event runs. This one reads the viewport, and
            // ApplyReadResult may queue a second one to re-apply.
            _handler.Action       = ViewEditAction.ReadViewport;
            _handler.OverrideViewportIds = null;
            // The read values are handed over through the handler, so ApplyReadResult reads
            // ReadResult and ignores the message.
            _handler.OnSuccess    = msg => Dispatcher.Invoke(() => ApplyReadResult(item));
            _handler.OnError      = msg => Dispatcher.Invoke(() =>
                SetStatus($"\u274c {msg}"));
            SafeEvent.RaiseQueued(_exEvent);
        }

        private void ApplyReadResult(ViewPositionItem item)
        {
            var read = _handler.ReadResult;
            if (read == null) return;

            // Every geometric field is overwritten, including label and crop values when their Has
            // flags are false. Name and AppliedViewportIds keep their old values.
            item.Position.CenterX         = read.CenterX;
            item.Position.CenterY         = read.CenterY;
            item.Position.Scale           = read.Scale;
            item.Position.Rotation        = read.Rotation;
            item.Position.HasLabelData    = read.HasLabelData;
            item.Position.LabelOffsetX    = read.LabelOffsetX;
            item.Position.LabelOffsetY    = read.LabelOffsetY;
            item.Position.LabelLineLength = read.LabelLineLength;
            item.Position.HasCropData     = read.HasCropData;
            item.Position.CropMinX        = read.CropMinX;
            item.Position.CropMinY        = read.CropMinY;
            item.Position.CropMaxX        = read.CropMaxX;
            item.Position.CropMaxY        = read.CropMaxY;
            // SavedAt uses local time.
            item.Position.SavedAt         = DateTime.Now;
            // Refresh lets the item update what it shows after its Position was changed directly.
            item.Refresh();
            // Saved before any re-apply, so the new values persist even if the second run fails.
            SaveCurrentItems();

            if (item.Position.AppliedViewportIds != null
                && item.Position.AppliedViewportIds.Count > 0)
            {
                // Unlike the Apply button, all five options are forced on, and OverrideViewportIds
                // limits the run to the recorded viewports. The ids are copied, so later changes
                // to the recorded list do not alter this request.
                _handler.Action       = ViewEditAction.ApplyPosition;
                _handler.TargetPosition = item.Position;
                _handler.OverrideViewportIds = new List<long>(item.Position.AppliedViewportIds);
                _handler.ApplyPositionOption  = true;
                _handler.ApplyScaleOption     = true;
                _handler.ApplyRotationOption  = true;
                _handler.ApplyLabelOption     = true;
                _handler.ApplyCropOption      = true;
                _handler.OnSuccess    = msg => Dispatcher.Invoke(() =>
                {
                    SetStatus(Lang.T(
                        $"\u2705 位置「{item.Position.Name}」を更新し再適用しました",
                        $"\u2705 Updated and re-applied position \"{item.Position.Name}\""));
                    Msg.Notify(
                        Lang.T(
                            $"位置「{item.Position.Name}」を {item.Position.AppliedViewportIds.Count} 個のビューポートに再適用しました。",
                            $"Position \"{item.Position.Name}\" was re-applied to {item.Position.AppliedViewportIds.Count} viewport(s)."),
                        "QUANOVIO — View Position Editor");
                });
                _handler.OnError      = msg => Dispatcher.Invoke(() =>
                    SetStatus($"\u274c {msg}"));
                SafeEvent.RaiseQueued(_exEvent);
                // Returning here leaves the final status and notice to the second run's success
                // callback.
                return;
            }

            // Without recorded targets the update stays local: the preset is changed and saved,
            // but no sheet is touched.
            SetStatus(Lang.T(
                $"\u2705 位置「{item.Position.Name}」を更新しました",
                $"\u2705 Updated position \"{item.Position.Name}\""));
            Msg.Notify(
                Lang.T(
                    $"位置「{item.Position.Name}」を更新しました。",
                    $"Position \"{item.Position.Name}\" updated."),
                "QUANOVIO — View Position Editor");
        }

        // ----- 名前変更 -----
        private void BtnRename_Click(object sender, RoutedEventArgs e)
        {
            if (positionGrid.SelectedItem is not ViewPositionItem item) return;
            // The dialog starts with the current name and is owned by this window, so it stays in
            // front of it.
            var dlg = new RenameDialog(item.Position.Name)
            {
                Owner = this
            };
            // Only a true dialog result renames. Cancelling or closing leaves the name unchanged.
            if (dlg.ShowDialog() == true)
            {
                item.Name = dlg.NewName;
                SaveCurrentItems();
                SetStatus(Lang.T("\u540d\u524d\u3092\u300c" + dlg.NewName + "\u300d\u306b",
                                 "Renamed to \u00ab" + dlg.NewName + "\u00bb"));
            }
        }

        // ----- 削除 -----
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (positionGrid.SelectedItem is not ViewPositionItem item) return;
            var yes = Msg.Show(
                Lang.T($"ビューポートポジション {item.Position.Name} を削除しますか ？",
                       $"Delete viewport position {item.Position.Name}?"),
                Lang.T("削除確認", "Confirm Delete"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (yes != MessageBoxResult.Yes) return;
            // Removing the row clears the selection, so the row buttons are refreshed after the
            // list is saved.
            _items.Remove(item);
            SaveCurrentItems();
            UpdateEmptyState();
            UpdateWorkflowState();
            SetStatus(Lang.T("削除しました", "Deleted"));
        }

        // ----- シート抽出ウィンドウを開く -----
        private void BtnOpenSheetEdit_Click(object sender, RoutedEventArgs e)
        {
            // 上位ランチャー経由で表示する
            App.Instance.ShowSheetEditForSelection(_uiApp);
            // The status is set right after the request and does not confirm what the other window
            // did.
            SetStatus(Lang.T(
                "\u30b7\u30fc\u30c8\u62bd\u51fa\u30a6\u30a3\u30f3\u30c9\u30a6\u3092\u958b\u304d\u307e\u3057\u305f",
                "Sheet Edit Window Opened"));
        }

        // ----- 建具/部屋 抽出ウィンドウを開く -----
        private void BtnOpenFindViews_Click(object sender, RoutedEventArgs e)
        {
            // 上位ランチャー経由で表示する
            App.Instance.ShowFindViewForSelection(_uiApp);
            SetStatus(Lang.T(
                "\u5efa\u5177/\u90e8\u5c4b\u62bd\u51fa\u30a6\u30a3\u30f3\u30c9\u30a6\u3092\u958b\u304d\u307e\u3057\u305f",
                "Opulation Window Opened"));
        }

        // ----- 選択確定を受け取ってリストを更新 -----
        private void OnSheetsConfirmed()
        {
            // The broker event's thread is not fixed, so the copy and the UI updates go through
            // the dispatcher. ToList takes a snapshot, so later broker changes do not alter
            // _sheetIds.
            Dispatcher.Invoke(() =>
            {
                _sheetIds = SelectionBroker.SelectedSheetIds.ToList();
                sheetCountText.Text = Lang.T(
                    $"\u2705 {_sheetIds.Count}枚",
                    $"\u2705 {_sheetIds.Count} sheet(s) selected");
                sheetCountText.Foreground
                    = System.Windows.Media.Brushes.DarkGreen;
                // The estimate is recomputed whenever either selection changes.
                statusText.Text = ComputePageCountText();
                UpdateAutoMatchState();
                SetStatus(Lang.T(
                    $"\u2705 {_sheetIds.Count} 枚のシートを受け取りました",
                    $"\u2705 {_sheetIds.Count} sheet(s) selected"));
            });
        }

        private void OnViewsConfirmed()
        {
            Dispatcher.Invoke(() =>
            {
                // Snapshot of the broker's views, replacing any earlier view selection rather than
                // adding to it.
                _viewIds = SelectionBroker.SelectedViewIds.ToList();
                viewCountText.Text = Lang.T(
                    $"\u2705 {_viewIds.Count}個",
                    $"\u2705 {_viewIds.Count} view(s) selected");
                viewCountText.Foreground
                    = System.Windows.Media.Brushes.DarkGreen;
                statusText.Text = ComputePageCountText();
                UpdateAutoMatchState();
                SetStatus(Lang.T(
                    $"\u2705 {_viewIds.Count} 個のビューを受け取りました",
                    $"\u2705 {_viewIds.Count} view(s) selected"));
            });
        }

        /// <summary>
        /// Estimates how many sheets auto-match will fill: m views per sheet need ceil(views / m)
        /// pages, capped by the sheet count. For 7 views, 3 per sheet and 5 sheets: ceil(7/3) = 3
        /// pages and min(5, 3) = 3. With only 2 sheets the result is 2.
        /// </summary>
        private string ComputePageCountText()
        {
            if (_sheetIds.Count == 0 || _viewIds.Count == 0)
                return "シートとビューの両方を選択してください";
            int m = GetMatchCount();
            // m is at least 1 from GetMatchCount, so the division cannot be by zero.
            int pages = (int)Math.Ceiling((double)_viewIds.Count / m);
            int filled = Math.Min(_sheetIds.Count, pages);
            return Lang.T(
                $"枚数: {_sheetIds.Count} + {_viewIds.Count} → {filled} ページ",
                $"{_sheetIds.Count} + {_viewIds.Count} → {filled} pages");
        }

        /// <summary>
        /// Raises the per-sheet view count by one, e.g. 3 becomes 4, then refreshes the estimate.
        /// Invalid text counts as 1, so it becomes 2.
        /// </summary>
        private void UpdatePageCount_(object s, RoutedEventArgs e)
        {
            pageInput.Text = (GetMatchCount() + 1).ToString();
            statusText.Text = ComputePageCountText();
        }

        private void DecrementMatch_(object s, RoutedEventArgs e)
        {
            int c = GetMatchCount();
            // The count never drops below 1. At 1 the text is left as is and only the estimate is
            // refreshed.
            if (c > 1) pageInput.Text = (c - 1).ToString();
            statusText.Text = ComputePageCountText();
        }

        private int GetMatchCount()
        {
            // Non-numeric, empty, zero or negative input all fall back to 1, e.g. "abc" or "0"
            // give 1, so callers can divide by the result.
            if (!int.TryParse(pageInput.Text, out int n) || n < 1) return 1;
            return n;
        }

        // ----- 自動配置 -----
        private void BtnAutoMatch_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here so an empty selection shows a message instead of queuing the
            // event.
            if (_sheetIds.Count == 0 || _viewIds.Count == 0)
            {
                SetStatus(Lang.T("シートとビューの両方を選択してください",
                                 "Please select both sheets and views"));
                return;
            }
            int count  = GetMatchCount();
            // The same page calculation as ComputePageCountText, shown to the user in the
            // confirmation.
            int filled = Math.Min(_sheetIds.Count, (int)Math.Ceiling((double)_viewIds.Count / count));

            var confirm = Msg.Show(
                Lang.T($"シート（{_sheetIds.Count}）+ ビュー（{_viewIds.Count}）を自動配置します。\n\n",
                       $"Auto-place {_viewIds.Count} views + {_sheetIds.Count} sheets.\n\n") +
                Lang.T($"1シートあたり {count} 枚のビュー × {filled} ページ",
                       $"{count} views × {filled} pages"),
                Lang.T("自動配置", "Auto-Place"),
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            _handler.Action = ViewEditAction.AutoMatch;
            // The lists are passed by reference. A later confirmation assigns new lists to the
            // fields instead of changing these ones.
            _handler.MatchSheetIds = _sheetIds;
            _handler.MatchViewIds  = _viewIds;
            _handler.MatchCount    = count;
            _handler.OnSuccess     = msg => Dispatcher.Invoke(() =>
            {
                SetStatus($"\u2705 {msg}");
                Msg.Notify(msg, "QUANOVIO — View Position Editor");
            });
            _handler.OnError       = msg => Dispatcher.Invoke(() =>
                SetStatus($"\u274c {msg}"));
            SafeEvent.RaiseQueued(_exEvent);
        }

        // ----- テーマトグル -----
        private void BtnThemeToggle_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(themeToggleButton, ThemeManager.ForWindow(this));
        }

        /// <summary>
        /// Sets every themed brush key in the window's Resources. The dark and light branches
        /// assign the same twenty-two keys, so switching theme always replaces all of them.
        /// </summary>
        private void ApplyTheme(bool isDark)
        {
            if (isDark)
            {
                SetBrush(Strings.afC(), Strings.Dz());
                SetBrush(Strings.afc(), Strings.da());
                SetBrush(Strings.afD(), Strings.dc());
                SetBrush(Strings.afd(), Strings.db());
                SetBrush(Strings.afE(), Strings.dc());
                SetBrush(Strings.afe(), Strings.da());
                SetBrush(Strings.afF(), Strings.db());
                SetBrush(Strings.aff(), Strings.afG());
                SetBrush(Strings.afg(), Strings.afH());
                SetBrush(Strings.afh(), Strings.db());
                SetBrush(Strings.afI(), Strings.de());
                SetBrush(Strings.afi(), Strings.dd());
                SetBrush(Strings.afJ(), Strings.de());
                SetBrush(Strings.afj(), Strings.ek());
                SetBrush(Strings.afK(), Strings.ua());
                SetBrush(Strings.afk(), Strings.dc());
                SetBrush(Strings.afL(), Strings.ek());
                SetBrush(Strings.afl(), Strings.db());
                SetBrush(Strings.afM(), Strings.dc());
                SetBrush(Strings.afm(), Strings.da());
                SetBrush(Strings.afN(), Strings.uA());
                SetBrush(Strings.afn(), Strings.uA());
                // The return keeps the light values below from overwriting the dark ones.
                return;
            }
            SetBrush(Strings.afC(), Strings.afO());
            SetBrush(Strings.afc(), Strings.BH());
            SetBrush(Strings.afD(), Strings.afo());
            SetBrush(Strings.afd(), Strings.afP());
            SetBrush(Strings.afE(), Strings.afp());
            SetBrush(Strings.afe(), Strings.BH());
            SetBrush(Strings.afF(), Strings.YO());
            SetBrush(Strings.aff(), Strings.afQ());
            SetBrush(Strings.afg(), Strings.afH());
            SetBrush(Strings.afh(), Strings.afq());
            SetBrush(Strings.afI(), Strings.uE());
            SetBrush(Strings.afi(), Strings.afR());
            SetBrush(Strings.afJ(), Strings.aak());
            SetBrush(Strings.afj(), Strings.df());
            SetBrush(Strings.afK(), Strings.afr());
            SetBrush(Strings.afk(), Strings.afS());
            SetBrush(Strings.afL(), Strings.aak());
            SetBrush(Strings.afl(), Strings.afs());
            SetBrush(Strings.afM(), Strings.afT());
            SetBrush(Strings.afm(), Strings.BH());
            SetBrush(Strings.afN(), Strings.yT());
            SetBrush(Strings.afn(), Strings.aak());
        }

        private void SetBrush(string key, string color)
        {
            // Each call stores a new brush under the key. ConvertFromString throws on a string it
            // cannot parse as a color.
            Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling the close and hiding keeps the window object, its list and its selections
            // alive, so it can be shown again.
            e.Cancel = true;
            Hide();
        }
    }
}
