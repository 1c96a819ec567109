namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

/// <summary>
/// Represents a duplicate URL.
/// </summary>
public sealed record DuplicateUrl
{
  /// <summary>
  /// Gets or sets the URL.
  /// </summary>
  public string? Url { get; set; }

  /// <summary>
  /// Gets or sets the similarity score of the URL.
  /// </summary>
  public int Similarity { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether the URL contains pagination on the HTML element.
  /// </summary>
  public bool ContainPaginationsHtmlElement { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether the URL contains pagination on the canonical.
  /// </summary>
  public bool ContainPaginationsCanonical { get; set; }

  /// <summary>
  /// Gets or sets a value indicating whether the URL is part of a pagination series.
  /// </summary>
  public bool IsPartOfPaginationSeries { get; set; }
}
