using Dalrotix.Common.Extensions;
using Dalrotix.Common.Extensions.Collections;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Queries;
using GetWebsiteAuditToDeleteQuery = Dalrotix.WebsiteAuditor.Auditing.Queries.GetWebsiteAuditToDeleteQuery;
using Dalrotix.WebsiteAuditor.Infrastructure;
using Serilog;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Default <see cref="IAuditDeletionProcessor"/>: drains the two
/// deletion queues (`GetWebsiteAuditToDeleteQuery` first, then
/// `GetNextWebsiteAuditCrawlToDeleteQuery`).
/// </summary>
public sealed class AuditDeletionProcessor : IAuditDeletionProcessor
{
    /// <summary>
    /// Page size for fetching an audit's crawls, and the yield interval while deleting them.
    /// </summary>
    public const int CrawlBatchSize = 20;

    private readonly IMainDatabaseSession _session;
    private readonly ICrawlResourceDeleter _crawlResourceDeleter;
    private readonly IAuditResourceDeleter _auditResourceDeleter;
    private readonly ILogger _logger;

    public AuditDeletionProcessor(
        IMainDatabaseSession session,
        ICrawlResourceDeleter crawlResourceDeleter,
        IAuditResourceDeleter auditResourceDeleter,
        ILokiLogger logger)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(crawlResourceDeleter);
        ArgumentNullException.ThrowIfNull(auditResourceDeleter);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _crawlResourceDeleter = crawlResourceDeleter;
        _auditResourceDeleter = auditResourceDeleter;
        _logger = logger.ForContext(GetType());
    }

    /// <summary>
    /// Alternates one audit and one crawl per pass until neither queue returns work or cancellation
    /// is requested. Each pass both fetch queries run, so audits never wait for the whole crawl
    /// queue.
    /// </summary>
    public async Task ProcessAsync(CancellationToken cancellationToken)
    {
        var processedCount = 0;

        // Entities whose delete failed are excluded from the next fetch so a failed
        // row cannot block the drain loop: deletion moves on to the next record instead
        // of the same failed one forever. Kept in memory for one ProcessAsync drain only,
        // so each scheduler run retries every skipped entity.
        var failedAuditIds = new HashSet<long>();
        // Without these sets, a row whose delete keeps failing would be fetched again on every
        // pass and the loop would never end.
        var failedCrawlIds = new HashSet<long>();

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var hasWork = false;

            // Prioritise website audit deletions because they remove whole projects.
            var audit = _session.Query(
                new GetWebsiteAuditToDeleteQuery(excludedIds: failedAuditIds));
            if (audit is not null)
            {
                hasWork = true;
                try
                {
                    _logger.Information(
                        "Processing website audit {Name} {WebsiteAuditId} for deletion",
                        audit.Name, audit.Id);

                    await ProcessAuditAsync(audit, cancellationToken);
                }
                catch (Exception ex)
                {
                    // Added before logging so the next fetch skips this audit even if logging
                    // throws.
                    failedAuditIds.Add(audit.Id);

                    if (DatabaseSessionFailure.WasLogged(ex))
                    {
                        // A database command failed and was already recorded; this is
                        // not reported as an unexpected error.
                        _logger.Information(
                            "Website audit {Name} {WebsiteAuditId} not deleted because a database command failed; it stays marked for deletion until the next run",
                            audit.Name, audit.Id);
                    }
                    else
                    {
                        // Skip this record for the rest of the drain, but keep the loop
                        // running; the next run retries it.
                        _logger.Error(ex,
                            "Error processing website audit {Name} {WebsiteAuditId} for deletion",
                            audit.Name, audit.Id);
                    }
                }

                processedCount++;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var crawl = _session.Query(
                new GetNextWebsiteAuditCrawlToDeleteQuery(excludedIds: failedCrawlIds));
            // A crawl with Id 0 or less is treated as no work.
            if (crawl is not null && crawl.Id > 0)
            {
                hasWork = true;
                try
                {
                    _logger.Information(
                        "Processing audit crawl {Url} {WebsiteAuditCrawlId} for deletion",
                        crawl.Url, crawl.Id);

                    await ProcessCrawlAsync(crawl, cancellationToken);
                }
                catch (Exception ex)
                {
                    failedCrawlIds.Add(crawl.Id);

                    if (DatabaseSessionFailure.WasLogged(ex))
                    {
                        // Same as for audits — not an unexpected error.
                        _logger.Information(
                            "Audit crawl {Url} {WebsiteAuditCrawlId} not deleted because a database command failed; it stays marked for deletion until the next run",
                            crawl.Url, crawl.Id);
                    }
                    else
                    {
                        // Skip this record for the rest of the drain; the next run retries it.
                        _logger.Error(ex,
                            "Error processing audit crawl {Url} {WebsiteAuditCrawlId} for deletion",
                            crawl.Url, crawl.Id);
                    }
                }

                processedCount++;
            }

            // Returns only when neither query found work; failed rows are excluded, so every
            // remaining row eventually drops out.
            if (!hasWork)
            {
                if (failedAuditIds.Count > 0 || failedCrawlIds.Count > 0)
                {
                    _logger.Information(
                        "Deletion run left {WebsiteAuditCount} website audits and {WebsiteAuditCrawlCount} crawls marked for deletion after their delete failed",
                        failedAuditIds.Count, failedCrawlIds.Count);
                }

                return;
            }

            // Yield once every 10 processed entities so the drain loop doesn't
            // starve other work.
            if (processedCount % 10 == 0)
            {
                // With both queues busy, processedCount rises by 2 per pass, so it lands on a
                // multiple of 10 every 5 passes.
                await Task.Yield();
            }
        }
    }

    /// <summary>
    /// Fetches the audit's crawls page by page, deletes each crawl's resources
    /// through <see cref="ICrawlResourceDeleter"/>, then deletes the audit's own resources.
    /// </summary>
    private async Task ProcessAuditAsync(WebsiteAudit audit, CancellationToken cancellationToken)
    {
        var crawls = new List<WebsiteAuditCrawl>();
        // Pages are 1-based, so the first fetch asks for page 1.
        var pageIndex = 1;

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var batch = _session.Query(
                new FetchAllWebsiteAuditCrawlsQuery(audit.Id, CrawlBatchSize, pageIndex)
            ).DeserializeBasicUIData();

            if (!batch.HasItems())
            {
                break;
            }

            // All pages are loaded before any deletion, so deleting a crawl cannot shift the later
            // pages.
            crawls.AddRange(batch);
            pageIndex++;

            // Yield the thread between the (potentially many) page fetches so
            // a parent audit with thousands of crawls doesn't pin a worker.
            if (pageIndex % 5 == 0)
            {
                // Yields after pages 4, 9, 14 and so on, once pageIndex reaches a multiple of 5.
                await Task.Yield();
            }
        }

        var processed = 0;
        foreach (var crawl in crawls)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                _logger.Information(
                    "Processing audit crawl {Url} {WebsiteAuditCrawlId} for deletion",
                    crawl.Url, crawl.Id);

                await _crawlResourceDeleter.DeleteAsync(_session, crawl, cancellationToken);
            }
            catch (Exception ex) when (DatabaseSessionFailure.WasLogged(ex))
            {
                // A database command failed and was already recorded — not an
                // unexpected error; the remaining crawls carry on.
                _logger.Information(
                    "Crawl {WebsiteAuditCrawlId} of website audit {WebsiteAuditId} not deleted because a database command failed; continuing with remaining crawls",
                    crawl.Id, audit.Id);
            }
            catch (Exception ex)
            {
                // A crawl whose deletion fails must not block the rest: continue with the
                // remaining crawls and delete the audit resources below.
                _logger.Error(ex,
                    "Error deleting crawl {WebsiteAuditCrawlId} for website audit {WebsiteAuditId}; continuing with remaining crawls",
                    crawl.Id, audit.Id);
            }

            processed++;
            // Yield every CrawlBatchSize so the cooperative pump keeps ticking
            // through large audits without paying a yield per crawl.
            if (processed % CrawlBatchSize == 0)
            {
                await Task.Yield();
            }
        }

        // Runs even when some crawl deletions failed. If this throws, the audit goes into
        // failedAuditIds in the caller. On cancellation the method returns earlier and this step
        // is skipped.
        _auditResourceDeleter.Delete(_session, audit);
    }

    /// <summary>
    /// Deletes a single crawl's resources and refreshes the data size of its
    /// parent website audit.
    /// </summary>
    private async Task ProcessCrawlAsync(WebsiteAuditCrawl crawl, CancellationToken cancellationToken)
    {
        // Crawl resources go first, so the parent's DataSize below reflects the removed data.
        await _crawlResourceDeleter.DeleteAsync(_session, crawl, cancellationToken);

        var websiteAudit = _session.Query(
            new GetWebsiteAuditQuery(crawl.WebsiteAuditId)
        );

        // A missing parent is not an error; the crawl counts as processed.
        if (websiteAudit is null)
        {
            _logger.Warning(
                "Parent website audit {WebsiteAuditId} not found for crawl {WebsiteAuditCrawlId}",
                crawl.WebsiteAuditId, crawl.Id);
            return;
        }

        websiteAudit.DeserializeAll();

        // DataSize is recomputed from the directory on disk rather than adjusted, so it stays
        // correct after partial deletes.
        websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);

        websiteAudit.Serialize();

        try
        {
            _session.ExecuteCommand(
                new UpdateWebsiteAuditCommand(websiteAudit)
            );
        }
        catch (Exception ex)
        {
            // Mark the failure as a database command failure for the caller.
            DatabaseSessionFailure.MarkLogged(ex);
            // Rethrowing makes the caller add the crawl to failedCrawlIds and log it at
            // Information level.
            throw;
        }
    }
}
