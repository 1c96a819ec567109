using Dapper;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;

/// <summary>
/// Represents a title (H1, Title, or Meta Description) and the duplicates found.
/// </summary>
public sealed record DuplicateTitles
{
  /// <summary>
  /// Gets or sets the ID of the page the title is on.
  /// </summary>
  public long Id { get; set; }

  /// <summary>
  /// Gets or sets the URL of the page the title is on.
  /// </summary>
  public string? Url { get; set; }

  /// <summary>
  /// Gets or sets the title.
  /// </summary>
  public string? Title { get; set; }

  /// <summary>
  /// Gets or sets the hash of the title.
  /// </summary>
  [JsonConverter(typeof(LongToStringConverter))]
  public long TitleHash { get; set; }

  /// <summary>
  /// Gets or sets the number of duplicate pages with this exact title.
  /// </summary>
  public int NumberOfDuplicates { get; set; }

  /// <summary>
  /// Gets or sets the duplicate urls.
  /// </summary>
  public List<DuplicateUrl>? DuplicateUrls { get; set; }
}
