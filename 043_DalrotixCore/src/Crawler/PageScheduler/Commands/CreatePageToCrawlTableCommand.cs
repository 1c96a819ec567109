/*
 * Creates the PageToCrawl table if it does not exist, with one row per URL keyed by its hash. Each
 * row carries where the link was found, redirect details, crawl depth, and the Scheduled and
 * CrawlStart timestamps that drive batch selection.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands;

public sealed class CreatePageToCrawlTableCommand : ISqliteCommand<int>
{
    public string CommandName => "CreatePageToCrawlTable";
    
    /// <summary>
    /// UriHash is the primary key of a WITHOUT ROWID table, so a second row with the same hash is
    /// rejected. CrawlStart stays NULL until the batch fetch query claims the row, and flag columns
    /// such as IsRoot are declared INTEGER.
    /// </summary>
    private static readonly string CreatePageToCrawlTableSql =
        /*lang=sql*/
        """
        CREATE TABLE IF NOT EXISTS PageToCrawl
        (
            --Id                         INTEGER PRIMARY KEY AUTOINCREMENT,
            UriHash                    INTEGER PRIMARY KEY,
            Url                        TEXT,
            Source                     INTEGER,
            CrawlSource                INTEGER,
            RedirectType               INTEGER,
            ParentUrl                  TEXT,
            SitemapUrlHash             INTEGER,
            IsSubDomain                INTEGER,
            RedirectLoop               INTEGER,
            RedirectedToUrl            TEXT,
            RedirectedToHash           INTEGER,
            RedirectedFromUrl          TEXT,
            RedirectedFromHash         INTEGER,
            ExpectedLanguage           TEXT,
            IsRoot                     INTEGER,
            IsInternal                 INTEGER,
            IsNofollow                 INTEGER,
            CrawlDepth                 INTEGER,
            RedirectPosition           INTEGER,
            Scheduled                  TEXT,
            CrawlStart                 TEXT
        ) WITHOUT ROWID;
        --CREATE INDEX IF NOT EXISTS index_PageToCrawl_CrawlStart_CrawlDepth ON PageToCrawl (CrawlStart, CrawlDepth);
        --CREATE INDEX IF NOT EXISTS index_PageToCrawl_CrawlDepth ON PageToCrawl (CrawlDepth);
        """;

    /// <summary>
    /// Overwrites CommandText on the supplied command and runs it. Because of IF NOT EXISTS it can
    /// run again on an existing database without error.
    /// </summary>
    public int Execute(SqliteCommand command)
    {
        command.CommandText = CreatePageToCrawlTableSql;
        return command.ExecuteNonQuery();
    }
}
