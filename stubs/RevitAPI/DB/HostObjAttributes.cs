// Stand-in for Revit's API: Autodesk.Revit.DB.HostObjAttributes, the base of wall, floor and ceiling types, keeping a compound structure.
namespace Autodesk.Revit.DB
{
    public class HostObjAttributes : ElementType
    {
        private CompoundStructure _compoundStructure;

        protected internal HostObjAttributes() { }

        public CompoundStructure GetCompoundStructure() => _compoundStructure?.Copy();

        public void SetCompoundStructure(CompoundStructure structure) => _compoundStructure = structure?.Copy();

        protected internal override Element CopyElement()
        {
            var copy = (HostObjAttributes)base.CopyElement();
            copy._compoundStructure = _compoundStructure?.Copy();
            return copy;
        }
    }
}
