// Stand-in for Revit's API: Autodesk.Revit.Attributes.TransactionMode.
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2
    }
}
