// Stand-in for Revit's API: Autodesk.Revit.DB.ParameterFilterElement, a rule-based view filter keeping its categories and element filter.
namespace Autodesk.Revit.DB
{
    public class ParameterFilterElement : FilterElement
    {
        private List<ElementId> _categories = new List<ElementId>();
        private ElementFilter _elementFilter;

        protected internal ParameterFilterElement() { }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) =>
            Create(document, name, categories, null);

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            // Categories are not checked here, unlike Revit's Create, which throws
            // ArgumentException when any category is invalid for a view filter.
            CheckNameUnique(document, name);
            if (elementFilter != null && !IsAcceptable(elementFilter))
                throw new ArgumentException("The element filter cannot be used in a parameter filter element.");
            var filter = new ParameterFilterElement { Name = name, _categories = categories.ToList(), _elementFilter = elementFilter };
            return document.AddElement(filter);
        }

        /// <summary>Only parameter filters joined by logical and/or filters can make up a view filter's rules.</summary>
        public static bool ElementFilterIsAcceptableForParameterFilterElement(Document document, ISet<ElementId> categories, ElementFilter elementFilter) =>
            IsAcceptable(elementFilter);

        /// <summary>
        /// The public acceptability check ignores the document and categories and only tests the
        /// filter's shape, unlike Revit, which also checks the parameters against the categories.
        /// </summary>
        private static bool IsAcceptable(ElementFilter filter) =>
            filter is ElementParameterFilter
            || filter is ElementLogicalFilter logical && logical.GetFilters().All(IsAcceptable);

        public ICollection<ElementId> GetCategories() => new List<ElementId>(_categories);
        public void SetCategories(ICollection<ElementId> categories) => _categories = categories.ToList();

        public ElementFilter GetElementFilter() => _elementFilter;

        public bool SetElementFilter(ElementFilter elementFilter)
        {
            if (!IsAcceptable(elementFilter)) return false;
            _elementFilter = elementFilter;
            return true;
        }

        /// <summary>The ids of the parameters that the rules test.</summary>
        public ISet<ElementId> GetElementFilterParameters()
        {
            var ids = new HashSet<ElementId>();
            Collect(_elementFilter);
            return ids;

            void Collect(ElementFilter f)
            {
                if (f is ElementParameterFilter p)
                    foreach (var rule in p.GetRules()) ids.Add(rule.GetRuleParameter());
                else if (f is ElementLogicalFilter l)
                    foreach (var child in l.GetFilters()) Collect(child);
            }
        }

        protected internal override Element CopyElement()
        {
            var copy = (ParameterFilterElement)base.CopyElement();
            copy._categories = new List<ElementId>(_categories);
            return copy;
        }
    }
}
