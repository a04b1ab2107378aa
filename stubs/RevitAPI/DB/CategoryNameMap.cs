// Stand-in for Revit's API: Autodesk.Revit.DB.CategoryNameMap, categories by name.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class CategoryNameMap : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Contains(string key) => _items.Any(c => c.Name == key);

        internal bool Insert(string key, Category item)
        {
            if (Contains(key)) return false;
            _items.Add(item);
            return true;
        }

        internal IEnumerable<Category> Items => _items;

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
