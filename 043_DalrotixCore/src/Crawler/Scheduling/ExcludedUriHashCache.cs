/*
 * Keeps excluded URI hashes in memory in a ConcurrentDictionary used as a set, with every value
 * null. Adding a hash already present does nothing, and Dispose just empties the set.
 */
using System.Collections.Concurrent;

namespace Dalrotix.Core.Crawler.Scheduling;

public sealed class ExcludedUriHashCache : IExcludedUriHashCache
{
	private readonly ConcurrentDictionary<long, byte?> _uriHashes = new();

	public int Count => _uriHashes.Count;

	public bool Contains(long uriHash) => _uriHashes.ContainsKey(uriHash);

	public void Add(long uriHash) => _uriHashes.TryAdd(uriHash, null);

	public bool Remove(long uriHash) => _uriHashes.TryRemove(uriHash, out _);

	public void Clear() => _uriHashes?.Clear();

	public void Dispose() => Clear();
}
