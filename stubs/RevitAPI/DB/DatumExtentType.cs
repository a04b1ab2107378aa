// Stand-in for Revit's API: Autodesk.Revit.DB.DatumExtentType, whether a datum's extent in a view is the model one or its own.
namespace Autodesk.Revit.DB
{
    public enum DatumExtentType
    {
        Model,
        ViewSpecific
    }
}
