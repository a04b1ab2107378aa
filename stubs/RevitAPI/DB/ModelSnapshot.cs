// Stand-in for Revit's API (internal helper, not a Revit type): the elements of a document and the values of their fields at one moment (lists and
// dictionaries by their items, parameters by their values), which Transaction, SubTransaction and TransactionGroup
// restore on roll-back and compare on commit to report what was added, deleted and modified.
using System.Collections;
using System.Reflection;

namespace Autodesk.Revit.DB
{
    internal sealed class ModelSnapshot
    {
        private static readonly Dictionary<Type, FieldInfo[]> FieldsOf = new Dictionary<Type, FieldInfo[]>();
        private readonly Dictionary<long, (Element Element, object[] Fields, object[] Values)> _items =
            new Dictionary<long, (Element, object[], object[])>();

        internal ModelSnapshot(IEnumerable<Element> elements)
        {
            foreach (var e in elements)
                _items[e.Id.Value] = (e, Fields(e).Select(f => Capture(f.GetValue(e))).ToArray(), e.ParameterList.Select(p => p.RawValue).ToArray());
        }

        private static FieldInfo[] Fields(Element e)
        {
            var type = e.GetType();
            if (FieldsOf.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return FieldsOf[type] = list.ToArray();
        }

        /// <summary>A list or dictionary is kept as a copy of its items; anything else as it is.</summary>
        private sealed class Items
        {
            public object Owner;
            public object[] Values;
        }

        private static object Capture(object value)
        {
            if (value is IDictionary d) return new Items { Owner = d, Values = Entries(d) };
            if (value is IList l && !(value is Array)) return new Items { Owner = l, Values = l.Cast<object>().ToArray() };
            return value;
        }

        /// <summary>The entries of a generic or non-generic dictionary, read through its IDictionaryEnumerator.</summary>
        private static object[] Entries(IDictionary d)
        {
            var list = new List<object>();
            for (var en = d.GetEnumerator(); en.MoveNext();) list.Add(en.Entry);
            return list.ToArray();
        }

        private static object Put(object captured)
        {
            if (!(captured is Items items)) return captured;
            if (items.Owner is IDictionary d)
            {
                d.Clear();
                foreach (DictionaryEntry x in items.Values) d[x.Key] = x.Value;
            }
            else
            {
                var l = (IList)items.Owner;
                l.Clear();
                foreach (var x in items.Values) l.Add(x);
            }
            return items.Owner;
        }

        private static bool Same(object captured, object now)
        {
            if (!(captured is Items items)) return ReferenceEquals(captured, now) || Equals(captured, now);
            if (!ReferenceEquals(items.Owner, now)) return false;
            var values = now is IDictionary d ? Entries(d) : ((IList)now).Cast<object>().ToArray();
            return values.Length == items.Values.Length && values.Zip(items.Values, (a, b) => Equals(a, b)).All(x => x);
        }

        internal IEnumerable<Element> Restore()
        {
            foreach (var item in _items.Values)
            {
                var fields = Fields(item.Element);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(item.Element, Put(item.Fields[i]));
                var ps = item.Element.ParameterList;
                for (int i = 0; i < item.Values.Length; i++) ps[i].RawValue = item.Values[i];
                yield return item.Element;
            }
        }

        /// <summary>The ids added, deleted and changed (a field or a parameter value) since this snapshot.</summary>
        internal (List<ElementId> Added, List<ElementId> Deleted, List<ElementId> Modified) Compare(IEnumerable<Element> now)
        {
            var added = new List<ElementId>();
            var modified = new List<ElementId>();
            var seen = new HashSet<long>();
            foreach (var e in now)
            {
                seen.Add(e.Id.Value);
                if (!_items.TryGetValue(e.Id.Value, out var item)) { added.Add(e.Id); continue; }
                var fields = Fields(e);
                bool changed = false;
                for (int i = 0; !changed && i < fields.Length; i++) changed = !Same(item.Fields[i], fields[i].GetValue(e));
                var ps = e.ParameterList;
                for (int i = 0; !changed && i < ps.Count; i++) changed = !Equals(ps[i].RawValue, item.Values[i]);
                if (changed) modified.Add(e.Id);
            }
            var deleted = _items.Keys.Where(k => !seen.Contains(k)).Select(k => new ElementId(k)).ToList();
            return (added, deleted, modified);
        }
    }
}
