using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.Hints;

/// <summary>
/// One trusted external reference for a hint. The JSON names are fixed by the attributes, so C#
/// properties can be renamed freely, but changing an attribute string breaks existing JSON.
/// AuthorityType, ContentType and LastVerified are plain strings, so unlisted values or any date
/// format load without error. Any property absent from the JSON stays null. Record equality
/// compares Topics and ApplicableTo by list reference, not by content.
/// </summary>
public sealed record AuthoritativeSource
{
    /// <summary>
    /// URL of the authoritative page to recommend as a "trusted reference" for this hint.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; set; }

    /// <summary>
    /// Name of the organisation behind this source.
    /// </summary>
    [JsonPropertyName("authority")]
    public string Authority { get; set; }

    /// <summary>
    /// The type of the source as defined in GsoAuthority.AuthorityType. Most likely to be one of:<br />
    /// official-docs, developer-docs, search-console, forum, constructor-google, community, news, other
    /// </summary>
    [JsonPropertyName("authorityType")]
    public string AuthorityType { get; set; }

    /// <summary>
    /// The type of the content behind the url, as defined in GsoContentType. Most likely to be one of:<br />
    /// google-help, dev-reference, blog-post, release-notes, spec, how-to, video-transcript, qa-thread, forum-post
    /// </summary>
    [JsonPropertyName("contentType")]
    public string ContentType { get; set; }

    /// <summary>
    /// Normalised/canonical title of the source as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("title")]
    public string Title { get; set; }

    /// <summary>
    /// The H1 heading of the source as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("header")]
    public string Header { get; set; }

    /// <summary>
    /// Short summary of the source as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("summary")]
    public string Summary { get; set; }

    /// <summary>
    /// List of topics that identify what this source is about as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("topics")]
    public List<string> Topics { get; set; }

    /// <summary>
    /// List of entities this source is relevant to, as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("applicableTo")]
    public List<string> ApplicableTo { get; set; }

    /// <summary>
    /// Date when the authority status was last manually verified, as returned by the GSO gather script.
    /// </summary>
    [JsonPropertyName("lastVerified")]
    public string LastVerified { get; set; }
}
