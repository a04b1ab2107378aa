// Replacement for ACadSharp: the objects a block record or document owns, in file order.
using System.Collections;
using System.Collections.Generic;

namespace ACadSharp;

public class CadObjectCollection<T> : IEnumerable<T> where T : CadObject
{
    private readonly List<T> items = new List<T>();

    public int Count => items.Count;

    internal void Add(T item) => items.Add(item);

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
