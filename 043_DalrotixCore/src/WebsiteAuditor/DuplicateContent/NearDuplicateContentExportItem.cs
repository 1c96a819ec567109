namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent;

/// <summary>
/// Represents a near duplicate content export item.
/// </summary>
public sealed record NearDuplicateContentExportItem
{
  /// <summary>
  /// Gets or sets URL.
  /// </summary>
  public string? Url { get; set; }

  /// <summary>
  /// Gets or sets duplicate URL.
  /// </summary>
  public string? DuplicateUrl { get; set; }
}
