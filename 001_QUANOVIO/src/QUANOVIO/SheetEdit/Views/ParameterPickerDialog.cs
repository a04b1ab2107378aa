using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using QUANOVIO.Shared;

namespace QUANOVIO.SheetEdit.Views
{
    /// <summary>
    /// Lets the user pick any number of parameter names from a list; SelectedParameters keeps
    /// the list's order.
    /// </summary>
    public class ParameterPickerDialog : Window
    {
        private readonly ListBox listBox = new ListBox { SelectionMode = SelectionMode.Extended, Height = 280 };

        public List<string> SelectedParameters { get; private set; } = new List<string>();

        public ParameterPickerDialog(List<string> parameters, string title)
        {
            Title = title;
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            listBox.ItemsSource = (parameters ?? new List<string>()).ToList();
            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(listBox);
            panel.Children.Add(DialogButtons.Create(() =>
            {
                SelectedParameters = listBox.Items.Cast<string>().Where(p => listBox.SelectedItems.Contains(p)).ToList();
                DialogResult = true;
            }));
            Content = panel;
        }
    }
}
