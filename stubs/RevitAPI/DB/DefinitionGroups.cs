// Stand-in for Revit's API: Autodesk.Revit.DB.DefinitionGroups, the groups of a shared parameter file.
using System.Collections;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Create rejects a duplicate name and rewrites the file; Add, used while reading it, does
    /// neither.
    /// </summary>
    public class DefinitionGroups : IEnumerable
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();

        internal DefinitionGroups(DefinitionFile file) { _file = file; }

        internal IEnumerable<DefinitionGroup> Items => _items;

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        private DefinitionGroup Find(string name) => _items.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (Find(name) != null) throw new ArgumentException("A group of this name exists.", nameof(name));
            var g = Add(name);
            _file.Write();
            return g;
        }

        internal DefinitionGroup Add(string name)
        {
            var g = new DefinitionGroup(_file, name);
            _items.Add(g);
            return g;
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
