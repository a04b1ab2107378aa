// Stand-in for Revit's API: Autodesk.Revit.DB.GlobalParameter, a document-wide parameter.
namespace Autodesk.Revit.DB
{
    public class GlobalParameter : ParameterElement
    {
        private GlobalParameter() { }
    }
}
