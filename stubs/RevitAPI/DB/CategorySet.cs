// Stand-in for Revit's API: Autodesk.Revit.DB.CategorySet, the categories of a parameter binding.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable
    {
        private readonly List<Category> _items = new List<Category>();

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        public bool Insert(Category item)
        {
            if (Contains(item)) return false;
            _items.Add(item);
            return true;
        }

        public bool Contains(Category item) => item != null && _items.Any(c => c.Id == item.Id);

        public int Erase(Category item) => _items.RemoveAll(c => c.Id == item.Id);

        public void Clear() => _items.Clear();

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
