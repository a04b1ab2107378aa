/*
 * Shows a modal list of issue groups to choose from and hands the choice back through Picked
 * together with DialogResult. The constructor wraps each IssueGroup in a Row, binds the rows to
 * the list and fills in captions and theme brushes. Every selection change, including the
 * select-all toggle, is counted by UpdateSelectedHint for the footer. Confirm reads the selection
 * back in list order and will not close with nothing chosen, while cancel clears Picked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QUANOVIO.Shared;
using QUANOVIO.IssueRecord.Models;

namespace QUANOVIO.Chat.Views
{
    /// <summary>
    /// 范围内存在多个图纸问题时弹出的选择窗。
    /// 用户在列表里勾选/点选后，窗体 DialogResult = true，Picked 属性返回所选分组。
    /// 取消则 Picked = null、DialogResult = false。
    /// </summary>
    public partial class IssuePickWindow : Window
    {
        /// <summary>窗口打开 ShowDialog() 返回 true 后，外层代码读这个就是用户选的分组。
        /// 取消时为 null。</summary>
        public List<IssueGroup> Picked { get; private set; }

        // 窗口打开时的完整分组列表，作为列表的数据源
        private readonly ObservableCollection<Row> _rows = new ObservableCollection<Row>();

        /// <summary>构造窗口。groups 是要让用户挑的候选分组；fileTitle 作列表顶部标签提示。</summary>
        public IssuePickWindow(List<IssueGroup> groups, string fileTitle)
        {
            InitializeComponent();

            // 白/黑主题适配，写入 Window.Resources 里的占位色
            ThemeManager.Initialize();
            // Called after InitializeComponent so the brushes written here replace the placeholder
            // entries the XAML has already loaded.
            ApplyTheme(ThemeManager.ForWindow(this));

            headerLabel.Text = Lang.T("此区域存在多个图纸问题", "Multiple issues exist in this region");
            fileLabel.Text = Lang.T("文件：", "File: ") + (fileTitle ?? "(未命名)");

            // 按钮文案走 Lang
            toggleSelectButton.Content = Lang.T("选择全部", "Select all");
            confirmButton.Content = Lang.T("确定", "OK");
            cancelButton.Content = Lang.T("取消", "Cancel");

            // groups must be non-null, because foreach on null throws; rows keep the order of
            // groups, and Picked later follows that order.
            foreach (var g in groups)
            {
                _rows.Add(new Row { Group = g });
            }
            // _rows 是 ObservableCollection，运行时增删会自动刷新。
            groupList.ItemsSource = _rows;
            // With exactly one candidate the user can confirm straight away; with two or more
            // nothing is preselected and OK warns until a choice is made.
            if (_rows.Count == 1) groupList.SelectedIndex = 0;   // 唯一候选默认预选，防误点空
            // Called explicitly so the footer matches the starting selection, e.g. "1 selected"
            // when the single row was preselected.
            UpdateSelectedHint();
        }

        // 选择全部 / 反选：集合未满则全选、满则清空（切换，文案是"选择全部"）
        private void OnSelectAll(object sender, RoutedEventArgs e)
        {
            // With 3 rows and 3 selected the list is cleared; with 2 of 3 selected all rows are
            // selected; an empty list compares 0 == 0 and calls UnselectAll.
            if (groupList.SelectedItems.Count == _rows.Count)
                groupList.UnselectAll();
            else
                groupList.SelectAll();
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSelectedHint();
        }

        // 刷新底部已选数量提示
        private void UpdateSelectedHint()
        {
            // Zero selected blanks the hint instead of showing "0 selected".
            int n = groupList.SelectedItems.Count;
            selectionSummary.Text = n == 0 ? "" : Lang.T(n + " 项已选定", n + " selected");
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // 多选 —— 从 ListBox.SelectedItems 取出已选行，按列表原顺序取出对应分组
            var ordered = groupList.SelectedItems.Cast<Row>().ToList();
            // Filtering _rows rather than mapping SelectedItems restores list order: if rows A, B,
            // C were clicked C then A, Picked is [A, C]. Contains matches Row instances by
            // reference.
            Picked = _rows.Where(r => ordered.Contains(r)).Select(r => r.Group).ToList();
            if (Picked.Count == 0)
            {
                Msg.Show(this, Lang.T("请至少选择一个图纸问题，或点「取消」。", "Please select at least one issue, or click Cancel."),
                                Lang.T("未选择", "Nothing selected"));
                // Reset so Picked is only ever a non-empty list or null; the window stays open and
                // DialogResult is untouched.
                Picked = null;
                return;
            }
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Picked = null;
            DialogResult = false;
            Close();
        }

        private void ApplyTheme(bool dark)
        {
            var r = this.Resources;
            if (dark)
            {
                // The dark branch returns early, so the light values below are the fallthrough;
                // each call replaces the brush under that key.
                Set(r, "CpBg",       "#2A2825");
                Set(r, "CpBorder",   "#4A4740");
                Set(r, "CpText",     "#E8E5DF");
                Set(r, "CpTextSub",  "#B9B4AB");
                Set(r, "CpBtnBg",    "#34312C");
                Set(r, "CpBtnHover", "#423E38");
                Set(r, "CpAccentBg", "#2A4A6B");
                Set(r, "CpAccentHover", "#E8E5DF");
                Set(r, "CpSelBg",    "#B9B4AB");
                Set(r, "CpSelAccent","#6B9BC3");
                Set(r, "CpSelBorder", "#3A4A5A");
                Set(r, "CpInputBg",  "#1F1D1A");
                Set(r, "CpCloseHover", "#57534E");
                Set(r, "CpInputBorder", "#3A3732");
                Set(r, "CpHint",     "#8A857D");
                return;
            }
            Set(r, "CpBg",       "#FFFFFF");
            Set(r, "CpBorder",   "#D4D0C8");
            Set(r, "CpText",     "#1A1816");
            Set(r, "CpTextSub",  "#6E6862");
            Set(r, "CpBtnBg",    "#F0EDE8");
            Set(r, "CpBtnHover", "#E0DCD6");
            Set(r, "CpAccentBg", "#1A73E8");
            Set(r, "CpAccentHover", "#4A7BA8");
            Set(r, "CpSelBg",    "#6E6862");
            Set(r, "CpSelAccent","#4A7BA8");
            Set(r, "CpSelBorder", "#EAF0F6");
            Set(r, "CpInputBg",  "#FAF9F7");
            Set(r, "CpCloseHover", "#8A857D");
            Set(r, "CpInputBorder", "#57534E");
            Set(r, "CpHint",     "#A8A29A");
        }

        private static void Set(ResourceDictionary rd, string key, string hex)
        {
            // ConvertFromString throws on an unparsable string and nothing here catches it, so
            // every hex passed in must be a valid colour literal.
            rd[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>用于 ListBox 渲染的一行：把 IssueGroup 翻译成绑定所需字段。</summary>
        public class Row
        {
            /// <summary>
            /// Each getter below dereferences Group, so it must be set before binding reads them.
            /// </summary>
            public IssueGroup Group { get; set; }
            public string Name => string.IsNullOrWhiteSpace(Group.Name) ? "(未命名)" : Group.Name;
            public string Note => Group.Note ?? "";
            /// <summary>
            /// Whitespace-only notes are hidden even though Note still returns that text.
            /// </summary>
            public Visibility NoteVisibility => string.IsNullOrWhiteSpace(Group.Note) ? Visibility.Collapsed : Visibility.Visible;
            public string CountText
            {
                get
                {
                    int n = Group.Elements != null ? Group.Elements.Count : 0;
                    // A null Elements counts as 0; the English text is the bare number, e.g. "5"
                    // against "5 个元素".
                    return Lang.T(n + " 个元素", n.ToString());
                }
            }
            public System.Windows.Media.Brush ColorBrush
            {
                get
                {
                    try
                    {
                        // An empty or null ColorHex falls back to #888888; a value
                        // ConvertFromString rejects lands in the catch and yields Brushes.Gray. A
                        // new brush is built on every read.
                        return new SolidColorBrush((System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(
                                string.IsNullOrEmpty(Group.ColorHex) ? "#888888" : Group.ColorHex));
                    }
                    catch { return System.Windows.Media.Brushes.Gray; }
                }
            }
        }
    }
}
