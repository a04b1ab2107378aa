// Stand-in for Revit's API: Autodesk.Revit.DB.InstanceVoidCutUtils: which void instances cut which elements, kept per document
// (the cut geometry itself is Revit's own engine).
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class InstanceVoidCutUtils
    {
        /// <summary>Per document: pairs (element being cut, cutting instance).</summary>
        private static readonly ConditionalWeakTable<Document, HashSet<(ElementId Cut, ElementId Cutter)>> Cuts =
            new ConditionalWeakTable<Document, HashSet<(ElementId, ElementId)>>();

        private static HashSet<(ElementId Cut, ElementId Cutter)> Of(Document document)
        {
            var cuts = Cuts.GetOrCreateValue(document);
            cuts.RemoveWhere(c => document.GetElement(c.Cut) == null || document.GetElement(c.Cutter) == null);
            return cuts;
        }

        public static bool CanBeCutWithVoid(Element element) => element is HostObject;

        public static void AddInstanceVoidCut(Document document, Element element, Element cuttingInstance)
        {
            // Only the element kinds are checked here, while Revit also requires the cutting
            // instance's family to hold an unattached void.
            if (!CanBeCutWithVoid(element) || !(cuttingInstance is FamilyInstance))
                throw new ArgumentException("The element cannot be cut, or the cutting element is not a family instance.");
            Of(document).Add((element.Id, cuttingInstance.Id));
        }

        public static ICollection<ElementId> GetCuttingVoidInstances(Element element) =>
            Of(element.Document).Where(c => c.Cut == element.Id).Select(c => c.Cutter).ToList();

        public static ICollection<ElementId> GetElementsBeingCut(Element cuttingInstance) =>
            Of(cuttingInstance.Document).Where(c => c.Cutter == cuttingInstance.Id).Select(c => c.Cut).ToList();

        public static bool IsVoidInstanceCuttingElement(Element element) => Of(element.Document).Any(c => c.Cutter == element.Id);
    }
}
