// Stand-in for Revit's API: Autodesk.Revit.DB.ImportInstance, a linked or imported CAD instance with its transform.
// Reading the CAD file (its geometry, layers and extents) is Revit's own engine: none here.
namespace Autodesk.Revit.DB
{
    public class ImportInstance : Element
    {
        /// <summary>Made by Document.Link/Import and ImportInstance.Create; a test may also add one through Document.AddElement.</summary>
        public ImportInstance(ElementId cadLinkTypeId, bool isLinked)
        {
            TypeId = cadLinkTypeId;
            IsLinked = isLinked;
        }

        public static ImportInstance Create(Document document, View dbView, string file, DWGImportOptions options, out LinkLoadResult loadResult)
        {
            var instance = Place(document, file, options, dbView, true);
            loadResult = new LinkLoadResult(instance.Id, LinkLoadResultType.LinkLoaded);
            return instance;
        }

        /// <summary>Stand-in only: what Document.Link and Document.Import do: a CAD type and its instance, in the view when ThisViewOnly.</summary>
        internal static ImportInstance Place(Document document, string file, DWGImportOptions options, View view, bool linked)
        {
            var type = document.AddElement(new CADLinkType(file, linked));
            var instance = new ImportInstance(type.Id, linked)
            {
                Name = type.Name,
                OwnerViewId = options.ThisViewOnly && view != null ? view.Id : ElementId.InvalidElementId,
                LevelId = view?.GenLevel?.Id ?? ElementId.InvalidElementId
            };
            return document.AddElement(instance);
        }

        public bool IsLinked { get; }

        /// <summary>Stand-in only: the instance's placement (moved and rotated by ElementTransformUtils).</summary>
        public Transform Transform { get; set; } = Transform.Identity;

        public Transform GetTransform() => Transform;
    }
}
