using System.Collections.Generic;
using Autodesk.Revit.DB;
using QUANOVIO.DivideCeiling.Models;
using QUANOVIO.DivideFloor.Models;

namespace QUANOVIO.Divide.Models
{
    /// <summary>
    /// The floors, ceilings and walls picked for one run of the Divide window.
    /// </summary>
    public class DivideSelection
    {
        public List<FloorData> Floors { get; } = new List<FloorData>();
        public List<CeilingData> Ceilings { get; } = new List<CeilingData>();
        public List<ElementId> WallIds { get; } = new List<ElementId>();

        public int FloorCount => Floors.Count;
        public int CeilingCount => Ceilings.Count;
        public int WallCount => WallIds.Count;
        public int Total => FloorCount + CeilingCount + WallCount;
    }
}
