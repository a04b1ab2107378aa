// Stand-in for Revit's API: Autodesk.Revit.DB.AssemblyInstance, an assembly of elements.
namespace Autodesk.Revit.DB
{
    public class AssemblyInstance : Element
    {
        private readonly List<ElementId> _members;

        /// <summary>Assemblies are made in Revit; a test adds one through Document.AddElement.</summary>
        public AssemblyInstance(ICollection<ElementId> memberIds) { _members = memberIds.ToList(); }

        public ICollection<ElementId> GetMemberIds() => _members.Where(id => Document.GetElement(id) != null).ToList();
    }
}
