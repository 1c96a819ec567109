/*
 * Inserts one or more PageToCrawl rows that are already marked as crawled: both Scheduled and
 * CrawlStart are set to the current local time. The batch fetch query only claims rows whose
 * CrawlStart is NULL, so it never hands these rows out. A static parameter template is built on
 * first construction, and each Execute copies it onto the supplied command. It then rebinds the
 * values and runs the same INSERT once per page, rethrowing any failure with the page URL.
 */
using Microsoft.Data.Sqlite;
using Dalrotix.Core.Data;
using Dalrotix.Data.Cqrs.Commands;

namespace Dalrotix.Core.Crawler.PageScheduler.Commands;

public sealed class InsertPageToCrawlAsCrawledCommand : ISqliteCommand<int>
{
    /// <summary>
    /// The pages to write, in collection order; the single-page constructor wraps one page in a
    /// collection expression.
    /// </summary>
    private readonly IReadOnlyCollection<PageToCrawl> _pagesToInsert;
    public string CommandName => "InsertPageToCrawlAsCrawled";

    /// <summary>
    /// Shared by all instances and filled by the first constructor call. Execute reads only its
    /// values, as templates for fresh parameters.
    /// </summary>
    private static IReadOnlyDictionary<string, SqliteParameter> _insertPageToCrawlCommandParameters;

    /// <summary>
    /// No ON CONFLICT clause is active, so inserting a UriHash already in the table fails with a
    /// primary-key constraint error, which Execute wraps.
    /// </summary>
    private static readonly string SqlInsertPageToCrawlAsAlreadyCrawled =
        /*lang=sql*/
        """
        INSERT INTO PageToCrawl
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
            RedirectedToUrl,
            RedirectedToHash,
            RedirectedFromUrl,
            RedirectedFromHash,
            ExpectedLanguage,
            IsRoot,
            IsInternal,
            IsNofollow,
            CrawlDepth,
            RedirectPosition,
            Scheduled,
            CrawlStart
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
            @RedirectedToUrl,
            @RedirectedToHash,
            @RedirectedFromUrl,
            @RedirectedFromHash,
            @ExpectedLanguage,
            @IsRoot,
            @IsInternal,
            @IsNofollow,
            @CrawlDepth,
            @RedirectPosition,
            datetime('now','localtime'),
            datetime('now','localtime')
        )
        --ON CONFLICT(UriHash)
        --DO NOTHING;

        """;
    public InsertPageToCrawlAsCrawledCommand(PageToCrawl pageToCrawl) : this([pageToCrawl])
    {
        
    }

    public InsertPageToCrawlAsCrawledCommand(IReadOnlyCollection<PageToCrawl> pagesToInsert)
    {
        _pagesToInsert = pagesToInsert;
        // Only the first construction builds the template; later instances reuse it, even though
        // it is built through an instance method.
        _insertPageToCrawlCommandParameters ??= InitPageToCrawlInsertCommandParameters();
    }
    
    /// <summary>
    /// Sets the INSERT text, then adds a fresh copy of every template parameter with its name,
    /// types, value and nullability, before binding values page by page.
    /// </summary>
    public int Execute(SqliteCommand command)
    {
        command.CommandText = SqlInsertPageToCrawlAsAlreadyCrawled;

        // the SqliteCommand is reused so we need to add new parameters for each execution
        foreach (var cachedParameter in _insertPageToCrawlCommandParameters.Values)
            command.Parameters.Add(new SqliteParameter()
            {
                ParameterName = cachedParameter.ParameterName,
                DbType = cachedParameter.DbType,
                SqliteType = cachedParameter.SqliteType,
                Value = cachedParameter.Value,
                IsNullable = cachedParameter.IsNullable 
            });

        // Runs one INSERT per page on the same command, so rows go in one at a time. An empty
        // collection runs no statement and still returns 1.
        foreach (var pageToCrawl in _pagesToInsert)
        {
            try
            {
                // Columns that are always present are bound directly from the page. Every
                // parameter is assigned on each pass, including in the else branches below, so no
                // value carries over from the previous page.
                command.Parameters["@UriHash"].Value = pageToCrawl.UriHash;
                command.Parameters["@Url"].Value = pageToCrawl.Url;
                command.Parameters["@Source"].Value = pageToCrawl.Source;
                command.Parameters["@CrawlSource"].Value = pageToCrawl.CrawlSource;
                command.Parameters["@RedirectType"].Value = pageToCrawl.RedirectType;
                command.Parameters["@SitemapUrlHash"].Value = pageToCrawl.SitemapUrlHash;
                command.Parameters["@IsSubDomain"].Value = pageToCrawl.IsSubDomain;
                command.Parameters["@RedirectLoop"].Value = pageToCrawl.RedirectLoop;
                command.Parameters["@IsRoot"].Value = pageToCrawl.IsRoot;
                command.Parameters["@IsInternal"].Value = pageToCrawl.IsInternal;
                command.Parameters["@IsNofollow"].Value = pageToCrawl.IsNofollow;
                command.Parameters["@CrawlDepth"].Value = pageToCrawl.CrawlDepth;
                command.Parameters["@RedirectPosition"].Value = pageToCrawl.RedirectPosition;

                // A null or empty ParentUrl, and likewise ExpectedLanguage below, is stored as SQL
                // NULL rather than an empty string.
                if (!string.IsNullOrEmpty(pageToCrawl.ParentUrl))
                    command.Parameters["@ParentUrl"].Value = pageToCrawl.ParentUrl;
                else
                    command.Parameters["@ParentUrl"].Value = DBNull.Value;

                if (!string.IsNullOrEmpty(pageToCrawl.ExpectedLanguage))
                    command.Parameters["@ExpectedLanguage"].Value = pageToCrawl.ExpectedLanguage;
                else
                    command.Parameters["@ExpectedLanguage"].Value = DBNull.Value;

                // Handle redirects
                if (!string.IsNullOrEmpty(pageToCrawl.RedirectedFromUrl))
                {
                    // The URL and its hash are written or nulled together, so a row never has a
                    // redirect hash without its URL. RedirectedFromHash is dropped whenever the
                    // URL is empty.
                    command.Parameters["@RedirectedFromUrl"].Value = pageToCrawl.RedirectedFromUrl;
                    command.Parameters["@RedirectedFromHash"].Value = pageToCrawl.RedirectedFromHash;
                }
                else
                {
                    command.Parameters["@RedirectedFromUrl"].Value = DBNull.Value;
                    command.Parameters["@RedirectedFromHash"].Value = DBNull.Value;
                }

                if (!string.IsNullOrEmpty(pageToCrawl.RedirectedToUrl))
                {
                    // Same pairing for the redirect target: an empty RedirectedToUrl nulls both
                    // the URL and the hash column.
                    command.Parameters["@RedirectedToUrl"].Value = pageToCrawl.RedirectedToUrl;
                    command.Parameters["@RedirectedToHash"].Value = pageToCrawl.RedirectedToHash;
                }
                else
                {
                    command.Parameters["@RedirectedToUrl"].Value = DBNull.Value;
                    command.Parameters["@RedirectedToHash"].Value = DBNull.Value;
                }

                // Runs with the values bound in this pass. Rows already inserted for earlier pages
                // are not undone here if a later page fails; that depends on the caller's
                // transaction.
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // Wraps any error, such as a duplicate UriHash, with the failing page's URL and
                // keeps the original as the inner exception.
                throw new Exception($"Error inserting page {pageToCrawl.Url} into the database", ex);
            }
        }

        // Returns 1 whatever the number of pages inserted, not a row count.
        return 1;
    }
    
    /// <summary>
    /// Builds one typed parameter per bound column through SqliteDatabaseHelper: INTEGER for
    /// hashes, flags, source, depth and position, and TEXT for URLs and language. Scheduled and
    /// CrawlStart get none because the SQL fills them. Dictionary.Add throws on a repeated key, so
    /// a duplicated entry here fails at first construction.
    /// </summary>
    private IReadOnlyDictionary<string, SqliteParameter> InitPageToCrawlInsertCommandParameters()
    {
        var parameters = new Dictionary<string, SqliteParameter>(StringComparer.Ordinal);
        // Add parameters for each database field
        var uriHashParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@UriHash");
        // Keys omit the @ that ParameterName carries. Execute looks parameters up on the command
        // by ParameterName, not by these keys.
        parameters.Add("UriHash", uriHashParam);
        
        var urlParam = SqliteDatabaseHelper.CreateTextCommandParameter("@Url");
        parameters.Add("Url", urlParam);

        var sourceParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@Source");
        parameters.Add("Source", sourceParam);
        
        var crawlSourceParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@CrawlSource");
        parameters.Add("CrawlSource", crawlSourceParam);

        var redirectTypeParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectType");
        parameters.Add("RedirectType", redirectTypeParam);
     
        var parentUrlParam = SqliteDatabaseHelper.CreateTextCommandParameter("@ParentUrl");
        parameters.Add("ParentUrl", parentUrlParam);
        
        var sitemapUrlHashParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@SitemapUrlHash");
        parameters.Add("SitemapUrlHash", sitemapUrlHashParam);

        var isSubDomainParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsSubDomain");
        parameters.Add("IsSubDomain", isSubDomainParam);
        
        var redirectLoopParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectLoop");
        parameters.Add("RedirectLoop", redirectLoopParam);
        
        var redirectedToUrlParam = SqliteDatabaseHelper.CreateTextCommandParameter("@RedirectedToUrl");
        parameters.Add("RedirectedToUrl", redirectedToUrlParam);
        
        var redirectedToHashParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectedToHash");
        parameters.Add("RedirectedToHash", redirectedToHashParam);

        var redirectedFromUrlParam = SqliteDatabaseHelper.CreateTextCommandParameter("@RedirectedFromUrl");
        parameters.Add("RedirectedFromUrl", redirectedFromUrlParam);
        
        var redirectedFromHashParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectedFromHash");
        parameters.Add("RedirectedFromHash", redirectedFromHashParam);
        
        var expectedLanguageParam = SqliteDatabaseHelper.CreateTextCommandParameter("@ExpectedLanguage");
        parameters.Add("ExpectedLanguage", expectedLanguageParam);

        var isRootParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsRoot");
        parameters.Add("IsRoot", isRootParam);
        
        var isInternalParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsInternal");
        parameters.Add("IsInternal", isInternalParam);

        var isNofollowParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@IsNofollow");
        parameters.Add("IsNofollow", isNofollowParam);
        
        var crawlDepthParam = SqliteDatabaseHelper.CreateIntegerCommandParameter("@CrawlDepth");
        parameters.Add("CrawlDepth", crawlDepthParam);
        
        var redirectPosition = SqliteDatabaseHelper.CreateIntegerCommandParameter("@RedirectPosition");
        parameters.Add("RedirectPosition", redirectPosition);

        // Returned as a read-only view, so the shared template cannot be changed through the
        // static field.
        return parameters.AsReadOnly();
    }
}
