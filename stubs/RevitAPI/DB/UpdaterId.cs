// Stand-in for Revit's API: Autodesk.Revit.DB.UpdaterId, an updater's add-in and Guid.
namespace Autodesk.Revit.DB
{
    public class UpdaterId
    {
        public UpdaterId(AddInId addInId, Guid guid)
        {
            AddInId = addInId;
            Guid = guid;
        }

        internal AddInId AddInId { get; }
        internal Guid Guid { get; }

        public override bool Equals(object obj) => obj is UpdaterId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }
}
