// Replacement for ACadSharp: a POLYLINE with its VERTEX entities (arcs between vertices are not kept).
using System.Collections.Generic;
using System.Linq;
using CSMath;

namespace ACadSharp.Entities;

public abstract class Polyline<T> : Entity where T : Vertex
{
    public List<T> Vertices { get; } = new List<T>();
    public bool IsClosed { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth) => Vertices.Select(v => v.Location);
}
