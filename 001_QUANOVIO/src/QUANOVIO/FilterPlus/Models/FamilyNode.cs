/*
 * Middle level of the check tree: one family under a category, holding its type nodes. A check
 * change pushes down to every type and up to the parent category.
 */
using System.Collections.ObjectModel;

namespace QUANOVIO.FilterPlus.Models
{
    public class FamilyNode : CheckableNode
    {
        public string FamilyName { get; }
        public ObservableCollection<TypeNode> Types { get; } = new ObservableCollection<TypeNode>();
        private CategoryNode _parent;

        public FamilyNode(string familyName, CategoryNode parent)
        { FamilyName = familyName; _parent = parent; }

        protected override void OnPropagateDown(bool? value)
        {
            foreach (var t in Types) t.SetChecked(value, true, false);
        }
        protected override void OnPropagateUp() => _parent?.RefreshCheckState();

        /// <summary>
        /// Works like the category version, but with propagateUp true, so a changed family state
        /// reaches its category. For example, two checked types make the family true and then
        /// refresh the category. An unchanged state returns early, so the category is not
        /// refreshed.
        /// </summary>
        internal void RefreshCheckState()
        {
            int all = 0, none = 0;
            foreach (var t in Types)
            {
                if (t.IsChecked == true) all++;
                else if (t.IsChecked == false) none++;
                else { SetChecked(null, false, true); return; }
            }
            if (all == Types.Count) SetChecked(true, false, true);
            else if (none == Types.Count) SetChecked(false, false, true);
            else SetChecked(null, false, true);
        }
        public override string ToString() => FamilyName;
    }
}
