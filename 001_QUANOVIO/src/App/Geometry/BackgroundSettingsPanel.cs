/*
 * Builds a tabbed WPF side panel in code and keeps it in step with a scene host's selection and
 * mode. Small factory methods produce styled buttons, headings, captions, cards and text boxes,
 * which the page builders use. BuildTabView fills the headerBorders and panelElements lists in the
 * same order, so SelectTab can treat tab i and page i as a pair. RefreshModeButtons and
 * RefreshDetails redraw the summary page and the status line from sceneHost state. HandleKeyPress
 * collects quickly typed letters and digits into a short buffer and runs the selection command
 * bound to a matching suffix.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace App.Geometry {
    internal sealed partial class BackgroundSettingsPanel {
        /// <summary>
        /// Hover colours depend on primary. The click fires on mouse-up, and a null onClick makes
        /// the click do nothing.
        /// </summary>
        private Border CreateButton(string text, Action? onClick, bool primary = false, string? toolTip = null)
        {
            var label = new TextBlock { Text = text, FontSize = 12, Foreground = primary ? Brushes.White : ToBrush(textColor), FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal, HorizontalAlignment = HorizontalAlignment.Center };
            var button = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 6, 12, 6), Child = label, ToolTip = toolTip, Margin = new Thickness(0, 0, 6, 0) };
            // The border returned by WithHoverEffect replaces the local, so the handlers below
            // attach to that returned element.
            button = WithHoverEffect(button, primary ? ParseColor(Resources.Strings.CNU()) : badgeBackground, primary ? ParseColor(Resources.Strings.CnW()) : borderColor);
            // IsEnabled is read at release time, so a button disabled after creation stops
            // invoking onClick.
            button.MouseLeftButtonUp += (_, _) => { if (!button.IsEnabled) return; onClick?.Invoke(); };
            // Opacity changes only when IsEnabled changes, so a button created disabled keeps its
            // default opacity until it toggles.
            button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.35;
            return button;
        }
        private TextBlock CreateHeading(string text) => new TextBlock { Text = text, Foreground = ToBrush(textColor), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        private TextBlock CreateCaption(string text) => new TextBlock { Text = text, Foreground = ToBrush(detailForeground), FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        private Border CreateCard(UIElement content) => new Border { Background = ToBrush(cardBackground), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), Child = content };

        private TextBox CreateTextBox(string text, double width) => new TextBox { Text = text, Width = width, Height = 28, FontSize = 12, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0), Background = ToBrush(badgeBackground), Foreground = ToBrush(textColor), BorderBrush = ToBrush(borderColor), CaretBrush = ToBrush(accentColor) };
        /// <summary>
        /// Six titles and six pages are added in matching order. SelectTab depends on
        /// headerBorders[i] and panelElements[i] being the same tab.
        /// </summary>
        private UIElement BuildTabView() {
            var root = new Grid { Background = ToBrush(headerBackgroundColor), Margin = new Thickness(0, 8, 8, 8) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var tabStrip = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 0) };
            string[] titles = { Lang.T(Resources.Strings.Cnw(), Resources.Strings.CnX()), Lang.T(Resources.Strings.Cnx(), Resources.Strings.BdJ()), Lang.T(Resources.Strings.CnY(), Resources.Strings.Cny()), Lang.T(Resources.Strings.aWS(), Resources.Strings.aUB()), Lang.T(Resources.Strings.aZR(), Resources.Strings.aZr()), Resources.Strings.cm() };
            for (int i = 0; i < titles.Length; i++) { int index = i;
                var title = new TextBlock { Text = titles[i], FontSize = 12.5, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Center };
                var tab = new Border { Padding = new Thickness(10, 6, 10, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2), Cursor = Cursors.Hand, Child = title };
                tab.MouseLeftButtonUp += (_, _) => SelectTab(index);
                // Only the header is collapsed when SceneManager.HasRevit is false. Page 4 is
                // still built and added, so SelectTab(4) can still show it.
                if (index == 4 && !SceneManager.HasRevit) tab.Visibility = Visibility.Collapsed;
                headerBorders.Add(tab); tabStrip.Children.Add(tab); }
            root.Children.Add(new Border { BorderBrush = ToBrush(borderColor), BorderThickness = new Thickness(0, 0, 0, 1), Child = tabStrip });
            var body = new Grid { Margin = new Thickness(10) }; Grid.SetRow(body, 1); root.Children.Add(body);
            // The array order fixes the tab indices, from 0 for the summary page to 5 for the
            // settings page. The builders also assign fields such as headerText and contentPanel
            // as a side effect, so this must run before any refresh method.
            foreach (var page in new UIElement[] { BuildSummaryPage(), BuildGroupPage(), BuildSidePanel(), BuildContent(), BuildOptionsPanel(), BuildSettingsPanel() }) { panelElements.Add(page); body.Children.Add(page); }
            return root;
        }
        /// <summary>
        /// An out-of-range index falls back to 0, so with six pages SelectTab(9) shows page 0. Each
        /// header's Child must be a TextBlock or the casts below throw.
        /// </summary>
        private void SelectTab(int index) {
            if (index < 0 || index >= panelElements.Count) index = 0;
            // Tab 5 is never stored as lastTab, so ToggleLastTab can return from it to the
            // previous page.
            if (index != 5) lastTab = index;
            currentTab = index;
            for (int i = 0; i < panelElements.Count; i++) {
                panelElements[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
                headerBorders[i].BorderBrush = i == index ? ToBrush(accentColor) : Brushes.Transparent;     // 选中页签的指示条
                ((TextBlock)headerBorders[i].Child).Foreground = i == index ? ToBrush(textColor) : ToBrush(detailForeground);
                ((TextBlock)headerBorders[i].Child).FontWeight = i == index ? FontWeights.SemiBold : FontWeights.Normal; } }
        /// <summary>
        /// If you are on tab 2, the first call shows tab 5 and the second call returns to tab 2.
        /// </summary>
        private void ToggleLastTab() => SelectTab(currentTab == 5 ? lastTab : 5);
        /// <summary>
        /// When the mode is not Start, the first call switches it to Start. A later call, once
        /// already in Start, clears the selection.
        /// </summary>
        private void ActOnMode() { if (sceneHost.Mode != LinkKind.Start) sceneHost.SetMode(LinkKind.Start); else sceneHost.ClearSelection(); }
        private void RefreshModeButtons() {
            // Buttons are matched to modes by the numeric value of the enum, so button i is
            // highlighted when (int)Mode == i.
            for (int i = 0; i < leftButtons.Count; i++) ApplySelectionStyle(leftButtons[i], (int)sceneHost.Mode == i);
            modeCard.Visibility = sceneHost.Mode == LinkKind.StartAlt ? Visibility.Visible : Visibility.Collapsed;
            // Entering StartAlt mode also forces the summary tab so the mode card can be seen.
            if (sceneHost.Mode == LinkKind.StartAlt) { headerText.Text = Lang.T(Resources.Strings.CnZ(), Resources.Strings.Cnz()); SelectTab(0); }
            modeDescription.Text = sceneHost.Mode == LinkKind.End ? Lang.T(Resources.Strings.COC(), Resources.Strings.COc()) : sceneHost.Mode == LinkKind.StartAlt ? Lang.T(Resources.Strings.COB(), Resources.Strings.COb()) : Lang.T(Resources.Strings.COA(), Resources.Strings.COa()); }

        /// <summary>
        /// Sets the modeCard, headerText and contentPanel fields that RefreshModeButtons and
        /// RefreshDetails write to. The layout's second, auto-sized row is left empty.
        /// </summary>
        private UIElement BuildSummaryPage() {
            var page = new StackPanel();
            var card = new StackPanel();
            card.Children.Add(CreateHeading(Lang.T(Resources.Strings.CNy(), Resources.Strings.CNZ())));
            headerText = new TextBlock { Foreground = ToBrush(highlightColor), FontSize = 13, TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily(Resources.Strings.BJ()) };
            card.Children.Add(headerText);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            row.Children.Add(CreateButton(Lang.T(Resources.Strings.COD(), Resources.Strings.COd()), ClearStatus));
            card.Children.Add(row);
            modeCard = CreateCard(card); page.Children.Add(modeCard);
            var detailsCard = new StackPanel();
            detailsCard.Children.Add(CreateHeading(Lang.T(Resources.Strings.COE(), Resources.Strings.bsY())));
            contentPanel = new StackPanel(); detailsCard.Children.Add(contentPanel);
            page.Children.Add(CreateCard(detailsCard));
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.Children.Add(new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = scrollPadding });
            return layout; }
        /// <summary>
        /// With no scene, it returns before clearing anything, so the old details and status line
        /// stay. Otherwise the panel shows a caption for zero selected items, a property list for
        /// one, and grouped counts for more.
        /// </summary>
        private void RefreshDetails() {
            var scene = sceneHost.Scene;
            if (scene == null) return;
            var ids = sceneHost.Selection.ToList();
            contentPanel.Children.Clear();
            if (ids.Count == 0) contentPanel.Children.Add(CreateCaption(Lang.T(Resources.Strings.COe(), Resources.Strings.COF())));
            else if (ids.Count == 1) {                              // 单选 → 属性明细
                // A selection id indexes scene.Bounds, and that entry's PartIndex indexes
                // scene.Sources.
                var part = scene.Bounds[ids[0]]; var info = scene.Sources[part.PartIndex];
                string full = part.Description ?? Resources.Strings.p(), version = Resources.Strings.p();
                // The description is split at the first ordinal match of the separator. The
                // version starts three characters after the match, and the text before it becomes
                // the full name.
                int cut = full.IndexOf(Resources.Strings.cM(), StringComparison.Ordinal);
                // Without a separator, the whole description becomes the version and the full name
                // is empty, so the name row below is skipped.
                if (cut >= 0) { version = full.Substring(cut + 3); full = full.Substring(0, cut); }
                else { version = full; full = Resources.Strings.p(); }
                AddDetailRow(Lang.T(Resources.Strings.aZS(), Resources.Strings.acq()), part.Name);
                if (full.Length > 0) AddDetailRow(Lang.T(Resources.Strings.aZs(), Resources.Strings.aZT()), full);
                AddDetailRow(Lang.T(Resources.Strings.aZt(), Resources.Strings.acR()), version);
                AddDetailRow(Resources.Strings.bXi(), part.FirstKey.ToString());
                // The prefix string is left off when the source is hidden or selected.
                AddDetailRow(Lang.T(Resources.Strings.bLE(), Resources.Strings.bLe()), (info.IsHidden || info.IsSelected ? Resources.Strings.p() : Resources.Strings.aau()) + info.Title);
                // The size row appears only when MaxX >= MinX. Only the X extent is checked before
                // all three extents are printed.
                if (part.MaxX >= part.MinX) AddDetailRow(Lang.T(Resources.Strings.bLF(), Resources.Strings.bLf()), ProjUnits.Len(part.MaxX - part.MinX, true) + Resources.Strings.bcR() + ProjUnits.Len(part.MaxY - part.MinY, true) + Resources.Strings.bcR() + ProjUnits.Len(part.MaxZ - part.MinZ, true));
            } else {                                                // 多选 → 分组计数表
                contentPanel.Children.Add(new TextBlock { Text = Lang.T(ids.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.yQ(), ids.Count.ToString(Resources.Strings.zJ()) + Resources.Strings.Eg()), Foreground = ToBrush(accentColor), FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
                // Items are grouped by source title plus version, using the same separator rule as
                // the single-item case. Sorting by descending count puts the largest group first.
                var groups = ids.GroupBy(id => { var item = scene.Bounds[id]; string description = item.Description ?? Resources.Strings.p(); int separator = description.IndexOf(Resources.Strings.cM(), StringComparison.Ordinal); string itemVersion = separator >= 0 ? description.Substring(separator + 3) : description; return scene.Sources[item.PartIndex].Title + Resources.Strings.zp() + itemVersion; }).OrderByDescending(grouping => grouping.Count()).ToList();
                // The fallback of 1 keeps the bar-width division away from zero.
                int maxCount = groups.Count > 0 ? groups[0].Count() : 1;
                // Only the first 15 groups are drawn. The caption after the loop counts the rest.
                foreach (var group in groups.Take(15)) {
                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock { Text = group.Key, Foreground = ToBrush(textColor), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis });
                    var countLabel = new TextBlock { Text = group.Count().ToString(Resources.Strings.zJ()), Foreground = ToBrush(detailForeground), FontSize = 12, Margin = new Thickness(8, 0, 0, 0) }; Grid.SetColumn(countLabel, 1); row.Children.Add(countLabel);
                    contentPanel.Children.Add(row);
                    // 比例条（按数量/最大）
                    contentPanel.Children.Add(new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = ToBrush(accentColor), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(4, 280.0 * group.Count() / maxCount), Margin = new Thickness(0, 1, 0, 3), Opacity = 0.55 }); }
                // With 20 groups, 5 are reported as not shown.
                if (groups.Count > 15) contentPanel.Children.Add(CreateCaption(Lang.T(Resources.Strings.COf() + (groups.Count - 15) + Resources.Strings.Bia(), (groups.Count - 15) + Resources.Strings.COG())));
            }
            // 底栏
            int hidden = sceneHost.HiddenCount; string line = resultText;
            if (hidden > 0) line += Lang.T(Resources.Strings.COg() + hidden.ToString(Resources.Strings.zJ()) + Resources.Strings.Tb(), Resources.Strings.om() + hidden.ToString(Resources.Strings.zJ()) + Resources.Strings.COH());
            line += sceneHost.BoxOn ? Lang.T(Resources.Strings.COh(), Resources.Strings.COI()) : Resources.Strings.p();
            SetStatus(line);
            if (boxBorder != null) { boxBorder.BorderBrush = null; }
            // The box outline is 1 px in the accent colour while BoxOn is true, and 0 px
            // otherwise.
            if (boxBorder != null) { boxBorder.BorderThickness = new Thickness(sceneHost.BoxOn ? 1 : 0); boxBorder.BorderBrush = ToBrush(accentColor); }
        }
        /// <summary>
        /// Appends the row to contentPanel, so it should only be called while RefreshDetails is
        /// rebuilding that panel. A read-only TextBox lets the value be selected and copied, and a
        /// null value is replaced.
        /// </summary>
        private void AddDetailRow(string label, string value, double labelWidth = 72) { var row = new Grid { Margin = new Thickness(0, 3, 0, 3) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) }); row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); row.Children.Add(new TextBlock { Text = label, Foreground = ToBrush(detailForeground), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 8, 0) }); var valueBox = new TextBox { Text = value ?? Resources.Strings.p(), IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = ToBrush(textColor), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0), Margin = new Thickness(0), CaretBrush = ToBrush(accentColor) }; Grid.SetColumn(valueBox, 1); row.Children.Add(valueBox); contentPanel.Children.Add(row); }
        /// <summary>
        /// Null text, or no status block yet, leaves the status unchanged.
        /// </summary>
        private void SetStatus(string text) { if (statusLeftText != null && text != null) statusLeftText.Text = text; }
        private void HandleKeyPress(char key) {
            // Key 27 (Escape) is handled before the text-box check, so it runs ActOnMode and
            // resets the buffer even while the user is editing.
            if (key == 27) { ActOnMode(); currentKey = Resources.Strings.p(); return; }
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox) return;       // 编辑框里输入
            if (sceneHost.Mode == LinkKind.End) return;
            if (!char.IsLetterOrDigit(key)) return;
            // A gap of more than 1.5 seconds since the last key starts a new sequence.
            if ((DateTime.Now - lastKeyTime).TotalSeconds > 1.5) currentKey = Resources.Strings.p();
            lastKeyTime = DateTime.Now;
            currentKey += char.ToUpperInvariant(key);
            // The buffer keeps only the last five upper-cased characters, so quickly typing
            // "abcdefg" leaves "CDEFG".
            if (currentKey.Length > 5) currentKey = currentKey.Substring(currentKey.Length - 5);
            // Longer keys are tried first, so if both "W" and "DW" are bound, typing D then W runs
            // the "DW" command. A case-insensitive suffix match clears the buffer and stops the
            // search.
            foreach (var entry in keyBindings.Lookup.OrderByDescending(pair => pair.Key.Length))   // 较长名优先匹配
                if (currentKey.EndsWith(entry.Key, StringComparison.OrdinalIgnoreCase)) { currentKey = Resources.Strings.p(); sceneHost.ExecuteSelectionCommand(entry.Value); return; }
        }
    }
}
