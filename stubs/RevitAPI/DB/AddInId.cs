// Stand-in for Revit's API: Autodesk.Revit.DB.AddInId, an add-in's Guid.
namespace Autodesk.Revit.DB
{
    public class AddInId
    {
        public AddInId(Guid val) { Guid = val; }

        internal Guid Guid { get; }
    }
}
