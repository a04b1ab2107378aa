using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// Result of <see cref="CadLoopExtractor.ExtractAll"/>.
    /// </summary>
    public class CadLoopSet
    {
        /// <summary>
        /// Outer boundary of every enclosed room found in the CAD — one loop per
        /// room.
        /// </summary>
        public List<List<XYZ>> Outers = new List<List<XYZ>>();

        /// <summary>
        /// Islands skipped during extraction.  Diagnostic only.
        /// </summary>
        public int IslandsSkipped;

        /// <summary>
        /// Open chains skipped during extraction.  Diagnostic only.
        /// </summary>
        public int OpenChains;

        /// <summary>
        /// Segments straightened during extraction.  Diagnostic only.
        /// </summary>
        public int Straightened;

        /// <summary>
        /// Where each room's name tag is.
        /// </summary>
        public List<XYZ> Marks = new List<XYZ>();

        /// <summary>
        /// Read live from Outers, so it always matches the list, even after later edits, and is
        /// zero when no room was found. Skipped islands and open chains are not counted. Marks is
        /// filled separately, and nothing here keeps it the same length as Outers, so check both
        /// counts before pairing a loop with a tag by index.
        /// </summary>
        public int LoopCount => Outers.Count;

        /// <summary>
        /// Short diagnostic line for the issue list.
        /// </summary>
        public string Diag = "";

        /// <summary>
        /// The whole CAD's extent as text.
        /// </summary>
        public string RawExtentText = "";

        /// <summary>
        /// The host's extent as text.
        /// </summary>
        public string HostExtentText = "";

        /// <summary>
        /// Survey of line intersections.
        /// </summary>
        public string ColorSurvey = "";

        /// <summary>
        /// Curve types that were not handled.
        /// </summary>
        public string SkippedTypes = "";

        /// <summary>
        /// The coordinate-mismatch finding.
        /// </summary>
        public string WhereIsIt = "";

        /// <summary>
        /// The CAD unit's display name.
        /// </summary>
        public string UnitName = "";

        /// <summary>
        /// The CAD unit in mm per unit (1.0 = mm, 1000 = m, 304.8 = ft).
        /// </summary>
        public double UnitToMm = 1.0;
    }
}
