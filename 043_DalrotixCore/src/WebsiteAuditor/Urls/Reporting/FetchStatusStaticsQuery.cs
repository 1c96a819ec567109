/*
 * Counts a crawl's URL resources in one aggregate query, giving the total and a count for each
 * CrawlStatus value under column aliases that StatusStatics reads by name. Any filtering comes
 * from the caller's PredicateBuilderResult, whose SQL is appended and whose parameters are bound.
 */
using Dapper;
using Dalrotix.Core.Reports;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System.Data;
using System.Linq;
using System.Text;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Reporting;

public sealed class FetchStatusStaticsQuery : IDatabaseQuery<StatusStatics>
{
    private readonly long _websiteAuditCrawlId;
    private readonly PredicateBuilderResult _predicateBuilderResult;

    public FetchStatusStaticsQuery(
        long websiteAuditCrawlId,
        PredicateBuilderResult predicateBuilderResult
    )
    {
        _websiteAuditCrawlId = websiteAuditCrawlId;
        _predicateBuilderResult = predicateBuilderResult;
    }

    public StatusStatics Execute(IDbConnection connection, IDbTransaction transaction)
    {
        var sb = new StringBuilder();
        sb.Append("SELECT ");
        sb.Append("COUNT(0) as Total, ");
        // Each SUM over CASE counts rows whose CrawlStatus equals one value, so a row with any
        // other status adds only to Total.
        sb.Append("SUM(CASE WHEN CrawlStatus = 4 THEN 1 ELSE 0 END) as Errored, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 1 THEN 1 ELSE 0 END) as Successful, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 7 THEN 1 ELSE 0 END) as Failed, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 2 THEN 1 ELSE 0 END) as Redirected, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 6 THEN 1 ELSE 0 END) as TimedOut, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 3 THEN 1 ELSE 0 END) as NotFound, ");
        sb.Append("SUM(CASE WHEN CrawlStatus = 5 THEN 1 ELSE 0 END) as Forbidden ");
        sb.Append(" FROM UrlResource ");

        // The WHERE clause is added only when the predicate has SQL.
        if (!string.IsNullOrWhiteSpace(_predicateBuilderResult.Sql))
        {
            sb.Append(" WHERE ");
            sb.Append(_predicateBuilderResult.Sql);
        }

        // The crawl id goes into the caller's own parameter collection, which changes the object
        // passed in. The SQL built here never names it, so it filters only when the predicate's
        // SQL refers to it.
        _predicateBuilderResult.Parameters.Add("WebsiteAuditCrawlId", _websiteAuditCrawlId);
        var parameters = new DynamicParameters(_predicateBuilderResult.Parameters);

        // An aggregate without GROUP BY yields one row even when nothing matches, so First has a
        // row to take.
        return connection.Query<StatusStatics>(sb.ToString(), parameters, transaction)
            .First();
    }
}

public sealed record StatusStatics
{
    public int Total { get; set; }

    public int Successful { get; set; }

    public int Failed { get; set; }

    public int Redirected { get; set; }

    public int Errored { get; set; }

    public int TimedOut { get; set; }

    public int NotFound { get; set; }

    public int Forbidden { get; set; }
}
