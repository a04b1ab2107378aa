// Stand-in for Revit's API: Autodesk.Revit.DB.ElementCategoryFilter, elements of one category.
namespace Autodesk.Revit.DB
{
    public class ElementCategoryFilter : ElementFilter
    {
        public ElementCategoryFilter(BuiltInCategory category, bool inverted = false) : this(new ElementId((long)category), inverted) { }

        public ElementCategoryFilter(ElementId categoryId, bool inverted = false) : base(inverted) { CategoryId = categoryId; }

        public ElementId CategoryId { get; }

        internal override bool Matches(Element element) => element.Category != null && element.Category.Id == CategoryId;
    }
}
