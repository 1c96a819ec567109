/*
 * Read-only record of one archive log entry, set only through object initializers. It holds
 * identifiers, timing in UTC with a timezone offset, numeric status and operation codes, source
 * and archive paths with byte sizes, and details of the related crawl.
 */
using System;

namespace Dalrotix.Management.Api.Endpoints.Abstractions.V1.Archiving.Responses;

public sealed class ArchiveLogEntryDto
{
    public int Id { get; init; }

    public string Uuid { get; init; } = null!;

    public string CloudLicenseUuid { get; init; } = null!;

    public int WebsiteAuditCrawlId { get; init; }

    public int WebsiteAuditId { get; init; }

    public DateTime StartedAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// Null while the entry has no completion time, whereas the start and update times are
    /// non-nullable.
    /// </summary>
    public DateTime? CompletedAtUtc { get; init; }

    public int TimezoneUtcOffset { get; init; }

    public int Status { get; init; }

    public int? Operation { get; init; }

    public string? SourcePath { get; init; }

    public string? ArchivePath { get; init; }

    /// <summary>
    /// Sizes are nullable longs, so a missing size stays distinct from zero bytes.
    /// </summary>
    public long? SourceBytes { get; init; }

    public long? ArchiveBytes { get; init; }

    public int? DurationSeconds { get; init; }

    public string? Files { get; init; }

    public string? ErrorMessage { get; init; }

    public bool? DryRun { get; init; }

    public string? ProjectName { get; init; }

    public string? StartUrl { get; init; }

    public DateTime? CrawlStarted { get; init; }

    public DateTime? CrawlFinished { get; init; }
}
