/*
 * Clears CrawlStart on each PageToCrawl row whose UriHash is among the given hashes, inside the
 * caller's transaction, and returns the affected row count from Dapper.
 */
using System.Data;
using Dapper;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands
{
    public sealed class ResetCrawlStartForCachedPageToCrawlCommand : IDapperCommand<int>
    {
        public string CommandName => "ResetCrawlStartForCachedPageToCrawl";

        public ResetCrawlStartForCachedPageToCrawlCommand(IEnumerable<long> scheduledHashes) => _scheduledHashes = scheduledHashes;

        private readonly IEnumerable<long> _scheduledHashes;

        private SchedulerCrawlStage _currentSchedulerCrawlStage;

        /// <summary>
        /// Dapper expands the enumerable into one parameter per hash for the IN list; an empty
        /// sequence matches no rows.
        /// </summary>
        public int Execute(IDbConnection connection, IDbTransaction transaction) => connection.Execute(CommandSql, new { ScheduledHashes = _scheduledHashes }, transaction);

        private static string CommandSql = @"UPDATE PageToCrawl
SET CrawlStart = NULL
WHERE UriHash IN @ScheduledHashes";
    }
}
