/*
 * Builds a WPF window for starting and stopping the RPC server and for showing the connection
 * settings an AI client needs, with a chat panel that can be shown beside it. The constructor lays
 * out the status card and a scrolling list of setup sections. It then wraps everything in a
 * two-column grid so the side panel can take the second column, and subscribes to the server's
 * state changes. Each value box records its getter in _dynamics, and RefreshUI re-reads those
 * getters along with the server counters. Button handlers change the server or settings and then
 * call RefreshUI so the window follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CheckBoxSelection;
using QUANOVIO.Shared;
using Strings = Resources.Strings;

namespace RevitBridge;

/// <summary>연결 서버 상태·AI 연동 설정 창. 옆에 채팅 패널(ConnectPanel)을 펼칠 수 있다.</summary>
internal sealed class QueueWindow : Window
{
    /// <summary>
    /// The server whose Running flag, counters and client activity feed the status card; the
    /// constructor subscribes to its state changes and unsubscribes when the window closes.
    /// </summary>
    private readonly RpcServer _srv;
    private readonly MessageDialog _ui;
    /// <summary>
    /// Headline shows the stopped message or the request count and last call; detail lists client
    /// activity and collapses when its text is empty.
    /// </summary>
    private readonly TextBlock _headline, _detail;
    private readonly Border _dot;
    private readonly Button _toggleBtn;
    private Button? _aiBtn;
    /// <summary>
    /// Created in InitStudio during construction, so it is non-null once the constructor returns;
    /// later methods rely on that.
    /// </summary>
    private ConnectPanel? _studio;
    /// <summary>
    /// Window width before the panel was opened, restored when it is closed again.
    /// </summary>
    private double _prevWidth;
    // The server's running state as last shown, so that only a start or a stop resets the chat.
    private bool _wasRunning;

    public QueueWindow(RpcServer srv, RevitQueue queue)
    {
        _srv = srv;
        _wasRunning = srv.Running;
        // A failure to write the bridge script is ignored so the window still opens.
        try { AppSettings.WriteBridgeScript(); } catch { }
        _ui = new MessageDialog(this, Strings.Iz(), Strings.pE(), Strings.Iz(), Lang.T(Strings.pe(), Strings.pF()), 700, 720);

        // ---- 상태 표시줄
        var statusGrid = new Grid();
        // Three columns: the dot (column 0 by default) and the button size to content, while the
        // text column takes the rest.
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _dot = new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(4, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        _headline = _ui.CreateLabel(Strings.p(), 13);
        _detail = _ui.CreateBodyText(Strings.p(), 11.5);
        _detail.TextWrapping = TextWrapping.Wrap;
        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        textStack.Children.Add(_headline);
        textStack.Children.Add(_detail);
        _toggleBtn = _ui.CreatePrimaryButton(Strings.p(), OnToggle, 100);
        Grid.SetColumn(textStack, 1);
        Grid.SetColumn(_toggleBtn, 2);
        statusGrid.Children.Add(_dot);
        statusGrid.Children.Add(textStack);
        statusGrid.Children.Add(_toggleBtn);
        var statusCard = _ui.WrapInCard(statusGrid, new Thickness(10, 8, 8, 8));
        statusCard.Margin = new Thickness(0, 0, 0, 8);
        _ui.AddRow(statusCard, false);

        // ---- 내용(스크롤)
        var stack = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var auto = new CheckBox
        {
            Content = Lang.T(Strings.pf(), Strings.pG()),
            IsChecked = AppSettings.AutoStart,
            FontSize = 12.5,
            Margin = new Thickness(2, 2, 0, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        auto.SetResourceReference(Control.ForegroundProperty, Strings.pg());
        // The setting is written at once on every check or uncheck; the window has no separate
        // save step.
        auto.Checked += (_, _) => AppSettings.AutoStart = true;
        auto.Unchecked += (_, _) => AppSettings.AutoStart = false;
        stack.Children.Add(auto);
        stack.Children.Add(BuildEditableEndpoints());
        stack.Children.Add(Section(Strings.lZ(), Lang.T(Strings.pH(), Strings.ph())));

        var aiGuide = _ui.CreateSecondaryButton(Lang.T(Strings.pI(), Strings.pi()), OnAiGuide, 180);
        aiGuide.HorizontalAlignment = HorizontalAlignment.Left;
        aiGuide.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(aiGuide);

        stack.Children.Add(Section(Strings.lY(), Strings.p()));
        stack.Children.Add(BuildBody(
            Lang.T(Strings.pJ(), Strings.pj()), Field(Strings.pK()), Lang.T(Strings.pk(), Strings.pL()),
            Field(Strings.pl()), Lang.T(Strings.pM(), Strings.pm()),
            Field(() => AppSettings.GallebexCodeCommand), Lang.T(Strings.pN(), Strings.pn()),
            Field(Strings.ly()), Lang.T(Strings.pO(), Strings.po())));
        stack.Children.Add(Section(Lang.T(Strings.pP(), Strings.pp()), Lang.T(Strings.pQ(), Strings.pq())));
        stack.Children.Add(CollapsibleSection(Strings.MC(),
            Lang.T(Strings.pR(), Strings.pr()), Field(() => AppSettings.UrlJson, true), Lang.T(Strings.pS(), Strings.ps())));
        stack.Children.Add(CollapsibleSection(Strings.pT(),
            Lang.T(Strings.pt(), Strings.pU()), Field(() => AppSettings.Url), Lang.T(Strings.pu(), Strings.pV())));
        stack.Children.Add(CollapsibleSection(Strings.MA(),
            Lang.T(Strings.pJ(), Strings.pj()), Field(Strings.pK()), Lang.T(Strings.pv(), Strings.pW()),
            Field(Strings.pw()), Lang.T(Strings.pM(), Strings.pm()), Field(() => AppSettings.GeminiCommand), Lang.T(Strings.pX(), Strings.px()),
            Field(Strings.lz()), Lang.T(Strings.pY(), Strings.py())));
        stack.Children.Add(CollapsibleSection(Strings.MB(),
            Lang.T(Strings.pJ(), Strings.pj()), Field(Strings.pK()), Lang.T(Strings.pZ(), Strings.pz()),
            Field(Strings.QA()), Lang.T(Strings.pM(), Strings.pm()), Field(() => AppSettings.CodexCommand), Lang.T(Strings.Qa(), Strings.QB()),
            Field(Strings.Ma()), Lang.T(Strings.Qb(), Strings.QC())));
        stack.Children.Add(CollapsibleSection(Lang.T(Strings.Qc(), Strings.QD()),
            Lang.T(Strings.Qd(), Strings.QE()), Field(() => AppSettings.Url)));
        stack.Children.Add(CollapsibleSection(Lang.T(Strings.Qe(), Strings.QF()),
            Lang.T(Strings.Qf(), Strings.QG()), Field(() => AppSettings.BridgeCommand)));
        stack.Children.Add(Section(Lang.T(Strings.Qg(), Strings.QH()),
            Lang.T(Strings.Qh(), Strings.QI())));

        var scroll = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _ui.AddRow(_ui.WrapInCard(scroll, new Thickness(12, 8, 4, 10)), true);

        // 토큰 재발급 버튼
        var tokenBtn = _ui.CreateSecondaryButton(Lang.T(Strings.Qi(), Strings.QJ()), OnTokenClick, 110);
        tokenBtn.ToolTip = Lang.T(Strings.Qj(), Strings.QK());

        // 스튜디오 패널 토글 버튼
        _aiBtn = _ui.CreateSecondaryButton(Strings.p(), OnStudioToggle, 130);
        _ui.AddButtonBar(new[] { _aiBtn, tokenBtn,
            _ui.CreateSecondaryButton(Lang.T(Strings.HD(), Strings.Hd()), OnCloseClick, 70) });

        // 사이드 패널 — 토글 시 창이 넓어짐
        InitStudio(queue);

        // The handler is kept in one variable so the same delegate goes to both subscribe and
        // unsubscribe; otherwise the closed window would stay subscribed.
        Action hook = OnSrvStatus;
        _srv.SubscribeStateChanged(hook);
        Closed += (_, _) => _srv.UnsubscribeStateChanged(hook);
        // Gives the dot, headline and value boxes their first values instead of waiting for the
        // first server event.
        RefreshUI();
    }

    /// <summary>
    /// Each read-only value box paired with the function that supplies its text. It is filled by
    /// BuildBody while the constructor runs (field initializers run before the constructor body)
    /// and re-read on every RefreshUI.
    /// </summary>
    private readonly List<Tuple<TextBox, Func<string>>> _dynamics = new();

    /// <summary>편집 허용 설정 UI. 값은 AppSettings에 바로 저장되며, 상위 허용이 꺼지면 세부 항목은 회색으로 잠긴다.</summary>
    private StackPanel BuildEditableEndpoints()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 0) };
        // The top-level permission checkbox; its Checked and Unchecked events also enable or
        // disable the nested options below.
        var allowEdit = Edit(Lang.T(Strings.Qk(), Strings.QL()), AppSettings.AllowEdit, v => AppSettings.AllowEdit = v);
        stack.Children.Add(allowEdit);
        var concrete = new StackPanel { Margin = new Thickness(22, 0, 0, 2) };
        concrete.Children.Add(Edit(Lang.T(Strings.Ql(), Strings.QM()), AppSettings.EditParams, v => AppSettings.EditParams = v));
        concrete.Children.Add(Edit(Lang.T(Strings.Qm(), Strings.QN()), AppSettings.EditTransform, v => AppSettings.EditTransform = v));
        concrete.Children.Add(Edit(Lang.T(Strings.Qn(), Strings.QO()), AppSettings.EditDelete, v => AppSettings.EditDelete = v));
        concrete.Children.Add(Edit(Lang.T(Strings.Qo(), Strings.QP()), AppSettings.EditCreate, v => AppSettings.EditCreate = v));
        concrete.Children.Add(Edit(Lang.T(Strings.Qp(), Strings.QQ()), AppSettings.EditConfirm, v => AppSettings.EditConfirm = v));
        var concreteHint = _ui.CreateBodyText(Lang.T(Strings.Qq(), Strings.QR()), 11);
        concreteHint.Margin = new Thickness(2, 2, 0, 0);
        concrete.Children.Add(concreteHint);
        stack.Children.Add(concrete);
        // Sets the starting enabled state from the stored setting, because the event handlers fire
        // only on later changes.
        concrete.IsEnabled = AppSettings.AllowEdit;
        allowEdit.Checked += (_, _) => concrete.IsEnabled = true;
        allowEdit.Unchecked += (_, _) => concrete.IsEnabled = false;
        return stack;
    }

    /// <summary>
    /// Makes a checkbox that starts at isChecked and passes each later change to set, which writes
    /// the value straight into AppSettings.
    /// </summary>
    private CheckBox Edit(string text, bool isChecked, Action<bool> set)
    {
        var cb = new CheckBox
        {
            Content = text,
            IsChecked = isChecked,
            FontSize = 12.5,
            Margin = new Thickness(2, 2, 0, 3),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        cb.SetResourceReference(Control.ForegroundProperty, Strings.pg());
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        return cb;
    }

    private StackPanel Section(string title, string description)
    {
        var sp = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        var t = _ui.CreateLabel(title, 13);
        t.FontWeight = FontWeights.SemiBold;
        sp.Children.Add(t);
        // A section with an empty description gets only its heading and no body text block.
        if (description.Length == 0)
            return sp;
        var d = _ui.CreateBodyText(description, 11.5);
        d.Margin = new Thickness(0, 3, 0, 0);
        d.LineHeight = 18;
        sp.Children.Add(d);
        return sp;
    }

    /// <summary>
    /// Wraps a fixed string in a getter, so RefreshUI sets the same text every time.
    /// </summary>
    private static TextFieldSpec Field(string value)
    {
        return new TextFieldSpec { ValueGetter = () => value };
    }

    /// <summary>
    /// The getter runs again on each RefreshUI, so boxes bound to AppSettings show values changed
    /// later, for example after a token is regenerated.
    /// </summary>
    private static TextFieldSpec Field(Func<string> getter, bool multiline = false)
    {
        return new TextFieldSpec { ValueGetter = getter, IsMultiline = multiline };
    }

    /// <summary>안내 문구와 값 표시를 차례로 쌓는다. 값은 함수로 받아 RefreshUI 때마다 다시 계산한다.</summary>
    private StackPanel BuildBody(params object[] parts)
    {
        var stack = new StackPanel { Margin = new Thickness(0, 3, 0, 0) };
        foreach (var p in parts)
        {
            if (p is TextFieldSpec spec)
            {
                var vt = _valueTextBox();
                if (spec.IsMultiline)
                {
                    // NaN height lets a multiline box grow with its wrapped text, no shorter than
                    // MinHeight.
                    vt.Height = double.NaN;
                    vt.MinHeight = 30;
                    vt.TextWrapping = TextWrapping.Wrap;
                    vt.AcceptsReturn = true;
                    vt.VerticalContentAlignment = VerticalAlignment.Top;
                    vt.Padding = new Thickness(6, 4, 6, 4);
                }
                // Registered before the first fill, so the box is also refreshed later, even
                // inside a collapsed section.
                _dynamics.Add(Tuple.Create(vt, spec.ValueGetter));
                vt.Text = spec.ValueGetter();
                var row = Copyable(vt);
                row.Margin = new Thickness(0, 4, 0, 6);
                stack.Children.Add(row);
                continue;
            }
            var tb = _ui.CreateBodyText((string)p, 11.5);
            tb.LineHeight = 19;
            stack.Children.Add(tb);
        }
        return stack;
    }

    /// <summary>본문을 숨긴 채 제목 줄만 보이고, 제목 줄을 누르면 본문이 펼쳐지며 앞 표시도 바뀐다.</summary>
    private StackPanel CollapsibleSection(string title, params object[] parts)
    {
        var root = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        var titleTb = _ui.CreateLabel(Strings.Qr(), 12);
        titleTb.Width = 16;
        titleTb.VerticalAlignment = VerticalAlignment.Center;
        var text = _ui.CreateLabel(title, 12.5);
        text.FontWeight = FontWeights.SemiBold;
        text.VerticalAlignment = VerticalAlignment.Center;
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        inner.Children.Add(titleTb);
        inner.Children.Add(text);
        var toggle = new Border
        {
            Child = inner,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 7, 10, 7),
            Cursor = Cursors.Hand
        };
        toggle.SetResourceReference(Border.BackgroundProperty, Strings.eO());
        root.Children.Add(toggle);

        // The body is built right away, so its value boxes join _dynamics and stay current while
        // hidden; clicking only switches visibility.
        var body = BuildBody(parts);
        body.Margin = new Thickness(12, 6, 0, 4);
        body.Visibility = Visibility.Collapsed;
        root.Children.Add(body);
        toggle.MouseLeftButtonUp += (_, _) =>
        {
            // Anything other than Visible counts as closed, so the first click opens the section
            // and the marker text changes with each click.
            var opening = body.Visibility != Visibility.Visible;
            body.Visibility = opening ? Visibility.Visible : Visibility.Collapsed;
            titleTb.Text = opening ? Strings.ajZ() : Strings.Qr();
        };
        return root;
    }

    /// <summary>
    /// Read-only so the value can be selected and copied but not typed over.
    /// </summary>
    private TextBox _valueTextBox() { var t = _ui.CreateTextBox(); t.IsReadOnly = true; t.FontFamily = new FontFamily(Strings.QS()); return t; }

    /// <summary>값 표시 옆에 복사 단추를 붙인다 — 누르면 그 값이 클립보드에 들어간다.</summary>
    private Grid Copyable(TextBox val)
    {
        var row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var copy = _ui.CreateSecondaryButton(Lang.T(Strings.PE(), Strings.Fx()), (_, _) =>
        {
            // Clipboard access can throw; the catch stops a failed copy from escaping the click
            // handler, and the confirmation is shown only when SetText returns.
            try { Clipboard.SetText(val.Text); _ui.SetDetail(Lang.T(Strings.cBw(), Strings.cBX())); } catch { }
        }, 60);
        copy.Height = 30;
        copy.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(copy, 1);
        row.Children.Add(val);
        row.Children.Add(copy);
        return row;
    }

    private void RefreshUI()
    {
        // Reruns every registered getter, overwriting the box text each time.
        foreach (var kv in _dynamics)
            kv.Item1.Text = kv.Item2();

        var running = _srv.Running;
        _dot.Background = new SolidColorBrush(running
            ? Color.FromRgb(34, 197, 94)
            : Color.FromRgb(156, 163, 175));
        _toggleBtn.Content = running ? Lang.T(Strings.Qt(), Strings.QU()) : Lang.T(Strings.Qs(), Strings.QT());
        if (!running)
        {
            _headline.Text = Lang.T(Strings.Qu(), Strings.QV());
        }
        else
        {
            var count = Lang.T(Strings.Qv() + _srv.RequestCount + Strings.QW(),
                               Strings.Qw() + _srv.RequestCount + Strings.QX());
            // DateTime.MinValue means no request has been recorded yet, so the last-call part is
            // left out.
            var last = _srv.lastRequestTime != DateTime.MinValue
                ? Lang.T(Strings.Qx() + _srv.lastRequestTime.ToString(Strings.QY()) + Strings.gI() + _srv.lastMethod,
                         Strings.Qy() + _srv.lastRequestTime.ToString(Strings.QY()) + Strings.gI() + _srv.lastMethod)
                : Strings.p();
            _headline.Text = count + last;
        }

        // Sorted by value, highest first. Each value is printed with the same format string as the
        // last request time.
        var recent = _srv.clientActivity.OrderByDescending(kv => kv.Value).ToList();
        _detail.Text = recent.Count == 0
            ? (running ? Lang.T(Strings.qA(), Strings.qa()) : Strings.p())
            : Lang.T(Strings.QZ(), Strings.Qz()) + string.Join(Strings.Bz(),
                  recent.Select(kv => kv.Key + Strings.HG() + kv.Value.ToString(Strings.QY()) + Strings.bA()));
        // Hiding the empty detail keeps a blank line out of the status card.
        _detail.Visibility = _detail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnToggle(object s, RoutedEventArgs e) => ToggleServer();

    private void OnAiGuide(object s, RoutedEventArgs e) => WriteAiConfigs();

    private void OnTokenClick(object s, RoutedEventArgs e) => RegenerateToken();

    private void OnStudioToggle(object s, RoutedEventArgs e) => ToggleStudio();

    private void OnCloseClick(object s, RoutedEventArgs e) => Close();

    /// <summary>
    /// BeginInvoke queues ApplyStatus on the window's dispatcher, so the controls are updated only
    /// on the thread that owns them, whatever thread raises the server event.
    /// </summary>
    private void OnSrvStatus() => Dispatcher.BeginInvoke(new Action(ApplyStatus));

    private void ApplyStatus()
    {
        RefreshUI();
        // The server also calls here on every client's initialize and tool call, which the chat
        // panel's own question makes; only a start or a stop resets the panel's conversation.
        if (_srv.Running == _wasRunning) return;
        // The new state is stored before the reset, so repeated events for the same state return
        // early above.
        _wasRunning = _srv.Running;
        _studio?.ResetConversation();
    }

    /// <summary>AI 클라이언트 설정 파일을 쓰고, 서버가 멈춰 있으면 켠 뒤 결과를 보여준다.</summary>
    private void WriteAiConfigs()
    {
        try
        {
            // Returns the list of what was written, which the message below joins for display. A
            // failure here skips the server start and goes to the outer catch.
            var written = AppSettings.WriteMcpConfigs();
            // A failed start is ignored so the written-config report still appears; RefreshUI then
            // shows whether the server is actually running.
            if (!_srv.Running) { try { _srv.Start(); } catch { } }
            RefreshUI();
            Msg.Show(this, Lang.T(Strings.qF(), Strings.qf()) + string.Join(Strings.aC(), written),
                Strings.Iz(), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { _ui.SetDetail(Lang.T(Strings.qG(), Strings.qg()) + ex.Message); }
    }

    private void RegenerateToken()
    {
        var result = Msg.Show(this, Lang.T(Strings.qH(), Strings.qh()),
            Strings.Iz(),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the dialog, leaves the token unchanged.
        if (result != MessageBoxResult.Yes)
            return;
        AppSettings.GenerateToken();
        // Re-reads every value getter so fields built from settings show the regenerated state.
        RefreshUI();
        _ui.SetDetail(Lang.T(Strings.qI(), Strings.qi()));
    }

    /// <summary>켜기/끄기(토글) 두 가지를 모두 처리하며, 실패하면 왜 실패했는지를 보여준다.</summary>
    private void ToggleServer()
    {
        try
        {
            // One button both starts and stops, depending on the Running flag read at the moment
            // of the click.
            if (_srv.Running) _srv.Stop();
            else _srv.Start();
            // On success this replaces any earlier error text in the dialog's detail line.
            _ui.SetDetail(Strings.p());
        }
        catch (System.Net.Sockets.SocketException)
        {
            _ui.SetDetail(Lang.T(Strings.qD() + AppSettings.Port + Strings.qd(),
                                 Strings.qE() + AppSettings.Port + Strings.qe()));
        }
        catch (Exception ex) { _ui.SetDetail(ex.Message); }
        // Runs after both success and failure so the dot and button label match the real server
        // state.
        RefreshUI();
    }

    /// <summary>사이드 패널 생성·배치.</summary>
    private void InitStudio(RevitQueue queue)
    {
        _studio = new ConnectPanel(_ui, this, queue) { Visibility = Visibility.Collapsed };
        // A WPF element can have only one parent, so the window content is cleared before RootGrid
        // is placed inside the new two-column grid.
        Content = null; // 기존 내용을 비우고 사이드 패널과 나란히 재구성
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The panel column sizes to content, so while the panel is collapsed it takes no width and
        // the settings column fills the window.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_ui.RootGrid, 0);
        Grid.SetColumn(_studio, 1);
        root.Children.Add(_ui.RootGrid);
        root.Children.Add(_studio);
        Content = root;
        // Gives _prevWidth a starting value; ToggleStudio stores it again each time the panel
        // opens.
        _prevWidth = Width;
        UpdateStudioBtn();
    }

    private void ToggleStudio()
    {
        // The null-forgiving operator depends on InitStudio having run in the constructor.
        var open = _studio!.Visibility != Visibility.Visible;
        _studio.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        if (open)
        {
            _prevWidth = Width; // 창을 넓히기 전 크기 보관(닫으면 복원)
            // Adds the panel's 430 plus 12 to the current width; a 700-wide window becomes 1142.
            Width = _prevWidth + 430 + 12;
            // Raises the minimum by the panel width but never above the new width; with MinWidth
            // 640 and Width 1142 it becomes 1070.
            MinWidth = Math.Min(MinWidth + 430, Width);
            _studio.FocusInput();
        }
        else
        {
            // Takes the panel width back off but keeps at least 640; from 1070 this gives 640.
            MinWidth = Math.Max(640, MinWidth - 430);
            Width = _prevWidth;
        }
        UpdateStudioBtn();
    }

    private void UpdateStudioBtn()
    {
        // Guards against a missing button; in the constructor _aiBtn is created before InitStudio
        // calls this.
        if (_aiBtn == null) return;
        // Open means the panel exists and is Visible; the label names the action the next click
        // will take.
        var open = _studio != null && _studio.Visibility == Visibility.Visible;
        _aiBtn.Content = open ? Lang.T(Strings.qC(), Strings.qc()) : Lang.T(Strings.qB(), Strings.qb());
    }

    /// <summary>
    /// A field description for BuildBody: a getter for the box text and whether the box wraps and
    /// accepts line breaks.
    /// </summary>
    private sealed class TextFieldSpec
    {
        public Func<string> ValueGetter;
        public bool IsMultiline;
    }
}
