/*
 * Returns, for each template number, how many crawled HTML URLs fall into each of seven canonical
 * status values. The pivot is done in SQL, and Dapper maps each SUM by its alias onto
 * CanonicalStatusData.
 */
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using Dapper;

namespace Dalrotix.Core.WebsiteAuditor.Indexability.Queries;

public class FetchHtmlTemplateCanonicalStatusAggregateQuery : ISavedDatabaseQuery<IEnumerable<FetchHtmlTemplateCanonicalStatusAggregateQuery.CanonicalStatusData>>
{
    public IEnumerable<CanonicalStatusData> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Each SUM adds 1 only for rows with that status value. A row whose CanonicalStatus is
        // NULL or outside 0–6 still forms part of its template's group but adds to no column. URLs
        // without a template number are excluded.
        var query = @"SELECT TemplateNumber,
                            SUM(CASE WHEN CanonicalStatus = 0 THEN 1 ELSE 0 END) as Missing,
                            SUM(CASE WHEN CanonicalStatus = 1 THEN 1 ELSE 0 END) as ToSelf,
                            SUM(CASE WHEN CanonicalStatus = 2 THEN 1 ELSE 0 END) as ToInternalUrl,
                            SUM(CASE WHEN CanonicalStatus = 3 THEN 1 ELSE 0 END) as ToExternalUrl,
                            SUM(CASE WHEN CanonicalStatus = 4 THEN 1 ELSE 0 END) as Malformed,
                            SUM(CASE WHEN CanonicalStatus = 5 THEN 1 ELSE 0 END) as ToHttp,
                            SUM(CASE WHEN CanonicalStatus = 6 THEN 1 ELSE 0 END) as ToHttps
                                 FROM UrlResource
                                 WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND TemplateNumber IS NOT NULL
                                 GROUP BY TemplateNumber";

        // The result comes straight from Dapper with no post-processing.
        return connection.Query<CanonicalStatusData>(query, transaction: transaction);
    }
    
    public class CanonicalStatusData
    {
        public int TemplateNumber { get; set; }
        /// <summary>
        /// Not selected by the query, so it stays null unless a caller fills it.
        /// </summary>
        public string TemplateName { get; set; }
        public int Missing { get; set; }
        public int ToSelf { get; set; }
        public int ToInternalUrl { get; set; }
        public int ToExternalUrl { get; set; }
        public int Malformed { get; set; }
        public int ToHttp { get; set; }
        public int ToHttps { get; set; }
    }
}
