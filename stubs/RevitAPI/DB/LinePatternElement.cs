// Stand-in for Revit's API: Autodesk.Revit.DB.LinePatternElement, an element holding a line pattern.
namespace Autodesk.Revit.DB
{
    public class LinePatternElement : Element
    {
        private static readonly ElementId SolidPatternId = new ElementId(-3000010);
        private readonly LinePattern _linePattern;

        /// <summary>Line patterns are made by Revit; a test adds one through Document.AddElement.</summary>
        public LinePatternElement(LinePattern linePattern)
        {
            _linePattern = linePattern;
            Name = linePattern.Name;
        }

        /// <summary>The solid line is not an element: a fixed id stands for it.</summary>
        public static ElementId GetSolidPatternId() => SolidPatternId;

        public LinePattern GetLinePattern() => _linePattern;
    }
}
