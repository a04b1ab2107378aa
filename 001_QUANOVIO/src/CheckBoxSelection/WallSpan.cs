using Autodesk.Revit.DB;

namespace CheckBoxSelection
{
    /// <summary>
    /// One new wall made by WallSplitter: its run along the source curve (raw curve parameters)
    /// and its absolute bottom and top elevations.
    /// </summary>
    internal class WallSpan
    {
        public Wall Wall { get; }
        public ElementId WallId => Wall?.Id ?? ElementId.InvalidElementId;
        public double XStart { get; }
        public double XEnd { get; }
        public double ZBottom { get; }
        public double ZTop { get; }

        public WallSpan(Wall wall, double xStart, double xEnd, double zBottom, double zTop)
        {
            Wall = wall;
            XStart = xStart;
            XEnd = xEnd;
            ZBottom = zBottom;
            ZTop = zTop;
        }

        public bool IsWithinX(double x) => x >= XStart && x <= XEnd;

        public bool IsWithinZ(double z) => z >= ZBottom && z <= ZTop;
    }
}
