// Stand-in for Revit's API: Autodesk.Revit.DB.ScheduleFieldType, the kind of a schedule field.
namespace Autodesk.Revit.DB
{
    public enum ScheduleFieldType
    {
        Instance,
        ElementType,
        MaterialQuantity,
        RevitLinkInstance
    }
}
