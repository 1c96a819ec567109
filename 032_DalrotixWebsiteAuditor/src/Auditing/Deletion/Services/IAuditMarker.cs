namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Marks website audits and their crawls for deletion.
/// </summary>
public interface IAuditMarker
{
    /// <summary>Marks eligible audits and crawls for deletion.</summary>
    void MarkEligibleForDeletion(CancellationToken cancellationToken);
}
