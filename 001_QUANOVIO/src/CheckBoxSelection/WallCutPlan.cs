/*
 * Data holder that pairs a wall's ElementId with segment point arrays, curve samples and face
 * point arrays.
 */
using System.Collections.Generic;

namespace CheckBoxSelection
{
    internal class WallCutPlan
    {
        public Autodesk.Revit.DB.ElementId WallId;
        public List<Autodesk.Revit.DB.XYZ[]> SegmentPoints;
        public List<CurveSample> CurveSamples;
        public List<Autodesk.Revit.DB.XYZ[]> FacePoints;
    }
}
