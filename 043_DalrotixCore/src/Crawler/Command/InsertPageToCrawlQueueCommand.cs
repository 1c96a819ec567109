using System.Data;
using Dapper;
using Dalrotix.Common.Logging;
using Dalrotix.Core.Data;

namespace Dalrotix.Core.Crawler.Command;

/// <summary>
/// Backs up the pages just taken off the PageToCrawl table into QueuedPageToCrawl, so a resumed
/// crawl can put them back (SyncPageToCrawlQueueCommand).
/// </summary>
public sealed class InsertPageToCrawlQueueCommand : DatabaseCommandBase
{
    internal const string InsertFailedTemplate = "Error backing up queued pages to crawl {UrlCount}";

    private const string InsertSql = "INSERT INTO QueuedPageToCrawl " + PageToCrawlQueueColumns.List + " VALUES " + PageToCrawlQueueColumns.Parameters;

    private readonly IReadOnlyCollection<PageToCrawl> _pages;
    private readonly RepeatedEventLog _repeatedEvents;

    public InsertPageToCrawlQueueCommand(IEnumerable<PageToCrawl> pages, RepeatedEventLog? repeatedEvents = null)
    {
        _pages = pages?.ToList() ?? [];
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        if (_pages.Count == 0)
        {
            return;
        }

        try
        {
            // Dapper runs the statement once per page, binding the columns from its properties.
            connection.Execute(InsertSql, _pages, transaction);
        }
        catch (Exception e)
        {
            // As with InsertPageToCrawlCommand, a failed backup is logged and the caller's
            // transaction goes on.
            if (_repeatedEvents.ShouldLog(Logger, InsertFailedTemplate, e))
            {
                Logger.Warning(e, InsertFailedTemplate, _pages.Count);
            }
        }
    }
}

/// <summary>
/// The PageToCrawl columns written to and restored from QueuedPageToCrawl (both tables are
/// created from the PageToCrawl class).
/// </summary>
internal static class PageToCrawlQueueColumns
{
    internal const string List = "(Url, UriHash, Source, ParentUrl, RedirectedFromUrl, RedirectedFromHash, RedirectLoop, RedirectedToUrl, RedirectedToHash, RedirectPosition, RedirectType, IsRoot, IsInternal, IsNofollow, CrawlDepth, ExpectedLanguage, SitemapUrlHash, IsRetry, RetryAfter, RetryCount, IsSubDomain)";

    internal const string Parameters = "(@Url, @UriHash, @Source, @ParentUrl, @RedirectedFromUrl, @RedirectedFromHash, @RedirectLoop, @RedirectedToUrl, @RedirectedToHash, @RedirectPosition, @RedirectType, @IsRoot, @IsInternal, @IsNofollow, @CrawlDepth, @ExpectedLanguage, @SitemapUrlHash, @IsRetry, @RetryAfter, @RetryCount, @IsSubDomain)";

    internal const string Names = "Url, UriHash, Source, ParentUrl, RedirectedFromUrl, RedirectedFromHash, RedirectLoop, RedirectedToUrl, RedirectedToHash, RedirectPosition, RedirectType, IsRoot, IsInternal, IsNofollow, CrawlDepth, ExpectedLanguage, SitemapUrlHash, IsRetry, RetryAfter, RetryCount, IsSubDomain";
}
