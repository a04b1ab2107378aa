using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;
using QUANOVIO.SheetEdit.Handlers;

namespace QUANOVIO.SheetEdit.Views
{
    /// <summary>
    /// Asks for the sheets to create, one per line as "number, name" (a tab works as well, so rows
    /// pasted from a spreadsheet are taken as they are), and the title block to put on them.
    /// </summary>
    public class CreateSheetDialog : Window
    {
        private readonly ComboBox titleblockBox = new ComboBox { DisplayMemberPath = "Name", Margin = new Thickness(0, 4, 0, 10) };
        private readonly TextBox linesBox = new TextBox { AcceptsReturn = true, Height = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public List<(string SheetNumber, string SheetName)> SheetsToCreate { get; private set; } = new List<(string SheetNumber, string SheetName)>();

        /// <summary>Null when no title block is chosen; the sheets are then made without one.</summary>
        public ElementId SelectedTitleblockId { get; private set; }

        public CreateSheetDialog(List<TitleblockTypeInfo> titleblockTypes)
        {
            Title = Lang.T("시트 생성", "Create Sheets");
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            titleblockBox.Items.Add(new TitleblockTypeInfo { Id = null, Name = Lang.T("(타이틀블록 없음)", "(No titleblock)") });
            foreach (var t in titleblockTypes ?? new List<TitleblockTypeInfo>()) titleblockBox.Items.Add(t);
            titleblockBox.SelectedIndex = titleblockBox.Items.Count > 1 ? 1 : 0;

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = Lang.T("타이틀블록", "Titleblock") });
            panel.Children.Add(titleblockBox);
            panel.Children.Add(new TextBlock { Text = Lang.T("한 줄에 한 시트: 번호, 이름", "One sheet per line: number, name"), Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(linesBox);
            panel.Children.Add(DialogButtons.Create(Confirm));
            Content = panel;
        }

        private void Confirm()
        {
            var sheets = new List<(string SheetNumber, string SheetName)>();
            foreach (string line in linesBox.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            {
                int cut = line.IndexOf('\t');
                if (cut < 0) cut = line.IndexOf(',');
                sheets.Add(cut < 0 ? (line, "") : (line.Substring(0, cut).Trim(), line.Substring(cut + 1).Trim()));
            }
            if (sheets.Count == 0)
            {
                Msg.Notify(this, Lang.T("시트 번호를 입력하세요.", "Enter at least one sheet number."), Title);
                return;
            }
            SheetsToCreate = sheets;
            SelectedTitleblockId = (titleblockBox.SelectedItem as TitleblockTypeInfo)?.Id;
            DialogResult = true;
        }
    }
}
