using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using QUANOVIO.SheetEdit.Handlers;

namespace QUANOVIO.SheetEdit.Views
{
    /// <summary>
    /// Asks for the title block type that the selected sheets take.
    /// </summary>
    public class ChangeTitleblockDialog : Window
    {
        private readonly ComboBox titleblockBox = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 4, 0, 0) };

        public ElementId SelectedTitleblockId { get; private set; }

        public ChangeTitleblockDialog(List<TitleblockTypeInfo> titleblockTypes)
        {
            Title = Lang.T("타이틀블록 변경", "Change Titleblock");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            titleblockBox.ItemsSource = titleblockTypes ?? new List<TitleblockTypeInfo>();
            titleblockBox.SelectedIndex = 0;

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = Lang.T("타이틀블록", "Titleblock") });
            panel.Children.Add(titleblockBox);
            panel.Children.Add(DialogButtons.Create(Confirm));
            Content = panel;
        }

        private void Confirm()
        {
            if (!(titleblockBox.SelectedItem is TitleblockTypeInfo chosen))
            {
                Msg.Notify(this, Lang.T("프로젝트에 타이틀블록이 없습니다.", "The project has no titleblock types."), Title);
                return;
            }
            SelectedTitleblockId = chosen.Id;
            DialogResult = true;
        }
    }
}
