// Stand-in only (not a Revit type): the elements of a document and their parameter values at one moment,
// which Transaction, SubTransaction and TransactionGroup restore on roll-back and compare on commit.
namespace Autodesk.Revit.DB
{
    internal sealed class ModelSnapshot
    {
        private readonly Dictionary<long, (Element Element, Parameter[] Parameters, object[] Values)> _items =
            new Dictionary<long, (Element, Parameter[], object[])>();

        internal ModelSnapshot(IEnumerable<Element> elements)
        {
            foreach (var e in elements)
            {
                var ps = e.ParameterList.ToArray();
                _items[e.Id.Value] = (e, ps, ps.Select(p => p.RawValue).ToArray());
            }
        }

        internal IEnumerable<Element> Restore()
        {
            foreach (var item in _items.Values)
            {
                item.Element.ParameterList.Clear();
                item.Element.ParameterList.AddRange(item.Parameters);
                for (int i = 0; i < item.Parameters.Length; i++) item.Parameters[i].RawValue = item.Values[i];
                yield return item.Element;
            }
        }

        /// <summary>The ids added, deleted and changed (a parameter value) since this snapshot.</summary>
        internal (List<ElementId> Added, List<ElementId> Deleted, List<ElementId> Modified) Compare(IEnumerable<Element> now)
        {
            var added = new List<ElementId>();
            var modified = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (var e in now)
            {
                seen.Add(e.Id.Value);
                if (!_items.TryGetValue(e.Id.Value, out var item)) { added.Add(e.Id); continue; }
                var ps = e.ParameterList;
                bool changed = ps.Count != item.Parameters.Length;
                for (int i = 0; !changed && i < ps.Count; i++)
                    changed = !ReferenceEquals(ps[i], item.Parameters[i]) || !Equals(ps[i].RawValue, item.Values[i]);
                if (changed) modified.Add(e.Id);
            }
            var deleted = _items.Keys.Where(k => !seen.Contains(k)).Select(k => new ElementId(k)).ToList();
            return (added, deleted, modified);
        }
    }
}
