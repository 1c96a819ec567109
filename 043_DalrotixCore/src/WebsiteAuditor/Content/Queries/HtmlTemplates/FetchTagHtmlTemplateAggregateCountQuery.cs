/*
 * Builds per-template counts for the title, meta description and first-header tags, returned in a
 * dictionary keyed "Title", "Description" and "Header". Length thresholds come from the settings
 * of one crawl row, falling back to built-in defaults. The thresholds are written into three GROUP
 * BY queries over the same page filter. Each query yields TagData rows whose counts split pages by
 * tag presence and by length bucket.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries.HtmlTemplates
{
    public class FetchTagHtmlTemplateAggregateCountQuery : ISavedDatabaseQuery<Dictionary<string, IEnumerable<FetchTagHtmlTemplateAggregateCountQuery.TagData>>>    {
        public FetchTagHtmlTemplateAggregateCountQuery()
        {

        }

        public Dictionary<string, IEnumerable<TagData>> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // Keys are compared ordinally, so lookups must use the exact casing of the three keys
            // added below.
            var result = new Dictionary<string, IEnumerable<TagData>>(System.StringComparer.Ordinal);

            // Default thresholds, used when the crawl has no settings
            int titleShort = 40;
            int titleLong = 60;
            int metaShort = 110;
            int metaLong = 170;
            int h1Short = 3;
            int h1Long = 10;

            // Get a WebsiteAuditCrawl and extract thresholds from its settings
            var crawl = connection.Query<WebsiteAuditCrawl>("SELECT SerializedSettings FROM WebsiteAuditCrawl LIMIT 1", transaction: transaction).FirstOrDefault();
            crawl?.DeserializeAll();

            // If settings are still missing after deserialising, all six defaults stay; otherwise
            // all six are replaced together.
            if (crawl?.Settings != null)
            {
                var s = crawl.Settings;
                titleShort = s.TitleTooShort;
                titleLong = s.TitleTooLong;
                metaShort = s.MetaDescriptionTooShort;
                metaLong = s.MetaDescriptionTooLong;
                h1Short = s.Header1TooShort;
                h1Long = s.Header1TooLong;
            }

            // Title aggregate
            var titleSql = $@"SELECT TemplateNumber,
                        SUM(CASE WHEN TitleCount IS NULL OR TitleCount = 0 THEN 1 ELSE 0 END) as Missing,
                        SUM(CASE WHEN TitleCount = 1 THEN 1 ELSE 0 END) as One,
                        SUM(CASE WHEN TitleCount > 1 THEN 1 ELSE 0 END) as MoreThanOne,
                        SUM(CASE WHEN TitleCount > 0 AND TitleLength = 0 THEN 1 ELSE 0 END) as Empty,
                        SUM(CASE WHEN TitleCount > 0 AND TitleLength BETWEEN 1 AND {titleShort - 1} THEN 1 ELSE 0 END) as Short,
                        SUM(CASE WHEN TitleLength BETWEEN {titleShort} AND {titleLong} THEN 1 ELSE 0 END) as Good,
                        SUM(CASE WHEN TitleLength > {titleLong} THEN 1 ELSE 0 END) as Long
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";
            var titleResult = connection.Query<TagData>(titleSql, transaction: transaction);
            result.Add("Title", titleResult);

            // Meta description aggregate
            var metaSql = $@"SELECT TemplateNumber,
                        SUM(CASE WHEN MetaDescriptionCount IS NULL OR MetaDescriptionCount = 0 THEN 1 ELSE 0 END) as Missing,
                        SUM(CASE WHEN MetaDescriptionCount = 1 THEN 1 ELSE 0 END) as One,
                        SUM(CASE WHEN MetaDescriptionCount > 1 THEN 1 ELSE 0 END) as MoreThanOne,
                        SUM(CASE WHEN MetaDescriptionCount > 0 AND MetaDescriptionLength = 0 THEN 1 ELSE 0 END) as Empty,
                        SUM(CASE WHEN MetaDescriptionCount > 0 AND MetaDescriptionLength BETWEEN 1 AND {metaShort - 1} THEN 1 ELSE 0 END) as Short,
                        SUM(CASE WHEN MetaDescriptionLength BETWEEN {metaShort} AND {metaLong} THEN 1 ELSE 0 END) as Good,
                        SUM(CASE WHEN MetaDescriptionLength > {metaLong} THEN 1 ELSE 0 END) as Long
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";
            var metaResult = connection.Query<TagData>(metaSql, transaction: transaction);
            result.Add("Description", metaResult);

            // Header 1 aggregate
            var h1Sql = $@"SELECT TemplateNumber,
                        SUM(CASE WHEN Header1Count IS NULL OR Header1Count = 0 THEN 1 ELSE 0 END) as Missing,
                        SUM(CASE WHEN Header1Count = 1 THEN 1 ELSE 0 END) as One,
                        SUM(CASE WHEN Header1Count > 1 THEN 1 ELSE 0 END) as MoreThanOne,
                        SUM(CASE WHEN Header1Count > 0 AND Header1WordCount = 0 THEN 1 ELSE 0 END) as Empty,
                        SUM(CASE WHEN Header1Count > 0 AND Header1WordCount BETWEEN 1 AND {h1Short - 1} THEN 1 ELSE 0 END) as Short,
                        SUM(CASE WHEN Header1WordCount BETWEEN {h1Short} AND {h1Long} THEN 1 ELSE 0 END) as Good,
                        SUM(CASE WHEN Header1WordCount > {h1Long} THEN 1 ELSE 0 END) as Long
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                        GROUP BY TemplateNumber";
            var h1Result = connection.Query<TagData>(h1Sql, transaction: transaction);
            result.Add("Header", h1Result);

            return result;
        }

        /// <summary>
        /// Row shape shared by all three queries, filled by Dapper from matching column aliases; no
        /// query selects TemplateName, so it is left null here.
        /// </summary>
        public class TagData
        {
            public int TemplateNumber { get; set; }
            public string TemplateName { get; set; }
            public int Missing { get; set; }
            public int One { get; set; }
            public int MoreThanOne { get; set; }
            public int Empty { get; set; }
            public int Short { get; set; }
            public int Good { get; set; }
            public int Long { get; set; }
        }
    }
}
