// Replacement for ACadSharp: an MTEXT; Value keeps its formatting codes, Rotation in radians,
// AlignmentPoint is the text direction (group 11).
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

public class MText : Entity
{
    public string Value { get; internal set; } = "";
    public XYZ InsertPoint { get; internal set; }
    public XYZ AlignmentPoint { get; internal set; }
    public AttachmentPointType AttachmentPoint { get; internal set; } = AttachmentPointType.TopLeft;
    public double Height { get; internal set; }
    public double Rotation { get; internal set; }
    public double RectangleWidth { get; internal set; }
    public double HorizontalWidth { get; internal set; }
    public double VerticalHeight { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => new[] { InsertPoint };
}
