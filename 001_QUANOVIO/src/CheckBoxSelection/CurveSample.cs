/*
 * Plain data holder for a start point, an end point and a list of XYZ sample points.
 */
using System.Collections.Generic;

namespace CheckBoxSelection
{
    internal class CurveSample
    {
        public Autodesk.Revit.DB.XYZ Start;
        public Autodesk.Revit.DB.XYZ End;
        public List<Autodesk.Revit.DB.XYZ> Samples;
    }
}
