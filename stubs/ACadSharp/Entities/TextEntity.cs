// Replacement for ACadSharp: a single-line TEXT; Rotation in radians. AlignmentPoint holds for justified text.
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>
/// Setters here are internal, unlike ACadSharp's TextEntity, whose setters are public.
/// </summary>
public class TextEntity : Entity
{
    public string Value { get; internal set; } = "";
    public XYZ InsertPoint { get; internal set; }
    public XYZ AlignmentPoint { get; internal set; }
    public double Height { get; internal set; }
    public double Rotation { get; internal set; }
    public double WidthFactor { get; internal set; } = 1;
    public TextHorizontalAlignment HorizontalAlignment { get; internal set; }
    public TextVerticalAlignmentType VerticalAlignment { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => new[] { InsertPoint };
}
