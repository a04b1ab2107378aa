// Stand-in for Revit's API: Autodesk.Revit.DB.DefinitionGroup, a named group of shared parameter definitions.
namespace Autodesk.Revit.DB
{
    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name)
        {
            Name = name;
            Definitions = new Definitions(file);
        }

        public string Name { get; }
        public Definitions Definitions { get; }
    }
}
