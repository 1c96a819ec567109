/*
 * Counts HreflangAnnotation rows for each non-empty UrlHreflang value and returns name/count pairs
 * sorted by that value.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

// ReSharper disable once CheckNamespace
namespace Dalrotix.Core.WebsiteAuditor.International.Queries;

public sealed class HreflangAnnotationAggregateQuery : IDatabaseQuery<List<PropertyCountItem>>
{
    private readonly long _websiteAuditCrawlId;

    public HreflangAnnotationAggregateQuery(long websiteAuditCrawlId)
    {
        this._websiteAuditCrawlId = websiteAuditCrawlId;
    }

    public List<PropertyCountItem> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // NULL and empty values are dropped before grouping. For example, three annotations with
        // en-gb become one item named en-gb with Count 3.
        var sql = @"SELECT UrlHreflang as Name, COUNT(0) as Count FROM HreflangAnnotation WHERE UrlHreflang IS NOT NULL AND UrlHreflang <> ''GROUP BY UrlHreflang ORDER BY UrlHreflang";

        return connection.Query<PropertyCountItem>(sql, transaction: transaction).AsList();
    }
}
