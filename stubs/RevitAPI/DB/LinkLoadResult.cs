// Stand-in for Revit's API: Autodesk.Revit.DB.LinkLoadResult, the result of creating or loading a link.
namespace Autodesk.Revit.DB
{
    public class LinkLoadResult
    {
        internal LinkLoadResult(ElementId elementId, LinkLoadResultType loadResult)
        {
            ElementId = elementId;
            LoadResult = loadResult;
        }

        public ElementId ElementId { get; }
        public LinkLoadResultType LoadResult { get; }
    }
}
