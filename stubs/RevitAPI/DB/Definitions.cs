// Stand-in for Revit's API: Autodesk.Revit.DB.Definitions, the definitions of a shared parameter group.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Definitions : IEnumerable
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        private readonly List<ExternalDefinition> _items = new List<ExternalDefinition>();

        internal Definitions(DefinitionFile file, DefinitionGroup group)
        {
            _file = file;
            _group = group;
        }

        internal IEnumerable<ExternalDefinition> Items => _items;

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

        public bool Contains(Definition definition) => _items.Contains(definition);

        public Definition Create(ExternalDefinitionCreationOptions option)
        {
            if (get_Item(option.Name) != null) throw new ArgumentException("A definition of this name exists in the group.", nameof(option));
            var d = Add(option);
            _file.Write();
            return d;
        }

        internal ExternalDefinition Add(ExternalDefinitionCreationOptions option)
        {
            var d = new ExternalDefinition(option, _group);
            _items.Add(d);
            return d;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
