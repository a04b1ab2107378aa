// Stand-in for Revit's API: Autodesk.Revit.UI.RibbonItem, an item the add-in put on the ribbon, with its state.
namespace Autodesk.Revit.UI
{
    public abstract class RibbonItem
    {
        private ContextualHelp _help;

        protected RibbonItem(RibbonItemData data)
        {
            Name = data.Name;
            ItemText = data.Text;
            ToolTip = data.ToolTip;
        }

        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;

        public void SetContextualHelp(ContextualHelp contextualHelp) { _help = contextualHelp; }

        public ContextualHelp GetContextualHelp() => _help;
    }
}
