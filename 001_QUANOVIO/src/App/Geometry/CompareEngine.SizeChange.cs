using System;
using System.Collections.Generic;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Add a size change (volume / surface / length) to <paramref name="changes"/> when the values differ by more than
    /// <paramref name="tolPct"/> percent; skipped when either value is NaN or both are about zero.</summary>
    private static void AddSizeChange(List<string> changes, string label, double valueA, double valueB, Func<double, string> format, double tolPct)
    {
        if (double.IsNaN(valueA) || double.IsNaN(valueB))
        {
            return;
        }

        // The difference is taken relative to the larger magnitude. For example, 2.0 vs 2.1 gives
        // about 4.76%.
        double diff = Math.Abs(valueA - valueB);
        double larger = Math.Max(Math.Abs(valueA), Math.Abs(valueB));

        // Values both about zero are skipped, which also avoids dividing by zero.
        if (larger < 1e-9 || (diff / larger * 100) <= tolPct)
        {
            return;
        }

        changes.Add(label + Resources.Strings.gI() + format(valueA) + Resources.Strings.bj() + format(valueB));
    }
}
