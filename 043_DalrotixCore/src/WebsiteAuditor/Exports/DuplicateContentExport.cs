/*
 * Builds a multi-sheet spreadsheet of duplicate findings for one website audit crawl, and reuses
 * an export file already present at the generated path. Generate resolves the path and either
 * sends the existing file or calls Export. Export runs the sheet writers in a fixed order inside
 * the callback passed to the base Export, sends a progress message before each one, then saves.
 * Each writer first asks for a count and adds its sheet only when that count is nonzero. It then
 * pages through query results from page 1 until a page comes back empty, writing data from row 2
 * under a header row. Row position, page number and the MaximumRowCount check are local to each
 * writer; all writers use the inherited AddNewWorkSheet, AddColumnHeader, AddCellValue and Save
 * helpers.
 */
using System;
using System.Collections.Generic;
using Dalrotix.Core.Exporting;
using Serilog;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent;
using Dalrotix.Core.WebsiteAuditor.DuplicateContent.Queries;
using Dalrotix.WebsiteAuditor.Abstractions.Data;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    /// <summary>
    /// Derives from HintsExporter and uses its inherited database session, logger, crawl id,
    /// progress and worksheet helpers; the constructor only forwards its arguments to the base.
    /// </summary>
    public class DuplicateContentExport : HintsExporter
    {
        public DuplicateContentExport(ILogger logger, WebsiteAuditCrawl websiteAuditCrawl, IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
        }

        /// <summary>
        /// Returns the result of SendFile when an export already exists at the generated path,
        /// otherwise the path returned by Export. A failure while checking for the existing file is
        /// logged and does not stop the export, because control falls through and the file is
        /// rebuilt.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            // The same path is used both for the reuse check and as the save target passed to
            // Export.
            string fileSavePath = ExcelExporterBaseClosedXml.GenerateExportsRootFilePath(websiteAuditCrawl, "duplicate-content");
            
            try
            {
                // The reuse decision rests on the path alone; a true result sends that file
                // without running any count or fetch query.
                if (ExcelExporterBaseClosedXml.IsExportAlreadyGenerated(fileSavePath))
                {
                    return SendFile(fileSavePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to check for an existing Duplicate Content export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
            }

            // Reached when no existing file was found or when the check above threw.
            return Export(fileSavePath);
        }

        /// <summary>
        /// This method returns fileSavePath once the base Export call returns, whether or not the
        /// work inside the callback succeeded, because any exception there is logged rather than
        /// rethrown.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            // The lambda captures fileSavePath, so Save writes to the path that Generate resolved.
            Export(() =>
            {
                try
                {
                    // The counter is incremented after each message, so each step reports the next
                    // number; the completion message passes its numbers directly instead.
                    int progressCounter = 1;

                    SendMessage("Adding Duplicate Content", progressCounter++, 7);
                    // Each writer catches its own exceptions and reports them through Errored, so
                    // one failing sheet does not stop the later sheets or the save.
                    ExportDuplicateContent();

                    SendMessage("Adding Similar Content", progressCounter++, 7);
                    ExportDuplicateNearDuplicates();

                    SendMessage("Adding Duplicate Header Ones", progressCounter++, 7);
                    ExportDuplicateHeaderOnes();

                    SendMessage("Adding Duplicate Meta Descriptions", progressCounter++, 7);
                    ExportDuplicateMetaDescriptions();

                    SendMessage("Adding Duplicate Titles", progressCounter++, 7);
                    ExportDuplicateTitles();

                    SendMessage("Adding Duplicate Titles And Meta Descriptions", progressCounter++, 7);
                    ExportDuplicateTitlesAndMetaDescriptions();

                    SendMessage("Adding Duplicate Urls", progressCounter++, 7);
                    ExportDuplicateUrls();

                    SendMessage("Saving Duplicates Export", progressCounter++, 7);
                    // Save runs after all writers, so the file holds only the sheets whose count
                    // query returned nonzero. If Save throws, the catch below logs it and the
                    // completion message is not sent.
                    Save(fileSavePath);

                    SendMessage("Completed Duplicate Content Export", 7,7);
                    
                    
                }
                catch (Exception ex)
                {
                    // Logged with the crawl id; the method still returns fileSavePath afterwards.
                    Logger.Error(ex, "Failed to generate Duplicate Content export {WebsiteAuditCrawlId}", WebsiteAuditCrawlId);
                }
            });

            return fileSavePath;
        }

        /// <summary>
        /// Unlike the other writers, this one writes exactly one row per URL pair with no grouping,
        /// and it pages with a fixed size of 10000 instead of PageSize.
        /// </summary>
        void ExportDuplicateNearDuplicates()
        {
            try
            {
                // A zero count skips the whole sheet, so no empty Near Duplicates tab is added.
                if (ProcessDatabaseSession.Query(new GetNearDuplicateCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;

                AddNewWorkSheet("Near Duplicates");
                AddColumnHeader("URL", 1);
                AddColumnHeader("Near-Duplicate URL", 2);

                // Row 1 holds the headers, so data starts at row 2; paging is 1-based.
                int row = 2;
                int page = 1;
                while (true)
                {
                    // Each call fetches one page of 10000 pairs for this crawl; the loop relies on
                    // a page past the end coming back empty.
                    List<NearDuplicateContentExportItem> nearDuplicates =
                        ProcessDatabaseSession.Query(new FetchDistinctNearDuplicateContentForExportQuery(
                            WebsiteAuditCrawlId, page, 10000));

                    // An empty page marks the end of the results and ends the loop.
                    if (nearDuplicates.Count == 0)
                        break;

                    foreach (NearDuplicateContentExportItem item in nearDuplicates)
                    {
                        AddCellValue(row, 1, item.Url);
                        AddCellValue(row, 2, item.DuplicateUrl);

                        // The row equal to MaximumRowCount is written before this check. With a
                        // limit of 5, pairs land in rows 2, 3, 4 and 5, and the loop stops after
                        // the fourth pair.
                        if (row == MaximumRowCount)
                            break;

                        row++;
                    }

                    // Repeats the limit check outside the foreach, so the paging loop also stops
                    // and no further page is queried.
                    if (row == MaximumRowCount)
                        break;

                    page++;
                }
            }
            catch (Exception ex)
            {
                // The exception is passed as text to any Errored subscribers instead of being
                // rethrown, so Export moves on to the next sheet.
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Writes one group per repeated H1. The group's URL, H1 and duplicate count go on the
        /// group's first row, and each duplicate URL then takes one row in columns 4 and 5. Later
        /// duplicate rows in a group do not write columns 1 to 3.
        /// </summary>
        private void ExportDuplicateHeaderOnes()
        {
            try
            {
                // A zero count leaves the workbook without a Duplicate H1s sheet.
                if (ProcessDatabaseSession.Query(new FetchDuplicateHeaderOneCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;
                
                AddNewWorkSheet("Duplicate H1s");
                AddColumnHeader("URL", 1);
                AddColumnHeader("H1", 2);
                AddColumnHeader("No. Duplicates", 3);
                AddColumnHeader("Duplicate URL", 4);
                AddColumnHeader("Paginated", 5);

                int row = 2;
                int page = 1;
                while (true)
                {
                    List<FetchDuplicateHeaderOneQuery.DuplicateHeader1s> duplicateHeaders =
                        ProcessDatabaseSession.Query(new FetchDuplicateHeaderOneQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateHeaders.Count == 0)
                        break;

                    foreach (FetchDuplicateHeaderOneQuery.DuplicateHeader1s item in duplicateHeaders)
                    {
                        AddCellValue(row, 1, item.Url);
                        AddCellValue(row, 2, item.Header1);
                        // The count is written as NumberOfDuplicates minus one; for example, a
                        // value of 3 is shown as 2.
                        AddCellValue(row, 3, item.NumberOfDuplicates - 1);
                        foreach (FetchDuplicateHeaderOneQuery.DuplicateHeader1Url duplicateTitleUrl in item.DuplicateUrls)
                        {
                            AddCellValue(row, 4, duplicateTitleUrl.Url);
                            
                            // A duplicate counts as paginated when either the canonical flag or
                            // the HTML element flag is set; only both false gives No.
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 5, paginatedColumnValue);

                            // Row advances only after a duplicate URL. A group starting at row 2
                            // with two duplicate URLs fills rows 2 and 3, and the next group
                            // starts at row 4.
                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        // Stops reading the current page's groups once the limit row has been
                        // written.
                        if (row == MaximumRowCount)
                            break;
                    }

                    // Pages keep advancing until the fetch query returns an empty list.
                    page++;
                }
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same grouped layout as the H1 sheet, keyed on page title. The group and URL
        /// items here are the DuplicateTitles and DuplicateUrl types rather than types nested in
        /// the query class.
        /// </summary>
        private void ExportDuplicateTitles()
        {
            try
            {
                if (ProcessDatabaseSession.Query(new FetchDuplicateTitlesCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;

                AddNewWorkSheet("Duplicate Titles");
                AddColumnHeader("URL", 1);
                AddColumnHeader("Title", 2);
                AddColumnHeader("No. Duplicates", 3);
                AddColumnHeader("Duplicate URL", 4);
                AddColumnHeader("Paginated", 5);

                int row = 2;
                int page = 1;
                while (true)
                {
                    List<DuplicateTitles> duplicateTitles =
                        ProcessDatabaseSession.Query(new FetchDuplicateTitlesQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateTitles.Count == 0)
                        break;

                    foreach (DuplicateTitles duplicateTitle in duplicateTitles)
                    {
                        AddCellValue(row, 1, duplicateTitle.Url);
                        AddCellValue(row, 2, duplicateTitle.Title);
                        // Like the other grouped sheets, the written count is one less than
                        // NumberOfDuplicates.
                        AddCellValue(row, 3, duplicateTitle.NumberOfDuplicates - 1);
                        foreach (DuplicateUrl duplicateTitleUrl in duplicateTitle.DuplicateUrls)
                        {
                            AddCellValue(row, 4, duplicateTitleUrl.Url);
                            
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 5, paginatedColumnValue);

                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        if (row == MaximumRowCount)
                            break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Runs first in Export. Hreflang is written for both sides of each pair: column 2 for the
        /// group's page and column 5 for each duplicate, beside the duplicate URL in column 4 and
        /// the Paginated flag in column 6.
        /// </summary>
        private void ExportDuplicateContent()
        {
            try
            {
                // Without any duplicate content for the crawl, no Contains Duplicate Content sheet
                // is added.
                if (ProcessDatabaseSession.Query(new FetchDuplicateContentCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;
                
                AddNewWorkSheet("Contains Duplicate Content");
                AddColumnHeader("URL", 1);
                AddColumnHeader("Language", 2);
                AddColumnHeader("No. Duplicates", 3);
                AddColumnHeader("Duplicate URL", 4);
                AddColumnHeader("Language", 5);
                AddColumnHeader("Paginated", 6);

                int row = 2;
                int page = 1;
                while (true)
                {
                    List<FetchDuplicateContentQuery.Duplicate> duplicateTitles =
                        ProcessDatabaseSession.Query(new FetchDuplicateContentQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateTitles.Count == 0)
                        break;

                    foreach (FetchDuplicateContentQuery.Duplicate duplicateTitle in duplicateTitles)
                    {
                        AddCellValue(row, 1, duplicateTitle.Url);
                        AddCellValue(row, 2, duplicateTitle.Hreflang);
                        AddCellValue(row, 3, duplicateTitle.NumberOfDuplicates - 1);
                        foreach (FetchDuplicateContentQuery.DuplicateUrl duplicateTitleUrl in duplicateTitle.DuplicateUrls)
                        {
                            AddCellValue(row, 4, duplicateTitleUrl.Url);
                            // The duplicate's own hreflang sits on the same row as its URL, so
                            // pages in different languages can be compared side by side.
                            AddCellValue(row, 5, duplicateTitleUrl.Hreflang);
                            
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 6, paginatedColumnValue);

                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        if (row == MaximumRowCount)
                            break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Uses the same grouped layout as the titles sheet, with the shared meta description in
        /// column 2.
        /// </summary>
        private void ExportDuplicateMetaDescriptions()
        {
            try
            {
                if (ProcessDatabaseSession.Query(new FetchDuplicateMetaDescriptionsCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;
                
                AddNewWorkSheet("Duplicate Meta Descriptions");
                AddColumnHeader("URL", 1);
                AddColumnHeader("Meta Description", 2);
                AddColumnHeader("No. Duplicates", 3);
                AddColumnHeader("Duplicate URL", 4);
                AddColumnHeader("Paginated", 5);

                int row = 2;
                int page = 1;
                while (true)
                {
                    // Each group carries its description text, its NumberOfDuplicates and the list
                    // of duplicate URLs, each with its two pagination flags.
                    List<FetchDuplicateMetaDescriptionsQuery.DuplicateMetaDescriptions> duplicateMetaDescriptions =
                        ProcessDatabaseSession.Query(new FetchDuplicateMetaDescriptionsQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateMetaDescriptions.Count == 0)
                        break;

                    foreach (FetchDuplicateMetaDescriptionsQuery.DuplicateMetaDescriptions duplicateMetaDescription in duplicateMetaDescriptions)
                    {
                        AddCellValue(row, 1, duplicateMetaDescription.Url);
                        AddCellValue(row, 2, duplicateMetaDescription.MetaDescription);
                        AddCellValue(row, 3, duplicateMetaDescription.NumberOfDuplicates - 1);
                        foreach (FetchDuplicateMetaDescriptionsQuery.DuplicateMetaDescriptionsUrl duplicateTitleUrl in duplicateMetaDescription.DuplicateUrls)
                        {
                            AddCellValue(row, 4, duplicateTitleUrl.Url);
                            
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 5, paginatedColumnValue);
                            
                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        if (row == MaximumRowCount)
                            break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Groups pages that share both title and meta description. The two text columns push the
        /// count to column 4, the duplicate URL to column 5 and Paginated to column 6.
        /// </summary>
        private void ExportDuplicateTitlesAndMetaDescriptions()
        {
            try
            {
                if (ProcessDatabaseSession.Query(new FetchDuplicateTitlesAndMetaDescriptionsCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;
                
                AddNewWorkSheet("Duplicate Titles & Descriptions");
                AddColumnHeader("URL", 1);
                AddColumnHeader("Title", 2);
                AddColumnHeader("Meta Description", 3);
                AddColumnHeader("No. Duplicates", 4);
                AddColumnHeader("Duplicate URL", 5);
                AddColumnHeader("Paginated", 6);

                int row = 2;
                int page = 1;
                while (true)
                {
                    List<FetchDuplicateTitlesAndMetaDescriptionsQuery.DuplicateTitleAndMetaDescription> duplicateTitlesAndMetaDescription =
                        ProcessDatabaseSession.Query(new FetchDuplicateTitlesAndMetaDescriptionsQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateTitlesAndMetaDescription.Count == 0)
                        break;

                    foreach (FetchDuplicateTitlesAndMetaDescriptionsQuery.DuplicateTitleAndMetaDescription duplicate in duplicateTitlesAndMetaDescription)
                    {
                        AddCellValue(row, 1, duplicate.Url);
                        AddCellValue(row, 2, duplicate.Title);
                        AddCellValue(row, 3, duplicate.MetaDescription);
                        // The count is written one lower here too, in column 4 instead of column
                        // 3.
                        AddCellValue(row, 4, duplicate.NumberOfDuplicates - 1);
                        foreach (FetchDuplicateTitlesAndMetaDescriptionsQuery.DuplicateTitleAndMetaDescriptionUrl duplicateTitleUrl in duplicate.DuplicateUrls)
                        {
                            AddCellValue(row, 5, duplicateTitleUrl.Url);
                            
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 6, paginatedColumnValue);

                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        if (row == MaximumRowCount)
                            break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                Errored?.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// This sheet has no text column, so the count sits in column 2, each duplicate URL in
        /// column 3 and Paginated in column 4.
        /// </summary>
        private void ExportDuplicateUrls()
        {
            try
            {
                // A zero count means the saved file has no Duplicate URLs sheet.
                if (ProcessDatabaseSession.Query(new FetchDuplicateUrlCountQuery(WebsiteAuditCrawlId)) == 0)
                    return;
                
                AddNewWorkSheet("Duplicate URLs");
                AddColumnHeader("URL", 1);
                AddColumnHeader("No. Duplicates", 2);
                AddColumnHeader("Duplicate URL", 3);
                AddColumnHeader("Paginated", 4);

                int row = 2;
                int page = 1;
                while (true)
                {
                    List<FetchDuplicateUrlQuery.Duplicate> duplicateContent =
                        ProcessDatabaseSession.Query(new FetchDuplicateUrlQuery(WebsiteAuditCrawlId, page,
                            PageSize));
                    if (duplicateContent.Count == 0)
                        break;

                    foreach (FetchDuplicateUrlQuery.Duplicate duplicateTitle in duplicateContent)
                    {
                        AddCellValue(row, 1, duplicateTitle.Url);
                        // A group whose NumberOfDuplicates is 2 shows 1 here, followed by its
                        // duplicate URL rows.
                        AddCellValue(row, 2, duplicateTitle.NumberOfDuplicates - 1);
                        foreach (FetchDuplicateUrlQuery.DuplicateUrl duplicateTitleUrl in duplicateTitle.DuplicateUrls)
                        {
                            AddCellValue(row, 3, duplicateTitleUrl.Url);
                            var containsParameters = duplicateTitleUrl.ContainPaginationsCanonical ||
                                                     duplicateTitleUrl.ContainPaginationsHtmlElement;

                            var paginatedColumnValue = containsParameters ? "Yes" : "No";

                            AddCellValue(row, 4, paginatedColumnValue);

                            if (row == MaximumRowCount)
                                break;

                            row++;
                        }

                        if (row == MaximumRowCount)
                            break;
                    }

                    page++;
                }
            }
            catch (Exception ex)
            {
                // As in the other writers, the error is reported through Errored and Export
                // continues with the save step.
                Errored?.Invoke(ex.ToString());
            }
        }
    }
}
