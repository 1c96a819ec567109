/*
 * Result row pairing a URL, its hash, host and hreflang value with the pages listed as pointing to
 * it. The constructor starts IncomingHreflangUrls empty, so callers can add to it without a null
 * check.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public sealed record DuplicateIncomingHreflangUrl
    {
        public string? Url { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        public string? Host { get; set; }

        public string? Hreflang { get; set; }

        public List<IncomingHref>? IncomingHreflangUrls { get; set; }

        public DuplicateIncomingHreflangUrl()
        {
            IncomingHreflangUrls = new List<IncomingHref>();
        }
    }
}
