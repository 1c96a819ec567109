/*
 * Reads the per-hint URL counts for one crawl from a separate Lost and Found SQLite file. It
 * attaches that file to the caller's connection as laf, selects the crawl's aggregate rows ordered
 * by hint index, then detaches. A missing file or any exception gives an empty list, so an empty
 * result does not show which happened.
 */
using Dapper;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Dalrotix.Core.LostAndFound.Queries
{
    public sealed class GetLostAndFoundHintAggregatesQuery : IDatabaseQueryWithAttach<List<LostAndFoundHintAggregate>>
    {
        private readonly long _websiteAuditCrawlId;
        private readonly string _lostAndFoundDbPath;

        public GetLostAndFoundHintAggregatesQuery(long websiteAuditCrawlId, string lostAndFoundDbPath)
        {
            _websiteAuditCrawlId = websiteAuditCrawlId;
            _lostAndFoundDbPath = lostAndFoundDbPath ?? throw new ArgumentNullException(nameof(lostAndFoundDbPath));
        }

        public List<LostAndFoundHintAggregate> Execute(IDbConnection connection)
        {
            if (!File.Exists(_lostAndFoundDbPath))
            {
                return [];
            }

            try
            {
                // The inner finally detaches even if the select throws, so laf does not stay
                // attached to the caller's connection. If ATTACH itself fails, the outer catch
                // returns an empty list.
                connection.Execute("ATTACH DATABASE @DatabasePath AS laf", new { DatabasePath = _lostAndFoundDbPath });
                try
                {
                    const string sql = @"SELECT
    WebsiteAuditCrawlId,
    HintId,
    HintIndex,
    RemainedCount,
    AddedCount,
    NewCount,
    RemovedCount,
    MissingCount
FROM laf.LostAndFoundHintAggregate
WHERE WebsiteAuditCrawlId = @CrawlId
ORDER BY HintIndex";

                    // The column names match the LostAndFoundHintAggregate properties, so Dapper
                    // maps them directly. The current, previous and net totals are computed by
                    // that class from these five counts.
                    return connection.Query<LostAndFoundHintAggregate>(sql,
                        new { CrawlId = _websiteAuditCrawlId }).AsList();
                }
                finally
                {
                    connection.Execute("DETACH DATABASE laf");
                }
            }
            catch (Exception)
            {
                // Database might not exist or be corrupted
                return [];
            }
        }
    }
}
