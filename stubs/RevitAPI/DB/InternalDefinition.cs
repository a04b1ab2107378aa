// Stand-in for Revit's API: Autodesk.Revit.DB.InternalDefinition, the definition of a built-in or project parameter.
namespace Autodesk.Revit.DB
{
    public class InternalDefinition : Definition
    {
        public InternalDefinition(string name, ForgeTypeId dataType = null, BuiltInParameter builtInParameter = BuiltInParameter.INVALID)
            : base(name, dataType)
        {
            BuiltInParameter = builtInParameter;
            Id = builtInParameter != BuiltInParameter.INVALID ? new ElementId((long)builtInParameter) : ElementId.InvalidElementId;
        }

        public BuiltInParameter BuiltInParameter { get; }

        /// <summary>The built-in parameter's negative id, or the ParameterElement's id for a project parameter.</summary>
        public ElementId Id { get; internal set; }

        public bool VariesAcrossGroups { get; set; }
        public bool Visible { get; set; } = true;

        public void SetGroupTypeId(ForgeTypeId groupTypeId) => GroupTypeId = groupTypeId;
    }
}
