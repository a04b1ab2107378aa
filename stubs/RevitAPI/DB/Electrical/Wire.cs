// Stand-in for Revit's API: Autodesk.Revit.DB.Electrical.Wire. The code only imports this namespace (no member is called);
// the type is here so that the namespace exists.
namespace Autodesk.Revit.DB.Electrical
{
    public class Wire : Element
    {
        protected internal Wire() { }
    }
}
