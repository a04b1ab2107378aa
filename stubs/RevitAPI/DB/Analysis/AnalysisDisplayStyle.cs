// Stand-in for Revit's API: Autodesk.Revit.DB.Analysis.AnalysisDisplayStyle. The code only imports this namespace (no member is called);
// the type is here so that the namespace exists.
namespace Autodesk.Revit.DB.Analysis
{
    public class AnalysisDisplayStyle : Element
    {
        protected internal AnalysisDisplayStyle() { }
    }
}
