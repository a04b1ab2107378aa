using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace QUANOVIO.DivideFloor.Events
{
    /// <summary>
    /// Loops still to be cut as openings out of a floor already created (GroupElementId).
    /// </summary>
    public class CutJob
    {
        public ElementId GroupElementId;
        public List<CurveLoop> groupLoops;
        public string groupName;
    }
}
