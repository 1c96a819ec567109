/*
 * Builds a spreadsheet export of insecure-content findings for one website audit crawl, with one
 * worksheet per kind of finding. Generate reuses a file already generated at the crawl's
 * insecure-content path; otherwise Export fills the sheets and saves them. The sheets are filled
 * in a fixed order: mixed content, then HTTP links and tabnapping links (only when link analysis
 * was enabled), then protocol-relative URIs and HTTP form actions. Each Add method probes its
 * query with a one-row page and skips its sheet when nothing comes back. It then pages through
 * URLs 5000 at a time, writing rows until the worksheet row limit is reached, and writes the
 * headers last.
 */
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Resources.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using System;
using static Dalrotix.Core.WebsiteAuditor.Resources.Queries.FetchInsecureResourcesByUrlIdQuery;
using static Dalrotix.Core.WebsiteAuditor.Resources.Queries.FetchProtocolRelativeUrisByUrlHashQuery;
using static Dalrotix.Core.WebsiteAuditor.Resources.Queries.FetchUrlsWithInsecureContentQuery;
using static Dalrotix.Core.WebsiteAuditor.Urls.Queries.FetchUrlsWithHttpFormsQuery;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    /// <summary>
    /// AddCellValue and AddColumnHeader take no sheet argument, so each Add method writes into the
    /// sheet it just opened with AddNewWorkSheet, and the Add methods must run one after another.
    /// </summary>
    public class InsecureContentExport : HintsExporter
    {
        public InsecureContentExport(Serilog.ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
        }

        /// <summary>
        /// Runs the whole build inside the base Export overload that takes a delegate. Any
        /// exception is logged and not rethrown, and the path is returned whether or not the file
        /// was saved.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                // The total stays 8 even when link analysis is off. With it on, the messages run 1
                // through 7 and then 8. With it off, they run 1, 2, 3, 4, 5 and then jump to 8 at
                // completion.
                int step = 1;

                SendMessage("Building Insecure Content Export", step++, 8);

                try
                {
                    SendMessage("Adding Mixed Content", step++, 8);
                    AddMixedContent();

                    // The HTTP-link and tabnapping sheets are only built when the crawl setting
                    // for link analysis is on.
                    if (WebsiteAuditCrawl.Settings.DoLinkAnalysis)
                    {
                        SendMessage("Adding Links to HTTP URLs", step++, 8);
                        AddHttpLinks();

                        SendMessage("Adding Links exposed to Tabnapping", step++, 8);
                        AddTabnapping();
                    }

                    SendMessage("Adding Protocol relative resource URIs", step++, 8);
                    AddProtocolRelativeUris();

                    SendMessage("Adding Forms HTTP URLs", step++, 8);
                    AddHttpForms();

                    SendMessage("Saving Insecure Content Export", step++, 8);
                    // Save runs only after every sheet is added, so an exception in any Add method
                    // skips saving and goes straight to the catch.
                    Save(fileSavePath);

                    SendMessage("Completed Insecure Content Export", 8, 8);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate Insecure Content export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
                }
            });

            return fileSavePath;
        }

        /// <summary>
        /// Lists each insecure resource of each page with mixed content, one row per resource, with
        /// its source, protocol-relative flag, in-head flag and alt text.
        /// </summary>
        private void AddMixedContent()
        {
            // A one-row probe decides whether the sheet is created at all, so no empty Mixed
            // Content sheet is added.
            var count = ProcessDatabaseSession
               .Query(new FetchUrlsWithInsecureContentQuery(pageNumber: 1, pageSize: 1));

            if (!count.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Mixed Content");

            // Row 1 is kept free for the headers written after the loop, so data starts at row 2.
            int rowNum = 2;
            int pageNum = 1;

            // Ends when a page comes back empty or the worksheet row limit is hit.
            while (true)
            {
                var query = new FetchUrlsWithInsecureContentQuery(pageNumber: pageNum, pageSize: 5000);

                var result = ProcessDatabaseSession.Query(query);
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var url in result)
                {
                    // One extra query runs per URL, and the crawl's resource-analysis setting is
                    // passed through to it.
                    var insecureResources = ProcessDatabaseSession.Query(new FetchInsecureResourcesByUrlIdQuery(url.UrlHash, WebsiteAuditCrawl.Settings.DoResourceAnalysis));

                    foreach (var res in insecureResources)
                    {
                        AddCellValue(rowNum, 1, url.Url);
                        AddCellValue(rowNum, 2, res.Url);
                        AddCellValue(rowNum, 3, res.Source);
                        AddCellValue(rowNum, 4, res.IsProtocolRelative);
                        AddCellValue(rowNum, 5, res.InHead);
                        AddCellValue(rowNum, 6, res.AltText);

                        rowNum++;

                        // rowNum always points at the next free row, so stopping when it equals
                        // MaximumRowCount leaves the last data in row MaximumRowCount - 1. For
                        // example, with a limit of 10, rows 2 to 9 hold data.
                        if (rowNum == MaximumRowCount)
                        {
                            // reached max rows of workbook, so break out
                            break;
                        }
                    }

                    // The same check is repeated in each enclosing loop because break only leaves
                    // the innermost one.
                    if (rowNum == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (rowNum == MaximumRowCount)
                {
                    break;
                }

                // Pages are 1-based, so page 2 covers URLs 5001 to 10000.
                pageNum++;
            }

            // Headers go into the reserved row 1 after all data is written.
            AddColumnHeader("URL", 1);
            AddColumnHeader("Insecure URL", 2);
            AddColumnHeader("Source", 3);
            AddColumnHeader("Protocol Relative", 4);
            AddColumnHeader("In Head", 5);
            AddColumnHeader("Alt Text", 6);
        }

        /// <summary>
        /// Uses the same probe-and-page pattern as AddMixedContent, writing each link returned by
        /// FetchNonHttpLinksByUrlHashQuery with its anchor text.
        /// </summary>
        private void AddHttpLinks()
        {
            var count = ProcessDatabaseSession
               .Query(new FetchUrlsWithInsecureLinksQuery(pageNumber: 1, pageSize: 1));

            if (!count.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Links to HTTP URLs");

            int rowNum = 2;
            int pageNum = 1;

            while (true)
            {
                var query = new FetchUrlsWithInsecureLinksQuery(pageNumber: pageNum, pageSize: 5000);

                var result = ProcessDatabaseSession.Query(query);
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var url in result)
                {
                    // Only the first page of 10 links is fetched per URL, so a page with more
                    // links adds at most 10 rows. The crawl's major version is passed to the
                    // query.
                    var insecureLinks = ProcessDatabaseSession
                       .Query(new FetchNonHttpLinksByUrlHashQuery(
                            auditBuildVersion: WebsiteAuditCrawl.VersionMajor,
                            urlHash: url.UrlHash,
                            pageNumber: 1,
                            pageSize: 10));

                    // A null result skips this URL instead of reaching the foreach.
                    if (insecureLinks == null)
                    {
                        continue;
                    }

                    foreach (var urlLink in insecureLinks)
                    {
                        AddCellValue(rowNum, 1, url.Url);
                        AddCellValue(rowNum, 2, urlLink.Url);
                        AddCellValue(rowNum, 3, urlLink.Text);

                        rowNum++;

                        if (rowNum == MaximumRowCount)
                        {
                            // reached max rows of workbook, so break out
                            break;
                        }
                    }

                    if (rowNum == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (rowNum == MaximumRowCount)
                {
                    break;
                }

                pageNum++;
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Insecure URL", 2);
            AddColumnHeader("Text", 3);
        }

        /// <summary>
        /// Lists pages flagged by FetchUrlsWithHttpFormsQuery, one URL per row in a single column,
        /// with no per-URL detail query.
        /// </summary>
        private void AddHttpForms()
        {
            var count = ProcessDatabaseSession
               .Query(new FetchUrlsWithHttpFormsQuery(pageNumber: 1, pageSize: 1));

            if (!count.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Contains HTTP Form Action");

            int rowNum = 2;
            int pageNum = 1;

            while (true)
            {
                var query = new FetchUrlsWithHttpFormsQuery(pageNumber: pageNum, pageSize: 5000);

                var result = ProcessDatabaseSession.Query(query);
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var url in result)
                {
                    AddCellValue(rowNum, 1, url.Url);

                    rowNum++;

                    // Each URL takes exactly one row, so the limit is checked right after every
                    // write.
                    if (rowNum == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (rowNum == MaximumRowCount)
                {
                    break;
                }

                pageNum++;
            }

            AddColumnHeader("URL", 1);
        }

        /// <summary>
        /// Uses the same probe-and-page pattern, writing up to 10 tabnapping links per page, each
        /// with its text.
        /// </summary>
        private void AddTabnapping()
        {
            var count = ProcessDatabaseSession
               .Query(new FetchUrlsWithTabnappingLinksQuery(pageNumber: 1, pageSize: 1));

            if (!count.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Tabnapping Links");

            int rowNum = 2;
            int pageNum = 1;

            while (true)
            {
                var query = new FetchUrlsWithTabnappingLinksQuery(pageNumber: pageNum, pageSize: 5000);

                var result = ProcessDatabaseSession.Query(query);
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var url in result)
                {
                    // This query receives the whole crawl rather than its version number. As in
                    // AddHttpLinks, only the first 10 links per URL are read.
                    var insecureLinks = ProcessDatabaseSession.Query(
                        new FetchTabnappingLinksByUrlHashQuery(WebsiteAuditCrawl, url.UrlHash, 1, 10));

                    // An empty result writes nothing for this URL and moves on to the next one.
                    if (insecureLinks.HasItems())
                    {
                        foreach (var urlLink in insecureLinks)
                        {
                            AddCellValue(rowNum, 1, url.Url);
                            AddCellValue(rowNum, 2, urlLink.Url);
                            AddCellValue(rowNum, 3, urlLink.Text);

                            rowNum++;

                            if (rowNum == MaximumRowCount)
                            {
                                break;
                            }
                        }

                        if (rowNum == MaximumRowCount)
                        {
                            break;
                        }
                    }
                }

                if (rowNum == MaximumRowCount)
                {
                    break;
                }

                pageNum++;
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Insecure URL", 2);
            AddColumnHeader("Text", 3);
        }

        /// <summary>
        /// Mirrors AddMixedContent column for column, but over pages that have protocol-relative
        /// resource URIs.
        /// </summary>
        private void AddProtocolRelativeUris()
        {
            var count = ProcessDatabaseSession
               .Query(new FetchUrlsWithProtocolRelativeUrisQuery(pageNumber: 1, pageSize: 1));

            if (!count.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Protocol Relative URIs");

            int rowNum = 2;
            int pageNum = 1;

            while (true)
            {
                var query = new FetchUrlsWithProtocolRelativeUrisQuery(pageNumber: pageNum, pageSize: 5000);

                var result = ProcessDatabaseSession.Query(query);
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var url in result)
                {
                    // Unlike the link queries, this call carries no paging, so every returned
                    // resource is written until the row limit.
                    var insecureResources = ProcessDatabaseSession
                       .Query(new FetchProtocolRelativeUrisByUrlHashQuery(url.UrlHash, WebsiteAuditCrawl.Settings.DoResourceAnalysis));

                    foreach (var res in insecureResources)
                    {
                        AddCellValue(rowNum, 1, url.Url);
                        AddCellValue(rowNum, 2, res.Url);
                        AddCellValue(rowNum, 3, res.Source);
                        AddCellValue(rowNum, 4, res.IsProtocolRelative);
                        AddCellValue(rowNum, 5, res.InHead);
                        AddCellValue(rowNum, 6, res.AltText);

                        rowNum++;

                        if (rowNum == MaximumRowCount)
                        {
                            break;
                        }
                    }

                    if (rowNum == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (rowNum == MaximumRowCount)
                {
                    break;
                }

                pageNum++;
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Insecure URL", 2);
            AddColumnHeader("Source", 3);
            AddColumnHeader("Protocol Relative", 4);
            AddColumnHeader("In Head", 5);
            AddColumnHeader("Alt Text", 6);
        }

        /// <summary>
        /// Reuses an export already generated at the crawl's path when there is one, and otherwise
        /// builds it.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "insecure-content");

            try
            {
                // If the existence check throws, the error is logged and control falls through to
                // regenerate the export.
                if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
                {
                    // Whatever SendFile returns is passed back in place of the path.
                    return SendFile(fileSavePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to check for an existing Insecure Content export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }

            return Export(fileSavePath);
        }
    }
}
