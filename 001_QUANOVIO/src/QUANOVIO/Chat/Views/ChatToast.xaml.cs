using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using App.Failures;
using QUANOVIO.Shared;

namespace QUANOVIO.Chat.Views
{
    /// <summary>右下角临时气泡。无标题栏／无边框／置顶／不抢焦点。停留设定的秒数
    /// （至少 3 秒）后：未开启钉住则关闭，开启钉住则收起为右下角的小块；
    /// 点击气泡打开对应房间，关闭按钮立即关。</summary>
    public partial class ChatToast : Window
    {
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer();
        private readonly string _room;
        private readonly string _title;

        /// <summary>点击气泡（不是关闭按钮）触发此事件，参数为房间名和显示名。</summary>
        public event Action<string, string> Opened;

        /// <summary>构造一个新气泡。<paramref name="room"/> 与 <paramref name="title"/>
        /// 在点击气泡时原样传给 <see cref="Opened"/>。</summary>
        public ChatToast(string room, string title, string who, string preview, int count)
        {
            InitializeComponent();
            _room = room;
            _title = title;
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.IsDark);

            // 房间名：未读多于 1 条时追加计数后缀
            titleText.Text = count > 1
                ? title + " · 共 " + (count - 1)
                : title;
            // With previews off, only the count is shown and sender and text are hidden. An empty
            // sender shows the bare preview.
            previewText.Text = AppSettings.NotifyPreview
                ? (string.IsNullOrEmpty(who) ? preview : who + "： " + preview)
                : string.Format(Lang.T("{0} 条未读消息", "{0} unread messages"), count);
            pinBorder.ToolTip = Lang.T("关闭", "Close");
            // Both borders share one grid cell, so the pin marker stays hidden until
            // CollapseOrClose swaps it in.
            pinBorder.Visibility = Visibility.Collapsed;     // 默认隐藏，钉住后才显示

            Loaded += OnLoaded;
            // The stay time is at least 3 seconds. A setting of 0 or below gives 3, and 10 gives
            // 10.
            _timer.Interval = TimeSpan.FromSeconds(Math.Max(3, AppSettings.NotifyStaySeconds));
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private void PositionAtBottomRight()
        {
            try
            {
                var wa = SystemParameters.WorkArea;          // 主屏工作区（去掉任务栏）
                // ActualWidth and ActualHeight are only valid after layout, which is why this runs
                // from Loaded or after a deferred dispatch. The transparent 8px rootGrid margin
                // keeps the visible body off the screen edge.
                Left = wa.Right - ActualWidth;
                Top = wa.Bottom - ActualHeight;
            }
            catch { }
        }

        private void CollapseOrClose()
        {
            _timer.Stop();
            if (!AppSettings.NotifyKeepPin)
            {
                ForceClose();
                return;
            }
            // 钉住态：收起正文，只显示钉住小块
            dismissBorder.Visibility = Visibility.Collapsed;
            pinBorder.Visibility = Visibility.Visible;
            // Switched to Manual so the square size below sets the window size instead of the
            // content measurement.
            SizeToContent = SizeToContent.Manual;
            // The square side is 22 (pin) + 16 (rootGrid margin) + 2 (border) + 20 (padding) = 60.
            Width = Height = ComputeMinTitleOnlyHeight();
            // 尺寸变化后重新贴到右下角
            Dispatcher.BeginInvoke(new Action(PositionAtBottomRight), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>钉住态小气泡边长：钉住小块高度及外边距 + 外层边距 + 气泡边框与内边距。</summary>
        private double ComputeMinTitleOnlyHeight()
        {
            return pinBorder.Height
                + pinBorder.Margin.Top + pinBorder.Margin.Bottom
                + rootGrid.Margin.Top + rootGrid.Margin.Bottom
                + bodyBorder.BorderThickness.Top + bodyBorder.BorderThickness.Bottom
                + bodyBorder.Padding.Top + bodyBorder.Padding.Bottom;
        }

        private void OnTimerTick(object sender, EventArgs e) => CollapseOrClose();

        private void OnClick(object sender, MouseButtonEventArgs e)
        {
            // The handler is read before closing. A null handler means the click only closes the
            // toast.
            var cb = Opened;
            ForceClose();
            if (cb != null) cb(_room, _title);
        }

        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            ForceClose();
        }

        private void ForceClose()
        {
            // Stopping the timer first keeps a pending tick from calling CollapseOrClose on a
            // closed window. The try blocks let ForceClose run again without throwing out of an
            // event handler.
            try { _timer.Stop(); } catch { }
            try { Close(); } catch { }
        }

        private void ApplyTheme(bool dark)
        {
            var r = Resources;
            if (dark)
            {
                Set(r, "ToastBg",       "#3A3A3A");
                Set(r, "ToastBorder",   "#5A5A5A");
                Set(r, "ToastText",     "#EDEDED");
                Set(r, "ToastSubColor", "#B4B4B4");
                Set(r, "CpCloseHover",  "#57534E");
                return;
            }
            Set(r, "ToastBg",       "#F0F0F0");
            Set(r, "ToastBorder",   "#404040");
            Set(r, "ToastText",     "#3A3A3A");
            Set(r, "ToastSubColor", "#6E6E6E");
            Set(r, "CpCloseHover",  "#8A857D");
        }

        private static void Set(ResourceDictionary rd, string key, string hex)
        {
            rd[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PositionAtBottomRight();
        }
    }
}
