/*
 * Nancy route handlers that read paging and filter values from the request query string, wrap them
 * in query objects, run them through MainDatabaseSession and return the results as JSON. Most
 * handlers do only that, for imported audits, crawls, scheduled audits and counts. The crawl list
 * also measures any missing data size on disk and writes the sizes back in one transaction before
 * responding. ResyncBrokenWebsiteAuditCrawlStatus copies a crawl's Status into the JobStatus field
 * of its serialized statistics JSON and saves that column.
 */
using Dapper;
using Nancy;
using Newtonsoft.Json;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Data;
using Dalrotix.Core.JobProcess.Interfaces;
using Dalrotix.Core.Nancy;
using Dalrotix.Core.Scheduling.Queries;
using Dalrotix.Core.WebsiteAuditor.Dto;
using Dalrotix.Core.WebsiteAuditor.Events;
using Dalrotix.Core.WebsiteAuditor.Models;
using Dalrotix.Core.WebsiteAuditor.Models.AuditJobProcess;
using Dalrotix.Core.WebsiteAuditor.Queries;
using System;

namespace Dalrotix.Core.WebsiteAuditor.Modules
{
    partial class WebsiteAuditorModule : BaseModule
    {

        #region Imported

        private Response GetImportedWebsiteAudits(dynamic o)
        {
            // A missing 'page' or 'pageSize' parameter becomes 0 before being handed to the query;
            // the dynamic value is converted to int on assignment.
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            // The query takes pageSize first and page second, the reverse of the order they are
            // read in.
            var q = new FetchImportedWebsiteAuditsQuery(pageSize, page);
            var websiteAudits = MainDatabaseSession.Query(q);

            return Response.AsJson(websiteAudits);
        }

        private Response GetImportedWebsiteAuditCount(dynamic o)
        {
            var q = new GetImportedWebsiteAuditCountQuery();
            var count = MainDatabaseSession.Query(q);

            return Response.AsJson(count);
        }
        #endregion Imported

        /// <summary>
        /// Returns one page of active crawls for an audit, filling in data sizes that the database
        /// does not yet hold.
        /// </summary>
        private Response GetWebsiteAuditCrawls(dynamic o)
        {
            long websiteAuditId = Request.Query["websiteAuditId"] ?? 0;
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            var q = new FetchAllActiveWebsiteAuditCrawlsQuery(websiteAuditId, pageSize, page);
            var websiteAuditCrawls = MainDatabaseSession.Query(q);

            // Fetch data size via disk read in case not loaded
            var dataSizeUpdated = false;
            // A null or zero DataSize is replaced by the size of the crawl's DataDirectoryPath on
            // disk; the flag makes sure the database is written only when at least one size was
            // filled in.
            foreach (var websiteAuditCrawl in websiteAuditCrawls)
            {
                if (websiteAuditCrawl.DataSize == null || websiteAuditCrawl.DataSize == 0)
                {
                    websiteAuditCrawl.DataSize = ProjectArchive.DirectorySize(websiteAuditCrawl.DataDirectoryPath);
                    dataSizeUpdated = true;
                }
            }

            if (dataSizeUpdated)
            {
                // then update the database
                try
                {
                    // A failure to start the transaction is swallowed by the outer catch, so the
                    // request still succeeds and the sizes are computed again on a later call.
                    using (var transaction = MainDatabaseSession.Connection.BeginTransaction())
                    {
                        try
                        {
                            var sql = "UPDATE WebsiteAuditCrawl SET DataSize = @DataSize WHERE Id = @Id";
                            // Dapper runs the statement once for each crawl in the list, binding
                            // Id and DataSize from each one, so every row on the page is
                            // rewritten, not only those whose size changed.
                            MainDatabaseSession.Connection.Execute(sql, websiteAuditCrawls, transaction);
                            // Commit is reached only if every update succeeded; otherwise the
                            // error is logged and the transaction is disposed uncommitted, which
                            // rolls it back.
                            transaction.Commit();
                        }
                        catch (Exception e)
                        {
                            Logger.Fatal(e, "An error occurred whilst ExecuteWithTransaction");
                        }
                    }
                }
                catch (Exception e)
                {
                    // silently fail-retry next time
                }
            }

            // The response carries the disk-measured sizes even when saving them failed.
            return Response.AsJson(websiteAuditCrawls);
        }

        /// <summary>
        /// Running crawls are left untouched, and a crawl with no stored statistics is never
        /// changed.
        /// </summary>
        private void ResyncBrokenWebsiteAuditCrawlStatus(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // shouldn't be anything running
            if (websiteAuditCrawl.Status == WebsiteAuditorStatus.Running)
            {
                return;
            }

            // if it never started or no audited urls or came to a completion, means it's broken

            if (websiteAuditCrawl.NumberOfAuditedUrls == 0
                || websiteAuditCrawl.CompletionPercentage < 100
                || websiteAuditCrawl.HintStatistics.CrawledUrls == 0
                || websiteAuditCrawl.Status != WebsiteAuditorStatus.Finished //sometime it didnt respect ui status!!
                )
            {
                // Because of the last clause, any status other than Finished reaches this point.
                // For example, a Finished crawl with NumberOfAuditedUrls of 0 whose statistics say
                // "Running" has JobStatus rewritten to "Finished".
                if (websiteAuditCrawl.SerializedJobProcessStatistics.IsNotNullOrEmpty())
                {
                    var statistics = JsonConvert.DeserializeObject<WebsiteAuditorProcessStatistics>(websiteAuditCrawl.SerializedJobProcessStatistics);

                    // quit if it's already correct
                    if (websiteAuditCrawl.Status.ToString() == statistics.JobStatus)
                    {
                        return;
                    }

                    statistics.JobStatus = websiteAuditCrawl.Status.ToString();
                    websiteAuditCrawl.SerializedJobProcessStatistics = JsonConvert.SerializeObject(statistics);

                    // Only the serialized statistics column is saved; the lambda's return value of
                    // 0 is discarded.
                    MainDatabaseSession.WithConnection((connection, trans) =>
                    {
                        connection.Execute("UPDATE WebsiteAuditCrawl SET SerializedJobProcessStatistics = @SerializedJobProcessStatistics WHERE Id = @Id", new { websiteAuditCrawl.Id, websiteAuditCrawl.SerializedJobProcessStatistics }, trans);
                        return 0;
                    });
                }
            }
        }

        private Response GetWebsiteAuditCrawlsCount(dynamic o)
        {
            // A missing websiteAuditId becomes 0 and is passed on unchanged.
            long websiteAuditId = Request.Query["websiteAuditId"] ?? 0;

            var q = new GetWebsiteAuditCrawlsCountQuery(websiteAuditId);
            var websiteAuditCrawlsCount = MainDatabaseSession.Query(q);

            return Response.AsJson(websiteAuditCrawlsCount);
        }

        private Response GetAllWebsiteAuditCrawls(dynamic o)
        {
            int page = Request.Query["page"] ?? 0;
            int pageSize = Request.Query["pageSize"] ?? 0;

            // Pages over crawls the query treats as not running, with pageSize before page as in
            // the other list handlers.
            var q = new FetchWebsiteAuditCrawlsNotRunningQuery(pageSize, page);
            var running = MainDatabaseSession.Query(q);

            return Response.AsJson(running);
        }

        private Response GetAllWebsiteAuditCrawlsCount(dynamic o)
        {
            var q = new GetWebsiteAuditCrawlsNotRunningCountQuery();
            var count = MainDatabaseSession.Query(q);

            return Response.AsJson(count);
        }

        private Response GetScheduledAudits(dynamic o)
        {
            var q = new FetchScheduledAuditsQuery();
            var scheduled = MainDatabaseSession.Query(q);

            return Response.AsJson(scheduled);
        }

        private Response GetScheduledAuditsCount(dynamic o)
        {
            var q = new FetchScheduledAuditsCountQuery();
            var count = MainDatabaseSession.Query(q);

            return Response.AsJson(count);
        }

        private Response GetPausedWebsiteAuditCrawlsCount(dynamic o)
        {
            var pausedAuditCrawlsCountQuery = new GetPausedWebsiteAuditCrawlsCountQuery();
            var pausedAuditCrawlsCount = MainDatabaseSession.Query(pausedAuditCrawlsCountQuery);
            return Response.AsJson(pausedAuditCrawlsCount);
        }

        private Response GetQueuedWebsiteAuditCrawlCount(dynamic o)
        {
            var queuedWebsiteAuditCrawlsQuery = new GetQueuedWebsiteAuditCrawlsCountQuery();
            var queuedAuditCrawlsCount = MainDatabaseSession.Query(queuedWebsiteAuditCrawlsQuery);
            return Response.AsJson(queuedAuditCrawlsCount);
        }

        private Response GetWebsiteAuditByUrl(dynamic p)
        {
            // A missing or empty url gets a 400 response with no body, and the database is not
            // queried.
            string url = Request.Query["url"] ?? string.Empty;
            if (string.IsNullOrEmpty(url))
            {
                return new Response() { StatusCode = HttpStatusCode.BadRequest };
            }

            var q = new GetWebsiteAuditByUrlQuery(url);

            // Whatever the query returns, including null, is serialized as the response body.
            return Response.AsJson(MainDatabaseSession.Query(q));
        }

        private Response GetRecentWebsiteAuditCrawl(dynamic p)
        {
            // Returns the query's single most recent crawl; the running handler below uses the
            // same pattern with a different query.
            var q = new GetRecentWebsiteAuditCrawlQuery();
            var recentCrawl = MainDatabaseSession.Query(q);

            return Response.AsJson(recentCrawl);
        }

        private Response GetRunningWebsiteAuditCrawl(dynamic p)
        {
            var q = new GetRunningWebsiteAuditCrawlQuery();
            var recentCrawl = MainDatabaseSession.Query(q);

            return Response.AsJson(recentCrawl);
        }
    }
}
