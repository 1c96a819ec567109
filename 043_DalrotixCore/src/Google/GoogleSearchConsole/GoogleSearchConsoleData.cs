/*
 * Holds one Search Console result stored against a website audit crawl: a URL hash, the click,
 * impression, CTR and position figures, the keyword, and boolean flags about that keyword. Each
 * ReportColumn attribute gives a column title and places the property in
 * ReportColumnGroup.Keywords with ReportUrlScope.Internal. Id, WebsiteAuditCrawlId and UrlHash
 * carry no such attribute.
 */
using System.Text.Json.Serialization;
using Dalrotix.Json.Convertors;
using Dalrotix.WebsiteAuditor.Reporting;

namespace Dalrotix.Core.Google.GoogleSearchConsole
{
    public sealed class GoogleSearchConsoleData
    {
        public long Id { get; set; }

        public long WebsiteAuditCrawlId { get; set; }

        /// <summary>
        /// UrlHash goes through LongToStringConverter during JSON serialization instead of the
        /// default number handling.
        /// </summary>
        [JsonConverter(typeof(LongToStringConverter))]
        public long UrlHash { get; set; }

        [ReportColumn("Clicks", ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal)]
        public long Clicks { get; set; }

        [ReportColumn(
            "Impressions",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal)]
        public long Impressions { get; set; }

        /// <summary>
        /// Ctr and Position are decimal, while the Clicks and Impressions counts are long.
        /// </summary>
        [ReportColumn(
            "CTR",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public decimal Ctr { get; set; }

        [ReportColumn(
            "Position",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public decimal Position { get; set; }

        [ReportColumn("Keyword", ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal)]
        public string Keyword { get; set; }
        
        [ReportColumn(
            "Keywords in QueryAsync",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public int KeywordCount { get; set; }

        /// <summary>
        /// Branded and the five In flags below have no initializer, so a new instance reports all
        /// of them false until they are set.
        /// </summary>
        [ReportColumn(
            "Is Branded",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool Branded { get; set; }

        [ReportColumn(
            "In URL",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool InUrl { get; set; }

        [ReportColumn(
            "In Title",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool InTitle { get; set; }

        [ReportColumn(
            "In Meta Description",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool InMetaDescription { get; set; }

        [ReportColumn(
            "In H1",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool InHeader1 { get; set; }

        [ReportColumn(
            "In Top Anchor",
            ReportColumnGroup.Keywords, null, null, ReportUrlScope.Internal
        )]
        public bool InTopAnchor { get; set; }
    }
}
