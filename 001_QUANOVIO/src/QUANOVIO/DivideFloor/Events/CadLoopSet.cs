/*
 * A plain data holder with counters, a list of point loops, marker points and text fields;
 * LoopCount always equals the number of loops in Outers.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.DivideFloor.Events
{
    public class CadLoopSet
    {
        public int IslandsSkipped;
        public int OpenChains;
        public int Straightened;
        /// <summary>
        /// Each inner list is one loop of points; the list starts empty, so LoopCount is zero until
        /// loops are added.
        /// </summary>
        public List<List<XYZ>> Outers = new List<List<XYZ>>();
        public int LoopCount => Outers.Count;
        public List<XYZ> Marks = new List<XYZ>();

        public string Diag = Resources.Strings.p();
        public string RawExtentText = Resources.Strings.p();
        public string HostExtentText = Resources.Strings.p();
        public string ColorSurvey = Resources.Strings.p();
        public string SkippedTypes = Resources.Strings.p();
        public string WhereIsIt = Resources.Strings.p();
        public string UnitName = Resources.Strings.p();
        /// <summary>
        /// Defaults to 1.0, so multiplying by it leaves values unchanged until another factor is
        /// set.
        /// </summary>
        public double UnitToMm = 1.0;
    }
}
