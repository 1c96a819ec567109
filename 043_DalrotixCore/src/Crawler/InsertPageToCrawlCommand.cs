/*
 * Inserts one or more PageToCrawl records into the PageToCrawl table within a single transaction,
 * using Dapper. Dapper runs the parameterized INSERT once for each element of the parameter list.
 * Each record is first flattened into an anonymous object: booleans become 1 or 0, enums become
 * ints, null strings become empty strings, and LastRequest becomes its string form or null.
 * Validate performs no checks.
 */
using Dalrotix.Core.Data;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;

namespace Dalrotix.Core.Crawler
{
    internal class InsertPageToCrawlCommand : DatabaseCommandBase
    {
        private readonly IEnumerable<PageToCrawl> _pagesToCrawl;

        public InsertPageToCrawlCommand(PageToCrawl pageToCrawl)
        {
            // A single page is wrapped in a list, so Execute handles both constructors the same
            // way.
            _pagesToCrawl = new List<PageToCrawl> { pageToCrawl };
        }

        public InsertPageToCrawlCommand(IEnumerable<PageToCrawl> pagesToCrawl)
        {
            // The sequence is stored as given and enumerated only once, by the ToList call in
            // Execute.
            _pagesToCrawl = pagesToCrawl;
        }

        public override void Execute(IDbConnection connection)
        {
            // Every row is written inside this one transaction, so a batch is stored whole or not
            // at all.
            var transaction = connection.BeginTransaction();

            try
            {
                var sql = new StringBuilder();
                sql.Append("INSERT INTO PageToCrawl ");
                sql.Append("(Url, UriHash, Source, ParentUrl, RedirectedFromUrl, RedirectedFromHash, RedirectLoop, RedirectedToUrl, RedirectedToHash, RedirectPosition, RedirectType, IsRoot, IsInternal, IsNofollow, CrawlDepth, ExpectedLanguage, SitemapUrlHash, IsRetry, RetryAfter, RetryCount, LastRequest, IsSubDomain, InHead, IsAsync, IsPrint, IsDeferred) ");
                sql.Append("VALUES ");
                sql.Append("(@Url, @UriHash, @Source, @ParentUrl, @RedirectedFromUrl, @RedirectedFromHash, @RedirectLoop, @RedirectedToUrl, @RedirectedToHash, @RedirectPosition, @RedirectType, @IsRoot, @IsInternal, @IsNofollow, @CrawlDepth, @ExpectedLanguage, @SitemapUrlHash, @IsRetry, @RetryAfter, @RetryCount, @LastRequest, @IsSubDomain, @InHead, @IsAsync, @IsPrint, @IsDeferred)");

                // The property names of the anonymous object must match the @ names in the SQL,
                // because Dapper binds parameters by name.
                var parameters = _pagesToCrawl.Select(p => new
                {
                    Url = p.Url ?? string.Empty,
                    p.UriHash,
                    Source = (int)p.Source,
                    ParentUrl = p.ParentUrl ?? string.Empty,
                    RedirectedFromUrl = p.RedirectedFromUrl ?? string.Empty,
                    p.RedirectedFromHash,
                    RedirectLoop = p.RedirectLoop ? 1 : 0,
                    RedirectedToUrl = p.RedirectedToUrl ?? string.Empty,
                    p.RedirectedToHash,
                    p.RedirectPosition,
                    RedirectType = (int)p.RedirectType,
                    IsRoot = p.IsRoot ? 1 : 0,
                    IsInternal = p.IsInternal ? 1 : 0,
                    IsNofollow = p.IsNofollow ? 1 : 0,
                    p.CrawlDepth,
                    ExpectedLanguage = p.ExpectedLanguage ?? string.Empty,
                    p.SitemapUrlHash,
                    IsRetry = p.IsRetry ? 1 : 0,
                    p.RetryAfter,
                    p.RetryCount,
                    LastRequest = p.LastRequest.HasValue ? p.LastRequest.Value.ToString() : null,
                    IsSubDomain = p.IsSubDomain ? 1 : 0,
                    InHead = p.InHead ? 1 : 0,
                    IsAsync = p.IsAsync ? 1 : 0,
                    IsPrint = p.IsPrint ? 1 : 0,
                    IsDeferred = p.IsDeferred ? 1 : 0
                }).ToList();

                // Passing a list as the parameter makes Dapper execute the INSERT once per
                // element, all within the same transaction.
                connection.Execute(sql.ToString(), parameters, transaction);
                sql.Clear();
                // Commit runs only after every row has been inserted without an exception.
                transaction.Commit();
            }
            catch
            {
                // An exception is passed on to the caller. Disposing the
                // transaction without a commit discards every row from this call.
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the transaction is always released.
                transaction.Dispose();
            }
        }

        public override void Validate()
        {

        }
    }
}
