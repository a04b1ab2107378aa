// Stand-in for Revit's API: Autodesk.Revit.DB.RevitLinkGraphicsSettings, a link's display settings in a view (kept as a whole).
namespace Autodesk.Revit.DB
{
    public class RevitLinkGraphicsSettings
    {
    }
}
