/*
 * Counts the filtered URL rows that have incoming or outgoing hreflang links, grouped by host.
 * Before building the query, it reads a URL from the crawl table and takes that URL's host, which
 * becomes the label for rows whose Host is NULL. Template and segment clauses are added only for
 * nonzero ids and always before the GROUP BY. The parameterless constructor applies neither
 * filter.
 */
using Dapper;
using Dalrotix.Common.Uris;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Dalrotix.Core.WebsiteAuditor.International.Queries
{
    public class HreflangHostCountAggregateQuery : ISavedDatabaseQuery<List<PropertyCountItem>>
    {
        private readonly int _templateNumber;
        private readonly int _segmentId;
        public HreflangHostCountAggregateQuery(int templateNumber, int segmentId)
        {
            _templateNumber = templateNumber;
            _segmentId = segmentId;
        }

        public HreflangHostCountAggregateQuery()
        {
        }

        public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction? transaction)
        {
            // Only the first crawl row is used. FirstOrDefault returns null when the table is
            // empty.
            var startingUrl = connection.Query<string>("SELECT Url FROM WebsiteAuditCrawl LIMIT 1").FirstOrDefault();
            // If there is no URL or it cannot be parsed, this yields null, and the parameter below
            // falls back to an empty string, so NULL-host rows are then named ''.
            var startingUrlHost = UriHelper.TryCreate(startingUrl)?.Host;
            
            var sql = $"SELECT " +
                      $"IFNULL(Host, @StartingUrlHost) AS Name, " +
                      $"COUNT(0) as Count " +
                      $"FROM UrlResource " +
                      $"WHERE UrlType IN (0,1) AND CrawlStatus = 1 AND ContentType = 1 AND HasIncomingOrOutgoingHreflang = 1 ";

            if (_templateNumber != 0)
            {
                sql += " AND TemplateNumber = @TemplateNumber ";
            }

            var segmentParamValue = string.Empty;

            if (_segmentId != 0)
            {
                // For example, segment 7 becomes '%,7,%', which matches a Segments value of
                // ',2,7,' but not ',27,'.
                segmentParamValue = $"%,{_segmentId},%";
                sql += " AND Segments LIKE @SegmentId ";
            }

            // The grouping goes last so that it follows any filter clauses appended above.
            sql += " GROUP BY Host  ORDER BY Host";

            return connection.Query<PropertyCountItem>(sql,
                    new { StartingUrlHost = startingUrlHost ?? string.Empty, TemplateNumber = _templateNumber, SegmentId = segmentParamValue }, transaction: transaction)
                .AsList();
        }
    }
}
