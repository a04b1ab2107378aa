// Stand-in for Revit's API: Autodesk.Revit.DB.Group, a group of elements (its members carry its id as GroupId).
namespace Autodesk.Revit.DB
{
    public class Group : Element
    {
        protected internal Group() { }

        /// <summary>Stand-in only: what Document.Create.NewGroup does: a group type and a group holding the elements.</summary>
        internal static Group Make(Document document, ICollection<ElementId> elementIds)
        {
            var type = document.AddElement(new GroupType { Name = "Group " + (document.AllElements.OfType<GroupType>().Count() + 1) });
            var group = document.AddElement(new Group { TypeId = type.Id, Name = type.Name });
            foreach (var id in elementIds) document.GetElement(id).GroupId = group.Id;
            return group;
        }

        public GroupType GroupType => Document?.GetElement(GetTypeId()) as GroupType;

        public IList<ElementId> GetMemberIds() => Document.AllElements.Where(e => e.GroupId == Id).Select(e => e.Id).ToList();

        public ICollection<ElementId> UngroupMembers()
        {
            var ids = GetMemberIds();
            foreach (var id in ids) Document.GetElement(id).GroupId = ElementId.InvalidElementId;
            Document.Delete(Id);
            return ids;
        }
    }
}
