// Stand-in for Revit's API: Autodesk.Revit.DB.LinkElementId, an element of the host or of a linked model.
namespace Autodesk.Revit.DB
{
    public class LinkElementId
    {
        public LinkElementId(ElementId linkInstanceId, ElementId linkedElementId)
        {
            LinkInstanceId = linkInstanceId;
            LinkedElementId = linkedElementId;
        }

        public ElementId LinkInstanceId { get; }
        public ElementId LinkedElementId { get; }
    }
}
