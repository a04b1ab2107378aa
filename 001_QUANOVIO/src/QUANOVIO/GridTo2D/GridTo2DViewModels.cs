/*
 * Provides comparers for sorting view lists. ViewItemComparer orders ViewItems by ViewTypeOrder,
 * then by name through NaturalSortComparer. That comparer calls the Windows StrCmpLogicalW
 * function, so runs of digits compare as numbers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace QUANOVIO.GridTo2D
{
    /// <summary>Natural string comparer (Windows Explorer style: 1, 2, 10 not 1, 10, 2)</summary>
    public class NaturalSortComparer : IComparer<string>
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string x, string y);

        public int Compare(string x, string y)
        {
            if (x == null && y == null) return 0;
            // A null sorts before any string, and two nulls are equal.
            if (x == null) return -1;
            if (y == null) return 1;
            return StrCmpLogicalW(x, y);
        }
    }

    /// <summary>IComparer for view lists (ViewTypeOrder → Name natural sort)</summary>
    public class ViewItemComparer : IComparer
    {
        private static readonly NaturalSortComparer _natural = new NaturalSortComparer();

        public int Compare(object x, object y)
        {
            // If either argument is not a ViewItem, the pair counts as equal.
            if (!(x is ViewItem viewX) || !(y is ViewItem viewY)) return 0;
            int typeOrder = viewX.ViewTypeOrder.CompareTo(viewY.ViewTypeOrder);
            if (typeOrder != 0) return typeOrder;
            // For example, "Level 2" sorts before "Level 10" when both have the same
            // ViewTypeOrder.
            return _natural.Compare(viewX.Name, viewY.Name);
        }
    }
}
