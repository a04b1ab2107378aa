// Stand-in for Revit's API: Autodesk.Revit.DB.FailureResolutionType. DetachElements is 4: the code also asks for it by number.
namespace Autodesk.Revit.DB
{
    public enum FailureResolutionType
    {
        Default = 0,
        DetachElements = 4,
    }
}
