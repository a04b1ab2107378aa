// Stand-in for Revit's API: Autodesk.Revit.DB.ISaveSharedCoordinatesCallback, asked what to do with changed shared coordinates on unload.
namespace Autodesk.Revit.DB
{
    public interface ISaveSharedCoordinatesCallback
    {
    }
}
