// Stand-in for Revit's API: Autodesk.Revit.DB.TransactWithCentralOptions.
namespace Autodesk.Revit.DB
{
    public class TransactWithCentralOptions
    {
    }
}
