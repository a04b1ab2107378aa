// Stand-in for Revit's API: Autodesk.Revit.DB.ViewSection, a section, elevation or detail view.
namespace Autodesk.Revit.DB
{
    public class ViewSection : View
    {
        /// <summary>Sections are added by a test through Document.AddElement.</summary>
        public ViewSection() { ViewType = ViewType.Section; }
    }
}
