/*
 * Defines the enumerations that describe the results of a Google URL inspection: index and AMP
 * verdicts, crawl, fetch, robots.txt, canonical and sitemap states, mobile usability issues and a
 * one-line summary. Each enum is bound to JsonStringEnumMemberConverter closed over itself. Most
 * members carry a Description attribute holding display text. No values are assigned explicitly,
 * so members number from 0 in declaration order, and the first member is what an unset field
 * holds.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.Google.UrlInspect;

/// <summary>
/// The converter's type argument must match the enum it decorates, so when copying one of these
/// declarations, change both names.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectAmpIndexingState>))]
public enum UrlInspectAmpIndexingState : int
{
    /// <summary>
    /// Listed first so it takes the value 0, the default for an unassigned field of this type.
    /// </summary>
    [Description("Unknown")]
    AMP_INDEXING_STATE_UNSPECIFIED,
    [Description("Indexing allowed")]
    AMP_INDEXING_ALLOWED,
    [Description("Indexing not allowed, 'noindex' detected")]
    BLOCKED_DUE_TO_NOINDEX,
    [Description("Indexing not allowed, 'unavailable_after' date expired")]
    BLOCKED_DUE_TO_EXPIRED_UNAVAILABLE_AFTER
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectAmpSeverity>))]
public enum UrlInspectAmpSeverity : int
{
    [Description("Unknown")]
    SEVERITY_UNSPECIFIED,
    [Description("Warning")]
    WARNING,
    [Description("Error")]
    ERROR
}

/// <summary>
/// Members here carry no Description attribute, unlike most enums in this file.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectCanonicalState>))]
public enum UrlInspectCanonicalState : int
{
    Unknown,
    None,
    GoogleSelected,
    UserSelected,
    Match,
    Mismatch
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectCrawlingUserAgent>))]
public enum UrlInspectCrawlingUserAgent : int
{
    [Description("Unknown")]
    CRAWLING_USER_AGENT_UNSPECIFIED,
    [Description("Mobile")]
    MOBILE,
    [Description("Desktop")]
    DESKTOP
}

/// <summary>
/// Successful is 0, so a default or uninitialized value of this type reads as Successful rather
/// than Unknown, which sits at 4.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectFetchStatus>))]
public enum UrlInspectFetchStatus : int
{
    Successful,
    Failed,
    Forbidden,
    [Description("Quota Exceeded")]
    QuotaExceeded,
    Unknown,
    Unauthorized,
    Disposed
}

/// <summary>
/// Values run from 0 to 4. The first five members of UrlInspectVerdict share these names and
/// numbers, though PARTIAL's text differs: "Warning" here, "Warnings" there.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectIndexVerdict>))]
public enum UrlInspectIndexVerdict : int
{
    [Description("Unknown")]
    VERDICT_UNSPECIFIED,
    [Description("Valid")]
    PASS,
    [Description("Warning")]
    PARTIAL,
    [Description("Error")]
    FAIL,
    [Description("Excluded")]
    NEUTRAL
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectIndexingState>))]
public enum UrlInspectIndexingState : int
{
    [Description("Unknown")]
    INDEXING_STATE_UNSPECIFIED,
    [Description("Allowed")]
    INDEXING_ALLOWED,
    [Description("Blocked Noindex Meta Tag")]
    BLOCKED_BY_META_TAG,
    [Description("Blocked Noindex HTTP Header")]
    BLOCKED_BY_HTTP_HEADER,
    [Description("Blocked Noindex Robots.Txt")]
    BLOCKED_BY_ROBOTS_TXT
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectMobileUsabilityIssueType>))]
public enum UrlInspectMobileUsabilityIssueType : int
{
    [Description("Unknown")]
    MOBILE_USABILITY_ISSUE_TYPE_UNSPECIFIED,
    [Description("Plugins incompatible with mobile devices are being used")]
    USES_INCOMPATIBLE_PLUGINS,
    [Description("Viewport is not specified using the meta viewport tag")]
    CONFIGURE_VIEWPORT,
    [Description("Viewport defined to a fixed width")]
    FIXED_WIDTH_VIEWPORT,
    [Description("Content not sized to viewport")]
    SIZE_CONTENT_TO_VIEWPORT,
    [Description("Font size is too small for easy reading on a small screen")]
    USE_LEGIBLE_FONT_SIZES,
    [Description("Touch elements are too close to each other")]
    TAP_TARGETS_TOO_CLOSE
}

/// <summary>
/// Inserting a member shifts every later value. INVALID_URL is currently 11, counting from
/// PAGE_FETCH_STATE_UNSPECIFIED at 0, so any integer already stored would change meaning.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectPageFetchState>))]
public enum UrlInspectPageFetchState : int
{
    [Description("Unknown")]
    PAGE_FETCH_STATE_UNSPECIFIED,
    [Description("Successful")]
    SUCCESSFUL,
    [Description("Soft 404")]
    SOFT_404,
    [Description("Blocked by Robots.txt")]
    BLOCKED_ROBOTS_TXT,
    [Description("Not found (404)")]
    NOT_FOUND,
    [Description("Unauthorized (401)")]
    ACCESS_DENIED,
    [Description("Server Error (5xx)")]
    SERVER_ERROR,
    [Description("Redirection Error")]
    REDIRECT_ERROR,
    [Description("Forbidden (403)")]
    ACCESS_FORBIDDEN,
    [Description("Other 4XX")]
    BLOCKED_4XX,
    [Description("Internal Error")]
    INTERNAL_CRAWL_ERROR,
    [Description("Invalid URL")]
    INVALID_URL
}

[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectRobotsTxtState>))]
public enum UrlInspectRobotsTxtState : int
{
    [Description("Unknown")]
    ROBOTS_TXT_STATE_UNSPECIFIED,
    [Description("Allowed")]
    ALLOWED,
    [Description("Disallowed")]
    DISALLOWED
}

/// <summary>
/// Has the same names, values and texts as UrlInspectAmpSeverity but is a separate type, so
/// converting between the two needs a cast.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectSeverity>))]
public enum UrlInspectSeverity : int
{
    [Description("Unknown")]
    SEVERITY_UNSPECIFIED,
    [Description("Warning")]
    WARNING,
    [Description("Error")]
    ERROR
}

/// <summary>
/// Unknown is 0 and the default, and none of these members has a Description attribute.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectSitemapState>))]
public enum UrlInspectSitemapState : int
{
    Unknown,
    NotSubmitted,
    Indexed,
    NotIndexed
}

/// <summary>
/// Ordered from Unknown (0) through AlternateVersion (5), with each Description holding the
/// sentence text for that summary.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectSummary>))]
public enum UrlInspectSummary : int
{
    [Description("Unknown")]
    Unknown,
    [Description("URL is on Google")]
    OnGoogle,
    [Description("URL is on Google, but has issues")]
    OnGoogleWithIssues,
    [Description("URL is not on Google: Indexing errors")]
    ErrorsNotOnGoogle,
    [Description("URL is not on Google")]
    NotOnGoogle,
    [Description("URL is an alternate version")]
    AlternateVersion
}

/// <summary>
/// Extends the index verdict list with API_FAILED (5) and QUOTA_EXCEEDED (6), whose texts speak of
/// the API and its quota rather than the page. Casting either of them to UrlInspectIndexVerdict
/// yields a value with no named member.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter<UrlInspectVerdict>))]
public enum UrlInspectVerdict : int
{
    [Description("Unknown")]
    VERDICT_UNSPECIFIED,
    [Description("Valid")]
    PASS,
    [Description("Warnings")]
    PARTIAL,
    [Description("Error")]
    FAIL,
    [Description("Excluded")]
    NEUTRAL,
    [Description("API Failed")]
    API_FAILED,
    [Description("Quota Exceeded")]
    QUOTA_EXCEEDED
}
