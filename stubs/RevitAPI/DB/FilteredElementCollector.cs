// Stand-in for Revit's API: Autodesk.Revit.DB.FilteredElementCollector, a query over a Document's in-memory elements.
// A view-scoped collector takes the elements not owned by another view (what the view shows is not computed).
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private readonly Func<IEnumerable<Element>> _source;
        private readonly List<Func<Element, bool>> _tests = new List<Func<Element, bool>>();
        private List<Element> _union;

        public FilteredElementCollector(Document document)
        {
            _source = () => document.AllElements.ToList();
        }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _source = () => document.AllElements.Where(e => InView(e, viewId)).ToList();
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            var ids = elementIds.ToList();
            _source = () => ids.Select(document.GetElement).Where(e => e != null).ToList();
        }

        /// <summary>Elements of the link's document as seen in a host view.</summary>
        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            // The viewId is ignored here: every link element not owned by a view is taken, while
            // Revit gives the link elements visible in that host view.
            _source = () =>
            {
                var linkDoc = (hostDocument.GetElement(linkId) as RevitLinkInstance)?.GetLinkDocument();
                return linkDoc == null ? new List<Element>() : linkDoc.AllElements.Where(e => InView(e, ElementId.InvalidElementId)).ToList();
            };
        }

        private static bool InView(Element e, ElementId viewId) =>
            !(e is ElementType) && !(e is View) && (e.OwnerViewId == ElementId.InvalidElementId || e.OwnerViewId == viewId);

        private FilteredElementCollector Add(Func<Element, bool> test)
        {
            _tests.Add(test);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => Add(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => WherePasses(new ElementCategoryFilter(categoryId));
        public FilteredElementCollector WhereElementIsElementType() => Add(e => e is ElementType);
        public FilteredElementCollector WhereElementIsNotElementType() => Add(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsViewIndependent() => Add(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Add(filter.PassesFilter);

        public FilteredElementCollector Excluding(ICollection<ElementId> idsToExclude)
        {
            var ids = new HashSet<ElementId>(idsToExclude);
            return Add(e => !ids.Contains(e.Id));
        }

        public FilteredElementCollector UnionWith(FilteredElementCollector other)
        {
            var union = this.ToList();
            union.AddRange(other.Where(e => !union.Contains(e)));
            _union = union;
            _tests.Clear();
            return this;
        }

        public IList<Element> ToElements() => this.ToList();
        public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
        public ElementId FirstElementId() => this.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => this.Count();

        /// <summary>
        /// With no filter applied, this yields every source element, while Revit throws
        /// InvalidOperationException when a collector without a filter is enumerated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            (_union ?? _source()).Where(e => _tests.All(t => t(e))).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }
    }
}
