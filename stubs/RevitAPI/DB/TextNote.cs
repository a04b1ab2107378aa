// Stand-in for Revit's API: Autodesk.Revit.DB.TextNote, a text note with its position.
namespace Autodesk.Revit.DB
{
    public class TextNote : Element
    {
        /// <summary>A test adds a text note through Document.AddElement.</summary>
        public TextNote(XYZ coord) { Coord = coord; }

        public XYZ Coord { get; set; }
    }
}
