// Stand-in for Revit's API: Autodesk.Revit.UI.RevitCommandId. Revit knows its commands' names; here a lookup keeps
// the name it is given (none for an empty name), and UIApplication.PostCommand keeps the ids posted.
namespace Autodesk.Revit.UI
{
    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupCommandId(string name) => string.IsNullOrEmpty(name) ? null : new RevitCommandId(name);
    }
}
