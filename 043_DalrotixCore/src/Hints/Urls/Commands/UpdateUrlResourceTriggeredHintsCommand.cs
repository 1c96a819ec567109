using System.Collections.Generic;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Processes;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.Hints.Urls.Commands;

/// <summary>
/// Re-evaluates every URL of the audit against the current hints and rewrites the UrlHints table
/// (the triggered-hint bits per URL), so regenerated hint statistics count the current hints.
/// </summary>
public sealed class UpdateUrlResourceTriggeredHintsCommand : ProcessDatabaseCommand
{
    private const int BatchSize = 1000;

    private readonly WebsiteAuditCrawl _websiteAuditCrawl;

    public UpdateUrlResourceTriggeredHintsCommand(
        WebsiteAuditCrawl websiteAuditCrawl,
        Action<string, int, int, int> message,
        CancellationToken cancellationToken)
        : base(message, cancellationToken)
    {
        _websiteAuditCrawl = websiteAuditCrawl;
    }

    public override void Execute(IDatabaseSession databaseSession)
    {
        var highestId = ExecuteScalar<long>(databaseSession, "SELECT IFNULL(MAX(Id), 0) FROM UrlResource");
        var totalUrls = ExecuteScalar<int>(databaseSession, "SELECT COUNT(*) FROM UrlResource");
        SendMessage("Updating URL Hints", 0, totalUrls);

        databaseSession.ExecuteCommand(new DropUrlHintsTableCommand());
        databaseSession.ExecuteCommand(new CreateUrlHintsTableCommand());

        var urlHintsService = new UrlHintsService(_websiteAuditCrawl, databaseSession as IProcessDatabaseSession, Logger);
        var urlsToSave = new List<UrlHints>(BatchSize);
        var processed = 0;

        // Id ranges [startId, startId + BatchSize), half-open, so no URL is read twice.
        for (long startId = 0; startId <= highestId; startId += BatchSize)
        {
            ThrowIfCancellationRequested();

            var urls = Query<UrlResource>(databaseSession,
                "SELECT * FROM UrlResource WHERE Id >= @startId AND Id < @endId ORDER BY Id",
                new { startId, endId = startId + BatchSize });

            foreach (var url in urls)
            {
                urlsToSave.Add(new UrlHints(url.UrlHash, urlHintsService.SetUrlHints(url).ToArray()));
                processed++;
            }

            if (urlsToSave.Count > 0)
            {
                Execute(databaseSession, UrlHintsSqlBuilder.BulkInsert(urlsToSave));
                urlsToSave.Clear();
            }

            SendMessage("Updating URL Hints", processed, totalUrls);
        }

        // The hint statistics query that follows fills in the crawl's own statistics, so the
        // per-URL hint counts gathered above are handed on there (and to the HTML templates).
        // A service that could not load the hint definitions (ByteCount 0) counted nothing.
        if (urlHintsService.ByteCount == 0)
        {
            return;
        }

        var hintStatistics = urlHintsService.BuildAuditHintStatistics();
        hintStatistics.WebsiteAuditCrawlId = _websiteAuditCrawl.Id;
        _websiteAuditCrawl.HintStatistics = hintStatistics;
        urlHintsService.BuildHtmlTemplateHintStatisticsAndScores();
    }
}
