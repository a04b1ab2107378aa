/*
 * Sorts strings so that runs of digits compare by numeric value, giving "C2" before "C10", through
 * one shared instance.
 */
using System.Collections.Generic;

namespace QUANOVIO.Column
{
    public class NaturalStringComparer : IComparer<string>
    {
        public static readonly NaturalStringComparer Instance = new NaturalStringComparer();
        private NaturalStringComparer() { }

        public int Compare(string x, string y)
        {
            if (x == null && y == null) return 0;
            // Null sorts before any string.
            if (x == null) return -1;
            if (y == null) return 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                // If both are digits, compare whole numbers
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int numStartX = i;
                    int numStartY = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;

                    // Strip leading zeros
                    string sx = x.Substring(numStartX, i - numStartX).TrimStart('0');
                    // Trimming leading zeros makes "007" equal to "7" within a run. Comparing the
                    // lengths first, then the digits, works for runs of any length without parsing
                    // into a number.
                    string sy = y.Substring(numStartY, j - numStartY).TrimStart('0');

                    // Shorter (after trim) = smaller number
                    if (sx.Length != sy.Length)
                        return sx.Length.CompareTo(sy.Length);

                    // Equal digit runs continue the scan after them, since i and j were already
                    // advanced.
                    int cmp = string.Compare(sx, sy, System.StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    // Other characters compare by ordinal value, so the comparison is
                    // case-sensitive.
                    int cmp = string.Compare(x[i].ToString(), y[j].ToString(), System.StringComparison.Ordinal);
                    if (cmp != 0) return cmp;
                    i++;
                    j++;
                }
            }

            // Once one string runs out, the longer total length sorts last; "a07" against "a7"
            // gives 1.
            return x.Length.CompareTo(y.Length);
        }
    }
}
