// Stand-in for Revit's API: Autodesk.Revit.DB.Reference, a reference to an element (or to an element in a linked file).
namespace Autodesk.Revit.DB
{
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }

        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }

        /// <summary>The same reference seen through the given link instance.</summary>
        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance) { LinkedElementId = ElementId, GlobalPoint = GlobalPoint };
    }
}
