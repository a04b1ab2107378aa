// Stand-in for Revit's API: Autodesk.Revit.DB.FillPatternElement, an element holding a fill pattern.
namespace Autodesk.Revit.DB
{
    public class FillPatternElement : Element
    {
        /// <summary>Fill patterns are made by Revit; a test adds one through Document.AddElement.</summary>
        public FillPatternElement(FillPattern fillPattern)
        {
            _fillPattern = fillPattern;
            Name = fillPattern.Name;
        }

        private readonly FillPattern _fillPattern;

        public FillPattern GetFillPattern() => _fillPattern;
    }
}
