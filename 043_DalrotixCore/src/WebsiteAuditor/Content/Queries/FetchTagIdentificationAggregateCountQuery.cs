/*
 * Counts crawled URL rows by how many title, meta description and first-level header tags each one
 * has, returning the totals in a single aggregate row. Optional template and segment filters are
 * fixed at construction and appended to the WHERE clause before the query runs. A value of zero
 * for either leaves that filter off.
 */
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries
{
    public class FetchTagIdentificationAggregateCountQuery :
        ISavedDatabaseQuery<FetchTagIdentificationAggregateCountQuery.TagIdentifcationData>,
        ISavedSegmentDatabaseQuery<FetchTagIdentificationAggregateCountQuery.TagIdentifcationData>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;

        /// <summary>
        /// Leaves both filters at zero, so the query covers every matching row.
        /// </summary>
        public FetchTagIdentificationAggregateCountQuery()
        {
        }

        public FetchTagIdentificationAggregateCountQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public TagIdentifcationData Execute(IDbConnection connection, IDbTransaction transaction)
        {
            // For each tag, a row falls into exactly one of three sums: a NULL or zero count is
            // missing, a count of 1 is one, and anything above 1 is more than one.
            var sql = @"SELECT 
                        SUM(CASE WHEN TitleCount IS NULL OR TitleCount = 0 THEN 1 ELSE 0 END) as TitleMissing,
                        SUM(CASE WHEN MetaDescriptionCount IS NULL OR MetaDescriptionCount = 0 THEN 1 ELSE 0 END) as MetaDescriptionMissing,
                        SUM(CASE WHEN Header1Count IS NULL OR Header1Count = 0 THEN 1 ELSE 0 END) as Header1Missing,
                        SUM(CASE WHEN TitleCount = 1 THEN 1 ELSE 0 END) as TitleOne,
                        SUM(CASE WHEN MetaDescriptionCount = 1 THEN 1 ELSE 0 END) as MetaDescriptionOne,
                        SUM(CASE WHEN Header1Count = 1 THEN 1 ELSE 0 END) as Header1One,
                        SUM(CASE WHEN TitleCount > 1 THEN 1 ELSE 0 END) as TitleMoreThanOne,
                        SUM(CASE WHEN MetaDescriptionCount > 1 THEN 1 ELSE 0 END) as MetaDescriptionMoreThanOne,
                        SUM(CASE WHEN Header1Count > 1 THEN 1 ELSE 0 END) as Header1MoreThanOne
                        FROM UrlResource
                        WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 ";

            if (_templateNumber != 0)
            {
                sql += "  AND TemplateNumber = @TemplateNumber ";
            }

            var segString = string.Empty;

            if (_segmentId != 0)
            {
                // The pattern needs a comma on both sides of the id. For id 7 it matches a
                // Segments value containing ,7, such as ,3,7,12, but not one holding only ,17,.
                segString = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // Both parameters are always bound, even when their filter was not appended. An
            // aggregate without GROUP BY yields a single row, which FirstOrDefault returns.
            var data = connection.Query<TagIdentifcationData>(
                sql, new { TemplateNumber = _templateNumber, SegmentId = segString }, transaction);

            return data.FirstOrDefault();
        }

        public class TagIdentifcationData
        {
            public int TitleMissing { get; set; }
            public int MetaDescriptionMissing { get; set; }
            public int Header1Missing { get; set; }
            public int TitleOne { get; set; }
            public int MetaDescriptionOne { get; set; }
            public int Header1One { get; set; }
            public int TitleMoreThanOne { get; set; }
            public int MetaDescriptionMoreThanOne { get; set; }
            public int Header1MoreThanOne { get; set; }
        }
    }
}
