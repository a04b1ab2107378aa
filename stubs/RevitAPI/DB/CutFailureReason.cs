// Stand-in for Revit's API: Autodesk.Revit.DB.CutFailureReason, why one element can't cut another.
namespace Autodesk.Revit.DB
{
    public enum CutFailureReason
    {
        CutAllowed,
        CutNotAllowed,
        OppositeCutExists
    }
}
