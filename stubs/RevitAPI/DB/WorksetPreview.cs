// Stand-in for Revit's API: Autodesk.Revit.DB.WorksetPreview, a workset of a model that is not open.
namespace Autodesk.Revit.DB
{
    public class WorksetPreview
    {
        internal WorksetPreview(WorksetId id, string name, string owner)
        {
            Id = id;
            Name = name;
            Owner = owner;
        }

        public WorksetId Id { get; }
        public string Name { get; }
        public string Owner { get; }
    }
}
