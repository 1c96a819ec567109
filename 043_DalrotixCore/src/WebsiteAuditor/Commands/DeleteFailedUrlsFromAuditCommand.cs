/*
 * Deletes UrlResource rows whose crawl ended in Error, Forbidden, Timeout or, when requested,
 * NotFound. It then deletes rows matching UrlType 0, CrawlStatus 1 and ContentType 1 whose
 * FileByteSize is null or below 1. Both run in the caller's transaction.
 */
using System.Data;
using Dapper;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.WebsiteAuditor.Commands;

public sealed class DeleteFailedUrlsFromAuditCommand : DatabaseCommandBase
{
    private readonly bool _includeNotFounds;

    public DeleteFailedUrlsFromAuditCommand(bool includeNotFounds)
    {
        _includeNotFounds = includeNotFounds;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        List<CrawlStatus> crawlStatuses = [
            CrawlStatus.Error,
            CrawlStatus.Forbidden,
            CrawlStatus.Timeout
        ];

        // Example: with includeNotFounds true, the list holds four statuses, and Dapper expands it
        // into one IN (...) parameter per item.
        if (_includeNotFounds)
        {
            crawlStatuses.Add(CrawlStatus.NotFound);
        }
        
        // explicit delete these
        connection.Execute(
            "DELETE FROM UrlResource WHERE CrawlStatus IN @status", new { status = crawlStatuses }, transaction: transaction);
        
        // not sure why this is needed, it's probably legacy hangover
        connection.Execute(
            "DELETE FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND (FileByteSize IS NULL OR FileByteSize < 1)", transaction: transaction);
    }
}
