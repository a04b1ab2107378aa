// Stand-in for Revit's API: Autodesk.Revit.DB.JoinGeometryUtils: the joins between elements and which one cuts,
// kept per document (the joined geometry itself is Revit's own engine).
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    public static class JoinGeometryUtils
    {
        /// <summary>Per document: for each joined pair (lower id first), the id of the element that cuts.</summary>
        private static readonly ConditionalWeakTable<Document, Dictionary<(ElementId, ElementId), ElementId>> Joins =
            new ConditionalWeakTable<Document, Dictionary<(ElementId, ElementId), ElementId>>();

        private static (ElementId, ElementId) Key(Element a, Element b) => a.Id.Value < b.Id.Value ? (a.Id, b.Id) : (b.Id, a.Id);

        private static Dictionary<(ElementId, ElementId), ElementId> Of(Document document)
        {
            var joins = Joins.GetOrCreateValue(document);
            // Pairs naming an element that no longer resolves in the document are dropped here, so
            // a join to a deleted element only disappears on the next call to any of these
            // methods.
            foreach (var k in joins.Keys.Where(k => document.GetElement(k.Item1) == null || document.GetElement(k.Item2) == null).ToList())
                joins.Remove(k);
            return joins;
        }

        /// <summary>The first element cuts the second, until SwitchJoinOrder.</summary>
        public static void JoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            // Unlike Revit, which refuses model changes outside an open transaction, this stub
            // records the join without checking for one.
            var joins = Of(document);
            if (firstElement.Id == secondElement.Id || joins.ContainsKey(Key(firstElement, secondElement)))
                throw new ArgumentException("The elements are the same or already joined.");
            joins[Key(firstElement, secondElement)] = firstElement.Id;
        }

        public static void UnjoinGeometry(Document document, Element firstElement, Element secondElement)
        {
            if (!Of(document).Remove(Key(firstElement, secondElement))) throw new ArgumentException("The elements are not joined.");
        }

        public static bool AreElementsJoined(Document document, Element firstElement, Element secondElement) =>
            Of(document).ContainsKey(Key(firstElement, secondElement));

        public static ICollection<ElementId> GetJoinedElements(Document document, Element element) =>
            Of(document).Keys.Where(k => k.Item1 == element.Id || k.Item2 == element.Id)
                .Select(k => k.Item1 == element.Id ? k.Item2 : k.Item1).ToList();

        public static bool IsCuttingElementInJoin(Document document, Element firstElement, Element secondElement) =>
            Of(document).TryGetValue(Key(firstElement, secondElement), out var cutter)
                ? cutter == firstElement.Id
                : throw new ArgumentException("The elements are not joined.");

        public static void SwitchJoinOrder(Document document, Element firstElement, Element secondElement)
        {
            var joins = Of(document);
            var key = Key(firstElement, secondElement);
            if (!joins.TryGetValue(key, out var cutter)) throw new ArgumentException("The elements are not joined.");
            joins[key] = cutter == firstElement.Id ? secondElement.Id : firstElement.Id;
        }
    }
}
