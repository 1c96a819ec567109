/*
 * Returns, for each template number, crawled HTML URL counts in four indexability buckets. SQL
 * sums the IndexableStatus values into columns that Dapper maps by alias onto IndexableStatusData.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchHtmlTemplateIndexationStatusAggregateQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplateIndexationStatusAggregateQuery.IndexableStatusData>>
{
    public IEnumerable<IndexableStatusData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Several values share a bucket. 0 and 4 count as Indexable, 1 as Disallowed, 2 and 3 as
        // NonIndexable, and every value of 5 or above as Canonicalized. A NULL status adds to
        // none.
        var query = @"SELECT TemplateNumber,
                            SUM(CASE WHEN IndexableStatus = 0 OR IndexableStatus = 4 THEN 1 ELSE 0 END) as Indexable,
                            SUM(CASE WHEN IndexableStatus = 1 THEN 1 ELSE 0 END) as Disallowed,
                            SUM(CASE WHEN IndexableStatus = 2 OR IndexableStatus = 3 THEN 1 ELSE 0 END) as NonIndexable,
                            SUM(CASE WHEN IndexableStatus >= 5 THEN 1 ELSE 0 END) as Canonicalized
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                                 GROUP BY TemplateNumber";

        return connection.Query<IndexableStatusData>(query, transaction: transaction);
    }
    
    public class IndexableStatusData
    {
        public int TemplateNumber { get; set; }
        /// <summary>
        /// The query does not select this, so it stays null after mapping.
        /// </summary>
        public string TemplateName { get; set; }
        public int Indexable { get; set; }
        public int Disallowed { get; set; }
        public int NonIndexable { get; set; }
        public int Canonicalized { get; set; }
    }
}
