// Stand-in for Revit's API: Autodesk.Revit.DB.Definition, a parameter's name, data type and group.
namespace Autodesk.Revit.DB
{
    public abstract class Definition
    {
        protected Definition(string name, ForgeTypeId dataType)
        {
            Name = name;
            DataType = dataType ?? new ForgeTypeId();
        }

        public string Name { get; set; }

        /// <summary>Stand-in only: the spec (SpecTypeId) that GetDataType returns.</summary>
        public ForgeTypeId DataType { get; set; }

        /// <summary>Stand-in only: the group (GroupTypeId) that GetGroupTypeId returns.</summary>
        public ForgeTypeId GroupTypeId { get; set; } = new ForgeTypeId();

        public ForgeTypeId GetDataType() => DataType;
        public ForgeTypeId GetGroupTypeId() => GroupTypeId;
    }
}
