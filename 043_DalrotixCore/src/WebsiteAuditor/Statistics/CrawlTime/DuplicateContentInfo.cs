namespace Dalrotix.Core.WebsiteAuditor.Statistics.CrawlTime;

/// <summary>
/// Contains information about duplicate content, including the count of occurrences
/// and the list of URL hashes where the duplicate content appears.
/// </summary>
public sealed class DuplicateContentInfo
{
    /// <summary>
    /// Gets or sets the total count of occurrences of this content.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Gets or sets the list of URL hashes where this content appears.
    /// </summary>
    public required List<long> UrlHashes { get; set; }

    /// <summary>
    /// Gets the count of duplicate occurrences (Count - 1).
    /// Represents how many times this content is duplicated (excluding the original).
    /// </summary>
    public int DuplicateCount => Math.Max(0, Count - 1);
}
