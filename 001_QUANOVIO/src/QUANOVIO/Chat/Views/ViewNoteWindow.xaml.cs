/*
 * Collects one free-text note for a set of new views in a modal dialog and returns it through Note
 * with DialogResult. The constructor fills the count and joined view names, applies theme brushes,
 * and wires focus and Enter handling. Enter and OK both end in OnConfirm, which trims the text,
 * while cancel leaves Note null so callers can tell no note from an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using QUANOVIO.Shared;

namespace QUANOVIO.Chat.Views
{
    /// 视图备注输入窗。
    /// 确定 → Note 为去掉首尾空白的文本；取消 → Note=null。
    /// 白/黑主题适配（共享 Shared.ThemeManager）。
    public partial class ViewNoteWindow : Window
    {
        public string Note { get; private set; }
        public ViewNoteWindow(List<ViewRef> views)
        {
            InitializeComponent();
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));

            // A null views list shows a count of 0 and an empty name line instead of throwing.
            int n = views != null ? views.Count : 0;
            countLabel.Text = string.Format(Lang.T("为新增的视图添加备注（{0} 个）", "Add a note to new views ({0})"), n);
            namesText.Text = views == null ? "" :
                string.Join("、", views.Select(v => v.Name).ToArray());
            hintLabel.Text = Lang.T("视图备注", "View note");

            // 确定/取消 按钮文案走 Lang
            confirmButton.Content = Lang.T("确定", "OK");
            cancelButton.Content = Lang.T("取消", "Cancel");

            Loaded += OnLoadedFocus;
            // PreviewKeyDown tunnels before the TextBox handles the key, so the handler can
            // intercept Enter first.
            noteBox.PreviewKeyDown += OnNotePreviewKeyDown;   // Enter 提交
        }

        // Enter 提交备注 = 确定；Shift+Enter 仍为多行换行。
        private void OnNotePreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) return;
            // Marking the event handled keeps Enter out of the text; Shift+Enter returned above
            // and is left to the text box.
            e.Handled = true;
            // OnConfirm ignores both arguments, so nulls are passed.
            OnConfirm(null, null);
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // Blank input confirms as "" rather than null; "  fix later " becomes "fix later".
            Note = (noteBox.Text ?? "").Trim();
            DialogResult = true;
            Close();
        }
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            Note = null;
            DialogResult = false;
            Close();
        }

        private void OnLoadedFocus(object sender, RoutedEventArgs e)
        {
            // Focus is set on Loaded so typing can start as soon as the dialog appears.
            noteBox.Focus();
        }

        private void ApplyTheme(bool dark)
        {
            var r = this.Resources;
            // The dark branch returns early, so the light values below are the fallthrough; Set
            // throws if any hex fails to parse.
            if (dark)
            {
                Set(r, "CpBg",       "#2A2825");
                Set(r, "CpBorder",   "#4A4740");
                Set(r, "CpText",     "#E8E5DF");
                Set(r, "CpTextSub",  "#B9B4AB");
                Set(r, "CpBtnBg",    "#34312C");
                Set(r, "CpAccentBg", "#2A4A6B");
                Set(r, "CpAccentHover", "#E8E5DF");
                Set(r, "CpSelBg",    "#B9B4AB");
                Set(r, "CpSelAccent","#6B9BC3");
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
            Set(r, "CpAccentBg", "#1A73E8");
            Set(r, "CpAccentHover", "#4A7BA8");
            Set(r, "CpSelBg",    "#6E6862");
            Set(r, "CpSelAccent","#4A7BA8");
            Set(r, "CpInputBg",  "#FAF9F7");
            Set(r, "CpCloseHover", "#8A857D");
            Set(r, "CpInputBorder", "#57534E");
            Set(r, "CpHint",     "#A8A29A");
        }

        private static void Set(ResourceDictionary rd, string key, string hex)
        {
            rd[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
    }
}
