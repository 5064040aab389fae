// Stand-in for the game host's library (NFMWorldLibrary.Util): a list whose indexer grows it on write.
namespace NFMWorldLibrary.Util;

public sealed class UnlimitedArray<T>
{
    private readonly List<T> _items = [];

    public int Count => _items.Count;

    /// <summary>Reading past the end gives default; writing past the end grows the array.</summary>
    public T this[int index]
    {
        get => index < _items.Count ? _items[index] : default!;
        set
        {
            while (_items.Count <= index)
                _items.Add(default!);
            _items[index] = value;
        }
    }

    public void Add(T item) => _items.Add(item);
}
