// Replacement for ACadSharp: a VERTEX of a POLYLINE.
using CSMath;

namespace ACadSharp.Entities;

public abstract class Vertex
{
    public XYZ Location { get; internal set; }
}
