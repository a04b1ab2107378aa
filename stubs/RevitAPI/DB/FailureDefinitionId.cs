// Stand-in for Revit's API: Autodesk.Revit.DB.FailureDefinitionId, a failure's Guid.
namespace Autodesk.Revit.DB
{
    public class FailureDefinitionId
    {
        public FailureDefinitionId(Guid guid) { Guid = guid; }

        public Guid Guid { get; }

        public override bool Equals(object obj) => obj is FailureDefinitionId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
    }
}
