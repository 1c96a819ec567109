/*
 * Serves the website auditor's read endpoints: each handler reads ids or paging values from the
 * query string, loads audits or crawls through MainDatabaseSession or the audit manager, and
 * returns them as JSON. A missing query parameter becomes 0 before the cast. The four single-item
 * handlers set or correct some fields on the loaded object just before serializing it, and turn
 * any exception into a null response. The list and count handlers have no try block.
 */
using Nancy;
using Nancy.ModelBinding;
using Dalrotix.Core.Data;
using Dalrotix.Core.Http;
using Dalrotix.Core.Licensing;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.WebsiteAuditor;
using Dalrotix.Core.WebsiteAuditor.Queries;
using Dalrotix.Core.Utilities;
using Dalrotix.License.Abstractions;
using System;
using System.IO;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    internal partial class WebsiteAuditorModule : BaseModule
    {
        private Response GetWebsiteAuditCrawl(dynamic o)
        {
            try
            {
                // If the conversion to long throws, the catch below returns null instead of a JSON
                // body.
                var websiteAuditCrawlId = (long)(Request.Query["websiteAuditCrawlId"] ?? 0);

                var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

                //check directory
                websiteAuditCrawl.DataDirectoryExists = Directory.Exists(websiteAuditCrawl.DataDirectoryPath);

                // DataDirectoryExists is set on the loaded object just before serialization, so
                // the JSON carries the directory state at request time.
                return Response.AsJson(websiteAuditCrawl);
            }
            catch
            {
                return null;
            }
        }

        private Response GetWebsiteAuditCrawlAndSyncState(dynamic o)
        {
            try
            {
                var websiteAuditCrawlId = (long)(Request.Query["websiteAuditCrawlId"] ?? 0);

                var websiteAuditCrawl = MainDatabaseSession.Query(new GetWebsiteAuditCrawlByIdQuery(websiteAuditCrawlId));

                // Unlike GetWebsiteAuditCrawl, this handler does not set DataDirectoryExists; it
                // passes the crawl to the resync helper and serializes whatever state that leaves
                // on the object.
                ResyncBrokenWebsiteAuditCrawlStatus(websiteAuditCrawl);

                return Response.AsJson(websiteAuditCrawl);
            }
            catch
            {
                return null;
            }
        }

        private Response GetWebsiteAudit(dynamic o)
        {
            try
            {
                var websiteAuditId = (long)(Request.Query["websiteAuditId"] ?? 0);

                // The location sync must run after this load and before the Directory.Exists
                // check, because the check tests whichever DataDirectoryPath the sync leaves in
                // place.
                var websiteAudit = MainDatabaseSession.Query(new GetWebsiteAuditQuery(websiteAuditId));

                // ensure correct project archive for this audit (which sets DataDirectoryPath fixed)
                ProjectArchive.SyncWebsiteAuditLocation(_application, MainDatabaseSession, websiteAudit);

                // Check for existence of data directory
                websiteAudit.DataDirectoryPathExists = Directory.Exists(websiteAudit.DataDirectoryPath);

                return Response.AsJson(websiteAudit);
            }
            catch
            {
                return null;
            }
        }

        private Response GetSyncedWebsiteAudit(dynamic o)
        {
            try
            {
                var websiteAuditId = (long)(Request.Query["websiteAuditId"] ?? 0);

                // The sync below uses only websiteAuditId.
                var websiteAuditCrawlId = (long)(Request.Query["websiteAuditCrawlId"] ?? 0);

                var websiteAuditSyncResult = _websiteAuditManager.GetSyncedWebsiteAudit(websiteAuditId);

                // Lite licenses get SetLiteDefaults and skip the thread check. Otherwise a thread
                // count of 0, or one above the processor count, resets both limits to 5; for
                // example, 8 threads on a 4-core machine becomes 5 threads and 5 URLs per second.
                if (_licenseClient.GetSubscriptionLicense().Type == LicenseType.Lite)
                {
                    // overrides select settings for Lite
                    websiteAuditSyncResult.WebsiteAudit.Settings.SetLiteDefaults();
                }
                else if ( 
                    websiteAuditSyncResult.WebsiteAudit.Settings.MaximumNumberThreads > Environment.ProcessorCount || 
                    websiteAuditSyncResult.WebsiteAudit.Settings.MaximumNumberThreads == 0)
                {
                    // 5 seems a sensible default
                    websiteAuditSyncResult.WebsiteAudit.Settings.MaximumNumberThreads = 5;
                    websiteAuditSyncResult.WebsiteAudit.Settings.MaximumNumberUrlsPerSecond = 5;
                }

                // sync ignored hints
                WebsiteAuditManager.SyncIgnoredHints(_application, websiteAuditSyncResult.WebsiteAudit.Settings);

                // Sync whether cookies have been saved
                var cookies = Dalrotix.Core.Http.CookieJar.GetCookies(UriUtilities.Create(websiteAuditSyncResult.WebsiteAudit.Url));
                // The flag is true only when the jar returns a non-null collection with at least
                // one cookie for the audit's URL.
                websiteAuditSyncResult.WebsiteAudit.Settings.HasFormsAuthenticationCookies = cookies != null && cookies.Count > 0;

                // The whole sync result is serialized, not only the audit it wraps.
                return Response.AsJson(websiteAuditSyncResult);
            }
            catch
            {
                return null;
            }
        }

        private Response GetWebsiteAuditsForCompare(dynamic o)
        {
            var page = (int)(Request.Query["page"] ?? 0);

            var pageSize = (int)(Request.Query["pageSize"] ?? 0);

            // The query constructor takes pageSize first and page second, the reverse of the order
            // they are read in.
            var websiteAudit = MainDatabaseSession.Query(new FetchWebsiteAuditsForCompareQuery(pageSize, page));

            return Response.AsJson(websiteAudit);
        }

        private Response GetWebsiteAuditCrawlsForCompare(dynamic o)
        {
            var websiteAuditId = (long)(Request.Query["websiteAuditId"] ?? 0);

            // Only completed crawls of the given audit are returned; a missing id queries audit 0.
            var websiteAuditCrawls = MainDatabaseSession.Query(new FetchCompletedWebsiteAuditCrawlsQuery(websiteAuditId));

            return Response.AsJson(websiteAuditCrawls);
        }

        private Response GetWebsiteAudits(dynamic o)
        {
            var page = (int)(Request.Query["page"] ?? 0);

            var pageSize = (int)(Request.Query["pageSize"] ?? 0);

            var websiteAudit = MainDatabaseSession.Query(new FetchWebsiteAuditsQuery(pageSize, page));

            return Response.AsJson(websiteAudit);
        }

        private Response GetWebsiteAuditCount(dynamic o)
        {
            // The count includes only audits that the query treats as not running.
            var auditCount = MainDatabaseSession.Query(new GetWebsiteAuditNotRunningCountQuery());

            return Response.AsJson(auditCount);
        }
    }
}
