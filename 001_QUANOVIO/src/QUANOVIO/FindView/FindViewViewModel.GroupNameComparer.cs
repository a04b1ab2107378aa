using System.Collections;
using System.Windows.Data;
using App.Failures;

namespace QUANOVIO.FindView
{
    public partial class FindViewViewModel
    {
        internal sealed partial class GroupNameComparer
        {
            /// <summary>
            /// Orders the groups by their names with NaturalSort.
            /// </summary>
            public int Compare(object x, object y)
            {
                string left  = (x as CollectionViewGroup)?.Name?.ToString() ?? string.Empty;
                string right = (y as CollectionViewGroup)?.Name?.ToString() ?? string.Empty;
                return NaturalSort.Compare(left, right);
            }
        }
    }
}
