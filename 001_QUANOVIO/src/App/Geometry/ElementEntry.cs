using System.Collections.Generic;

namespace App.Geometry;

/// <summary>One element of a model catalog: identity, type, size and position, and (when asked for) its bound parameters.</summary>
public sealed class ElementEntry
{
    public long Id { get; set; }
    public long CategoryId { get; set; }
    public string Category { get; set; }
    public long TypeId { get; set; }
    public string TypeName { get; set; }
    public double Volume { get; set; } = double.NaN;
    public double Surface { get; set; } = double.NaN;
    public double Length { get; set; } = double.NaN;

    /// <summary>Location: one point (3 values) or a curve's two end points (6 values); null when the element has no location.</summary>
    public double[] Pts { get; set; }

    /// <summary>Bounding box as min then max (6 values), for elements without a location.</summary>
    public double[] Pt { get; set; }

    /// <summary>Bound parameter values by name; null when the catalog was built without parameters.</summary>
    public Dictionary<string, string> Parameters { get; set; }
}
