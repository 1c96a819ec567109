/*
 * Claims the next batch of up to 300 uncrawled pages. One UPDATE stamps CrawlStart on rows where
 * it is still NULL, and RETURNING hands those same rows back, so a claimed page is not returned by
 * a later call. The SQL is rebuilt whenever Update changes the crawl stage, and the constructor
 * starts in the Web stage.
 */
using System.Collections.Immutable;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using Dapper;
using Dalrotix.Data.Cqrs.Queries;

namespace Dalrotix.Core.Crawler.PageScheduler.Queries;

public sealed class FetchNextPageSchedulerPageBatchQuery : IDapperQuery<ImmutableArray<PageToCrawl>>
{
    private string _sqlNextPageToCrawlByCrawlDepth;

    private SchedulerCrawlStage _currentSchedulerCrawlStage;
    
    public string QueryName => "FetchNextPageSchedulerPageBatch";

    public FetchNextPageSchedulerPageBatchQuery() => Update(SchedulerCrawlStage.Web);

    public void Update(SchedulerCrawlStage schedulerCrawlStage)
    {
        _currentSchedulerCrawlStage = schedulerCrawlStage;
        BuildNextPageToCrawlSql();
    }
    
    public ImmutableArray<PageToCrawl> Execute(IDbConnection connection, IDbTransaction transaction)
    {
        // Wraps the materialized array as an ImmutableArray without another copy. The result is
        // empty when no row has a NULL CrawlStart.
        return ImmutableCollectionsMarshal.AsImmutableArray(connection.Query<PageToCrawl>(_sqlNextPageToCrawlByCrawlDepth, transaction: transaction).ToArray());
    }

    private void BuildNextPageToCrawlSql()
    {
        var sqlBuilder = new StringBuilder();
        sqlBuilder.AppendLine("UPDATE PageToCrawl SET CrawlStart = datetime('now','localtime') ");
        
        // update crawl start if it still null
        sqlBuilder.Append("WHERE UriHash IN (SELECT p.UriHash FROM PageToCrawl p WHERE p.CrawlStart IS NULL ");
        
        // Only the Web stage takes the shallowest CrawlDepth first; other stages leave batch order
        // to SQLite.
        if (_currentSchedulerCrawlStage == SchedulerCrawlStage.Web)
            sqlBuilder.Append(" ORDER BY  CrawlDepth ASC ");

        sqlBuilder.Append(" LIMIT 300 ) ");
        sqlBuilder.Append(" RETURNING *;"); // return updated rows (new crawl start date)
        _sqlNextPageToCrawlByCrawlDepth = sqlBuilder.ToString();
    }
}
