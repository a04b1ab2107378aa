// Stand-in for Revit's API: Autodesk.Revit.DB.Plumbing.Pipe. The code only imports this namespace (no member is called);
// the type is here so that the namespace exists.
namespace Autodesk.Revit.DB.Plumbing
{
    public class Pipe : Element
    {
        protected internal Pipe() { }
    }
}
