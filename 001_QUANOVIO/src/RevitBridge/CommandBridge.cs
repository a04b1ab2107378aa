using Autodesk.Revit.UI;

namespace RevitBridge
{
    /// <summary>
    /// Finds one of the add-in's ribbon buttons by tab, panel and button text in the running
    /// session, and posts its command to Revit. A button inside a pull-down is found too.
    /// </summary>
    internal static class CommandBridge
    {
        /// <summary>
        /// The command id Revit gives an add-in button: tab, panel and the button's name, which is
        /// not its text. Null when no such button is on the ribbon.
        /// </summary>
        public static string ResolveText(string tab, string panel, string text)
        {
            var button = Find(tab, panel, text);
            if (button == null) return null;
            return Resources.Strings.SD() + tab + Resources.Strings.Sd() + panel + Resources.Strings.Sd() + button.Name;
        }

        public static bool HasValue(string tab, string panel, string text) => Find(tab, panel, text) != null;

        /// <summary>
        /// Posts the button's command. False when the button, the session or the command is not
        /// there.
        /// </summary>
        public static bool TryExecute(string tab, string panel, string text)
        {
            var uiApp = QUANOVIO.App.UIApp;
            var id = RevitCommandId.LookupCommandId(ResolveText(tab, panel, text));
            if (uiApp == null || id == null || !uiApp.CanPostCommand(id)) return false;
            uiApp.PostCommand(id);
            return true;
        }

        private static RibbonItem Find(string tab, string panel, string text)
        {
            var uiApp = QUANOVIO.App.UIApp;
            if (uiApp == null || string.IsNullOrEmpty(tab) || string.IsNullOrEmpty(text)) return null;
            foreach (var p in uiApp.GetRibbonPanels(tab))
            {
                if (p.Name != panel) continue;
                foreach (var item in p.GetItems())
                {
                    if (item.ItemText == text) return item;
                    if (item is not PulldownButton pulldown) continue;
                    foreach (var child in pulldown.GetItems())
                        if (child.ItemText == text) return child;
                }
            }
            return null;
        }
    }
}
