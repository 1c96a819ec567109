/*
 * Counts crawled URL rows by length band for the title, meta description and first-level header.
 * It uses thresholds from the first WebsiteAuditCrawl row's settings when present and built-in
 * defaults otherwise. There is no empty band and no template or segment filter, so it always
 * covers every crawled content row.
 */
using System;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries
{
    /// <summary>
    /// Marked obsolete, so any use compiles with a warning.
    /// </summary>
    [Obsolete]
    public sealed class FetchTagLengthAggregateCountQuery : IDatabaseQuery<FetchTagLengthAggregateCountQuery.TagLengthData>
    {
        public TagLengthData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // These defaults hold when no settings row exists or its settings are null.
            var titleTooShort = 40;
            var titleTooLong = 60;

            var metaDescriptionTooShort = 110;
            var metaDescriptionTooLong = 170;

            var header1TooShort = 3;
            var header1TooLong = 10;

            // In order to fetch the most up to date values, we fetch the settings from the database:
            var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>("SELECT SerializedSettings FROM WebsiteAuditCrawl LIMIT 1", transaction: transaction).FirstOrDefault();

            websiteAuditCrawl?.DeserializeAll();

            if (websiteAuditCrawl?.Settings != null)
            {
                var settings = websiteAuditCrawl.Settings;

                titleTooShort = settings.TitleTooShort;
                titleTooLong = settings.TitleTooLong;

                metaDescriptionTooShort = settings.MetaDescriptionTooShort;
                metaDescriptionTooLong = settings.MetaDescriptionTooLong;

                header1TooShort = settings.Header1TooShort;
                header1TooLong = settings.Header1TooLong;

            }

            // The short band takes every length below the threshold. With the title default of 40,
            // a page whose title tag is present but empty counts as short, alongside lengths 1 to
            // 39. Lengths 40 through 60 are good, and 61 upward is long.
            var sql = $@"SELECT 
                        SUM(CASE WHEN TitleCount > 0 AND TitleLength < {titleTooShort} THEN 1 ELSE 0 END) as TitleShort,
                        SUM(CASE WHEN MetaDescriptionCount > 0 AND MetaDescriptionLength < {metaDescriptionTooShort} THEN 1 ELSE 0 END) as MetaDescriptionShort,
                        SUM(CASE WHEN Header1Count > 0 AND Header1WordCount < {header1TooShort} THEN 1 ELSE 0 END) as Header1Short,
                        SUM(CASE WHEN TitleLength BETWEEN {titleTooShort} AND {titleTooLong} THEN 1 ELSE 0 END) as TitleGood,
                        SUM(CASE WHEN MetaDescriptionLength BETWEEN {metaDescriptionTooShort} AND {metaDescriptionTooLong} THEN 1 ELSE 0 END) as MetaDescriptionGood,
                        SUM(CASE WHEN Header1WordCount BETWEEN {header1TooShort} AND {header1TooLong} THEN 1 ELSE 0 END) as Header1Good,
                        SUM(CASE WHEN TitleLength > {titleTooLong} THEN 1 ELSE 0 END) as TitleLong,
                        SUM(CASE WHEN MetaDescriptionLength > {metaDescriptionTooLong} THEN 1 ELSE 0 END) as MetaDescriptionLong,
                        SUM(CASE WHEN Header1WordCount > {header1TooLong} THEN 1 ELSE 0 END) as Header1Long
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1";

            // No parameters are bound, because the thresholds are already in the SQL text. The
            // single aggregate row is returned.
            var data = connection.Query<TagLengthData>(sql, transaction: transaction);

            return data.FirstOrDefault();
        }

        /// <summary>
        /// As a record, two instances with the same nine counts compare equal.
        /// </summary>
        public sealed record TagLengthData
        {
            public int TitleShort { get; set; }
            public int MetaDescriptionShort { get; set; }
            public int Header1Short { get; set; }
            public int TitleGood { get; set; }
            public int MetaDescriptionGood { get; set; }
            public int Header1Good { get; set; }
            public int TitleLong { get; set; }
            public int MetaDescriptionLong { get; set; }
            public int Header1Long { get; set; }
        }
    }
}
