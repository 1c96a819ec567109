/*
 * Builds the Links spreadsheet export for one website audit crawl, adding one worksheet per
 * finding through the cell and sheet helpers inherited from HintsExporter. Generate returns an
 * export already on disk if the check finds one, and otherwise calls Export, which runs the sheet
 * builders in a fixed order with progress messages and saves the workbook last. Most sheet
 * builders first run a one-row probe and add their worksheet only when it returns data, then page
 * through the full results. Each builder starts writing at row 2 under its header row and stops at
 * MaximumRowCount. AddNewWorkSheet must run before a sheet's headers and cells, since those calls
 * write to the sheet it creates.
 */
using Dapper;
using Serilog;
using Dalrotix.Common.Extensions;
using Dalrotix.Common.Uris;
using Dalrotix.Core.Crawler;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.Reports;
using Dalrotix.Core.WebsiteAuditor.Links.Query;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.WebsiteAuditor.Reporting;
using System;
using System.Collections.Generic;
using System.Linq;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    /// <summary>
    /// Fills a workbook with link data from the crawl database. Each worksheet is added by one
    /// private method and filled row by row, with a page-by-page fetch loop in every method except
    /// TopPages.
    /// </summary>
    public class LinkExport : HintsExporter
    {
        /// <summary>
        /// Page size for the outer URL queries in the broken, redirecting and single-link sheets,
        /// so each Fetch call returns at most 500 source pages.
        /// </summary>
        private const int DefaultPageSize = 500;

        /// <summary>
        /// Kept only to tag log messages with the crawl they belong to.
        /// </summary>
        private readonly long _websiteAuditCrawlId;
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        /// <summary>
        /// AddLinksByCrawlStatus queries through this field, while the other builders use the base
        /// class's ProcessDatabaseSession property.
        /// </summary>
        private readonly IProcessDatabaseSession _databaseSession;

        #region " Constructor "

        /// <summary>
        /// The crawl and session go to the base class as well as into the fields, so both the base
        /// helpers and this class's direct queries have them.
        /// </summary>
        public LinkExport(
            ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            _websiteAuditCrawlId = websiteAuditCrawl.Id;
            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;
        }

        #endregion

        #region " Generation "

        /// <summary>
        /// Builds the export path from the crawl and the "links" name. If that file already exists,
        /// it is returned through SendFile and not rebuilt. Otherwise the workbook is generated at
        /// that path.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            var exportFilePath = GenerateExportsRootFilePath(websiteAuditCrawl, "links");
            try
            {
                if (IsExportAlreadyGenerated(exportFilePath))
                {
                    return SendFile(exportFilePath);
                }
            }
            catch (Exception ex)
            {
                // A failed existence check is logged and not rethrown, so control falls through
                // and the export is regenerated.
                Logger.Error(ex, "Failed to check for an existing Links export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }

            return Export(exportFilePath);
        }

        /// <summary>
        /// Runs every sheet step inside the base Export action and returns fileSavePath whether or
        /// not the steps succeeded, because failures are caught and logged inside the lambda.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                try
                {
                    // Progress counter sent with each step, out of 10. The nine steps send 1
                    // through 9, and the final message is fixed at 10 of 10.
                    int i = 1;

                    SendMessage("Top Pages", i++, 10);
                    TopPages();

                    SendMessage("Adding Not Found (404) Links", i++, 10);
                    AddLinksByCrawlStatus("Not Found (404)", CrawlStatus.NotFound);

                    SendMessage("Adding Error (5xx) Links By Crawl Status", i++, 10);
                    AddLinksByCrawlStatus("Error (5xx)", CrawlStatus.Error);

                    SendMessage("Adding Redirect Links", i++, 10);
                    AddLinksByCrawlStatus("Redirect", CrawlStatus.Redirect);

                    SendMessage("Adding Disallowed Links", i++, 10);
                    AddLinksByCrawlStatus("Disallowed", CrawlStatus.Disallowed);

                    SendMessage("Adding Timeout Links", i++, 10);
                    AddLinksByCrawlStatus("Timeout", CrawlStatus.Timeout);

                    SendMessage("Adding Forbidden Links", i++, 10);
                    AddLinksByCrawlStatus("Forbidden", CrawlStatus.Forbidden);

                    SendMessage("Adding Internal Link Hints", i++, 10);
                    AddLinkHintUrlsSheets("Internal Links");

                    SendMessage("Saving Internal Links Export", i++, 10);
                    // Saving must come after every sheet step so the file holds all the worksheets
                    // added above.
                    Save(fileSavePath);

                    SendMessage("Completed Links Export", 10, 10);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate Links export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
                }
            });

            return fileSavePath;
        }

        /// <summary>
        /// Writes up to 25,000 top internally linked pages, one row each, with their followed
        /// inlink counts and depth. No sheet is added when the query returns nothing.
        /// </summary>
        private void TopPages()
        {
            var pages = ProcessDatabaseSession.Query(new TopInternalLinkedPagesQuery(25_000));
            if (!pages.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Top Pages");
            AddColumnHeader("URL", 1);
            AddColumnHeader("Unique Followed Links", 2);
            AddColumnHeader("All Followed Links", 3);
            AddColumnHeader("Depth", 4);

            // Row 1 holds the headers, so data starts at row 2.
            int row = 2;

            foreach (var item in pages)
            {
                AddCellValue(row, 1, item.Url);
                AddCellValue(row, 2, item.InternalFollowedInlinkUrlCount);
                AddCellValue(row, 3, item.InternalFollowInlinkCount);
                AddCellValue(row, 4, item.Depth);
                row++;

                // The check runs after the increment, so the last row written is MaximumRowCount
                // minus 1. For example, with a cap of 100 the loop writes rows 2 to 99.
                if (row == MaximumRowCount)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Hints that have no sheet name are skipped. Back-link hints and hints that show example
        /// links get a custom sheet with linking-page examples, and every other hint goes to the
        /// base AddHintUrlsSheet.
        /// </summary>
        private void AddLinkHintUrlsSheets(string sectionName)
        {
            var sectionHints = HintsClient.FetchSectionHints(sectionName);
            foreach (var hint in sectionHints)
            {
                if (string.IsNullOrEmpty(hint.SheetName))
                {
                    continue;
                }

                if (hint.Join == TableJoin.BackLink || hint.ShowExampleLinks)
                {
                    AddLinkHintData(hint);
                    continue;
                }

                AddHintUrlsSheet(hint);
            }
        }

        /// <summary>
        /// Writes a hint's URL rows using the hint's own predicates, sorts and columns. Under each
        /// URL it lists up to 25 pages that link to it, with their link text. A separate query is
        /// run per URL row to find those linking pages.
        /// </summary>
        private void AddLinkHintData(Core.Hints.Hint hint)
        {
            if (hint == null)
            {
                return;
            }

            var name = hint.SheetName;
            // The sheet name is cut to its first 30 characters. For example, a 42-character hint
            // name keeps only characters 1 to 30.
            var sheetName = name.Length > 30 ? name.Substring(0, 30) : name;

            try
            {
                var querySettings = new ReportQuerySettings<UrlResource>(WebsiteAuditCrawlId, WebsiteAuditCrawl.Settings, ReportQueryType.All, false);

                // add the hint columns
                var selectedColumns = new List<string>();
                // The hint's columns are passed through Distinct with ordinal comparison before
                // use, so a repeated column name is requested only once.
                selectedColumns.AddRange(HintsClient.GetHintColumns(hint));

                // add all predicates
                querySettings.AddPredicates(hint.Predicates);

                // add all sorts
                querySettings.AddSorts(hint.Sort);

                // get unique columns by name
                querySettings.AddColumnsByName(selectedColumns.Distinct(StringComparer.Ordinal).ToList());

                // add the query
                var query = new ReportQuery<UrlResource>("UrlResource", querySettings, 1, 1, false, false, true);
                // Probe for a single result (page 1, size 1). It decides whether the sheet is
                // created at all, and its Headers give the column layout.
                var results = ProcessDatabaseSession.QueryWithAttach(query);
                if (!results.Items.HasItems())
                {
                    return;
                }

                AddNewWorkSheet(sheetName);
                var column = 1;
                // Id and RowNumber are left out, so header columns follow the remaining result
                // columns in order.
                foreach (var value in results.Headers)
                {
                    if (value.Equals("Id", StringComparison.Ordinal)
                        || value.Equals("RowNumber", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    AddColumnHeader(value, column);
                    column++;
                }

                // The two example columns sit right after the last hint column. With three hint
                // headers, for example, they land in columns 4 and 5.
                AddColumnHeader("Example Linking URL", column);
                column++;
                AddColumnHeader("Example Link Text", column);

                int row = 2;
                int resultsPage = 1;

                string query1;

                // Crawls below major version 3 read link text from the Link table joined on
                // UrlHash. Version 3 and later join Link on HrefHash and take the text from
                // LinkText through TextHash.
                if (WebsiteAuditCrawl.VersionMajor < 3)
                {
                    query1 = @"SELECT u.Url, l.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.UrlHash
                                      WHERE l.ParentUrlHash = @UrlHash
                                      ORDER BY u.Url";
                }
                else
                {
                    query1 = @"SELECT u.Url, LinkText.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.HrefHash
                                      LEFT JOIN LinkText ON LinkText.TextHash = l.TextHash
                                      WHERE l.ParentUrlHash = @UrlHash
                                      ORDER BY u.Url";
                }

                // get the results using the same query settings, but getting all results
                while (1 == 1)
                {
                    // Reruns the hint query with the same settings in pages of 1000, until a page
                    // comes back empty or the row cap is hit.
                    results = ProcessDatabaseSession.QueryWithAttach(new ReportQuery<UrlResource>("UrlResource", querySettings, resultsPage, 1000, false, false, true));
                    if (!results.Items.HasItems())
                    {
                        break;
                    }

                    foreach (var item in results.Items)
                    {
                        // Only dictionary-shaped rows can be walked key by key; any other item is
                        // skipped without using a row.
                        if (!(item is IDictionary<string, object> result))
                        {
                            continue;
                        }

                        // Column restarts at 1 for each result. The Url value is captured on the
                        // way so the example lookup can hash it.
                        column = 1;
                        string? url = null;

                        foreach (var resultKey in result.Keys)
                        {
                            // Id, RowNumber and UrlHash are not written, so the data cells line up
                            // with the headers written above.
                            if (string.Equals(resultKey, "Id", StringComparison.Ordinal) ||
                                string.Equals(resultKey, "RowNumber", StringComparison.Ordinal) ||
                                string.Equals(resultKey, "UrlHash", StringComparison.Ordinal))
                            {
                                continue;
                            }

                            var resultValue = result[resultKey];
                            if (string.Equals(resultKey, "Url", StringComparison.Ordinal))
                            {
                                url = resultValue.ToString();
                            }

                            AddCellValue(row, column, resultValue);
                            column++;
                        }

                        // Fetches the first 25 linking pages for this URL, matched on the hash of
                        // its Url value. The example columns begin at the column left over from
                        // the loop above.
                        var internalFollowedInlinks = Fetch(query1, 25, 1, new
                        {
                            UrlHash = UriHelper.UriHash(url, false)
                        });

                        // A URL with no linking pages uses exactly one row.
                        if (!internalFollowedInlinks.HasItems())
                        {
                            row++;

                            if (MaximumRowCount == row)
                            {
                                break;
                            }

                            continue;
                        }

                        // The first example shares the URL's row, and each later example takes the
                        // next row with only the two example cells filled.
                        foreach (var linkedPage in internalFollowedInlinks)
                        {
                            AddCellValue(row, column, linkedPage.Url);

                            AddCellValue(row, column + 1, linkedPage.Text);
                            row++;

                            if (row == MaximumRowCount)
                            {
                                break;
                            }
                        }

                        // After the examples, one more row is added, so each URL block ends with a
                        // blank row.
                        row++;

                        // The link loop can stop at the cap and the spacer row above then
                        // steps past it, so the cap is matched as reached or passed.
                        if (row >= MaximumRowCount)
                        {
                            break;
                        }
                    }

                    // The cap stops the foreach above, and this check then stops the paging loop
                    // as well.
                    if (row >= MaximumRowCount)
                    {
                        break;
                    }

                    resultsPage = resultsPage + 1;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists pages with outgoing broken links (UrlType 0, CrawlStatus 1, ContentType 1,
        /// OutgoingBrokenLinkCount above 0). Under each page, every linked URL whose crawl status
        /// is between 3 and 6 is listed with its HTTP status and link text.
        /// </summary>
        private void ContainsBrokenLink()
        {
            // One-row probe so the sheet is created only when at least one page qualifies.
            var crawlResults = Fetch("SELECT Url, UrlHash, OutgoingBrokenLinkCount FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingBrokenLinkCount > 0 ORDER BY Url", 1, 1);
            if (!crawlResults.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Contains Broken Links");

            string query;

            // The version split follows the same Link/LinkText layout difference as the
            // example-link query in AddLinkHintData.
            if (WebsiteAuditCrawl.VersionMajor < 3)
            {
                query = @"SELECT u.Url, l.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.UrlHash
                                      WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus BETWEEN 3 AND 6
                                      ORDER BY u.Url";
            }
            else
            {
                query = @"SELECT u.Url, LinkText.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.HrefHash
                                      LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                                      WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus BETWEEN 3 AND 6
                                      ORDER BY u.Url";
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Broken Links", 2);
            AddColumnHeader("Broken Link HTTP Status", 3);
            AddColumnHeader("Broken Link Text", 4);
            AddColumnHeader("Broken Link URL", 5);

            var page = 1;
            // URL and count go on the first row of each page's block. Each broken link then fills
            // columns 3 to 5 starting on that same row, so later links of the same page leave
            // columns 1 and 2 empty.
            var row = 2;

            while (1 == 1)
            {
                crawlResults = Fetch("SELECT Url, UrlHash, OutgoingBrokenLinkCount FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingBrokenLinkCount > 0 ORDER BY Url", DefaultPageSize, page);
                if (!crawlResults.HasItems())
                {
                    break;
                }

                foreach (var crawlResult in crawlResults)
                {
                    AddCellValue(row, 1, crawlResult.Url);
                    AddCellValue(row, 2, crawlResult.OutgoingBrokenLinkCount);

                    int innerPage = 1;

                    while (1 == 1)
                    {
                        // Broken links for one page are read 100 at a time until a page comes back
                        // empty.
                        var internalFollowedInlinks = Fetch(query, 100, innerPage, new
                        {
                            crawlResult.UrlHash
                        });

                        if (!internalFollowedInlinks.HasItems())
                        {
                            break;
                        }

                        foreach (var brokenLink in internalFollowedInlinks)
                        {
                            // A link with no HTTP status is shown as "Error".
                            AddCellValue(row, 3, brokenLink.HttpStatus ?? "Error");
                            AddCellValue(row, 4, brokenLink.Text);
                            AddCellValue(row, 5, brokenLink.Url);
                            row++;

                            if (row == MaximumRowCount)
                            {
                                break;
                            }
                        }

                        // Leaves the inner paging loop once the cap is reached; the two checks
                        // below then carry the stop out to the outer loops.
                        if (MaximumRowCount == row)
                        {
                            break;
                        }

                        innerPage = innerPage + 1;
                    }

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                // Next outer page of 500 source URLs.
                page = page + 1;
            }
        }

        /// <summary>
        /// Same layout and paging as ContainsBrokenLink, but it selects pages with
        /// OutgoingRedirectLinkCount above 0 and lists linked URLs whose crawl status is 2.
        /// </summary>
        private void ContainsRedirectLink()
        {
            // One-row probe so the sheet exists only when some page has redirecting links.
            var crawlResults = Fetch("SELECT Url, UrlHash, OutgoingRedirectLinkCount FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingRedirectLinkCount > 0 ORDER BY Url", 1, 1);
            if (!crawlResults.HasItems())
            {
                return;
            }

            AddNewWorkSheet("Contains Redirecting Links");

            string query;

            if (WebsiteAuditCrawl.VersionMajor < 3)
            {
                query = @"SELECT u.Url, l.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.UrlHash
                                      WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus = 2
                                      ORDER BY u.Url";
            }
            else
            {
                query = @"SELECT u.Url, LinkText.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.HrefHash
                                      LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                                      WHERE l.ParentUrlHash = @UrlHash AND u.CrawlStatus = 2
                                      ORDER BY u.Url";
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Redirecting Links", 2);
            AddColumnHeader("Redirecting Link HTTP Status", 3);
            AddColumnHeader("Redirecting Link Text", 4);
            AddColumnHeader("Redirecting Link URL", 5);

            var page = 1;
            var row = 2;

            while (1 == 1)
            {
                crawlResults = Fetch("SELECT Url, UrlHash, OutgoingRedirectLinkCount FROM UrlResource WHERE UrlType = 0 AND CrawlStatus = 1 AND ContentType = 1 AND OutgoingRedirectLinkCount > 0 ORDER BY Url", DefaultPageSize, page);
                if (!crawlResults.HasItems())
                {
                    break;
                }

                foreach (var crawlResult in crawlResults)
                {
                    AddCellValue(row, 1, crawlResult.Url);
                    AddCellValue(row, 2, crawlResult.OutgoingBrokenLinkCount);

                    int innerPage = 1;

                    while (1 == 1)
                    {
                        // Redirecting links for one page are read 100 at a time until a page comes
                        // back empty, each on its own row below the page's first row.
                        var internalFollowedInlinks = Fetch(query, 100, innerPage, new
                        {
                            crawlResult.UrlHash
                        });

                        if (!internalFollowedInlinks.HasItems())
                        {
                            break;
                        }

                        foreach (var brokenLink in internalFollowedInlinks)
                        {
                            AddCellValue(row, 3, brokenLink.HttpStatus ?? "Error");
                            AddCellValue(row, 4, brokenLink.Text);
                            AddCellValue(row, 5, brokenLink.Url);
                            row++;

                            if (row == MaximumRowCount)
                            {
                                break;
                            }
                        }

                        if (MaximumRowCount == row)
                        {
                            break;
                        }

                        innerPage = innerPage + 1;
                    }

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                page = page + 1;
            }
        }

        /// <summary>
        /// Lists URLs with exactly one internal followed inlink, one row each, along with the
        /// single linking record found for it.
        /// </summary>
        private void UrlsWithOnlyOneFollowedLink()
        {
            // One-row probe so the sheet is created only when such a URL exists.
            var crawlResults = Fetch("SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount = 1 ORDER BY Url", 1, 1);
            if (!crawlResults.HasItems())
            {
                return;
            }

            AddNewWorkSheet("URLs With Only One Followed Link");

            string query;
            // The lookup matches links whose HrefHash is the URL's hash and that are not marked
            // nofollow.
            if (WebsiteAuditCrawl.IsVersionLessThan3Dot4())
            {
                query = @"SELECT u.Url, LinkText.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.HrefHash
                                      LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                                      WHERE l.HrefHash = @UrlHash AND l.IsNofollow = 0
                                      ORDER BY u.Url";
            }
            else
            {
                query = @"SELECT u.Url, LinkText.Text, u.HttpStatus, u.HttpException
                                      FROM UrlResource u
                                      LEFT JOIN Link l on u.UrlHash = l.HrefHash
                                      LEFT JOIN LinkText ON LinkText.TextHash = Link.TextHash
                                      WHERE l.HrefHash = @UrlHash AND l.IsNofollow = 0
                                      ORDER BY u.Url";
            }

            AddColumnHeader("URL", 1);
            AddColumnHeader("Link HTTP Status", 2);
            AddColumnHeader("Link Text", 3);
            AddColumnHeader("Link URL", 4);

            var page = 1;
            var row = 2;

            while (1 == 1)
            {
                crawlResults = Fetch("SELECT Url, UrlHash FROM UrlResource WHERE UrlType = 0 AND InternalFollowedInlinkUrlCount = 1 ORDER BY Url", DefaultPageSize, page);
                if (!crawlResults.HasItems())
                {
                    break;
                }

                foreach (var crawlResult in crawlResults)
                {
                    AddCellValue(row, 1, crawlResult.Url);
                    AddCellValue(row, 2, crawlResult.OutgoingBrokenLinkCount);

                    // Only one lookup row is requested. FirstOrDefault gives null when nothing
                    // matches, and then the row keeps only the cells written above.
                    var internalFollowedInlink = Fetch(query, 1, 1, new
                    {
                        crawlResult.UrlHash
                    }).FirstOrDefault();

                    if (internalFollowedInlink != null)
                    {
                        AddCellValue(row, 3, internalFollowedInlink.HttpStatus ?? "Error");
                        AddCellValue(row, 4, internalFollowedInlink.Text);
                        AddCellValue(row, 5, internalFollowedInlink.Url);
                    }

                    // Each URL takes exactly one row, whether or not a linking record was found.
                    row++;

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (MaximumRowCount == row)
                {
                    break;
                }

                page = page + 1;
            }

            return;
        }


        /// <summary>
        /// Adds a sheet of links whose target has the given crawl status. Each row gives the URL,
        /// link type, anchor text, count and up to the example linking URLs returned by the query.
        /// Rows are read page by page through FetchLinksByCrawlStatusQuery, keyed by the crawl's
        /// major version.
        /// </summary>
        private void AddLinksByCrawlStatus(string name, CrawlStatus crawlStatus)
        {
            // One-row probe so that an empty status adds no sheet.
            var result = _databaseSession.Query(new FetchLinksByCrawlStatusQuery(WebsiteAuditCrawl.VersionMajor, crawlStatus, 1, 1));

            if (!result.HasItems())
            {
                return;
            }
            AddNewWorkSheet(name);
            // The first header names the status by passing the enum's name through SplitCamelCase.
            AddColumnHeader("URL (" + crawlStatus.ToString().SplitCamelCase() + ")", 1);
            AddColumnHeader("Link Type", 2);
            AddColumnHeader("Text", 3);
            AddColumnHeader("Count", 4);
            AddColumnHeader("Example Linking URL 1", 5);
            AddColumnHeader("Example Linking URL 2", 6);
            AddColumnHeader("Example Linking URL 3", 7);
            AddColumnHeader("Example Linking URL 4", 8);
            AddColumnHeader("Example Linking URL 5", 9);
            var row = 2;
            var page = 1;
            while (true)
            {
                // page++ is a post-increment, so the first pass asks for page 1 and the next for
                // page 2. Page size comes from the base class's PageSize.
                result = _databaseSession.Query(new FetchLinksByCrawlStatusQuery(WebsiteAuditCrawl.VersionMajor, crawlStatus, page++, PageSize));
                if (!result.HasItems())
                {
                    break;
                }

                foreach (var row1 in result)
                {
                    // The cap is checked before writing, so row MaximumRowCount is never filled.
                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                    AddCellValue(row, 1, row1.Url);
                    // A count of exactly 1 is labelled a content link; any other count, 0
                    // included, is labelled a navigation link.
                    AddCellValue(row, 2, row1.Count == 1 ? "Content Link" : "Navigation Link");
                    AddCellValue(row, 3, row1.AnchorText);
                    AddCellValue(row, 4, row1.Count);
                    // With no linking URLs, the row is finished after the first four cells.
                    if (row1.Urls.IsNullOrEmpty())
                    {
                        row++;
                        continue;
                    }
                    // The comma-separated list is split with empty entries dropped, and each URL
                    // goes in the next column from 5. For example, "a,,b" fills columns 5 and 6.
                    var urlSplit = row1.Urls.Split(new string[1] { "," }, StringSplitOptions.RemoveEmptyEntries);
                    var cellIndex = 5;
                    foreach (var url in urlSplit)
                    {
                        AddCellValue(row, cellIndex, url);
                        cellIndex++;
                    }
                    row += 1;

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                // The page's list is cleared and released before the next page is fetched.
                result.Clear();
                result = null;

                // Carries the cap from the foreach out to the paging loop.
                if (row == MaximumRowCount)
                {
                    break;
                }
            }
        }

        #endregion
    }
}
