namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Processes crawls and audits flagged for deletion.
/// </summary>
public interface IAuditDeletionProcessor
{
    /// <summary>
    /// Executes crawl and audit deletions.
    /// </summary>
    Task ProcessAsync(CancellationToken cancellationToken);
}
