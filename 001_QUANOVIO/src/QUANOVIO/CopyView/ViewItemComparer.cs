/*
 * Pairs filter display text with a raw type value, and orders ViewItem objects by up to two
 * grouping values and then by name. Each level is compared with NaturalSort, and a later level is
 * used only when the earlier ones tie.
 */
using System.Collections;
using App.Failures;

namespace QUANOVIO.CopyView
{
    public class ViewTypeFilterItem
    {
        private readonly string display;

        private readonly string rawType;

        public string Display
        {
            get { return display; }
        }

        public string RawType
        {
            get { return rawType; }
        }

        public ViewTypeFilterItem(string display, string rawType)
        {
            this.display = display;
            this.rawType = rawType;
        }

        /// <summary>
        /// Anything that formats the item with ToString shows its display text, not the raw type.
        /// </summary>
        public override string ToString()
        {
            return Display;
        }
    }

    /// <summary>
    /// Comparator for ViewItem objects
    /// </summary>
    public class ViewItemComparer : IComparer
    {
        private static readonly NaturalStringComparer naturalComparer = NaturalStringComparer.Instance;

        private readonly bool isGrouping;

        /// <summary>
        /// Has an effect only when isGrouping is also true.
        /// </summary>
        private readonly bool isGrouping2;

        public ViewItemComparer(bool isGrouping, bool isGrouping2 = false)
        {
            this.isGrouping = isGrouping;
            this.isGrouping2 = isGrouping2;
        }

        public int Compare(object x, object y)
        {
            var left = x as ViewItem;
            var right = y as ViewItem;

            // Anything that is not a ViewItem compares equal to every other object.
            if (left == null || right == null)
                return 0;

            if (isGrouping)
            {
                // Example: with isGrouping set and isGrouping2 clear, two items with the same
                // GroupingValue skip the second level and are ordered by Name.
                int result = NaturalSort.Compare(left.GroupingValue, right.GroupingValue);
                if (result != 0)
                    return result;

                if (isGrouping2)
                {
                    result = NaturalSort.Compare(left.GroupingValue2, right.GroupingValue2);
                    if (result != 0)
                        return result;
                }
            }
            return NaturalSort.Compare(left.Name, right.Name);
        }
    }
}
