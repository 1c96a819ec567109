/*
 * Settable data holder for one URL path: its depth and child details, host, path and 64-bit hash,
 * followed by integer counters grouped by status class, duplicate kind, indexing directive and
 * canonicalization.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.Urls;

public sealed class UrlResourcePath
{
    public int Depth { get; set; }
    public int Children { get; set; }
    /// <summary>
    /// HasChildren and HasGranChildren are stored apart from Children, and nothing here keeps them
    /// consistent.
    /// </summary>
    public bool HasChildren { get; set; }
    public bool HasGranChildren { get; set; }
    public string UrlPath { get; set; }
    public string Host { get; set; }

    /// <summary>
    /// System.Text.Json reads and writes UrlHash through LongToStringConverter rather than its
    /// default handling of long.
    /// </summary>
    [JsonConverter(typeof(LongToStringConverter))]
    public long UrlHash { get; set; }

    /// <summary>
    /// Nothing here fills these counters or checks them against one another, so whatever builds the
    /// object must set them.
    /// </summary>
    public int Status2xx { get; set; }
    public int Status3xx { get; set; }
    public int Status4xx { get; set; }
    public int Status5xx { get; set; }
    public int StatusNone { get; set; }

    public int DuplicateUrl { get; set; }
    public int DuplicateContent { get; set; }
    public int DuplicateText { get; set; }
    public int DuplicateH1 { get; set; }
    public int DuplicateTitle { get; set; }
    public int DuplicateTitleAndMetaDescription { get; set; }
    public int DuplicateMetaDescription { get; set; }

    public int Indexable { get; set; }
    public int Disallowed { get; set; }
    public int Noindex { get; set; }
    public int NoindexNofollow { get; set; }
    public int Nofollow { get; set; }

    public int Canonicalized { get; set; }
    public int CanonicalizedNoindex { get; set; }
    public int CanonicalizedNofollow { get; set; }
    public int CanonicalizedNoindexNofollow { get; set; }
}
