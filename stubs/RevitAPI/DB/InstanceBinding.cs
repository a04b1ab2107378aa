// Stand-in for Revit's API: Autodesk.Revit.DB.InstanceBinding, a parameter on the instances of its categories.
namespace Autodesk.Revit.DB
{
    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }
}
