/*
 * Handles results reported by the column event handler. Each handler event is marshalled onto the
 * window's dispatcher, where it updates combos, labels and the status bar or opens follow-up
 * windows. Three flags set in ColumnWindow.cs steer the responses: _silentRefresh hides the
 * message after an automatic revision apply, _typeLoadRequested opens the type picker after a
 * requested load, and _validationMode sends placement results to registered callbacks instead of
 * dialogs.
 */
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.Column;

public partial class ColumnWindow
{
    private void OnRevisionCompared()
        => Dispatcher.Invoke(() =>
        {
            SetStatus(_handler.RevisionSummary);
            // With no rows to show, the user only gets a notice. If the handler still reports a
            // silent refresh, the revision is applied anyway with _silentRefresh set, so
            // OnRevisionApplied swallows its message once.
            if (_handler.RevisionRows.Count == 0)
            {
                Msg.Notify(Shared.Lang.T("追加・変更・削除はありません。", "Nothing added, changed, or removed."), "Revision");
                if (_handler.HasSilentRefresh)
                {
                    _silentRefresh = true;
                    _handler.Action = ColumnAction.ApplyRevision;
                    SafeEvent.RaiseQueued(_externalEvent);
                }
                return;
            }
            var revisionWindow = new ColumnRevisionWindow(_handler.RevisionSummary, _handler.RevisionRows, View);
            // The apply request is issued only when the revision window invokes this callback.
            revisionWindow.ShowModeless(() =>
            {
                _handler.Action = ColumnAction.ApplyRevision;
                SafeEvent.RaiseQueued(_externalEvent);
                SetStatus(Shared.Lang.T("改訂を適用中...", "Applying revision..."));
            });
        });

    private void OnRevisionApplied(string message)
        => Dispatcher.Invoke(() =>
        {
            // The flag is cleared after one use, so only the apply queued by the silent path is
            // hidden.
            if (_silentRefresh)
            {
                _silentRefresh = false;
                return;
            }
            SetStatus(message);
            Msg.Notify(message, Shared.Lang.T("改訂", "Revision"));
        });

    private void OnDataLoaded()
        => Dispatcher.Invoke(() =>
        {
            FamilyCombo.ItemsSource = _handler.Families;
            if (_handler.Families.Count > 0) FamilyCombo.SelectedIndex = 0;
            LevelCombo.ItemsSource = _handler.Levels;
            if (_handler.Levels.Count > 0) LevelCombo.SelectedIndex = 0;
            SetStatus(Shared.Lang.T(
                $"{_handler.Families.Count} 個のファミリ / {_handler.Levels.Count} 個のレベルを読込。CAD 線を選択して開始してください。",
                $"Loaded {_handler.Families.Count} families / {_handler.Levels.Count} levels. Pick CAD lines to begin."));
        });

    private void OnTypesLoaded()
        => Dispatcher.Invoke(() =>
        {
            SelectTypesButton.IsEnabled = _handler.AvailableTypes.Count > 0;
            UpdateTypeStatus();
            SetStatus(Shared.Lang.T(
                $"{_handler.AvailableTypes.Count} 個のタイプを読込",
                $"Loaded {_handler.AvailableTypes.Count} types"));
            // Types loaded by a family change leave the flag false and only refresh the status;
            // the Load types button is what sets it. BeginInvoke queues the modal picker to run
            // after this Invoke returns, instead of opening it inside the Invoke.
            if (_typeLoadRequested)
            {
                _typeLoadRequested = false;
                Dispatcher.BeginInvoke((Action)OnSelectTypes);
            }
        });

    private void OnCADPicked()
        => Dispatcher.Invoke(() =>
        {
            if (_handler.HasSelectedCAD)
            {
                CadFileLabel.Text = _handler.SelectedCADFileName;
                CadFileLabel.Foreground = (System.Windows.Media.Brush)Resources["AccentGreen"];
                // Preselects the level whose Id equals the CAD's level; if none matches, the
                // current choice stays.
                var matchingLevel = _handler.Levels.FirstOrDefault(l => l.Id == _handler.CadLevelId);
                if (matchingLevel is not null) LevelCombo.SelectedItem = matchingLevel;
            }
            // OnPickCAD hid the window, so it is shown again whether or not a CAD was picked.
            View.Show();
            View.Activate();
        });

    private void UpdateTypeStatus()
    {
        // A null type list counts as zero types. For example, 3 types with none checked gives "0/3
        // type(s) selected" in orange-red, and 2 of 3 checked shows it in green.
        int totalTypes = _handler.AvailableTypes?.Count ?? 0;
        int checkedTypes = _handler.AvailableTypes?.Count(t => t.IsChecked) ?? 0;
        if (totalTypes == 0)
        {
            TypeCountLabel.Text = Shared.Lang.T("ファミリを選択して「タイプを読込」してください", "Select a family and click 'Load types'");
            TypeCountLabel.Foreground = (System.Windows.Media.Brush)Resources["AccentOrange"];
        }
        else
        {
            TypeCountLabel.Text = Shared.Lang.T(
                $"{checkedTypes}/{totalTypes} 個のタイプ選択",
                $"{checkedTypes}/{totalTypes} type(s) selected");
            TypeCountLabel.Foreground = checkedTypes > 0
                ? (System.Windows.Media.Brush)Resources["AccentGreen"]
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
        }
    }

    private void OnPlacementCompleted(string message)
        => Dispatcher.Invoke(() =>
        {
            SetStatus(message);
            // In validation mode the result goes to the callbacks added through
            // AddCompletionCallback instead of the result dialog. The mode is reset so the next
            // run opens the dialog again.
            if (_validationMode)
            {
                _validationMode = false;
                _cadPickAction?.Invoke(true, message);
            }
            else
            {
                var resultWindow = new ColumnResultWindow(message, _handler.PlacedRows, _handler.SkippedRows, View);
                resultWindow.ShowDialog();
            }
        });

    private void OnErrorOccurred(string message)
        => Dispatcher.Invoke(() =>
        {
            // The window is shown first, because an error during a CAD pick would otherwise leave
            // it hidden.
            View.Show();
            View.Activate();
            SetStatus(Shared.Lang.T("エラー: " + message, "Error: " + message));
            if (_validationMode)
            {
                _validationMode = false;
                _cadPickAction?.Invoke(false, message);
            }
            else
            {
                Msg.Notify(message, Shared.Lang.T("エラー", "Error"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        });

    private void SetStatus(string message)
    {
        MessageText.Text = message;
        // A null or empty message hides the status border entirely.
        MessageBorder.Visibility = string.IsNullOrEmpty(message)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }
}
