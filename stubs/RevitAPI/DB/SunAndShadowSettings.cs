// Stand-in for Revit's API: Autodesk.Revit.DB.SunAndShadowSettings, a view's sun settings (Revit's own engine; views give none).
namespace Autodesk.Revit.DB
{
    public class SunAndShadowSettings : Element
    {
        public SunAndShadowType SunAndShadowType { get; set; }
    }
}
