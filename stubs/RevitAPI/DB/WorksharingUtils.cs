// Stand-in for Revit's API: Autodesk.Revit.DB.WorksharingUtils. There is no central server: nobody else owns anything,
// every element is current with central, checking out always succeeds and a central model's worksets are not read.
namespace Autodesk.Revit.DB
{
    public static class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId) => CheckoutStatus.OwnedByNobody;

        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner)
        {
            owner = string.Empty;
            return CheckoutStatus.OwnedByNobody;
        }

        public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => ModelUpdatesStatus.CurrentWithCentral;

        public static ICollection<ElementId> CheckoutElements(Document document, ICollection<ElementId> elementsToCheckout) => elementsToCheckout.ToList();

        public static IList<WorksetPreview> GetUserWorksetInfo(ModelPath path) => new List<WorksetPreview>();
    }
}
