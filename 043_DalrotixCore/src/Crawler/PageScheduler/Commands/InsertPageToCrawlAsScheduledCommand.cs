/*
 * Writes a batch of pages into the PageToCrawl table with a scheduled timestamp, skipping any page
 * whose UriHash already exists. The first construction builds a static set of template parameters
 * that every later instance shares. Execute copies those templates onto the supplied command and
 * sets the command text. It then reuses the same command for each page, overwriting every
 * parameter value and running one INSERT per page. The single-page constructor wraps its page in a
 * one-element array and follows the same path.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands
{
    /// <inheritdoc cref="ISqliteCommand{TResult}" />
    /// <summary>
    /// Inserts URLs into the PageToCrawl collection
    /// </summary>
    public sealed class InsertPageToCrawlAsScheduledCommand : ISqliteCommand<int>
    {
        /// <summary>
        /// Pages are read only when Execute runs; a null collection would fail at the foreach
        /// there, and an empty one runs no INSERT.
        /// </summary>
        private readonly IReadOnlyCollection<PageToCrawl> _pagesToInsert;

        /// <inheritdoc />
        public string CommandName => "InsertPageToCrawlAsScheduled";

        /// <summary>
        /// Creates the command for a single page.
        /// </summary>
        /// <param name="pageToCrawl">The page to crawl.</param>
        public InsertPageToCrawlAsScheduledCommand(PageToCrawl pageToCrawl)
            : this(new[] { pageToCrawl })
        {
        }

        public InsertPageToCrawlAsScheduledCommand(IReadOnlyCollection<PageToCrawl> pagesToInsert)
        {
            _pagesToInsert = pagesToInsert;

            // The shared templates are built only once per process, on the first construction;
            // later instances find the static field already set and reuse it.
            if (_insertPageToCrawlCommandParameters is null)
                _insertPageToCrawlCommandParameters = InitPageToCrawlInsertCommandParameters();
        }

        /// <inheritdoc />
        public int Execute(SqliteCommand command)
        {
            // The same text serves every page in the loop below; only parameter values change
            // between executions.
            command.CommandText = SqlInsertPageToCrawlToSchedule;

            // Fresh parameters are copied from each template so the shared static templates are
            // never attached to a command or given page values; the loop below finds them by their
            // @-prefixed ParameterName, not by the dictionary keys.
            foreach (SqliteParameter parameter in _insertPageToCrawlCommandParameters.Values)
                command.Parameters.Add(new SqliteParameter() { 
                    ParameterName = parameter.ParameterName,
                    DbType = parameter.DbType,
                    SqliteType = parameter.SqliteType,
                    Value = parameter.Value,
                    IsNullable = parameter.IsNullable
                });

            // Every parameter is assigned on each pass, including the DBNull branches below,
            // because the parameters carry over from the previous page; skipping an assignment
            // would insert the last page's value.
            foreach (var p in _pagesToInsert)
            {
                command.Parameters["@UriHash"].Value = p.UriHash;
                command.Parameters["@Url"].Value = p.Url;
                command.Parameters["@Source"].Value = p.Source;
                command.Parameters["@CrawlSource"].Value = p.CrawlSource;
                command.Parameters["@RedirectType"].Value = p.RedirectType;
                command.Parameters["@SitemapUrlHash"].Value = p.SitemapUrlHash;
                command.Parameters["@IsSubDomain"].Value = p.IsSubDomain;
                command.Parameters["@RedirectLoop"].Value = p.RedirectLoop;
                command.Parameters["@IsRoot"].Value = p.IsRoot;
                command.Parameters["@IsInternal"].Value = p.IsInternal;
                command.Parameters["@IsNofollow"].Value = p.IsNofollow;
                command.Parameters["@CrawlDepth"].Value = p.CrawlDepth;
                command.Parameters["@RedirectPosition"].Value = p.RedirectPosition;

                // These parameters must be null if empty or inserting would trigger
                // a Url's UNIQUE constraint - null values are ignored.
                if (!string.IsNullOrEmpty(p.ParentUrl))
                    command.Parameters["@ParentUrl"].Value = p.ParentUrl;
                else
                    command.Parameters["@ParentUrl"].Value = DBNull.Value;
                if (!string.IsNullOrEmpty(p.ExpectedLanguage))
                    command.Parameters["@ExpectedLanguage"].Value = p.ExpectedLanguage;
                else
                    command.Parameters["@ExpectedLanguage"].Value = DBNull.Value;

                // The hash follows its URL: when RedirectedFromUrl is null or empty, the hash is
                // stored as NULL too, whatever value RedirectedFromHash holds.
                if (!string.IsNullOrEmpty(p.RedirectedFromUrl))
                {
                    command.Parameters["@RedirectedFromUrl"].Value = p.RedirectedFromUrl;
                    command.Parameters["@RedirectedFromHash"].Value = p.RedirectedFromHash;
                }
                else
                {
                    command.Parameters["@RedirectedFromUrl"].Value = DBNull.Value;
                    command.Parameters["@RedirectedFromHash"].Value = DBNull.Value;
                }

                // Same pairing for the redirect target: an empty RedirectedToUrl also nulls
                // RedirectedToHash.
                if (!string.IsNullOrEmpty(p.RedirectedToUrl))
                {
                    command.Parameters["@RedirectedToUrl"].Value = p.RedirectedToUrl;
                    command.Parameters["@RedirectedToHash"].Value = p.RedirectedToHash;
                }
                else
                {
                    command.Parameters["@RedirectedToUrl"].Value = DBNull.Value;
                    command.Parameters["@RedirectedToHash"].Value = DBNull.Value;
                }

                // One statement per page. A page whose UriHash already exists, including a repeat
                // earlier in the same batch, hits ON CONFLICT and inserts nothing without raising
                // an error.
                command.ExecuteNonQuery();
            }

            // Returns 1 for any batch size, including an empty one, rather than the number of rows
            // inserted.
            return 1;
        }

        /// <summary>
        /// Builds one template per column through the integer or text helper, nineteen in all,
        /// matching the nineteen placeholders in the SQL; Scheduled has no parameter because the
        /// SQL fills it.
        /// </summary>
        private IReadOnlyDictionary<string, SqliteParameter> InitPageToCrawlInsertCommandParameters()
        {
            // Keys omit the @ prefix and a repeated key would throw on Add; Execute walks Values
            // and never looks anything up by key.
            var parameters = new Dictionary<string, SqliteParameter>(StringComparer.Ordinal);

            var uriHashParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@UriHash");
            parameters.Add("UriHash", uriHashParameter);

            var urlParameter = SqliteDatabaseHelper.CreateTextCommandParameter("@Url");
            parameters.Add("Url", urlParameter);

            var sourceParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Source");
            parameters.Add("Source", sourceParameter);

            var crawlSourceParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@CrawlSource");
            parameters.Add("CrawlSource", crawlSourceParameter);

            var redirectTypeParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectType");
            parameters.Add("RedirectType", redirectTypeParameter);

            var parentUrlParameter = SqliteDatabaseHelper.CreateTextCommandParameter("@ParentUrl");
            parameters.Add("ParentUrl", parentUrlParameter);

            var sitemapUrlHashParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@SitemapUrlHash");
            parameters.Add("SitemapUrlHash", sitemapUrlHashParameter);

            var isSubDomainParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsSubDomain");
            parameters.Add("IsSubDomain", isSubDomainParameter);

            var redirectLoopParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectLoop");
            parameters.Add("RedirectLoop", redirectLoopParameter);

            var redirectedToUrlParameter = SqliteDatabaseHelper.CreateTextCommandParameter("@RedirectedToUrl");
            parameters.Add("RedirectedToUrl", redirectedToUrlParameter);

            var redirectedToHashParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectedToHash");
            parameters.Add("RedirectedToHash", redirectedToHashParameter);

            var redirectedFromUrlParameter = SqliteDatabaseHelper.CreateTextCommandParameter("@RedirectedFromUrl");
            parameters.Add("RedirectedFromUrl", redirectedFromUrlParameter);

            var redirectedFromHashParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectedFromHash");
            parameters.Add("RedirectedFromHash", redirectedFromHashParameter);

            var expectedLanguageParameter = SqliteDatabaseHelper.CreateTextCommandParameter("@ExpectedLanguage");
            parameters.Add("ExpectedLanguage", expectedLanguageParameter);

            var isRootParameter = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsRoot");
            parameters.Add("IsRoot", isRootParameter);

            var isInternalParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsInternal");
            parameters.Add("IsInternal", isInternalParam);

            var isNofollowParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsNofollow");
            parameters.Add("IsNofollow", isNofollowParam);

            var depthParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@CrawlDepth");
            parameters.Add("CrawlDepth", depthParam);

            var redirectPositionParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectPosition");
            parameters.Add("RedirectPosition", redirectPositionParam);

            return parameters.AsReadOnly();
        }

        private static IReadOnlyDictionary<string, SqliteParameter> _insertPageToCrawlCommandParameters;

        /// <summary>
        /// Scheduled is stamped by SQLite with its local current time, and ON CONFLICT(UriHash) DO
        /// NOTHING turns a duplicate into a no-op instead of a constraint error.
        /// </summary>
        private static readonly string SqlInsertPageToCrawlToSchedule = @"INSERT INTO PageToCrawl
(
    UriHash,
    Url,
    Source,
    CrawlSource,
    RedirectType,
    ParentUrl,
    SitemapUrlHash,
    IsSubDomain,
    RedirectLoop,
    RedirectedToHash,
    RedirectedToUrl,
    RedirectedFromUrl,
    RedirectedFromHash,
    ExpectedLanguage,
    IsRoot,
    IsInternal,
    IsNofollow,
    CrawlDepth,
    RedirectPosition,
    Scheduled
)
VALUES
(
    @UriHash,
    @Url,
    @Source,
    @CrawlSource,
    @RedirectType,
    @ParentUrl,
    @SitemapUrlHash,
    @IsSubDomain,
    @RedirectLoop,
    @RedirectedToHash,
    @RedirectedToUrl,
    @RedirectedFromUrl,
    @RedirectedFromHash,
    @ExpectedLanguage,
    @IsRoot,
    @IsInternal,
    @IsNofollow,
    @CrawlDepth,
    @RedirectPosition,
    datetime('now','localtime')
)
ON CONFLICT(UriHash)
DO NOTHING;";
    }
}
