/*
 * Pairs a ViewCategory value with the label and icon text shown for it in a category filter;
 * ToString returns the label.
 */
using System.ComponentModel;

namespace QUANOVIO.FindView
{
    // ── 视图类别筛选项 ──────────────────────────────────
    public class ViewCategoryItem
    {
        public ViewCategory Category { get; set; }
        public string DisplayName { get; set; }
        public string Icon { get; set; }
        public override string ToString() => DisplayName;
    }
}
