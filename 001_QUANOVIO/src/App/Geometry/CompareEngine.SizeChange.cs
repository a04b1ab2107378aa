using System;
using System.Collections.Generic;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>Add a size change (volume / surface / length) to <paramref name="aa"/> when the values differ by more than
    /// <paramref name="af"/> percent; skipped when either value is NaN or both are about zero.</summary>
    private static void AddSizeChange(List<string> aa, string ab, double ac, double ad, Func<double, string> ae, double af)
    {
        if (double.IsNaN(ac) || double.IsNaN(ad))
        {
            return;
        }

        // The difference is taken relative to the larger magnitude. For example, 2.0 vs 2.1 gives
        // about 4.76%.
        double ag = Math.Abs(ac - ad);
        double ah = Math.Max(Math.Abs(ac), Math.Abs(ad));

        // Values both about zero are skipped, which also avoids dividing by zero.
        if (ah < 1e-9 || (ag / ah * 100) <= af)
        {
            return;
        }

        aa.Add(ab + Resources.Strings.gI() + ae(ac) + Resources.Strings.bj() + ae(ad));
    }
}
