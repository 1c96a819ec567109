/*
 * Builds one multi-row INSERT for a batch of pages to crawl and runs it on the caller's connection
 * and transaction. Every page's fields are written inline as SQL literals into a pooled
 * StringBuilder, and the finished text is executed once through Dapper. A null or empty batch does
 * nothing. Failures are caught, and logged only when the repeated-event log allows it, at error
 * level on a cloud host and warning level otherwise.
 */
using Dalrotix.Common.Extensions;
using System.Data;
using Dapper;
using Serilog;
using Dalrotix.Core.Data;
using Dalrotix.Core.Utilities;
using Dalrotix.Common.Logging;
using Dalrotix.Common.Utilities;

namespace Dalrotix.Core.Crawler.Command;

public sealed class InsertPageToCrawlCommand : DatabaseCommandBase
{
    /// <summary>
    /// Used both as the throttling key and as the log message; {UrlCount} receives the batch size.
    /// </summary>
    internal const string InsertFailedTemplate = "Error inserting pages to crawl {UrlCount}";

    private readonly PageToCrawl[] _pagesToCrawl;
    private readonly ILogger _logger;
    private readonly RepeatedEventLog _repeatedEvents;

    public InsertPageToCrawlCommand(
        PageToCrawl[] pagesToCrawl,
        ILogger logger,
        RepeatedEventLog? repeatedEvents = null)
    {
        _pagesToCrawl = pagesToCrawl;
        _logger = logger.ForContext(GetType());
        _repeatedEvents = repeatedEvents ?? RepeatedEventLog.None;
    }

    public override void Execute(IDbConnection connection, IDbTransaction transaction)
    {
        if (_pagesToCrawl == null || _pagesToCrawl.Length == 0)
        {
            return;
        }

        var stopWatch = ValueStopwatch.StartNew();

        // The builder is borrowed from a shared pool and goes back in the finally block, even when
        // execution throws.
        var sb = ObjectPools.StringBuilderPool.Get();

        try
        {
            sb.Append("INSERT INTO PageToCrawl ");
            // Twenty-one columns; the values appended per page follow exactly this order, so
            // adding or moving a column means changing both places.
            sb.Append("(Url, UriHash, Source, ParentUrl, RedirectedFromUrl, RedirectedFromHash, RedirectLoop, RedirectedToUrl, RedirectedToHash, RedirectPosition, RedirectType, IsRoot, IsInternal, IsNofollow, CrawlDepth, ExpectedLanguage, SitemapUrlHash, IsRetry, RetryAfter, RetryCount, IsSubDomain) ");
            sb.Append("VALUES ");

            var i = 0;
            foreach (var page in _pagesToCrawl)
            {
                // Commas go only between row tuples, giving (...),(...),(...) for three pages.
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append('(');
                sb.Append('\'');
                // Single quotes are doubled as SQL literals require, so O'Brien becomes
                // 'O''Brien'; a null Url appends nothing and is stored as ''.
                sb.Append(page.Url?.Replace("'", "''"));
                sb.Append('\'');
                sb.Append(',');

                // Numbers use the invariant culture so their text does not depend on the machine's
                // locale.
                sb.Append(page.UriHash.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(',');
                sb.Append(((int)page.Source).ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append('\'');
                sb.Append(page.ParentUrl?.Replace("'", "''"));
                sb.Append('\'');
                sb.Append(',');
                sb.Append('\'');
                sb.Append(page.RedirectedFromUrl?.Replace("'", "''"));
                sb.Append('\'');
                sb.Append(',');

                sb.Append(page.RedirectedFromHash.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(',');
                // Flags become 1 or 0; only a value equal to true gives 1.
                sb.Append(page.RedirectLoop == true ? "1" : "0");
                sb.Append(',');
                sb.Append('\'');
                sb.Append(page.RedirectedToUrl?.Replace("'", "''"));
                sb.Append('\'');
                sb.Append(',');

                sb.Append(page.RedirectedToHash.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(',');
                sb.Append(page.RedirectPosition.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(((int)page.RedirectType).ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(page.IsRoot == true ? "1" : "0");
                sb.Append(',');
                sb.Append(page.IsInternal == true ? "1" : "0");
                sb.Append(',');
                sb.Append(page.IsNofollow == true ? "1" : "0");
                sb.Append(',');
                sb.Append(page.CrawlDepth.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append('\'');
                sb.Append(page.ExpectedLanguage?.Replace("'", "''"));
                sb.Append('\'');
                sb.Append(',');

                sb.Append(page.SitemapUrlHash.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(',');
                sb.Append(page.IsRetry == true ? "1" : "0");
                sb.Append(',');

                sb.Append(page.RetryAfter.ToString(System.Globalization.CultureInfo.InvariantCulture));

                sb.Append(',');
                sb.Append(page.RetryCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(page.IsSubDomain == true ? "1" : "0");
                sb.Append(')');
                i++;
            }

            // NoCache keeps Dapper from caching metadata for text that differs with every batch;
            // no parameters are passed because every value is inline.
            var command = new CommandDefinition(sb.ToString(), null, transaction, flags: CommandFlags.NoCache, commandType: CommandType.Text);
            connection.Execute(command);
        }
        catch (Exception e)
        {
            // The exception is not rethrown, so Execute returns normally after a failed insert.
            if (_repeatedEvents.ShouldLog(_logger, InsertFailedTemplate, e))
            {
                if (PageScheduler.PageSchedulerSqliteCache.IsCloudHost())
                {
                    _logger.Error(e, InsertFailedTemplate, _pagesToCrawl.Length);
                }
                else
                {
                    _logger.Warning(e, InsertFailedTemplate, _pagesToCrawl.Length);
                }
            }
        }
        finally
        {
            ObjectPools.Return(sb);
        }
    }
}
