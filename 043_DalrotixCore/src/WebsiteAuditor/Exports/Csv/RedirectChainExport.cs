/*
 * Writes the redirect chains CSV report for a crawl. Each redirecting URL whose chain has at least
 * two entries gets one row: the URL, its type, status and first source URL, then each hop's
 * location and status. Export writes the file only when none exists at the generated path, and
 * deletes it if writing fails. ExportToString and ExportToStream run the same WriteData callback
 * through base class helpers. WriteData pages through FetchRedirectsQuery, runs
 * FetchUrlRedirectChainQuery for each item, and reports progress through Update.
 */
using System;
using System.IO;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.WebsiteAuditor.Internal;
using Dalrotix.Core.WebsiteAuditor.Internal.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports.Csv
{
    public class RedirectChainExport : CsvExportBase
    {
        /// <summary>
        /// Rows per redirect page; with at most 20 pages read, at most 1,000,000 redirect items are
        /// examined.
        /// </summary>
        private const int PageSize = 50000;

        public static string ReportName = "redirect_chains";

        public RedirectChainExport(WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(websiteAuditCrawl, databaseSession)
        {
        }

        public override string Export()
        {
            var path = GenerateReportExportFilePath(this.WebsiteAuditCrawl, ReportName);

            if (!File.Exists(path))
            {
                try
                {
                    // WriteFile gets the same WriteData callback as the string and stream forms,
                    // so all three outputs share one layout.
                    WriteFile(path, WriteData);
                }
                catch
                {
                    // Removing the partial file keeps the File.Exists check above from returning
                    // an incomplete report on the next call.
                    File.Delete(path);
                    throw;
                }
            }

            return path;
        }

        public override string ExportToString()
        {
            return WriteToString(WriteData);
        }

        public override StreamReader ExportToStream()
        {
            return WriteToStream(WriteData);
        }

        private void WriteData(TextWriter writer)
        {
            try
            {
                SendMessage("Building Redirect Chain Export");

                // A one-row page is fetched only to learn whether any redirects exist; only
                // whether the count is above zero matters here.
                var totalRedirectPages = this.DatabaseSession.Query(new FetchRedirectsQuery(1, 1)).Count;

                if (totalRedirectPages > 0)
                {
                    // totalCount is the progress denominator: crawled URLs (CrawlStatus 2) with no
                    // RedirectFromUrlHash whose RedirectStatus is not RedirectLoop.
                    var totalCount = this.DatabaseSession.Query((connection, transaction) =>
                        connection.ExecuteScalar<int>(
                            "SELECT COUNT(0) FROM UrlResource WHERE CrawlStatus = 2 AND RedirectFromUrlHash IS NULL AND RedirectStatus <> @RedirectStatus",
                            new { RedirectStatus = RedirectStatus.RedirectLoop }));

                    WriteString(writer, "URL", true);
                    WriteString(writer, "URL Type", true);
                    WriteString(writer, "HTTP Status Code", true);
                    WriteString(writer, "First Source URL", true);

                    // Twenty location and status column pairs are headed; each row writes as many
                    // pairs as its chain has entries, plus an optional limit note.
                    for (var i = 0; i < 20; i++)
                    {
                        WriteString(writer, "Redirect Location URL", true);
                        WriteString(writer, "Redirect HTTP Status Code", true);
                    }

                    StartNewRow(writer);

                    var count = 0;
                    var hasRedirectChains = false;

                    // At most 20 pages are read, and the loop stops early at the first empty page.
                    for (int p = 1; p <= 20; p++)
                    {
                        var data = this.DatabaseSession.Query(new FetchRedirectsQuery(p, PageSize));
                        if (!data.HasItems())
                        {
                            break;
                        }

                        foreach (var item in data)
                        {
                            // Get chain for each initial URL id
                            var chain = this.DatabaseSession.Query(new FetchUrlRedirectChainQuery(item.RedirectUrlHash));

                            // Chains with fewer than two entries are not written and do not count
                            // toward progress.
                            if (chain.Count < 2)
                            {
                                continue;
                            }

                            hasRedirectChains = true;

                            WriteString(writer, item.Url, false);
                            WriteString(writer, item.UrlType.ToString(), true);
                            WriteNumber(writer, item.HttpStatus);
                            WriteString(writer, item.ParentUrl, false);

                            var last = 0;

                            // last ends up holding the status of the chain's final entry.
                            foreach (var c in chain)
                            {
                                WriteString(writer, c.Url, false);
                                last = c.HttpStatus;

                                // Check for ping-pong
                                if (c.PingPong)
                                {
                                    // A ping-pong hop gets text such as "301 Redirect Ping-Pong"
                                    // in place of its bare number.
                                    WriteString(writer, $"{c.HttpStatus} Redirect Ping-Pong", true);
                                }
                                else
                                {
                                    WriteNumber(writer, c.HttpStatus);
                                }
                            }

                            // Check for max redirects
                            if (last > 299 && last < 400) // http_status represents the final destination
                            {
                                WriteString(writer, "Maximum Redirect Limit Reached", true);
                            }

                            StartNewRow(writer);

                            count += 1;

                            // Progress stays 0 for the first two rows, then is count over
                            // totalCount as a percentage; 50 of 200 gives 25. Values of 98 or more
                            // are not reported.
                            var progress = (decimal)0;
                            if (count > 2)
                            {
                                progress = (decimal)count / totalCount * 100;
                            }

                            if (progress < 98)
                            {
                                this.Update?.Invoke((int)Math.Round(progress));
                            }
                        }
                    }

                    // If every fetched chain had fewer than two entries, the header is followed by
                    // this single message row.
                    if (!hasRedirectChains)
                    {
                        WriteString(writer, "No there were no redirect chains found during this audit.", true);
                        StartNewRow(writer);
                    }
                }
                else
                {
                    // When no redirects exist at all, no header is written and this message is the
                    // only content, with no row end after it.
                    WriteString(writer, "No there were no redirect chains found during this audit.", true);
                }

                SendMessage("Finished Building Redirect Chain Export");
            }
            catch (Exception)
            {
                // Exceptions pass unchanged to the caller; from Export, that means the partial
                // file is deleted.
                throw;
            }
        }
    }
}
