using Dalrotix.Json.Convertors;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Links;

/// <summary>
/// A link with its referring page and anchor text, plus aggregate link counts and status used for
/// reporting.
/// </summary>
public sealed class LinkWithParent : Link
{
    /// <summary>
    /// The parent url url where the link was found
    /// </summary>
    public required string ReferringUrl { get; set; }

    /// <summary>
    /// The anchor text that is associated to the target url
    /// </summary>
    public required string AnchorText { get; set; }

    public int? HttpStatus { get; set; }

    public int Links { get; set; }
    public int LinkingUrls { get; set; }
    public bool? IsContent { get; set; }

    /// <summary>
    /// RowId stays out of the JSON output.
    /// </summary>
    [JsonIgnore]
    public long RowId { get; set; }

    /// <summary>
    /// Serialized as a string so 64-bit hashes keep full precision in JavaScript clients.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash => HrefHash;

    public bool InContent()
    {
        // An explicit IsContent value takes precedence over Location.
        return IsContent.HasValue ? IsContent.Value : Location == LinkLocation.Content;
    }
}
