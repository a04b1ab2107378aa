// Stand-in for Revit's API: Autodesk.Revit.DB.Definitions, the definitions of a shared parameter group.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Create rejects a name already in this group and rewrites the whole file; Add, used while
    /// reading it, does neither.
    /// </summary>
    public class Definitions : IEnumerable
    {
        private readonly DefinitionFile _file;
        private readonly List<ExternalDefinition> _items = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile file) { _file = file; }

        internal IEnumerable<ExternalDefinition> Items => _items;

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        internal Definition Find(string name) => _items.FirstOrDefault(d => d.Name == name);

        public bool Contains(Definition definition) => _items.Contains(definition);

        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (Find(option.Name) != null) throw new ArgumentException("A definition of this name exists in the group.", nameof(option));
            var d = Add(option);
            _file.Write();
            return d;
        }

        internal ExternalDefinition Add(ExternalDefinitionCreationOptions option)
        {
            var d = new ExternalDefinition(option);
            _items.Add(d);
            return d;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
