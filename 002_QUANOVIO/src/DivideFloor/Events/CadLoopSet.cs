/*
 * Holds point loops, marker points, text fields, a unit factor and counters as public mutable
 * fields with no logic; both lists start empty, not null.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace QUANOVIO.DivideFloor.Events
{
    public class CadLoopSet
    {
        /// <summary>
        /// LoopCount is computed on each read, so it always equals Outers.Count.
        /// </summary>
        public List<List<XYZ>> Outers = new List<List<XYZ>>(); public int LoopCount => Outers.Count;
        public List<XYZ> Marks = new List<XYZ>();
        public string Diag = "";
        public string RawExtentText = "", HostExtentText = "";
        public string ColorSurvey = "";
        public string SkippedTypes = "";
        public string WhereIsIt = "";
        public string UnitName = "";
        /// <summary>
        /// Starts at 1.0, which leaves any value multiplied by it unchanged.
        /// </summary>
        public double UnitToMm = 1.0;

        public int IslandsSkipped, OpenChains, Straightened;
    }
}
