// Stand-in for Revit's API: Autodesk.Revit.DB.ElementBinding, a binding to a set of categories.
namespace Autodesk.Revit.DB
{
    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }

        public CategorySet Categories { get; set; }
    }
}
