// Stand-in for Revit's API: Autodesk.Revit.DB.SolidSolidCutUtils: which solids cut which, kept per document
// (the cut geometry itself is Revit's own engine).
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class SolidSolidCutUtils
    {
        /// <summary>Per document: pairs (solid being cut, cutting solid).</summary>
        private static readonly ConditionalWeakTable<Document, HashSet<(ElementId Cut, ElementId Cutter)>> Cuts =
            new ConditionalWeakTable<Document, HashSet<(ElementId, ElementId)>>();

        private static HashSet<(ElementId Cut, ElementId Cutter)> Of(Document document)
        {
            var cuts = Cuts.GetOrCreateValue(document);
            cuts.RemoveWhere(c => document.GetElement(c.Cut) == null || document.GetElement(c.Cutter) == null);
            return cuts;
        }

        public static bool IsAllowedForSolidCut(Element element) => element is HostObject || element is FamilyInstance;

        public static bool CanElementCutElement(Element cuttingElement, Element cutElement, out CutFailureReason reason)
        {
            if (!IsAllowedForSolidCut(cuttingElement) || !IsAllowedForSolidCut(cutElement) || cuttingElement.Id == cutElement.Id)
                reason = CutFailureReason.CutNotAllowed;
            else if (Of(cutElement.Document).Contains((cuttingElement.Id, cutElement.Id)))
                reason = CutFailureReason.OppositeCutExists;
            else
                reason = CutFailureReason.CutAllowed;
            return reason == CutFailureReason.CutAllowed;
        }

        public static void AddCutBetweenSolids(Document document, Element solidToBeCut, Element cuttingSolid)
        {
            if (!CanElementCutElement(cuttingSolid, solidToBeCut, out _)) throw new ArgumentException("The elements cannot be cut.");
            Of(document).Add((solidToBeCut.Id, cuttingSolid.Id));
        }

        public static ICollection<ElementId> GetCuttingSolids(Element element) =>
            Of(element.Document).Where(c => c.Cut == element.Id).Select(c => c.Cutter).ToList();

        public static ICollection<ElementId> GetSolidsBeingCut(Element element) =>
            Of(element.Document).Where(c => c.Cutter == element.Id).Select(c => c.Cut).ToList();
    }
}
