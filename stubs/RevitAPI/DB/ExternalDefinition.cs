// Stand-in for Revit's API: Autodesk.Revit.DB.ExternalDefinition, a shared parameter's definition from a DefinitionFile group.
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A GUID left unset in the options becomes a new random one.
    /// </summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(ExternalDefinitionCreationOptions options)
            : base(options.Name, options.Type)
        {
            GUID = options.GUID ?? Guid.NewGuid();
            Description = options.Description ?? string.Empty;
            Visible = options.Visible;
            UserModifiable = options.UserModifiable;
        }

        public Guid GUID { get; }
        public string Description { get; }
        public bool Visible { get; }
        public bool UserModifiable { get; }
    }
}
