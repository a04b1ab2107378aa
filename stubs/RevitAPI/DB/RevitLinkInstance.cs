// Stand-in for Revit's API: Autodesk.Revit.DB.RevitLinkInstance, a placed Revit link with its transform.
// Shared-coordinate placement is Revit's own engine: every placement starts at the host's origin here.
namespace Autodesk.Revit.DB
{
    public class RevitLinkInstance : Element
    {
        /// <summary>Instances are made by RevitLinkInstance.Create; a test may also add one through Document.AddElement.</summary>
        public RevitLinkInstance(ElementId linkTypeId) { TypeId = linkTypeId; }

        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId) =>
            Create(document, revitLinkTypeId, ImportPlacement.Origin);

        public static RevitLinkInstance Create(Document document, ElementId revitLinkTypeId, ImportPlacement placement)
        {
            var type = document.GetElement(revitLinkTypeId) as RevitLinkType ?? throw new ArgumentException("The id is not a Revit link type.", nameof(revitLinkTypeId));
            var instance = new RevitLinkInstance(revitLinkTypeId) { Name = type.Name, Category = type.Category };
            return document.AddElement(instance);
        }

        /// <summary>Stand-in only: the link's placement (moved and rotated by ElementTransformUtils).</summary>
        public Transform Transform { get; set; } = Transform.Identity;

        public Transform GetTotalTransform() => Transform;

        public Document GetLinkDocument() => (Document?.GetElement(GetTypeId()) as RevitLinkType)?.LoadedDocument;
    }
}
