// Stand-in for Revit's API: Autodesk.Revit.UI.RibbonPanel, which keeps the items added to it in order.
namespace Autodesk.Revit.UI
{
    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();

        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; }
        public bool Visible { get; set; } = true;

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new System.ArgumentException(nameof(itemData));
            var item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => new List<RibbonItem>(_items);
    }
}
