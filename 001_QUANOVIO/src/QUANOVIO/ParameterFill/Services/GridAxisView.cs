/*
 * Describes one grid axis: a normal, a direction and labelled positions. Project measures a point
 * along Normal in plan, ignoring Z.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.ParameterFill.Services
{
    public class GridAxisView
    {
        public XYZ Normal;
        public XYZ Dir;
        public List<KeyValuePair<double, string>> Lines;
        public bool IsRowAxis => Dir != null && System.Math.Abs(Dir.X) >= System.Math.Abs(Dir.Y);
        public double Project(XYZ p) { return p.X * Normal.X + p.Y * Normal.Y; }
    }
}
