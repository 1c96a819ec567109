/*
 * Carries one log entry about an archive run for a crawl. Its fields cover the step, the outcome,
 * the paths, the sizes, the duration, the errors, whether it was a dry run, and the crawl's
 * project context.
 */
#pragma warning disable IDE0001

namespace Dalrotix.Licensing.Cloud.Api.Endpoints.Abstractions.V1.Archiving.Requests;

public class ArchiveLogRequest
{
    /// <summary>
    /// Defaults to an empty string, so the value is never null even when a client leaves it out.
    /// </summary>
    public string SourcePath { get; set; } = string.Empty;
    public int WebsiteAuditCrawlId { get; set; }
    public int WebsiteAuditId { get; set; }
    public CloudArchiveStatus Status { get; set; }
    /// <summary>
    /// Nullable, so an entry can carry a status with no specific step attached.
    /// </summary>
    public CloudArchiveOperation? Operation { get; set; }
    public string? ArchivePath { get; set; }
    public long? SourceBytes { get; set; }
    public long? ArchiveBytes { get; set; }
    public int? DurationSeconds { get; set; }
    public string? Files { get; set; }
    public string? ErrorMessage { get; set; }
    public bool DryRun { get; set; }
    public string? ProjectName { get; set; }
    public string? StartUrl { get; set; }
    public DateTime? CrawlStarted { get; set; }
    public DateTime? CrawlFinished { get; set; }
}
