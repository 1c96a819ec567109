/*
 * Canonical URL record built from a parsed UriEntry and tagged with crawl, parent hash and
 * CanonicalType.
 */
using System;
using Dalrotix.Core.Uris;

namespace Dalrotix.Core.WebsiteAuditor.Indexability
{

    public sealed record CanonicalUrl
    {

        /// <summary>
        /// Url and UrlHash are get-only, so they are fixed here; IsRelative starts from the entry's
        /// protocol-relative flag but can be reset later.
        /// </summary>
        public CanonicalUrl(UriEntry uriEntry)
        {
            Url = uriEntry.OriginalUrl;
            UrlHash = uriEntry.UriHash;
            IsRelative = uriEntry.IsProtocolRelative;
        }

        public long Id { get; set; }
        public long WebsiteAuditCrawlId { get; set; }
        [System.Text.Json.Serialization.JsonConverter(typeof(Dalrotix.Json.Convertors.NullableLongToStringConverter))]
        public long? ParentUrlHash { get; set; }
        public string Url { get; }
        public long UrlHash { get; }
        public bool IsRelative { get; set; }
        public CanonicalType Type { get; set; }
    }
}
