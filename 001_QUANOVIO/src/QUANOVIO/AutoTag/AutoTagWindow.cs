/*
 * Runs a modeless WPF window that drives tag and text arrangement through an external event
 * handler. Each button stores an action on the shared handler, and for arranging actions also an
 * options snapshot taken from the controls, then raises the event via SafeEvent.RaiseQueued. The
 * handler reports back through callbacks wired in the constructor. Each callback is marshalled
 * with Dispatcher.Invoke so the controls are always updated on the window's thread. ApplySelection
 * enables only the controls that suit the selected kind, and ApplyOutcome shows the result. Light
 * and dark themes work by replacing brushes in the window's resource dictionary.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using QUANOVIO.Shared;

namespace QUANOVIO.AutoTag
{
    /// <summary>
    /// Modeless tool window. The window never touches the Revit model
    /// directly, it only raises the ExternalEvent; the handler does the
    /// action inside its valid context and reports back through its On*
    /// callbacks.
    /// </summary>
    public partial class AutoTagWindow : Window
    {
        private readonly ExternalEvent mEvent;
        private readonly TagAlignEventHandler mHandler;
        private readonly Action mOnClosed;

        public AutoTagWindow(ExternalEvent evt,
            TagAlignEventHandler handler, Action onClosed)
        {
            // Items 1 to 3 are relabelled as 30, 60 and 90 degrees in the project's display unit,
            // matching SelectedAngle; for example item 2 shows 60. Item 0 keeps its XAML content,
            // and the index guard skips labels the combo has no item for.
            InitializeComponent();
            // label the angle choices in the project's display unit.
            for (int i = 1; i <= 3; i++)
                if (i < AngleCombo.Items.Count && AngleCombo.Items[i]
                    is ComboBoxItem cbi)
                    cbi.Content = QUANOVIO.Shared.ProjUnits.AngDeg(i * 30, true);
            mEvent = evt;
            mHandler = handler;
            mOnClosed = onClosed;

            // These assignments overwrite any callbacks already on the handler, so reports go to
            // the most recently constructed window.
            mHandler.OnRequestHide = () => Dispatcher.Invoke(Hide);
            // Activate follows Show so the window regains focus after a pick ends.
            mHandler.OnRequestShow = () => Dispatcher.Invoke(() =>
            {
                Show();
                Activate();
            });
            mHandler.OnSelected =
                (n, e, k) => Dispatcher.Invoke(() => ApplySelection(n, e, k));
            mHandler.OnRun = r => Dispatcher.Invoke(() => ApplyOutcome(r));

            // Theme state is initialised before it is read, then brushes and the toggle button are
            // set from the same per-window value.
            QUANOVIO.Shared.ThemeManager.Initialize();
            ApplyTheme(QUANOVIO.Shared.ThemeManager.ForWindow(this));
            QUANOVIO.Shared.ThemeManager.SetToggle(ThemeToggleButton,
                QUANOVIO.Shared.ThemeManager.ForWindow(this));
            Closed += (s, e) => mOnClosed?.Invoke();
        }

        private void OnToggleTheme(object sender, RoutedEventArgs e)
        {
            // After toggling, the state is read back from ThemeManager instead of being negated
            // locally, so the brushes, toggle and tooltip all follow the stored value. The tooltip
            // describes what the next click will do.
            QUANOVIO.Shared.ThemeManager.ToggleWindow(this);
            bool dark = QUANOVIO.Shared.ThemeManager.ForWindow(this);
            ApplyTheme(dark);
            QUANOVIO.Shared.ThemeManager.SetToggle(ThemeToggleButton, dark);
            ThemeToggleButton.ToolTip = dark
                ? QUANOVIO.Shared.Lang.T("セットを明るく",
                    "Switch to light set")
                : QUANOVIO.Shared.Lang.T("一式をダークへ",
                    "Switch whole suite to dark");
        }

        /// <summary>
        /// Both branches set the same eleven keys, so switching in either direction replaces every
        /// themed brush and leaves none from the old mode.
        /// </summary>
        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                SetBrush("ShellBg", "#1E2127");
                SetBrush("SurfaceFill", "#262A31");
                SetBrush("Line", "#30363E");
                SetBrush("TextMain", "#E2E5E9");
                SetBrush("TextMuted", "#9EA3AC");
                SetBrush("TextSubtle", "#6C7078");
                SetBrush("BtnBg", "#303640");
                SetBrush("BtnFg", "#E2E5E9");
                SetBrush("BtnBorder", "#3F4650");
                SetBrush("BtnHoverBg", "#3A404B");
                SetBrush("AccentBg", "#1F4F55");
            }
            else
            {
                SetBrush("ShellBg", "#F7F8FA");
                SetBrush("SurfaceFill", "#FFFFFF");
                SetBrush("Line", "#E4E8ED");
                SetBrush("TextMain", "#1B2129");
                SetBrush("TextMuted", "#5B6472");
                SetBrush("TextSubtle", "#8A93A0");
                SetBrush("BtnBg", "#FFFFFF");
                SetBrush("BtnFg", "#1B2129");
                SetBrush("BtnBorder", "#D6DCE3");
                SetBrush("BtnHoverBg", "#F0F3F7");
                SetBrush("AccentBg", "#E3F1F2");
            }
        }

        private void SetBrush(string key, string hex)
        {
            // Each call stores a new brush object under the key, replacing the previous entry.
            // ColorConverter.ConvertFromString throws if the string is not a recognised colour.
            Resources[key] = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Builds the options from the current control state. `op` is the
        /// arrangement to apply; the pattern buttons pass it explicitly.
        /// </summary>
        private TagAlignOptions BuildOptions(TagOp op = TagOp.AlignTop) =>
            new TagAlignOptions
            {
                Op = op,
                Zigzag = ZigzagCheck.IsChecked == true,
                EnableLeader = LeaderCheck.IsChecked == true,
                Reverse = ReverseCheck.IsChecked == true,
                LandingAngleDeg = SelectedAngle(),
                LandingDiagFromTag = (LandingSideCombo?.SelectedIndex ?? 0) == 0,
                LandingReverse = LandingReverseCheck.IsChecked == true,
                PinRoomInside = PinRoomInsideCheck?.IsChecked == true
            };

        /// <summary>
        /// Inverse of the labelling in the constructor: index i maps to i × 30 degrees. No
        /// selection (−1), index 0 or a missing combo all give 0.
        /// </summary>
        private int SelectedAngle()
        {
            int idx = AngleCombo?.SelectedIndex ?? 0;
            switch (idx)
            {
                case 1:  return 30;
                case 2:  return 60;
                case 3:  return 90;
                default: return 0;
            }
        }

        private void OnSelectTags(object sender, RoutedEventArgs e)
        {
            // The selection buttons set only Action. Options keeps whatever the last arranging
            // click stored, since the handler reads it only for actions that need it.
            mHandler.Action = TagAlignAction.SelectTags;
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnFilterSelect(object sender, RoutedEventArgs e)
        {
            mHandler.Action = TagAlignAction.FilterSelect;
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnSelectRoom(object sender, RoutedEventArgs e)
        {
            mHandler.Action = TagAlignAction.SelectRoomTags;
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnSelectNotes(object sender, RoutedEventArgs e)
        {
            mHandler.Action = TagAlignAction.SelectTextNotes;
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnLanding(object sender, RoutedEventArgs e)
        {
            // Options are captured at click time with the default op AlignTop, so later changes to
            // the checkboxes do not affect a request already queued.
            mHandler.Action = TagAlignAction.Landing;
            mHandler.Options = BuildOptions();
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnSpread(object sender, RoutedEventArgs e)
        {
            mHandler.Action = TagAlignAction.Spread;
            mHandler.Options = BuildOptions();
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnOrderMatch(object sender, RoutedEventArgs e)
        {
            mHandler.Action = TagAlignAction.OrderMatch;
            mHandler.Options = BuildOptions();
            SafeEvent.RaiseQueued(mEvent);
        }

        private void OnPattern(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a string naming a TagOp member. Anything else returns
            // without raising the event and without any message.
            if (!(sender is Button b)) return;
            if (!(b.Tag is string s)) return;
            if (!Enum.TryParse(s, out TagOp op)) return;
            mHandler.Action = TagAlignAction.Run;
            mHandler.Options = BuildOptions(op);
            SafeEvent.RaiseQueued(mEvent);
        }

        private void ApplySelection(int n, string error, SelKind kind)
        {
            // On an error only the status text changes, and the control enable states from the
            // previous selection stay as they were.
            if (error != null) { StatusText.Text = error; return; }
            string kindLabel;
            switch (kind)
            {
                case SelKind.Mixed:
                    kindLabel = QUANOVIO.Shared.Lang.T(
                        "タグと文字のみ（混在）", "Tags and text only (mixed)");
                    break;
                case SelKind.TextNotes:
                    kindLabel = QUANOVIO.Shared.Lang.T(
                        "配置のみ（文字は整列不要）", "Landing only (notes do not align)");
                    break;
                case SelKind.RoomTags:
                    kindLabel = QUANOVIO.Shared.Lang.T("部屋名Tag", "Room tag");
                    break;
                default:
                    kindLabel = QUANOVIO.Shared.Lang.T("寸法Tag", "Dimension tag");
                    break;
            }
            StatusText.Text = string.Format(
                QUANOVIO.Shared.Lang.T("{0} 選択 {1}件（先頭{1}を端に）",
                    "{0} selected: {1} (first {1} becomes the extreme)"),
                kindLabel, n);
            // Enable rules: dimension tags (SelKind.Tags) enable all nine controls. Room tags
            // enable landing, angle, landing side, landing reverse, leader and pin-inside. Any
            // other kind, such as Mixed or TextNotes, disables all nine. The pattern buttons are
            // not touched here.
            bool tagKind = kind == SelKind.Tags;
            bool roomKind = kind == SelKind.RoomTags;
            bool anyTag = tagKind || roomKind;
            LandingButton.IsEnabled = anyTag;
            SpreadButton.IsEnabled = tagKind;
            ReverseCheck.IsEnabled = tagKind;
            OrderMatchButton.IsEnabled = tagKind;
            AngleCombo.IsEnabled = anyTag;
            LandingSideCombo.IsEnabled = anyTag;
            LandingReverseCheck.IsEnabled = anyTag;
            PinRoomInsideCheck.IsEnabled = roomKind;
            LeaderCheck.IsEnabled = anyTag;
            // For room tags the explanatory message is shown and the method returns before the
            // notes message can overwrite it.
            if (roomKind)
            {
                MessageText.Text = QUANOVIO.Shared.Lang.T(
                    "部屋名Tagは現状ここまで。部屋境界への配置（内側寄せ方式、\r\n" +
                    "辺予約・市松）は、択一にした場合の挙動を確認しながら進める予定です。",
                    "Room tags are as far as it goes for now. Placing along the\r\n" +
                    "room boundary (inset method, edge reservation, checkerboard)\r\n" +
                    "will continue once the chosen method's behaviour is verified.");
                return;
            }
            // For dimension tags the message area is left unchanged. For every other non-room kind
            // the landing explanation is shown.
            if (!tagKind)
                MessageText.Text = QUANOVIO.Shared.Lang.T(
                    "選択中は配置となり、先頭を端の配置点に、\r\n" +
                    "続きを引出線の指定方向に3枠ずつ順に配置します。\r\n" +
                    "斜め方向を使うと引出線が必要です。水平・垂直を使う\r\n" +
                    "場合は引出線は不要です。文字は整列には含めません。",
                    "With notes selected this lands them: the first becomes the extreme,\r\n" +
                    "the rest stack in threes along the chosen direction. A diagonal\r\n" +
                    "needs leaders; horizontal/vertical does not. Notes are not aligned.");
        }

        private void ApplyOutcome(TagAlignOutcome r)
        {
            // An error goes only to the message area, and no notification is raised.
            if (!string.IsNullOrEmpty(r.Error))
            {
                MessageText.Text = r.Error;
                return;
            }
            // The skipped count appears only when it is above zero. For example, Moved 4 with
            // Skipped 0 gives "Moved 4".
            MessageText.Text = r.Skipped > 0
                ? string.Format(QUANOVIO.Shared.Lang.T("配置 {0}件 / 対象外 {1}件",
                    "Moved {0} / skipped {1}"), r.Moved, r.Skipped)
                : string.Format(QUANOVIO.Shared.Lang.T("配置 {0}件", "Moved {0}"),
                    r.Moved);
            // The notification repeats the counts. When reasons exist, the grouped text from
            // ReasonGroup.Text is added on a new line, using the Japanese flag and a limit of 20.
            // The caption is a fixed Japanese string.
            Msg.Notify(this, r.Skipped > 0
                ? string.Format(QUANOVIO.Shared.Lang.T(
                    "{0}件 配置しました。{1}件は対象外でした（対象: 寸法Tag、または配置可能な文字 / Tag / 部屋Tag。Floor Planは未対応）",
                    "{0} moved, {1} skipped (targets: dimension tags or movable notes / tags / room tags; Floor Plan not supported)"), r.Moved, r.Skipped)
                  + (r.Reasons.Count > 0
                        ? "\n" + QUANOVIO.Shared.ReasonGroup.Text(r.Reasons,
                            QUANOVIO.Shared.Lang.JP, 20) : "")
                : string.Format(QUANOVIO.Shared.Lang.T("{0}件 配置しました", "Moved {0}"),
                    r.Moved), "寸法Tagの整列");
        }
    }
}
