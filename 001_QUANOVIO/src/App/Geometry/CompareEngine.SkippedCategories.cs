/*
 * Holds the category ids whose elements are left out of comparison catalogs.
 */
using System.Collections.Generic;

namespace App.Geometry;

static internal partial class CompareEngine
{
    /// <summary>
    /// Checked against each element's category id when building a model snapshot.
    /// </summary>
    private static readonly HashSet<long> SkippedCategories = [-2000500L, -2000301L, -2000278L, -2001352L, -2000240L, -2000220L, -2000045L];
}
