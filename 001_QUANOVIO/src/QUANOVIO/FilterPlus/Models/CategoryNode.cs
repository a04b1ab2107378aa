/*
 * Top node of a three-level check tree (category, family, type). Checking a category pushes the
 * value down to each family. Families report back through RefreshCheckState, which sets the
 * category to true, false or null for mixed. A static set of annotation category names, filled by
 * LearnKinds, decides whether a node is labelled and sorted as annotation or model.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using QUANOVIO.Shared;

namespace QUANOVIO.FilterPlus.Models
{
    public class CategoryNode : CheckableNode
    {
        public int CategoryId { get; }
        public string CategoryName { get; }
        /// <summary>注释类别名集合，来自原生 CategoryType.Annotation；未知默认模型。</summary>
        private static readonly HashSet<string> _ann =
            new HashSet<string>(System.StringComparer.Ordinal);

        /// <summary>
        /// LearnKinds only adds names and never clears, so names from earlier documents stay. Until
        /// it runs, every node counts as model.
        /// </summary>
        public static void LearnKinds(Document doc)
        {
            if (doc == null) return;
            try
            {
                foreach (Category c in doc.Settings.Categories)
                {
                    try
                    {
                        // Each category has its own try, so one unreadable category does not stop
                        // the loop.
                        if (c != null && c.CategoryType == CategoryType.Annotation
                            && !string.IsNullOrEmpty(c.Name))
                            _ann.Add(c.Name);
                    }
                    catch { /* 跳过不可读类别 */ }
                }
            }
            catch { }
        }

        public bool IsAnnotation => CategoryName != null && _ann.Contains(CategoryName);
        /// <summary>
        /// Model categories sort first (0), annotation categories after them (1).
        /// </summary>
        public int  KindOrder    => IsAnnotation ? 1 : 0;
        public string KindLabel =>
            IsAnnotation ? Lang.T("注释/标记", "Annotations")
                         : Lang.T("模型类别", "Model / other");

        public ObservableCollection<FamilyNode> Families { get; } = new ObservableCollection<FamilyNode>();

        public CategoryNode(int categoryId, string categoryName)
        { CategoryId = categoryId; CategoryName = categoryName; }

        protected override void OnPropagateDown(bool? value)
        {
            // propagateUp is false, so families do not call back into this category while it is
            // being set.
            foreach (var f in Families) f.SetChecked(value, true, false);
        }

        /// <summary>
        /// Any mixed family makes the category mixed at once. With 2 true and 1 false families,
        /// all=2 and none=1, so the result is null. With no families, all equals Count at 0, so the
        /// node becomes checked.
        /// </summary>
        internal void RefreshCheckState()
        {
            int all = 0, none = 0;
            foreach (var f in Families)
            {
                if (f.IsChecked == true) all++;
                else if (f.IsChecked == false) none++;
                else { SetChecked(null, false, false); return; }
            }
            if (all == Families.Count) SetChecked(true, false, false);
            else if (none == Families.Count) SetChecked(false, false, false);
            else SetChecked(null, false, false);
        }

        public override string ToString() => CategoryName;
    }
}
