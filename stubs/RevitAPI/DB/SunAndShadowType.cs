// Stand-in for Revit's API: Autodesk.Revit.DB.SunAndShadowType, the kind of sun study.
namespace Autodesk.Revit.DB
{
    public enum SunAndShadowType
    {
    }
}
