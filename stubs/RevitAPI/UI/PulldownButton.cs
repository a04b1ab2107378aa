// Stand-in for Revit's API: Autodesk.Revit.UI.PulldownButton, which keeps the push buttons added to it.
namespace Autodesk.Revit.UI
{
    public class PulldownButton : RibbonButton
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal PulldownButton(PulldownButtonData data) : base(data) { }

        public PushButton AddPushButton(PushButtonData buttonData)
        {
            var button = new PushButton(buttonData);
            _items.Add(button);
            return button;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }
}
