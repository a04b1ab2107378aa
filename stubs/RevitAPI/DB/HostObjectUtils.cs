// Stand-in for Revit's API: Autodesk.Revit.DB.HostObjectUtils. Faces come from Revit's geometry engine: none here.
namespace Autodesk.Revit.DB
{
    public static class HostObjectUtils
    {
        public static IList<Reference> GetSideFaces(HostObject hostObject, ShellLayerType shellLayerType) => new List<Reference>();
    }
}
