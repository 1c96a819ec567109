using System.Collections.Concurrent;

namespace Dalrotix.Core.Crawler
{
    /// <summary>
    /// Thread-safe set of values (crawled and processed URL hashes), kept as the keys of a concurrent dictionary.
    /// </summary>
    public class ConcurrentHashSet<T> where T : notnull
    {
        readonly ConcurrentDictionary<T, byte> _items = new ConcurrentDictionary<T, byte>();

        public int Count => _items.Count;

        public bool Add(T item) => _items.TryAdd(item, 0);

        public bool Contains(T item) => _items.ContainsKey(item);

        public void Clear() => _items.Clear();
    }
}
