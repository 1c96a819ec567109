/*
 * Extends the retry store with schema verification, reconciliation against a retry-ownership-aware
 * scheduler with a manual-resume flag, batched enumeration of unresolved records, and resolution
 * by committed URL hashes, by a single key with a disposition, or for all unresolved records.
 */
namespace Dalrotix.Core.Crawler.RateLimiting.Integration;
using Dalrotix.Core.Crawler.PageScheduler;
using Dalrotix.Core.Crawler.RateLimiting.Persistence;
using Dalrotix.Core.WebsiteAuditor.RateLimiting;

public interface IRateLimitRetryJournal : IRateLimitRetryStore
{
	void VerifySchema();

	RateLimitRetryReconcileResult Reconcile(IRetryOwnershipAware scheduler, bool manualResume);

	IEnumerable<RateLimitRetryDescriptor> EnumerateUnresolved(int batchSize);

	int ResolveCommitted(IReadOnlyList<long> urlHashes);

	bool ResolveWithDisposition(RateLimitRetryKey key, RateLimitRetryDisposition disposition, int? attemptCount = null, int? rateLimit429Count = null);

	int ResolveAllUnresolved(RateLimitRetryDisposition disposition);
}
