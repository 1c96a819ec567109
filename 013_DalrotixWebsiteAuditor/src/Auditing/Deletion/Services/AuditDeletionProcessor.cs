/*
 * Deletes website audits and crawls that the session's queries report as pending deletion,
 * together with their resources. ProcessAsync takes one audit and one standalone crawl per pass.
 * An audit is removed by reading all of its crawls page by page, deleting each through the crawl
 * deleter, and then handing the audit to the audit deleter. A standalone crawl is deleted, and
 * then its parent audit's DataSize is measured again and saved. All steps share the one injected
 * database session, and ProcessAsync logs each failure instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Commands;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.WebsiteAuditor.WebsiteAuditCrawls;
using Dalrotix.Monitoring.Logging;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Auditing.Queries;

namespace Dalrotix.WebsiteAuditor.Auditing.Deletion.Services;

/// <summary>
/// Drains pending deletions: on each pass it handles at most one audit and one crawl, and stops
/// when neither query returns anything new (an item that already failed in this run counts as
/// nothing) or cancellation is requested.
/// </summary>
public sealed class AuditDeletionProcessor : IAuditDeletionProcessor
{
    /// <summary>
    /// Page size when reading an audit's crawls, and also how many crawl deletions pass between
    /// yields in ProcessAuditAsync.
    /// </summary>
    public const int CrawlBatchSize = 20;

    private readonly IMainDatabaseSession _session;
    private readonly ICrawlResourceDeleter _crawlResourceDeleter;
    private readonly IAuditResourceDeleter _auditResourceDeleter;
    private readonly ILokiLogger _logger;

    public AuditDeletionProcessor(
        IMainDatabaseSession session,
        ICrawlResourceDeleter crawlResourceDeleter,
        IAuditResourceDeleter auditResourceDeleter,
        ILokiLogger logger)
    {
        // Every dependency is required, so a null fails at construction rather than partway
        // through a deletion run.
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(crawlResourceDeleter);
        ArgumentNullException.ThrowIfNull(auditResourceDeleter);
        ArgumentNullException.ThrowIfNull(logger);

        _session = session;
        _crawlResourceDeleter = crawlResourceDeleter;
        _auditResourceDeleter = auditResourceDeleter;
        _logger = logger;
    }

    public async Task ProcessAsync(CancellationToken cancellationToken)
    {
        var processedCount = 0;
        // Only the most recent failed id of each kind is kept. It is compared with object.Equals,
        // so the value of a boxed id is compared, not its reference.
        object? failedAuditId = null;
        object? failedCrawlId = null;

        // Ends only when a pass finds no work. An item whose deletion failed in this run is not
        // counted as work when it is fetched again, so it is retried on the next run instead.
        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var hasWork = false;

            var audit = _session.Query(new GetWebsiteAuditToDeleteQuery());

            if (audit is not null && !Equals(audit.Id, failedAuditId))
            {
                hasWork = true;

                try
                {
                    _logger.Information(
                        "[AuditDeletionProcessor.ProcessAsync] Processing website audit {Name} {WebsiteAuditId} for deletion",
                        audit.Name,
                        audit.Id);

                    await ProcessAuditAsync(audit, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        ex,
                        "[AuditDeletionProcessor.ProcessAsync] Error processing website audit {Name} {WebsiteAuditId} for deletion",
                        audit.Name,
                        audit.Id);
                    failedAuditId = audit.Id;
                }

                // Failed attempts count too, because the counter only paces yields.
                processedCount++;
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var crawl = _session.Query(new GetWebsiteAuditCrawlToDeleteQuery());

            // A crawl whose Id is zero or below is treated as no work.
            if (crawl is not null && crawl.Id > 0 && !Equals(crawl.Id, failedCrawlId))
            {
                hasWork = true;

                try
                {
                    _logger.Information(
                        "[AuditDeletionProcessor.ProcessAsync] Processing audit crawl {URL} {CrawlId} for deletion",
                        crawl.Url,
                        crawl.Id);

                    await ProcessCrawlAsync(crawl, cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.Error(
                        ex,
                        "[AuditDeletionProcessor.ProcessAsync] Error processing audit crawl {URL} {CrawlId} for deletion",
                        crawl.Url,
                        crawl.Id);
                    failedCrawlId = crawl.Id;
                }

                processedCount++;
            }

            if (!hasWork)
            {
                return;
            }

            // This checks the running total, not the passes. For example, a pass that handles both
            // an audit and a crawl moves the count from 9 to 11, so no yield happens in that pass.
            if (processedCount % 10 == 0)
            {
                await Task.Yield();
            }
        }
    }

    private async Task ProcessAuditAsync(WebsiteAudit audit, CancellationToken cancellationToken)
    {
        // Every page of crawls is read into this list before any crawl is deleted.
        var crawls = new List<WebsiteAuditCrawl>();
        // Pages are 1-based, and reading stops at the first empty page.
        var pageIndex = 1;

        while (true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // A cancelled read returns normally and leaves the audit undeleted, so
                // ProcessAsync does not record it as failed.
                return;
            }

            var batch = _session
                .Query(new FetchAllWebsiteAuditCrawlsQuery(audit.Id, CrawlBatchSize, pageIndex))
                .DeserializeBasicUIData();

            if (!batch.HasItems())
            {
                break;
            }

            crawls.AddRange(batch);
            pageIndex++;

            // After the increment, this yields once pages 4, 9, 14 and so on have been read.
            if (pageIndex % 5 == 0)
            {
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
                    "[AuditDeletionProcessor.ProcessAuditAsync] Processing audit crawl {URL} {CrawlId} for deletion",
                    crawl.Url,
                    crawl.Id);

                await _crawlResourceDeleter.DeleteAsync(_session, crawl, cancellationToken);
            }
            catch (Exception ex)
            {
                // A failed crawl is logged and skipped, and the audit is still deleted after the
                // loop.
                _logger.Error(
                    ex,
                    "[AuditDeletionProcessor.ProcessAuditAsync] Error deleting crawl {CrawlId} for website audit {WebsiteAuditId}; continuing with remaining crawls",
                    crawl.Id,
                    audit.Id);
            }

            processed++;

            if (processed % CrawlBatchSize == 0)
            {
                await Task.Yield();
            }
        }

        // Reached only if no cancellation was seen, even when some crawl deletions failed.
        _auditResourceDeleter.Delete(_session, audit);
    }

    private async Task ProcessCrawlAsync(WebsiteAuditCrawl crawl, CancellationToken cancellationToken)
    {
        // If this throws, the parent audit's size is not updated, and ProcessAsync records this
        // crawl as failed.
        await _crawlResourceDeleter.DeleteAsync(_session, crawl, cancellationToken);

        var websiteAudit = _session.Query(new GetWebsiteAuditQuery(crawl.WebsiteAuditId));

        if (websiteAudit is null)
        {
            // A missing parent is only a warning, because the crawl's resources are already gone
            // and the deletion counts as done.
            _logger.Warning(
                "[AuditDeletionProcessor.ProcessCrawlAsync] Parent website audit {WebsiteAuditId} not found for crawl {CrawlId}",
                crawl.WebsiteAuditId,
                crawl.Id);
            return;
        }

        // The size is measured after the crawl's resources were removed, so it counts what remains
        // in the audit's data directory. The audit is deserialized before DataSize changes and
        // serialized again before the update command stores it.
        websiteAudit.DeserializeAll();
        websiteAudit.DataSize = ProjectArchive.DirectorySize(websiteAudit.DataDirectoryPath);
        websiteAudit.Serialize();

        _session.ExecuteCommand(
            new UpdateWebsiteAuditCommand(websiteAudit));
    }
}
