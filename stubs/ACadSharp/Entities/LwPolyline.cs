// Replacement for ACadSharp: an LWPOLYLINE; a vertex's bulge is tan(θ/4) of the arc to the next vertex.
using System;
using System.Collections.Generic;
using CSMath;

namespace ACadSharp.Entities;

public class LwPolyline : Entity
{
    public List<Vertex> Vertices { get; } = new List<Vertex>();
    /// <summary>
    /// IsClosed has an internal setter in this stub, unlike ACadSharp's public one.
    /// </summary>
    public bool IsClosed { get; internal set; }

    internal override IEnumerable<XYZ> ExtentPoints(int depth)
    {
        for (int i = 0; i < Vertices.Count; i++)
        {
            XY p = Vertices[i].Location;
            // Every point gets Z 0, because this stub has no Elevation, which ACadSharp's
            // LwPolyline carries.
            yield return new XYZ(p.X, p.Y, 0);
            double bulge = Vertices[i].Bulge;
            if (bulge == 0 || (i == Vertices.Count - 1 && !IsClosed))
            {
                continue;
            }
            XY q = Vertices[(i + 1) % Vertices.Count].Location;
            double chord = Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
            if (chord < 1e-12)
            {
                continue;
            }
            double theta = 4 * Math.Atan(bulge);
            double radius = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double h = radius * Math.Cos(theta / 2) * Math.Sign(bulge);
            double ux = (q.X - p.X) / chord, uy = (q.Y - p.Y) / chord;
            XYZ center = new XYZ((p.X + q.X) / 2 - uy * h, (p.Y + q.Y) / 2 + ux * h, 0);
            double a0 = Math.Atan2(p.Y - center.Y, p.X - center.X);
            double a1 = Math.Atan2(q.Y - center.Y, q.X - center.X);
            foreach (XYZ point in bulge > 0 ? Arc.SweepPoints(center, radius, a0, a1) : Arc.SweepPoints(center, radius, a1, a0))
            {
                yield return point;
            }
        }
    }

    /// <summary>
    /// This vertex has no StartWidth or EndWidth, unlike ACadSharp's LwPolyline.Vertex.
    /// </summary>
    public class Vertex
    {
        public XY Location { get; internal set; }
        public double Bulge { get; internal set; }
    }
}
