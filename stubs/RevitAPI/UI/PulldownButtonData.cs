// Stand-in for Revit's API: Autodesk.Revit.UI.PulldownButtonData, a button that opens a list of push buttons.
namespace Autodesk.Revit.UI
{
    public class PulldownButtonData : ButtonData
    {
        public PulldownButtonData(string name, string text) : base(name, text) { }

        internal override RibbonItem CreateItem() => new PulldownButton(this);
    }
}
