// Stand-in for Revit's API: Autodesk.Revit.DB.TypeBinding, a parameter on the types of its categories.
namespace Autodesk.Revit.DB
{
    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }
}
