// Stand-in for Revit's API: Autodesk.Revit.DB.FillPattern, a fill pattern's name, target and whether it is solid.
namespace Autodesk.Revit.DB
{
    public class FillPattern
    {
        /// <summary>Stand-in only: a pattern with these values (the line grids of a pattern are not kept).</summary>
        public FillPattern(string name, FillPatternTarget target, bool isSolidFill)
        {
            Name = name;
            Target = target;
            IsSolidFill = isSolidFill;
        }

        public string Name { get; }
        public FillPatternTarget Target { get; }
        public bool IsSolidFill { get; }
    }
}
