// Stand-in for Revit's API: Autodesk.Revit.Creation.Application, makes the sets and bindings that are not elements.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    }
}
