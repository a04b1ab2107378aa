using System.Windows;
using System.Windows.Controls;
using QUANOVIO.Favorites;

namespace QUANOVIO.A
{
    /// <summary>
    /// The floating palette of favourites mode Remote: one button per favourite command, which runs
    /// it as its ribbon button would. Paid commands are disabled while the licence locks them.
    /// </summary>
    public class RemoteWindow : Window
    {
        private readonly WrapPanel _buttons = new WrapPanel { Margin = new Thickness(4) };

        public RemoteWindow()
        {
            Title = App.RibbonTabName;
            WindowStyle = WindowStyle.ToolWindow;
            Topmost = true;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxWidth = 480;
            Content = _buttons;
            A();
        }

        /// <summary>
        /// Rebuilds the buttons from the catalog, the stored favourites and the licence state.
        /// </summary>
        public void A()
        {
            _buttons.Children.Clear();
            bool unlocked = App.Instance?.PaidUnlocked ?? false;
            foreach (var entry in CommandCatalog.All)
            {
                if (entry.IsGroup || !FavoriteStore.IsFavorite(entry.Key)) continue;
                var button = new Button
                {
                    Content = entry.Label,
                    ToolTip = entry.Label,
                    Margin = new Thickness(2),
                    Padding = new Thickness(6, 2, 6, 2),
                    IsEnabled = !entry.Paid || unlocked,
                };
                var run = entry;
                button.Click += (_, _) => run.Run();
                _buttons.Children.Add(button);
            }
        }
    }
}
