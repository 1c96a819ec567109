namespace Dalrotix.Api.Core.Urls;

/// <summary>
/// Thrown when no Urls row matches the supplied <c>url_hash</c> in the given audit.
/// </summary>
public sealed class UrlNotFoundException : Exception
{
    public UrlNotFoundException(string auditId)
        : base($"URL was not found in audit '{auditId}'.")
    {
        this.AuditId = auditId;
    }

    /// <summary>
    /// Only the audit id is kept; the url_hash that was not found is not carried.
    /// </summary>
    public string AuditId { get; }
}
