/*
 * Code-behind for the CAD list window. It builds a FindCADViewModel over the given UIApplication
 * as its DataContext, and the grid and buttons reach the model through that view model's commands.
 * Double-clicking a row runs the zoom command. A plain click on a row's check box records that row
 * as an anchor, and a later Ctrl+click on a check box sets every row between the anchor and the
 * clicked row to one state. The theme button flips this window's theme through ThemeManager and
 * then rewrites a fixed set of brushes in the window's Resources.
 */
using Autodesk.Revit.UI;
using QUANOVIO.Shared;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CADInfo = QUANOVIO.FindCAD.Models.CADInfo;

namespace QUANOVIO.FindCAD.UI
{
    public partial class FindCADView : Window
    {
        /// <summary>
        /// Index in CadDataGrid.Items of the last row whose check box was clicked. It stays -1
        /// until the first click, and while it is -1 a Ctrl+click changes only its own row. Both
        /// click handlers update it.
        /// </summary>
        private int _lastClickedIndex = -1;
        public FindCADView(UIApplication uiApp)
        {
            // InitializeComponent must run first so that named elements such as CadDataGrid and
            // ThemeToggleButton exist before anything uses them.
            InitializeComponent();
            DataContext = new FindCADViewModel(uiApp);

            // ThemeManager is initialized before ForWindow is asked. ForWindow's result is passed
            // on as the light flag, where true picks the light palette.
            ThemeManager.Initialize();
            ApplyTheme(ThemeManager.ForWindow(this));
        }

        // 双击行 → 定位 CAD
        private void DataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Runs the same command as the zoom button, so it acts on the view model's SelectedCAD
            // and not on the point that was double-clicked. CanExecute is false while SelectedCAD
            // is null, so nothing happens then.
            var viewModel = DataContext as FindCADViewModel;
            if (viewModel != null && viewModel.ZoomToCADCommand.CanExecute(null))
            {
                viewModel.ZoomToCADCommand.Execute(null);
            }
        }

        // 按住 Ctrl 点击勾选框 → 将 Ctrl+单击 解释为区间选择
        // 行为：把起点与当前行之间的所有行的 IsSelected 统一设为当前行切换后的状态。
        // 不按住 Ctrl 的单击沿用原生逻辑。
        private void DataGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This runs in the preview phase, before the check box toggles itself. Without Ctrl it
            // returns at once, and the normal click, including DataGrid_Row_CheckBox_Click, goes
            // ahead.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            DependencyObject source = e.OriginalSource as DependencyObject;
            // The original source is usually an inner visual of the check box, so the handler
            // walks up to the CheckBox itself. Ctrl-clicks on other parts of a row are left alone.
            CheckBox checkBox = FindAncestor<CheckBox>(source);
            if (checkBox == null) return;

            var cadInfo = checkBox.DataContext as CADInfo;
            if (cadInfo == null) return;

            // A row whose bound item is not found in Items (-1) is ignored, and the native click
            // proceeds.
            int thisIndex = CadDataGrid.Items.IndexOf(cadInfo);
            if (thisIndex < 0) return;

            // 当前行状态（点击前）
            bool currentChecked = checkBox.IsChecked == true;
            // 新状态：与当前状态相反（单击会把 IsChecked 切换；我们把整段都设为它）
            bool newState = !currentChecked;

            // Example: the anchor is 2 and the user Ctrl-clicks unchecked row 5. newState is true,
            // so rows 2 through 5 all become checked. A following Ctrl+click on row 1 uses 5 as
            // its anchor and covers rows 1 through 5. The bounds test skips an anchor that lies
            // past the end of Items, and then only the clicked row changes.
            if (_lastClickedIndex >= 0 && _lastClickedIndex < CadDataGrid.Items.Count)
            {
                // 起点为上一次点击的行 → 区间选择
                int start = System.Math.Min(_lastClickedIndex, thisIndex);
                int end = System.Math.Max(_lastClickedIndex, thisIndex);

                for (int i = start; i <= end; i++)
                {
                    var item = CadDataGrid.Items[i] as CADInfo;
                    if (item != null)
                        item.IsSelected = newState;
                }
            }
            else
            {
                // 首次点击：仅切换当前行
                cadInfo.IsSelected = newState;
            }

            // The Ctrl-clicked row becomes the new anchor, so successive Ctrl+clicks chain one
            // range onto the next.
            _lastClickedIndex = thisIndex;

            // 阻止原生 Click 再次翻转，避免状态异常
            e.Handled = true;
        }

        // 记录非 Ctrl 点击的行为起点（用于后续 Ctrl 区间选择）
        private void DataGrid_Row_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Ctrl clicks were already handled, and marked Handled, in the preview handler, so
            // this handler only records the anchor for plain clicks.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                return;

            var checkBox = sender as CheckBox;
            var cadInfo = checkBox?.DataContext as CADInfo;
            if (cadInfo == null) return;

            int idx = CadDataGrid.Items.IndexOf(cadInfo);
            if (idx >= 0)
                _lastClickedIndex = idx;
        }

        /// <summary>
        /// Walks up the visual tree from d. It returns d itself when d is already a T, and null
        /// when it reaches the root without a match.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            while (d != null)
            {
                T match = d as T;
                if (match != null) return match;
                d = System.Windows.Media.VisualTreeHelper.GetParent(d);
            }
            return null;
        }

        // 切换主题
        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            // The theme is flipped first, and ForWindow is then read again so that the brushes,
            // the toggle state and the tooltip all follow the new value. The tooltip names the
            // theme that the next click will switch to.
            ThemeManager.ToggleWindow(this);
            ApplyTheme(ThemeManager.ForWindow(this));
            ThemeManager.SetToggle(ThemeToggleButton, ThemeManager.ForWindow(this));
            ThemeToggleButton.ToolTip = ThemeManager.ForWindow(this) ? Lang.T("切换到暗色主题", "Switch to Dark Theme") : Lang.T("切换到亮色主题", "Switch to Light Theme");
        }

        /// <summary>
        /// Both branches set the same 33 resource keys, so a switch in either direction replaces
        /// every brush; only the hex values differ.
        /// </summary>
        private void ApplyTheme(bool light)
        {
            if (light)
            {
                SetBrush("WindowBg",         "#F7F8FA");
                SetBrush("WindowFg",         "#24292F");
                SetBrush("WindowSubFg",      "#57606A");
                SetBrush("InputBg",          "#F0F2F5");
                SetBrush("InputBorder",      "#D0D7DE");
                SetBrush("RowHoverBg",       "#E8EBEF");
                SetBrush("RowSelectAltBg",   "#DDF4FF");
                SetBrush("TabActiveBg",      "#FFFFFF");
                SetBrush("TabInactiveBg",    "#EBEDF0");
                SetBrush("TabActiveFg",      "#0969DA");
                SetBrush("TabInactiveFg",    "#57606A");
                SetBrush("ThemeBrush12",     "#0550AE");
                SetBrush("ThemeBrush13",     "#57606A");
                SetBrush("ThemeBrush14",     "#57606A");
                SetBrush("ThemeBrush15",     "#CCCCCC");
                SetBrush("ThemeBrush16",     "#0550AE");
                SetBrush("ThemeBrush17",     "#57606A");
                SetBrush("ThemeBrush18",     "#D8DEE4");
                SetBrush("ThemeBrush19",     "#F6F8FA");
                SetBrush("ThemeBrush20",     "#8C959F");
                SetBrush("ThemeBrush21",     "#57606A");
                SetBrush("ThemeBrush22",     "#D8DEE4");
                SetBrush("ThemeBrush23",     "#DDF4FF");
                SetBrush("ThemeBrush24",     "#E6EBF1");
                SetBrush("ThemeBrush25",     "#FFFFFF");
                SetBrush("ThemeBrush26",     "#FFFFFF");
                SetBrush("ThemeBrush27",     "#CF222E");
                SetBrush("ThemeBrush28",     "#1A7F37");
                SetBrush("ThemeBrush29",     "#9A6700");
                SetBrush("ThemeBrush30",     "#8250DF");
                SetBrush("ThemeBrush31",     "#BC4C00");
                SetBrush("ThemeBrush32",     "#EBEDF0");
                SetBrush("ThemeBrush33",     "#6E7781");
            }
            else
            {
                SetBrush("WindowBg",         "#1F1F1F");
                SetBrush("WindowFg",         "#CCCCCC");
                SetBrush("WindowSubFg",      "#999999");
                SetBrush("InputBg",          "#313131");
                SetBrush("InputBorder",      "#3D3D3D");
                SetBrush("RowHoverBg",       "#292929");
                SetBrush("RowSelectAltBg",   "#1C3448");
                SetBrush("TabActiveBg",      "#202020");
                SetBrush("TabInactiveBg",    "#2D2D2D");
                SetBrush("TabActiveFg",      "#FFFFFF");
                SetBrush("TabInactiveFg",    "#8A8A8A");
                SetBrush("ThemeBrush12",     "#313131");
                SetBrush("ThemeBrush13",     "#3C3C3C");
                SetBrush("ThemeBrush14",     "#8A8A8A");
                SetBrush("ThemeBrush15",     "#4D4D4D");
                SetBrush("ThemeBrush16",     "#2B2B2B");
                SetBrush("ThemeBrush17",     "#292929");
                SetBrush("ThemeBrush18",     "#264F78");
                SetBrush("ThemeBrush19",     "#1F1F1F");
                SetBrush("ThemeBrush20",     "#3C3C3C");
                SetBrush("ThemeBrush21",     "#6E6E6E");
                SetBrush("ThemeBrush22",     "#FFFFFF");
                SetBrush("ThemeBrush23",     "#1C3448");
                SetBrush("ThemeBrush24",     "#252526");
                SetBrush("ThemeBrush25",     "#202020");
                SetBrush("ThemeBrush26",     "#FFFFFF");
                SetBrush("ThemeBrush27",     "#CF222E");
                SetBrush("ThemeBrush28",     "#3FB950");
                SetBrush("ThemeBrush29",     "#D29922");
                SetBrush("ThemeBrush30",     "#A371F7");
                SetBrush("ThemeBrush31",     "#DB6D28");
                SetBrush("ThemeBrush32",     "#202020");
                SetBrush("ThemeBrush33",     "#6E7681");
            }
        }

        private void SetBrush(string key, string hex)
        {
            // ColorConverter parses the #RRGGBB text. A new brush is stored under the key in this
            // window's own Resources each time, replacing the previous entry for that key.
            var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            Resources[key] = new System.Windows.Media.SolidColorBrush(color);
        }
    }
}
