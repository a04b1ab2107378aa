using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using QUANOVIO.ParameterFill.Commands;
using QUANOVIO.ParameterFill.Handlers;
using QUANOVIO.ParameterFill.Models;
using QUANOVIO.Shared;

namespace QUANOVIO.ParameterFill.UI
{
    /// <summary>
    /// The Parameter Fill window in its plainest form: pick elements, choose one of their
    /// parameters, and fill it with a typed value, the grid axes, the masses around each element,
    /// the texts of a picked CAD drawing (of the colour typed beside the pick) or the sub-column labels.
    /// The handlers do the work in Revit's API context and report back through their callbacks.
    /// </summary>
    public class ParameterFillWindow : Window
    {
        private readonly ExternalEvent _selectEvent, _applyEvent, _cadEvent;
        private readonly SelectElementsHandler _select;
        private readonly ApplyParameterHandler _apply;
        private readonly ComboBox _params = new ComboBox { DisplayMemberPath = nameof(ParameterInfo.Name), Margin = new Thickness(0, 6, 0, 0) };
        private readonly ComboBox _source = new ComboBox { Margin = new Thickness(0, 6, 0, 0) };
        private readonly ComboBox _existing = new ComboBox { Margin = new Thickness(0, 6, 0, 0) };
        private readonly TextBox _value = new TextBox { Margin = new Thickness(0, 6, 0, 0) };
        // The colour (ACI number) of the CAD texts to read; 256 is "by layer", which texts without a colour of their own carry.
        private readonly TextBox _cadColor = new TextBox { Text = "256", Width = 50, Margin = new Thickness(6, 0, 0, 0) };
        private readonly TextBlock _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

        public ParameterFillWindow(UIApplication uiApp, ExternalEvent selectEvent, SelectElementsHandler select, ExternalEvent applyEvent, ApplyParameterHandler apply)
        {
            _selectEvent = selectEvent;
            _select = select;
            _applyEvent = applyEvent;
            _apply = apply;
            Title = Lang.T("Parameter Fill", "Parameter Fill");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;

            _source.Items.Add(Lang.T("Value", "Value"));
            _source.Items.Add(Lang.T("Grid axes", "Grid axes"));
            _source.Items.Add(Lang.T("Masses", "Masses"));
            _source.Items.Add(Lang.T("CAD texts", "CAD texts"));
            _source.Items.Add(Lang.T("Sub-columns", "Sub-columns"));
            _source.SelectedIndex = 0;
            _existing.Items.Add(Lang.T("Overwrite existing values", "Overwrite existing values"));
            _existing.Items.Add(Lang.T("Skip filled values", "Skip filled values"));
            _existing.Items.Add(Lang.T("Ask first", "Ask first"));
            _existing.SelectedIndex = 0;

            var pick = new Button { Content = Lang.T("Select elements", "Select elements") };
            pick.Click += (s, e) => { _status.Text = ""; SafeEvent.RaiseQueued(_selectEvent); };
            var run = new Button { Content = Lang.T("Apply", "Apply"), Margin = new Thickness(0, 10, 0, 0) };
            run.Click += OnApply;
            // The picked drawing's texts of the typed colour become the CAD source; the status shows what was read.
            var cad = new PickCadHandler
            {
                OnRequestHide = () => Dispatcher.Invoke(Hide),
                OnRequestShow = () => Dispatcher.Invoke(() => { Show(); Activate(); }),
                OnFailed = m => Dispatcher.Invoke(() => _status.Text = m),
                OnPicked = p => Dispatcher.Invoke(() =>
                {
                    short.TryParse(_cadColor.Text, out short color);
                    _apply.CadTexts = CadTextService.ReadTexts(p, color, out string diag);
                    _status.Text = diag;
                }),
            };
            _cadEvent = SafeEvent.Create(cad);
            var pickCad = new Button { Content = Lang.T("Pick CAD", "Pick CAD") };
            pickCad.Click += (s, e) => { _status.Text = ""; SafeEvent.RaiseQueued(_cadEvent); };
            var cadRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            cadRow.Children.Add(pickCad);
            cadRow.Children.Add(_cadColor);

            _select.OnRequestHide = () => Dispatcher.Invoke(Hide);
            _select.OnRequestShow = () => Dispatcher.Invoke(() => { Show(); Activate(); });
            _select.OnComplete = (list, count) => Dispatcher.Invoke(() =>
            {
                _params.ItemsSource = list ?? new List<ParameterInfo>();
                _params.SelectedIndex = list != null && list.Count > 0 ? 0 : -1;
                _status.Text = list == null ? _select.ErrorMessage : string.Format(Lang.T("{0} element(s), {1} parameter(s)", "{0} element(s), {1} parameter(s)"), count, list.Count);
            });
            _apply.OnComplete = (ok, skipped, error) => Dispatcher.Invoke(() => _status.Text = Report(ok, skipped, 0, error));
            _apply.OnCadComplete = _apply.OnGridComplete = (ok, skipped, missed, error) => Dispatcher.Invoke(() => _status.Text = Report(ok, skipped, missed, error));
            _apply.OnNeedConfirm = (filled, total) => Dispatcher.Invoke(() =>
                _status.Text = string.Format(Lang.T("{0} of {1} already hold a value: choose overwrite or skip.", "{0} of {1} already hold a value: choose overwrite or skip."), filled, total));

            var root = new StackPanel { Margin = new Thickness(12) };
            root.Children.Add(pick);
            root.Children.Add(_params);
            root.Children.Add(_source);
            root.Children.Add(_value);
            root.Children.Add(cadRow);
            root.Children.Add(_existing);
            root.Children.Add(run);
            root.Children.Add(_status);
            Content = root;
            Closed += (s, e) => ParameterFillCommand.ResetWindow();
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            if (!(_params.SelectedItem is ParameterInfo target))
            {
                _status.Text = Lang.T("Select elements and a parameter first.", "Select elements and a parameter first.");
                return;
            }
            _apply.TargetParameter = target;
            _apply.ValueToApply = _value.Text;
            _apply.GridMode = _source.SelectedIndex == 1;
            _apply.MassMode = _source.SelectedIndex == 2;
            _apply.CadMode = _source.SelectedIndex == 3;
            _apply.SubColumnMode = _source.SelectedIndex == 4;
            _apply.ExistingValueMode = _existing.SelectedIndex == 1 ? ExistingMode.SkipFilled
                : _existing.SelectedIndex == 2 ? ExistingMode.AskFirst : ExistingMode.Overwrite;
            _status.Text = "";
            SafeEvent.RaiseQueued(_applyEvent);
        }

        private static string Report(int ok, int skipped, int missed, string error) =>
            string.Format(Lang.T("Filled {0}, skipped {1}, not found {2}", "Filled {0}, skipped {1}, not found {2}"), ok, skipped, missed)
            + (string.IsNullOrEmpty(error) ? "" : "\n" + error);
    }
}
