/*
 * Indexability outcome for a URL, with each member described by its display text and Indexable as
 * the zero default. The Canonicalized members split a canonicalized page by whether it also
 * carries noindex, nofollow or both. The External members separate plain external URLs from
 * external hreflang targets and external AMP canonicals. Values are implicit, so order matters.
 */
using Dalrotix.Json.Convertors;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{
    [JsonConverter(typeof(JsonStringEnumMemberConverter<IndexableStatus>))]
    public enum IndexableStatus
    {
        [Description("Indexable")]
        Indexable,
        [Description("Disallowed by robots.txt")]
        Disallowed,
        [Description("Noindex")]
        Noindex,
        [Description("Noindex, Nofollow")]
        NoindexNofollow,
        [Description("Nofollow")]
        Nofollow,
        [Description("Canonicalized")]
        Canonicalized,
        [Description("Canonicalized on noindex page")]
        CanonicalizedNoindex,
        [Description("Canonicalized on nofollow page")]
        CanonicalizedNofollow,
        [Description("Canonicalized on noindex, nofollow page")]
        CanonicalizedNoindexNofollow,
        [Description("Redirects")]
        Redirects,
        [Description("External")]
        External,
        [Description("External Hreflang")]
        ExternalHreflang,
        [Description("External AMP canonical")]
        ExternalAmp,
        [Description("Not Found")]
        NotFound,
        [Description("Error")]
        Error
    }
}
