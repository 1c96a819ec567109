/*
 * Builds an Excel workbook of hreflang findings for one crawl, with one worksheet per check, and
 * reuses a file already saved at the export path when one exists. Generate picks the path and
 * either sends the saved file or calls Export, which runs each sheet builder in a fixed order
 * inside the base class's Export wrapper and then saves. Each builder reads its rows through the
 * shared process database session and writes through the base class's header and cell helpers,
 * which act on whichever worksheet is active. Most builders first run a one-row probe query so
 * that an empty result adds no worksheet, then page through results PageSize rows at a time until
 * a page comes back empty or the sheet reaches MaximumRowCount. The cluster matrix is the
 * exception: it fills two sheets side by side from raw SQL, paged by ID range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.International.Models;
using Dalrotix.Core.WebsiteAuditor.International.Queries;
using Serilog;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    public class InternationalExport : HintsExporter
    {
        /// <summary>
        /// Number of parent rows requested per page by the paged Fetch queries below; the one-row
        /// probe queries bypass it.
        /// </summary>
        private const int PageSize = 50000;
        private readonly IProcessDatabaseSession _databaseSession;
        /// <summary>
        /// Kept separately from the base class so the matrix count query can pass the crawl Id.
        /// </summary>
        private readonly WebsiteAuditCrawl _websiteAuditCrawl;
        
        public InternationalExport(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            _websiteAuditCrawl = websiteAuditCrawl;
            _databaseSession = databaseSession;
        }

        /// <summary>
        /// Returns the saved file through SendFile when the export already exists; otherwise it
        /// builds a new one and returns its path.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            var fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "international");

            // A failure while checking for an existing file is only logged, and control falls
            // through to a full regeneration rather than failing the request.
            try
            {
                if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
                {
                    return SendFile(fileSavePath);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to check for an existing International export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }

            return Export(fileSavePath);
        }
        
        /// <summary>
        /// Runs the sheet builders in sequence inside the base Export wrapper and returns
        /// fileSavePath even when generation failed, because errors are logged inside the delegate
        /// and not rethrown.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                try
                {
                    // Counter for progress messages: thirteen steps go out numbered 1 to 13 and
                    // the last one is sent as 14 of 14, so the total passed in has to be kept in
                    // step with the number of calls.
                    var steps = 1;
                    SendMessage("Adding Overview", steps++, 14);
                    AddOverview();
                    
                    SendMessage("Adding URL Matrix", steps++, 14);
                    AddUrlMatrix();

                    SendMessage("Adding Hosts", steps++, 14);
                    AddHosts();

                    SendMessage("Adding Disallowed Outgoing URLs", steps++, 14);
                    AddHasDisallowedOutgoingHreflangUrls();

                    SendMessage("Adding Noindexed Outgoing URLs", steps++, 14);
                    AddHasNoindexedOutgoingHreflangUrls();

                    SendMessage("Adding Canonicalized Outgoing URLs", steps++, 14);
                    AddHasCanonicalizedOutgoingHreflangUrls();

                    SendMessage("Adding Duplicate Outgoing Hreflangs", steps++, 14);
                    AddDuplicateOutgoingHreflangs();

                    SendMessage("Adding Duplicate Incoming Hreflangs", steps++, 14);
                    AddDuplicateIncomingHreflangs();

                    SendMessage("Adding Invalid Incoming Hreflangs", steps++, 14);
                    AddInvalidIncomingHreflangAnnotations();

                    SendMessage("Adding Invalid Outgoing Hreflangs", steps++, 14);
                    AddInvalidOutgoingHreflangAnnotations();

                    SendMessage("Adding Broken URLs", steps++, 14);
                    AddBrokenUrls();

                    SendMessage("Adding Redirected URLs", steps++, 14);
                    AddRedirectedUrls();

                    SendMessage("Saving Hreflang Export", steps++, 14);
                    // Save must come after every builder, because each builder only adds sheets
                    // and cells to the workbook in memory.
                    Save(fileSavePath);

                    SendMessage("Completed Hreflang Export", 14, 14);
                }
                catch (Exception e)
                {
                    // Any exception ends the remaining steps. Sheets added before it stay only in
                    // memory, since Save is never reached.
                    Logger.Error(e, "Failed to generate Hreflang export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
                }
            });

            return fileSavePath;
        }
        
        /// <summary>
        /// Lists URLs whose outgoing hreflang annotations point at disallowed URLs. The parent URL
        /// and its child count go on the row of its first child, and each further child takes the
        /// next row with columns 1 and 2 left blank.
        /// </summary>
        private void AddHasDisallowedOutgoingHreflangUrls()
        {
            // A probe for a single row on page 1 decides whether the sheet is needed at all, so an
            // empty result leaves no empty worksheet behind.
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchDisallowedOutgoingHreflangQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Outgoing Disallowed URLs");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Disallowed", 2);
            AddColumnHeader("Disallowed URL", 3);
            AddColumnHeader("Disallowed URL Hreflang", 4);

            // Row 1 holds the headers, so data starts on row 2.
            var row = 2;
            var page = 1;


            while (true)
            {
                // Pages are 1-based. Page 2 with PageSize 50000 asks the query for parent rows
                // 50001 to 100000.
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchDisallowedOutgoingHreflangQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    // Row advances only inside the child loop, so a parent with no children leaves
                    // row unchanged and the next parent writes to the same row.
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        // The limit is checked at all three loop levels, so reaching it stops the
                        // child loop, the parent loop and the paging loop on the same row.
                        if (row >= MaximumRowCount)
                            break;
                    }

                    if (row >= MaximumRowCount)
                        break;
                }

                if (row >= MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Same layout and paging as the disallowed sheet, built from the noindexed-outgoing query.
        /// It stops on an empty page or once row reaches MaximumRowCount.
        /// </summary>
        private void AddHasNoindexedOutgoingHreflangUrls()
        {
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchNoindexedOutgoingHreflangQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Outgoing Noindexed URLs");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Noindexed", 2);
            AddColumnHeader("Noindexed URL", 3);
            AddColumnHeader("Noindexed URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                // Each page is a new query, so data from the probe above is replaced and never
                // written.
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchNoindexedOutgoingHreflangQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row >= MaximumRowCount)
                            break;
                    }

                    if (row >= MaximumRowCount)
                        break;
                }

                if (row >= MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Same pattern for outgoing annotations whose targets are canonicalized. Column 2 shows
        /// the number of such children for each parent URL.
        /// </summary>
        private void AddHasCanonicalizedOutgoingHreflangUrls()
        {
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchCanonicalizedOutgoingHreflangQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Outgoing Canonicalized URLs");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Canonicalized", 2);
            AddColumnHeader("Canonicalized URL", 3);
            AddColumnHeader("Canonicalized URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchCanonicalizedOutgoingHreflangQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    // Columns 1 and 2 are written before the children are looped over, so they
                    // land on the row of the first child.
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row >= MaximumRowCount)
                            break;
                    }

                    if (row >= MaximumRowCount)
                        break;
                }

                if (row >= MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Writes one unpaged row per item from HreflangQuery, with thirteen count columns. It
        /// returns early without a sheet when the query yields nothing.
        /// </summary>
        private void AddOverview()
        {
            var data = _databaseSession.Query<List<HreflangCountItem>>(new HreflangQuery());

            if (!data.HasItems())
                return;

            AddNewWorkSheet("Hreflang Overview");

            AddColumnHeader("Host", 1);
            AddColumnHeader("Hreflang", 2);
            AddColumnHeader("Language", 3);
            AddColumnHeader("Region", 4);
            AddColumnHeader("URLs", 5);
            AddColumnHeader("Valid", 6);
            AddColumnHeader("Invalid", 7);
            AddColumnHeader("Not Self Referenced", 8);
            AddColumnHeader("No Return Tag", 9);
            AddColumnHeader("Redirected", 10);
            AddColumnHeader("Broken", 11);
            AddColumnHeader("Duplicates", 12);
            AddColumnHeader("Missing", 13);

            var row = 2;
            foreach (var item in data)
            {
                AddCellValue(row, 1, item.Host);
                AddCellValue(row, 2, item.Hreflang);
                AddCellValue(row, 3, item.Language);
                AddCellValue(row, 4, item.Region);
                AddCellValue(row, 5, item.Urls);
                AddCellValue(row, 6, item.Valid);
                AddCellValue(row, 7, item.Invalid);
                AddCellValue(row, 8, item.NotSelfReferenced);
                AddCellValue(row, 9, item.NoReturnTag);
                AddCellValue(row, 10, item.Redirected);
                AddCellValue(row, 11, item.Broken);
                AddCellValue(row, 12, item.ContainsDuplicates);
                AddCellValue(row, 13, item.Missing);
                row++;

                // Stops adding rows once row reaches MaximumRowCount. The rest of the list is
                // dropped without paging.
                if (row >= MaximumRowCount)
                    return;
            }
        }

        /// <summary>
        /// Builds two sheets with the same columns, one per hreflang value: the hreflang sheet
        /// marks each URL's cell "Yes" or "No", and the URL sheet puts the annotated target URL in
        /// the matching cell. A given row number holds the same source URL on both sheets.
        /// </summary>
        private void AddUrlMatrix()
        {
            // Column candidates come from the hreflang count aggregate, with empty names and the
            // literal "Not Set" left out. Order is kept, so the first remaining name becomes
            // column 2.
            var countItems = _databaseSession.Query<List<PropertyCountItem>>(new HreflangCountAggregateQuery()).AsList().Where(h => !string.IsNullOrEmpty(h.Name)).Where(h => !string.Equals(h.Name, "Not Set", StringComparison.Ordinal)).ToList();

            if (!countItems.HasItems()) return;

            AddNewWorkSheet("Hreflang Cluster Matrix");
            // Both sheets are added before either is filled, and from here every write is preceded
            // by ActivateSheet, because the helpers write to the active sheet.
            AddNewWorkSheet("Url Cluster Matrix");

            // Do hreflang matrix first
            ActivateSheet("Hreflang Cluster Matrix");

            AddColumnHeader("URL", 1);
            // Maps each hreflang name to its column index. Ordinal comparison means "en-GB" and
            // "en-gb" are different columns, and a name that appears twice in countItems makes Add
            // throw.
            var columnDictionary = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var i = 0; i < countItems.Count; i++)
            {
                // Example: with countItems ["en-gb", "de-de"], en-gb goes to column 2 and de-de to
                // column 3.
                var columnIndex = i + 2; // Need to skip column 1
                var item = countItems[i];

                AddColumnHeader(item.Name, columnIndex);
                columnDictionary.Add(item.Name, columnIndex);
            }

            // Then URL one
            ActivateSheet("Url Cluster Matrix");

            AddColumnHeader("URL", 1);
            // Repeats the same order on the URL sheet, so a column index taken from
            // columnDictionary is valid on both sheets.
            for (var i = 0; i < countItems.Count; i++)
            {
                var columnIndex = i + 2; // Need to skip column 1
                var item = countItems[i];

                AddColumnHeader(item.Name, columnIndex);
            }
            
            // When no URLs qualify, the two sheets keep their headers only and progress is
            // reported as complete.
            var count = _databaseSession.Query<int>(new HreflangClusterUrlCountScalar(_websiteAuditCrawl.Id));
            if (count == 0)
            {
                Update?.Invoke(100);
                return;
            }

            // ID window size for paging. Paging by ID range is used only when count exceeds this,
            // and maxId marks where an empty window should end the scan.
            const int interval = 25000;
            var startId = 0;
            var endId = interval;

            var maxId = -1;
            var isPaged = false;

            if (count > interval)
            {
                // Highest ID among qualifying URLs, so the loop knows when an empty window means
                // there is nothing left to read.
                maxId = _databaseSession.Query<int>((connection, transaction) =>
                    connection.ExecuteScalar<int>("SELECT MAX(ID) FROM UrlResource u WHERE u.UrlType IN(0, 1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN(0, 11) AND u.OutgoingHreflangCount > 0"));
                isPaged = true;
            }

            var row = 2;
            var page = 1;

            // Besides the per-sheet MaximumRowCount check further down, this caps the loop at row
            // 1000000.
            while (row <= 1000000)
            {
                // The current window is copied into locals before the query runs, because the
                // lambda moves startId and endId forward for the next pass.
                var localStartId1 = startId;
                var localEndId1 = endId;
                var data = _databaseSession.Query<IEnumerable<UrlHreflangMatrix>>((connection, transaction) =>
                {
                    // Each row carries the URL's own hreflang plus two comma-joined lists from
                    // HreflangAnnotation, the annotation hreflangs and their URLs, which are later
                    // read by matching position.
                    var query = @"SELECT u.UrlHash, u.Url, u.host, u.Hreflang, u.CrawlStatus, u.HttpStatus,
                                    (SELECT(SELECT group_concat(UrlHreflang) FROM (SELECT h.UrlHreflang FROM HreflangAnnotation h WHERE h.ParentUrlHash = u.UrlHash))) as Hreflangs,
                                    (SELECT(SELECT group_concat(Url) FROM (SELECT h.Url FROM HreflangAnnotation h WHERE h.ParentUrlHash = u.UrlHash))) as Urls
                                    FROM UrlResource u
                                    WHERE ";

                    if (isPaged)
                    {
                        // Example: with interval 25000 the passes query IDs [0,25000),
                        // [25000,50000) and so on. Moving the window forward here means an empty
                        // window still advances.
                        query += $" Id >= {localStartId1} AND Id < {localEndId1} AND ";
                        startId = endId;
                        endId = startId + interval;
                    }

                    // Order puts URLs that have an hreflang first, sorted by hreflang and then by
                    // URL.
                    query += @" u.UrlType IN (0,1) AND u.CrawlStatus = 1 AND u.ContentType = 1 AND u.IndexableStatus IN (0,11) AND (u.Hreflang IS NOT NULL OR u.Hreflang <> '')
                              ORDER BY u.Hreflang IS NULL OR u.Hreflang = '', u.Hreflang, u.Url";

                    return connection.Query<UrlHreflangMatrix>(query, transaction, buffered: true);
                });

                // An empty result ends the unpaged case at once. In the paged case it skips to the
                // next window unless this window already reached maxId. Example: maxId 60000 ends
                // the scan after an empty [50000,75000) window.
                if (!data.HasItems())
                {
                    if (!isPaged) break;
                    if (localEndId1 >= maxId) break;
                    continue;
                }
               
                foreach (var item in data)
                {
                    // Once row reaches the limit, the remaining items of this batch are skipped.
                    if (row >= MaximumRowCount) break;

                    // Add it to the hreflang matrix tab
                    ActivateSheet("Hreflang Cluster Matrix");
                    AddCellValue(row, 1, item.Url);
                    
                    // Add it to the url matrix tab
                    ActivateSheet("Url Cluster Matrix");
                    AddCellValue(row, 1, item.Url);
                    
                    // Every cell in the hreflang columns is first set to "No" and then overwritten
                    // with "Yes" where an annotation matches. The finally block moves row forward
                    // even when the body hits continue or throws, so each URL keeps its own row.
                    try
                    {          
                        // Logic:
                        // 1. Go from the list of possible hreflangs, and assume there is a hreflang annotation and set a NO flag on all cells.
                        ActivateSheet("Hreflang Cluster Matrix");
                        foreach (var column in columnDictionary.Values)
                        {  
                            AddCellValueNegativeStyling(row, column, "No");
                        }
                        
                        // With no annotations the row stays all "No" and its URL sheet cells stay
                        // empty apart from column 1.
                        if (string.IsNullOrEmpty(item.Hreflangs)) continue;                        
                        // 2. Where there actually is an annotation with that hreflang, switch it to YES, and also place the url in the same column on the url tab.

                        var hreflangs = item.Hreflangs.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);
                        // urls[i] is assumed to belong to hreflangs[i]. Any exception in this
                        // block, including an index past the end of urls, is swallowed and the
                        // loop moves to the next item.
                        var urls = item.Urls.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                        if (hreflangs.Length == 0) continue;

                        // Example: columns en-gb→2 and de-de→3, Hreflangs "en-gb,fr-fr", Urls
                        // "a,b", item.Hreflang "de-de". en-gb marks column 2 "Yes" and writes a
                        // there on the URL sheet. fr-fr is not a column, so the URL's own de-de
                        // marks column 3 and b is written there.
                        for (var i = 0; i < hreflangs.Length; i++)
                        {
                            ActivateSheet("Hreflang Cluster Matrix");
                            var hreflang = hreflangs[i];
                            var columnIndex = -1;

                            /// Check if it exists in the list and mark as "yes"
                            if (columnDictionary.TryGetValue(hreflang, out var cIndex))
                            {
                                columnIndex = cIndex;
                                AddCellValuePositiveStyling(row, columnIndex, "Yes");
                            }
                            else
                            {
                                // Some hreflangs may exist at the "url" level, if it has multiple hreflangs pointing to it
                                
                                /// Check if the canonical hreflang exists in the list and mark as "yes"
                                if (item.Hreflang.IsNotNullOrEmpty() && columnDictionary.TryGetValue(item.Hreflang, out var cIndex2))
                                {
                                    columnIndex = cIndex2;
                                    AddCellValuePositiveStyling(row, columnIndex, "Yes");
                                }
                            }

                            // Nothing goes on the URL sheet when neither the annotation hreflang
                            // nor the URL's own hreflang matches a column.
                            if (columnIndex > -1)
                            {
                                // Add it to the url matrix tab
                                ActivateSheet("Url Cluster Matrix");
                                AddCellValue(row, columnIndex, urls[i]);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        row++;
                    }
                }

                // Without ID paging the single query already returned every row, so the loop ends
                // after one pass.
                if (!isPaged)
                {
                    Update?.Invoke(100);
                    break;
                }

                // Progress is reported only from page 3 onward, as (page - 1) / PageSize * 100
                // rounded. Example: page 3 gives 2 / 50000 * 100 = 0.004, sent as 0. Values of 95
                // or more are not sent.
                var percent = 0M;
                if (page > 2)
                    percent = (page - 1) / new decimal(PageSize) * new decimal(100);

                if (percent < 95)
                    Update?.Invoke((int)Math.Round(percent, 0));

                if (row >= MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Lists URLs with broken outgoing annotations. It adds an HTTP status column for each
        /// target and otherwise pages the same way as the other sheets.
        /// </summary>
        private void AddBrokenUrls()
        {
            var data = _databaseSession.Query<List<BrokenHreflangUrl>>(new FetchBrokenHreflangAnnotationQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Broken Outgoing Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Broken", 2);
            AddColumnHeader("Outgoing URL", 3);
            AddColumnHeader("Outgoing URL HTTP Status", 4);
            AddColumnHeader("Outgoing URL Hreflang", 5);

            var row = 2;
            var page = 1;


            while (true)
            {
                // Every page is fetched with PageSize. The loop ends on the first empty page or at
                // the row limit.
                data = _databaseSession.Query<List<BrokenHreflangUrl>>(new FetchBrokenHreflangAnnotationQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.BrokenHreflangUrls.Count);

                    foreach (var child in item.BrokenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.HttpStatus);
                        AddCellValue(row, 5, child.Hreflang);
                        row++;

                        // The limit here is checked for equality. Row grows by one per child, so
                        // it reaches MaximumRowCount exactly before it could pass it.
                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Lists URLs whose outgoing annotations redirect. Each child row shows the annotated URL
        /// with its status and the redirect target with its status.
        /// </summary>
        private void AddRedirectedUrls()
        {
            var data = _databaseSession.Query<List<RedirectHreflangUrl>>(new FetchRedirectHreflangAnnotationQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Redirected Outgoing Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Redirects", 2);
            AddColumnHeader("Outgoing URL", 3);
            AddColumnHeader("Outgoing URL HTTP Status", 4);
            AddColumnHeader("Outgoing Redirected URL", 5);
            AddColumnHeader("Outgoing Redirected URL HTTP Status", 6);

            var row = 2;
            var page = 1;


            while (true)
            {
                // The paging loop ends on an empty page or at the row limit, as in the other paged
                // sheets.
                data = _databaseSession.Query<List<RedirectHreflangUrl>>(new FetchRedirectHreflangAnnotationQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.RedirectHreflangUrls.Count);

                    foreach (var child in item.RedirectHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.HttpStatus);
                        AddCellValue(row, 5, child.RedirectedUrl);
                        AddCellValue(row, 6, child.RedirectedUrlHttpStatus);
                        // Row advances once per redirected child, and the parent's count in column
                        // 2 sits on the row of the first child.
                        row++;

                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Lists URLs that receive duplicate incoming annotations. Each child row gives a source
        /// URL and the hreflang it used.
        /// </summary>
        private void AddDuplicateIncomingHreflangs()
        {
            var data = _databaseSession.Query<List<DuplicateIncomingHreflangUrl>>(new FetchUrlsWithDuplicateIncomingHreflangQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Duplicate Incoming Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Duplicates", 2);
            AddColumnHeader("From URL", 3);
            AddColumnHeader("From URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                // Items here are DuplicateIncomingHreflangUrl, whose children are read from
                // IncomingHreflangUrls rather than ChildrenHreflangUrls.
                data = _databaseSession.Query<List<DuplicateIncomingHreflangUrl>>(new FetchUrlsWithDuplicateIncomingHreflangQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.IncomingHreflangUrls.Count);

                    foreach (var child in item.IncomingHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Lists URLs with duplicate outgoing annotations. Each child row gives the target URL and
        /// the hreflang it was annotated with.
        /// </summary>
        private void AddDuplicateOutgoingHreflangs()
        {
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchUrlsWithDuplicateOutgoingHreflangQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Duplicate Outgoing Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Duplicates", 2);
            AddColumnHeader("To URL", 3);
            AddColumnHeader("To URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                // Uses the shared HreflangUrl shape, so rows are laid out exactly like the
                // disallowed, noindexed and canonicalized sheets.
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchUrlsWithDuplicateOutgoingHreflangQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// One unpaged row per host with its URL count from the host aggregate query. It stops when
        /// row reaches MaximumRowCount.
        /// </summary>
        private void AddHosts()
        {
            var data = _databaseSession.Query<List<PropertyCountItem>>(new HreflangHostCountAggregateQuery());

            if (!data.HasItems())
                return;

            AddNewWorkSheet("Hosts");

            AddColumnHeader("Host", 1);
            AddColumnHeader("URLs", 2);

            var row = 2;
            foreach (var item in data)
            {
                AddCellValue(row, 1, item.Name);
                AddCellValue(row, 2, item.Count);
                row++;

                if (row == MaximumRowCount)
                    return;
            }
        }

        /// <summary>
        /// Lists URLs that receive invalid incoming annotations, with the source URL and its
        /// hreflang on each child row. It pages until an empty page or the row limit.
        /// </summary>
        private void AddInvalidIncomingHreflangAnnotations()
        {
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchInvalidIncomingHreflangAnnotationsQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Invalid Incoming Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Invalid", 2);
            AddColumnHeader("From URL", 3);
            AddColumnHeader("From URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                // The probe above only decides whether the sheet exists. Rows are filled from page
                // 1 onward here.
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchInvalidIncomingHreflangAnnotationsQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }

        /// <summary>
        /// Lists URLs whose outgoing annotations are invalid, with the target URL and hreflang on
        /// each child row. It pages the same way as the incoming sheet.
        /// </summary>
        private void AddInvalidOutgoingHreflangAnnotations()
        {
            var data = _databaseSession.Query<List<HreflangUrl>>(new FetchInvalidOutgoingHreflangAnnotationsQuery(1, 1));

            if (!data.HasItems()) return;

            AddNewWorkSheet("Invalid Outgoing Annotations");

            AddColumnHeader("URL", 1);
            AddColumnHeader("Invalid", 2);
            AddColumnHeader("To URL", 3);
            AddColumnHeader("To URL Hreflang", 4);

            var row = 2;
            var page = 1;


            while (true)
            {
                // Stops on the first empty page. When the row limit is reached, the nested breaks
                // end the child, parent and page loops together.
                data = _databaseSession.Query<List<HreflangUrl>>(new FetchInvalidOutgoingHreflangAnnotationsQuery(page, PageSize));

                if (!data.HasItems()) break;


                foreach (var item in data)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.ChildrenHreflangUrls.Count);

                    foreach (var child in item.ChildrenHreflangUrls)
                    {
                        AddCellValue(row, 3, child.Url);
                        AddCellValue(row, 4, child.Hreflang);
                        row++;

                        if (row == MaximumRowCount)
                            break;
                    }

                    if (MaximumRowCount == row)
                        break;
                }

                if (row == MaximumRowCount)
                    break;

                page++;
            }
        }
    }
}
