/*
 * Holds one row of content search results: how many times one search item's term matched on one
 * page, keyed by the item's KeyHash and the page's UrlHash.
 */
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;
using System.Text.Json.Serialization;

namespace Dalrotix.Core.ContentSearch
{
    public sealed record ContentSearchData
    {
        public int KeyHash { get; set; }

        [ReportColumn("Term", "Content Search", null, "Not Found")]
        public string Term { get; set; }

        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        [ReportColumn("Count", "Content Search", null, 0)]
        public int Count { get; set; }
    }
}
