// Stand-in for Revit's API: Autodesk.Revit.DB.DefinitionBindingMapIterator, walks a BindingMap (Key: definition, Current: binding).
namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Steps through definition-binding pairs copied into a list when made.
    /// </summary>
    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<InternalDefinition, ElementBinding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<InternalDefinition, ElementBinding>> items) { _items = items.ToList(); }

        public Definition Key => _items[_index].Key;
        public object Current => _items[_index].Value;

        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
    }
}
