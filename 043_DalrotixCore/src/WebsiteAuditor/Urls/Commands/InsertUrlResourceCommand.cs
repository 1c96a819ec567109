/*
 * Persists one crawled page and its related rows in a single transaction using Dapper. The static
 * constructor builds each INSERT statement once from its entity type through SqlBuilder, and every
 * instance reuses those strings. Execute first removes the page's row from QueuedPageToCrawl and
 * inserts the UrlResource row. It then inserts each non-empty child collection or non-null child
 * object. The transaction delegate returns the row count of the UrlResource insert.
 */
using System.Data;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Chrome;
using Dalrotix.Core.Data;
using Dalrotix.Core.Html;
using Dalrotix.Core.Utilities;
using Dalrotix.Core.Wappalyzer;
using Dalrotix.Core.WebsiteAuditor.Cookies;
using Dalrotix.Core.WebsiteAuditor.Html;
using Dalrotix.Core.WebsiteAuditor.Indexability;
using Dalrotix.Core.WebsiteAuditor.International;
using Dalrotix.Core.WebsiteAuditor.Links;
using Dalrotix.Core.WebsiteAuditor.Resources;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Urls.Commands
{
    internal class InsertUrlResourceCommand : DatabaseCommandBase
    {
        /// <summary>
        /// The runtime calls a static constructor once, before the type is first used, so the SQL
        /// text exists before any command executes.
        /// </summary>
        static InsertUrlResourceCommand()
        {
            _urlResourceInsertSql = SqlBuilder.Insert<UrlResource>();
            _resourceInsertSql = SqlBuilder.Insert<Resource>();
            _cookiesInsertSql = SqlBuilder.Insert<UrlCookieInfo>();
            _linksInsertSql = SqlBuilder.Insert<Link>();
            _hreflangsAnnotationsInsertSql = SqlBuilder.Insert<HreflangAnnotation>();
            _alternativeAnnotationInsertSql = SqlBuilder.Insert<AlternativeAnnotation>();
            _canonicalUrlInsertSql = SqlBuilder.Insert<CanonicalUrl>();

            _urlWappalyzerApplicationInsertSql = SqlBuilder.Insert<UrlWappalyzerApplication>();

            _chromeScreenCapturesInsertSql = SqlBuilder.Insert<ChromeScreenCaptures>();

            _htmlInsertSql = SqlBuilder.Insert<Html.Html>();
        }

        private const string DeleteQueuedPageToCrawl = "DELETE FROM QueuedPageToCrawl WHERE UriHash = @UrlHash";
        private readonly UrlResource _urlResource;

        private static string _urlResourceInsertSql;
        private static string _cookiesInsertSql;
        private static string _resourceInsertSql;
        private static string _linksInsertSql;
        private static string _hreflangsAnnotationsInsertSql;
        private static string _alternativeAnnotationInsertSql;
        private static string _canonicalUrlInsertSql;

        private static string _urlWappalyzerApplicationInsertSql;

        private static string _chromeScreenCapturesInsertSql;

        private static string _htmlInsertSql;

        public InsertUrlResourceCommand(UrlResource urlResource)
        {
            _urlResource = urlResource;
        }

        public override void Execute(IDbConnection connection)
        {
            // A command built with a null resource does nothing and opens no transaction.
            if (_urlResource == null)
            {
                //-------------------------------------------------------------------------
                //  !! DO NOT GET RID OF THIS !! 
                //-------------------------------------------------------------------------
                return;
            }

            ExecuteQueryWithTransaction(connection, transaction =>
            {
                // The delete runs inside the same transaction as the UrlResource insert, so
                // removing the page from the queue and inserting its row form one unit of work.
                connection.Execute(DeleteQueuedPageToCrawl, _urlResource, transaction);
                var result = connection.Execute(_urlResourceInsertSql, _urlResource, transaction);

                // Errors from any child insert are caught and discarded; inserts after the failing
                // one in this block are skipped, and the delegate still returns result.
                try
                {
                    if (_urlResource.Resources.HasItems())
                    {
                        // Passing a collection as the parameter makes Dapper run the statement
                        // once per element, so each resource becomes one row.
                        connection.Execute(_resourceInsertSql, _urlResource.Resources, transaction);
                    }

                    if (_urlResource.Cookies.HasItems())
                    {
                        connection.Execute(_cookiesInsertSql, _urlResource.Cookies, transaction);
                    }

                    if (_urlResource.Links.HasItems())
                    {
                        connection.Execute(_linksInsertSql, _urlResource.Links, transaction);
                    }

                    if (_urlResource.HreflangsAnnotations.HasItems())
                    {
                        connection.Execute(_hreflangsAnnotationsInsertSql, _urlResource.HreflangsAnnotations, transaction);
                    }

                    if (_urlResource.Technologies.HasItems())
                    {
                        // These three calls run synchronously on the shared connection, so they
                        // finish before the transaction closes.
                        connection.Execute(_urlWappalyzerApplicationInsertSql, _urlResource.Technologies, transaction);
                    }

                    // ScreenCaptures and Html are single objects, so only a null check guards them
                    // and each one writes a single row.
                    if (_urlResource.ScreenCaptures != null)
                    {
                        connection.Execute(_chromeScreenCapturesInsertSql, _urlResource.ScreenCaptures, transaction);
                    }

                    if (_urlResource.Html != null)
                    {
                        connection.Execute(_htmlInsertSql, _urlResource.Html, transaction);
                    }
                }
                catch
                {
                }

                // result counts only the rows from the UrlResource insert, not the delete or any
                // child rows.
                return result;
            });
        }

        public override void Validate()
        {
        }
    }
}
