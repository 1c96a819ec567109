/*
 * Returns eight page counts bucketed by word count, optionally limited to one template number and
 * one segment. Execute builds a shared filter fragment, runs eight COUNT statements in one batch
 * and reads their result sets back in the same order. Index 0 of the result is therefore the first
 * bucket and index 7 the last.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Content.Queries
{
    public class WordCountStatisticCountsQuery : ISavedDatabaseQuery<List<long>>, ISavedSegmentDatabaseQuery<List<long>>
    {
        /// <summary>
        /// Zero in either field means no filter on that dimension, which is what the parameterless
        /// constructor leaves in both.
        /// </summary>
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public WordCountStatisticCountsQuery()
        {

        }

        /// <summary>
        /// WITH OPTIONAL TEMPLATE/SEGMENT FILTERING!
        /// </summary>

        public WordCountStatisticCountsQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }


        public List<long> Execute(IDbConnection connection, IDbTransaction transaction)
        {
            var extra = string.Empty;
            if (_templateNumber != 0)
            {
                extra += " AND TemplateNumber = @TemplateNumber ";
            }

            var partialId = string.Empty;
            if (_segmentId != 0)
            {
                // The segment id is wrapped in commas so that the LIKE matches a whole id inside a
                // comma-separated Segments list. For example, id 3 matches ",3," but not ",13,".
                partialId = $"%,{_segmentId},%";
                extra += " AND Segments LIKE @SegmentId ";
            }
            
            // Index 0 counts pages with IndexableStatus 0 and a NULL or zero word count, and only
            // that bucket checks IndexableStatus. The other buckets run from above 0 up to 25,
            // then 26 to 50, 51 to 100, 101 to 250, 251 to 500, 501 to 900 and over 900 words. A
            // page of exactly 25 words lands in index 1, and one of 26 words in index 2.
            string sql = $@"
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND IndexableStatus = 0 AND (WordCount IS NULL OR WordCount = 0);
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 0 AND WordCount <= 25;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 25 AND WordCount <= 50;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 50 AND WordCount <= 100;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 100 AND WordCount <= 250;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 250 AND WordCount <= 500;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 500 AND WordCount <= 900;
            SELECT COUNT(0) as CNT FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 {extra} AND WordCount > 900;";

            var counts = new List<long>();
            // Both parameters are always passed; the SQL references them only when the matching
            // filter text was added.
            using var reader = connection.QueryMultiple(sql, new { TemplateNumber = _templateNumber, SegmentId = partialId }, transaction);
            // Each Read consumes the next result set, so the reads must stay in statement order;
            // FirstOrDefault gives 0 if a set has no row.
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());
            counts.Add(reader.Read<long>().FirstOrDefault());

            return counts;
        }
    }
}
