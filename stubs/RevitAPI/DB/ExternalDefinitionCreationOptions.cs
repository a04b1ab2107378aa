// Stand-in for Revit's API: Autodesk.Revit.DB.ExternalDefinitionCreationOptions, what Definitions.Create needs for a shared parameter.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Visible and UserModifiable default to true, and GUID starts unset.
    /// </summary>
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }
        public ForgeTypeId Type { get; set; }
        public Guid? GUID { get; set; }
        public string Description { get; set; } = string.Empty;
        public bool Visible { get; set; } = true;
        public bool UserModifiable { get; set; } = true;
    }
}
