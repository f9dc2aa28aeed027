// Stand-in for the Godot engine's C# API (GodotSharp 4.4.1): Godot.Collections.
using System.Collections;
using System.Collections.Generic;

namespace Godot.Collections;

public sealed class Array<T> : IEnumerable<T>
{
    private readonly List<T> _items;

    public Array() { _items = new List<T>(); }
    public Array(IEnumerable<T> collection) { _items = new List<T>(collection); }

    public int Count => _items.Count;
    public T this[int index] { get => _items[index]; set => _items[index] = value; }

    public void Add(T item) => _items.Add(item);

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary
{
    private readonly Dictionary<Variant, Variant> _items = new();

    public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }

    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
}
