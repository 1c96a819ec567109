namespace Dalrotix.Core.Crawler.PageScheduler;

/// <summary>
/// Post-response retry ownership and durable dispatch-evidence lifecycle.
/// </summary>
public interface IRetryOwnershipAware
{
	/// <summary>
	/// This is settable, so the retention mode can change on a live scheduler.
	/// </summary>
	bool RetainDispatchEvidenceUntilCommitted { get; set; }

	void SeedOwnedHashes(IReadOnlyList<long> uriHashes);

	void RemoveDispatchEvidence(IReadOnlyList<long> uriHashes);

	/// <summary>
	/// Committed and no-result acknowledgements are separate calls, each taking a batch of hashes.
	/// </summary>
	void AcknowledgeCommitted(IReadOnlyList<long> urlHashes);

	void AcknowledgeNoResult(IReadOnlyList<long> urlHashes);
}
