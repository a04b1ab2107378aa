// Stand-in for Revit's API: Autodesk.Revit.DB.RevitLinkOptions, options for creating a Revit link.
namespace Autodesk.Revit.DB
{
    public class RevitLinkOptions
    {
        /// <summary>Whether the path is kept relative; the stand-in keeps the path as given.</summary>
        public RevitLinkOptions(bool relative) { }
    }
}
