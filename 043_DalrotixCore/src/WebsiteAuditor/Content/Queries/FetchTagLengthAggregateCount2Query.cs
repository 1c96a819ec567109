/*
 * Counts crawled URL rows by length band for the title, meta description and first-level header,
 * returning the sums in one row. Thresholds start from built-in defaults and are replaced by the
 * first WebsiteAuditCrawl row's deserialized settings when those exist. The thresholds are written
 * into the SQL text, and optional template and segment filters from the constructor are appended
 * as parameters.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries
{
    public class FetchTagLengthAggregateCount2Query :
        ISavedDatabaseQuery<FetchTagLengthAggregateCount2Query.TagLengthData>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        public FetchTagLengthAggregateCount2Query()
        {
        }

        public FetchTagLengthAggregateCount2Query(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public TagLengthData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // These defaults apply when the settings table has no row or its settings come back
            // null. Titles and meta descriptions are measured by length, headers by word count.
            var titleTooShort = 40;
            var titleTooLong = 60;

            var metaDescriptionTooShort = 110;
            var metaDescriptionTooLong = 170;

            var header1TooShort = 3;
            var header1TooLong = 10;

            // In order to fetch the most up to date values, we fetch the settings from the database:
            var websiteAuditCrawl = connection.Query<WebsiteAuditCrawl>("SELECT SerializedSettings FROM WebsiteAuditCrawl LIMIT 1", transaction: transaction).FirstOrDefault();

            // The null-conditional calls skip deserialization and the override when the table is
            // empty.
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

            // With the title defaults 40 and 60, the bands work like this: length 0 on a page that
            // has the tag is empty, 1 to 39 is short, 40 through 60 is good because BETWEEN is
            // inclusive, and 61 or more is long. The empty and short sums require a tag count
            // above zero, while the good and long sums test only the length or word count.
            var sql = $@"SELECT 
                        SUM(CASE WHEN TitleCount > 0 AND TitleLength = 0 THEN 1 ELSE 0 END) as TitleEmpty,
                        SUM(CASE WHEN MetaDescriptionCount > 0 AND MetaDescriptionLength = 0 THEN 1 ELSE 0 END) as MetaDescriptionEmpty,
                        SUM(CASE WHEN Header1Count > 0 AND Header1WordCount = 0 THEN 1 ELSE 0 END) as Header1Empty,
                        SUM(CASE WHEN TitleCount > 0 AND TitleLength BETWEEN 1 AND {titleTooShort - 1} THEN 1 ELSE 0 END) as TitleShort,
                        SUM(CASE WHEN MetaDescriptionCount > 0 AND MetaDescriptionLength BETWEEN 1 AND {metaDescriptionTooShort - 1} THEN 1 ELSE 0 END) as MetaDescriptionShort,
                        SUM(CASE WHEN Header1Count > 0 AND Header1WordCount BETWEEN 1 AND {header1TooShort - 1} THEN 1 ELSE 0 END) as Header1Short,
                        SUM(CASE WHEN TitleLength BETWEEN {titleTooShort} AND {titleTooLong} THEN 1 ELSE 0 END) as TitleGood,
                        SUM(CASE WHEN MetaDescriptionLength BETWEEN {metaDescriptionTooShort} AND {metaDescriptionTooLong} THEN 1 ELSE 0 END) as MetaDescriptionGood,
                        SUM(CASE WHEN Header1WordCount BETWEEN {header1TooShort} AND {header1TooLong} THEN 1 ELSE 0 END) as Header1Good,
                        SUM(CASE WHEN TitleLength > {titleTooLong} THEN 1 ELSE 0 END) as TitleLong,
                        SUM(CASE WHEN MetaDescriptionLength > {metaDescriptionTooLong} THEN 1 ELSE 0 END) as MetaDescriptionLong,
                        SUM(CASE WHEN Header1WordCount > {header1TooLong} THEN 1 ELSE 0 END) as Header1Long
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1";

            // Zero means no template filter.
            if (_templateNumber != 0)
            {
                sql += "  AND TemplateNumber = @TemplateNumber ";
            }

            var segString = string.Empty;

            if (_segmentId != 0)
            {
                // Uses the same comma-bounded pattern as the identification count: id 7 becomes
                // %,7,% and matches ,7, inside the Segments text.
                segString = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            var data = connection.Query<TagLengthData>(
                sql, new { TemplateNumber = _templateNumber, SegmentId = segString }, transaction);

            // The aggregate yields one row even when nothing matches the filters.
            return data.FirstOrDefault();
        }


        /// <summary>
        /// Dapper fills each property from the column alias of the same name.
        /// </summary>
        public class TagLengthData
        {
            public int TitleEmpty { get; set; }
            public int TitleShort  { get; set; }
            public int MetaDescriptionEmpty  { get; set; }
            public int MetaDescriptionShort  { get; set; }
            public int Header1Empty  { get; set; }
            public int Header1Short  { get; set; }
            public int TitleGood  { get; set; }
            public int MetaDescriptionGood  { get; set; }
            public int Header1Good  { get; set; }
            public int TitleLong  { get; set; }
            public int MetaDescriptionLong  { get; set; }
            public int Header1Long  { get; set; }
        }
    }
}
