using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dalrotix.Core.Crawler.Scheduling;

/// <summary>
/// Counts errors per external host hash; a host is blocked once its count is greater than
/// MaximumExternalHostErrors, so the eleventh error blocks it.
/// </summary>
public sealed class InMemoryBlockedExternalHostErrorRepository : IBlockedExternalHostErrorRepository
{
	private const int MaximumExternalHostErrors = 10;

	private readonly ConcurrentDictionary<long, (string Host, int Error, BlockedExternalHostReason? Reason)> _hosts = new();

	public bool IsBlocked(long hostHash)
	{
		var found = _hosts.TryGetValue(hostHash, out var item);
		return found && item.Error > MaximumExternalHostErrors;
	}

	public void AddError(long hostHash, string host, BlockedExternalHostReason reason)
	{
		// The first error stores a null reason; later errors record the reason only once the count
		// passes the threshold, otherwise the earlier reason is kept.
		_ = _hosts.AddOrUpdate(
			hostHash,
			(host, 1, null),
			(_, e) =>
			{
				var newCount = e.Error + 1;
				// The host name from the first entry is kept; later calls with a different name
				// for the same hash do not change it.
				return (e.Host, newCount, newCount > MaximumExternalHostErrors ? reason : e.Reason);
			});
	}

	public void AddBlock(long hostHash, string host, BlockedExternalHostReason reason)
	{
		// Explicit preemptive block — host is immediately blocked on the next query,
		// regardless of how many prior transport errors were recorded. The reason is
		// always rewritten (no preserve-original) so a later reason overrides an earlier one.
		// The count is set just above the threshold because IsBlocked(long) uses
		// strict-greater against it.
		_hosts[hostHash] = (host, MaximumExternalHostErrors + 1, reason);
	}

	public IReadOnlyList<BlockedExternalHostEntry> GetBlockedHosts()
	{
		return _hosts
			.Where(kv => kv.Value.Error > MaximumExternalHostErrors)
			.Select(kv => new BlockedExternalHostEntry(
				kv.Key,
				kv.Value.Host,
				kv.Value.Error,
				kv.Value.Reason))
			.ToList();
	}

	public void Clear() => _hosts.Clear();
}
