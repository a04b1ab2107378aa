// Stand-in for Revit's API: Autodesk.Revit.UI.RibbonItemData, the description of a ribbon item before it is added.
namespace Autodesk.Revit.UI
{
    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; }
        public string ToolTip { get; set; }

        /// <summary>Makes the ribbon item that a panel or pulldown keeps for this data.</summary>
        internal abstract RibbonItem CreateItem();
    }
}
