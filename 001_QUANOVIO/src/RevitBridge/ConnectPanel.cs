using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CheckBoxSelection;
using QUANOVIO.Shared;

namespace RevitBridge;

/// <summary>
/// The chat side panel of the AI Connect window (QueueWindow). A question goes to a ChatSession,
/// which answers through the chosen CLI agent or the model's API; the answer, the steps and the
/// token use are shown in the panel.
/// </summary>
internal sealed class ConnectPanel : Border
{
    private readonly MessageDialog _ui;
    private readonly ChatSession _session;
    private readonly StackPanel _log = new StackPanel();
    private readonly ScrollViewer _scroll;
    private readonly TextBox _input;
    private readonly TextBlock _status, _usage;
    private readonly PasswordBox _key = new PasswordBox { Height = 30, Margin = new Thickness(0, 0, 6, 0) };
    private bool _busy;

    public ConnectPanel(MessageDialog ui, QueueWindow owner, RevitQueue queue)
    {
        _ui = ui;
        _session = new ChatSession(queue);
        // QueueWindow widens itself by 430 + 12 when the panel opens.
        Width = 430;
        Margin = new Thickness(0, 10, 12, 10);

        // The way the question takes: a CLI agent, or the model's API (an id no provider has).
        var via = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 6) };
        foreach (CliProvider p in CliProvider.AllProviders)
            via.Items.Add(new ComboBoxItem { Content = p.Installed ? p.Label : p.Label + " - " + p.InstallHint, Tag = p.Id });
        via.Items.Add(new ComboBoxItem { Content = global::Resources.Strings.KZ(), Tag = global::Resources.Strings.KZ() });
        foreach (ComboBoxItem item in via.Items)
            if (string.Equals((string)item.Tag, AppSettings.Via, StringComparison.OrdinalIgnoreCase)) via.SelectedItem = item;
        via.SelectionChanged += (_, _) => { if (via.SelectedItem is ComboBoxItem item) { AppSettings.Via = (string)item.Tag; ResetConversation(); } };

        // The API key is kept encrypted by AppSettings; the box only shows it masked.
        _key.ToolTip = AppSettings.MaskedApiKey;
        var keyRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var saveKey = _ui.CreateSecondaryButton(Lang.T("키 저장", "Save key"), (_, _) =>
        {
            AppSettings.ApiKey = _key.Password;
            _key.Clear();
            _key.ToolTip = AppSettings.MaskedApiKey;
        }, 80);
        DockPanel.SetDock(saveKey, Dock.Right);
        keyRow.Children.Add(saveKey);
        keyRow.Children.Add(_key);

        _scroll = new ScrollViewer { Content = _log, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _status = _ui.CreateBodyText(string.Empty, 11);
        _usage = _ui.CreateBodyText(string.Empty, 11);
        _input = _ui.CreateTextBox();
        _input.AcceptsReturn = true;
        _input.TextWrapping = TextWrapping.Wrap;
        _input.Height = 60;
        // Enter sends; Shift+Enter starts a new line.
        _input.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; Send(); } };
        var send = _ui.CreatePrimaryButton(Lang.T("보내기", "Send"), (_, _) => Send(), 80);

        var grid = new Grid();
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            grid.RowDefinitions.Add(new RowDefinition { Height = h });
        UIElement[] rows = { via, keyRow, _scroll, _status, _input, send, _usage };
        for (int i = 0; i < rows.Length; i++)
        {
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }
        send.HorizontalAlignment = HorizontalAlignment.Right;
        send.Margin = new Thickness(0, 6, 0, 4);
        Child = _ui.WrapInCard(grid, new Thickness(10));
        ShowUsage();
    }

    /// <summary>Forgets the conversation (the server was started or stopped, or the way changed),
    /// but never while a question is being answered.</summary>
    public void ResetConversation()
    {
        if (_busy) return;
        _session.Reset();
        _log.Children.Clear();
        _status.Text = string.Empty;
    }

    public void FocusInput() => _input.Focus();

    private void Send()
    {
        string question = _input.Text.Trim();
        if (_busy || question.Length == 0) return;
        _busy = true;
        _input.Clear();
        AddLine(question, true);
        // Ask waits for Revit to run the tools, and Revit runs them on this (its UI) thread, so
        // the question is asked from a worker thread.
        Task.Run(() =>
        {
            string answer;
            TokenUsage usage = default;
            try { answer = _session.Ask(question, step => Dispatcher.BeginInvoke(new Action(() => _status.Text = step)), out usage); }
            catch (Exception ex) { answer = ex.Message; }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                UsageTracker.RecordUsage(usage);
                AddLine(answer, false);
                _status.Text = string.Empty;
                ShowUsage();
                _busy = false;
            }));
        });
    }

    private void AddLine(string text, bool mine)
    {
        var line = _ui.CreateBodyText(text, 12);
        line.TextWrapping = TextWrapping.Wrap;
        line.Margin = new Thickness(mine ? 40 : 0, 4, mine ? 0 : 40, 4);
        line.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        _log.Children.Add(line);
        _scroll.ScrollToEnd();
    }

    private void ShowUsage()
    {
        _usage.Text = Lang.T("오늘 ", "Today ") + UsageTracker.FormatTokens(UsageTracker.TodayTokens)
            + Lang.T(" 토큰, 누계 $", " tokens, total $") + UsageTracker.TotalCost.ToString("0.00");
    }
}
