// Stand-in for Revit's API: Autodesk.Revit.DB.CheckoutStatus.
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus
    {
        OwnedByNobody = 0,
        OwnedByCurrentUser = 1,
        OwnedByOtherUser = 2,
    }
}
