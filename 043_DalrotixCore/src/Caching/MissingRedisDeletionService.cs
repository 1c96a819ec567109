/*
 * Walks every crawl id from the minimum to the maximum returned by one database query. For each id
 * that has no deletion record, it writes one if the crawl no longer exists or has finished. Each
 * record is written as a delete command followed by an insert command, with the current local time
 * passed twice. Progress goes to the logger. Any exception ends the pass and is logged without
 * being rethrown.
 */
using Dalrotix.Core.Caching.Commands;
using Dalrotix.Core.Caching.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System;
using System.Threading;
using Serilog;

namespace Dalrotix.Core.Caching;

public sealed class MissingRedisDeletionService
{
    private readonly ILogger _logger;
    private readonly IMainDatabaseSession _databaseSession;

    public MissingRedisDeletionService(ILogger logger, IMainDatabaseSession databaseSession)
    {
        _logger = logger;
        _databaseSession = databaseSession;
    }

    public void AddRecords(CancellationToken stoppingToken)
    {
        try
        {
            _logger.Information("[RedisCleaner.Clean] Starting Redis cleanup process");
            var ids = _databaseSession.Query(new GetRedisWebsiteAuditCrawlIdsQuery());

            _logger.Information(
                "[RedisCleaner.Clean] WebsiteAuditCrawlIds Min: {MinWebsiteAuditCrawlId} Max: {MaxWebsiteAuditCrawlId}",
                ids.MinId, ids.MaxId);
            int numberOfDeletions = 0;
            // The range is inclusive and visits every integer in it, including gaps. For example,
            // Min 5 and Max 8 checks 5, 6, 7 and 8. Any id with no crawl row falls to the else
            // branch.
            for (int websiteAuditCrawlId = ids.MinId; websiteAuditCrawlId <= ids.MaxId; websiteAuditCrawlId++)
            {
                // Id 0 is skipped even if the range covers it.
                if (websiteAuditCrawlId == 0)
                {
                    continue;
                }

                // Cancellation is checked once per id, before any query. Returning here also skips
                // the final count log.
                if (stoppingToken.IsCancellationRequested)
                {
                    return;
                }

                if (!_databaseSession.Query(
                        new DoesRedisDeletionExistQuery(websiteAuditCrawlId)))
                {
                    if (_databaseSession.Query(
                            new DoesWebsiteAuditCrawlIdExistQuery(websiteAuditCrawlId)))
                    {
                        WebsiteAuditCrawl crawl = _databaseSession.Query(
                            new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));
                        // A crawl that exists but is not finished gets no record, is not counted,
                        // and will be checked again on a later pass.
                        if (crawl.Status == WebsiteAuditorStatus.Finished)
                        {
                            numberOfDeletions++;
                            _databaseSession.ExecuteCommand(new DeleteRedisDeletionCommand(websiteAuditCrawlId));
                            _databaseSession.ExecuteCommand(
                                new InsertRedisDeletionCommand(websiteAuditCrawlId, DateTime.Now, DateTime.Now));

                            _logger.Information(
                                "[MissingRedisDeletionService.AddRecordsAsync] Add Redis Deletion record for WebsiteAuditCrawlId {WebsiteAuditCrawlId} with status {Status}",
                                websiteAuditCrawlId, crawl.Status);
                        }
                    }
                    else
                    {
                        numberOfDeletions++;
                        _databaseSession.ExecuteCommand(new DeleteRedisDeletionCommand(websiteAuditCrawlId));
                        _databaseSession.ExecuteCommand(
                            new InsertRedisDeletionCommand(websiteAuditCrawlId, DateTime.Now, DateTime.Now));
                    }
                }
            }

            _logger.Information(
                "[MissingRedisDeletionService.AddRecordsAsync] Added Redis Deletion {Added} records",
                numberOfDeletions);
        }
        catch (Exception e)
        {
            // Records written before the failure stay in place, and the total count is not logged.
            _logger.Error(e, "[MissingRedisDeletionService.AddRecordsAsync] Error occurred while adding Redis Deletion records");
        }
    }
}
