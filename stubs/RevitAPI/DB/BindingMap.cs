// Stand-in for Revit's API: Autodesk.Revit.DB.BindingMap, the project and shared parameters bound to categories (doc.ParameterBindings).
// Binding a definition gives its parameter to every element of those categories (instances or types), and to elements added later.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class BindingMap : IEnumerable
    {
        private readonly Document _document;
        private readonly List<KeyValuePair<InternalDefinition, ElementBinding>> _items = new List<KeyValuePair<InternalDefinition, ElementBinding>>();

        internal BindingMap(Document document) { _document = document; }

        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;

        private int IndexOf(Definition key) => _items.FindIndex(kv => ReferenceEquals(kv.Key, key) || kv.Key.Name == key?.Name);

        public bool Contains(Definition key) => IndexOf(key) >= 0;

        public Binding this[Definition key] { get { int i = IndexOf(key); return i < 0 ? null : _items[i].Value; } }

        public bool Insert(Definition key, Binding item) => Insert(key, item, null);

        /// <summary>
        /// Nothing here checks for an open transaction, while Revit throws when the parameter
        /// bindings are changed outside one; ReInsert and Remove skip that check as well.
        /// </summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (Contains(key) || !(item is ElementBinding binding)) return false;
            var definition = Internal(key, groupTypeId);
            _items.Add(new KeyValuePair<InternalDefinition, ElementBinding>(definition, binding));
            foreach (var e in _document.AllElements) Give(e, definition, binding);
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, null);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            int i = IndexOf(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            if (!(item is ElementBinding binding)) return false;
            var definition = _items[i].Key;
            if (groupTypeId != null) definition.GroupTypeId = groupTypeId;
            _items[i] = new KeyValuePair<InternalDefinition, ElementBinding>(definition, binding);
            foreach (var e in _document.AllElements) Give(e, definition, binding);
            return true;
        }

        public bool Remove(Definition key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            var definition = _items[i].Key;
            _items.RemoveAt(i);
            foreach (var e in _document.AllElements) e.ParameterList.RemoveAll(p => ReferenceEquals(p.Definition, definition));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_items);

        public IEnumerator GetEnumerator() => _items.Select(kv => kv.Value).GetEnumerator();

        /// <summary>Gives a newly added element the parameters bound to its category.</summary>
        internal void Apply(Element element)
        {
            foreach (var kv in _items) Give(element, kv.Key, kv.Value);
        }

        /// <summary>The document's own definition for a key: a shared parameter gets its SharedParameterElement.</summary>
        private InternalDefinition Internal(Definition key, ForgeTypeId groupTypeId)
        {
            if (key is InternalDefinition own)
            {
                if (groupTypeId != null) own.GroupTypeId = groupTypeId;
                return own;
            }
            var external = (ExternalDefinition)key;
            var shared = SharedParameterElement.Lookup(_document, external.GUID) ?? SharedParameterElement.Create(_document, external);
            var definition = shared.GetDefinition();
            if (groupTypeId != null) definition.GroupTypeId = groupTypeId;
            return definition;
        }

        private static void Give(Element element, InternalDefinition definition, ElementBinding binding)
        {
            if (element.Category == null || !binding.Categories.Contains(element.Category)) return;
            if ((binding is TypeBinding) != (element is ElementType)) return;
            if (element.ParameterList.Any(p => ReferenceEquals(p.Definition, definition))) return;
            var storage = Parameter.StorageFor(definition.GetDataType());
            var shared = element.Document?.AllElements.OfType<SharedParameterElement>().FirstOrDefault(s => s.Id == definition.Id);
            element.AddParameter(shared != null ? new Parameter(definition, storage, shared.GuidValue) : new Parameter(definition, storage));
        }
    }
}
