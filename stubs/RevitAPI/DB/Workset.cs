// Stand-in for Revit's API: Autodesk.Revit.DB.Workset, a workset of a workshared document.
namespace Autodesk.Revit.DB
{
    public class Workset
    {
        internal Workset(WorksetId id, string name, WorksetKind kind)
        {
            Id = id;
            Name = name;
            Kind = kind;
        }

        public WorksetId Id { get; }
        public string Name { get; internal set; }
        public WorksetKind Kind { get; }
        public bool IsOpen { get; internal set; } = true;
        public bool IsEditable { get; internal set; } = true;
        public string Owner { get; internal set; } = string.Empty;

        /// <summary>
        /// Unlike Revit, duplicate names and unworkshared documents do not throw here.
        /// </summary>
        public static Workset Create(Document document, string name) => document.GetWorksetTable().Add(name, WorksetKind.UserWorkset);
    }
}
