/*
 * Builds the indexation workbook for a crawl and saves it under the crawl's exports root. It
 * contains the Robots and Canonical hint sheets from the base class, then sheets of disallowed
 * URLs, canonical errors and robots directive URLs. Generate returns an existing file when its
 * check finds one, and otherwise calls Export. Export runs every step in order inside a single
 * try, so a failure in any step is logged with the crawl id and the remaining steps, including the
 * save, are skipped. The three sheet builders share one pattern: probe with a one-row query, then
 * page through the results 500 at a time.
 */
using System;
using Dalrotix.Common.Extensions;
using Dalrotix.Core.Exporting;
using Dalrotix.Core.Hints;
using Dalrotix.Core.Hints.Exporters;
using Dalrotix.Core.WebsiteAuditor.Indexability.Queries;
using Dalrotix.Core.WebsiteAuditor.Urls;
using Dalrotix.WebsiteAuditor.Abstractions.Data;
using Serilog;
using Dalrotix.Common.Extensions.Collections;

namespace Dalrotix.Core.WebsiteAuditor.Exports
{
    /// <summary>
    /// Exports robots and canonical hint data along with disallowed, canonicalized and robots directive URLs
    /// </summary>
    public class IndexationExport : HintsExporter
    {
        private readonly long _websiteAuditCrawlId;
        /// <summary>
        /// This is the same session passed to the base, kept here for the paged URL queries.
        /// </summary>
        private readonly IProcessDatabaseSession _databaseSession;

        private const string DisallowedSheetName = "All Disallowed URLs";
        private const string CanonicalSheetName = "Canonicalized URLs";
        private const string RobotsDirectivesSheetName = "Robot Directives";

        public IndexationExport(ILogger logger,
            WebsiteAuditCrawl websiteAuditCrawl,
            IProcessDatabaseSession databaseSession)
            : base(logger, websiteAuditCrawl, databaseSession)
        {
            _websiteAuditCrawlId = websiteAuditCrawl.Id;
            _databaseSession = databaseSession;
        }

        /// <summary>
        /// Steps run in a fixed order, and the workbook is saved only after all sheets have been
        /// added.
        /// </summary>
        internal override string Export(string fileSavePath)
        {
            Export(() =>
            {
                var i = 1;
                var count = 5;

                SendMessage("Building Indexation Export", i++, count);

                try
                {
                    SendMessage("Adding Robots Hint Data", i++, count);
                    AddHintUrlsSheets("Robots");

                    SendMessage("Adding Canonicals Hint Data", i++, count);
                    AddHintUrlsSheets("Canonical");

                    SendMessage("Adding Disallowed", i++, count);
                    Disallowed();

                    SendMessage("Adding Canonicals", i++, count);
                    Canonicals();

                    SendMessage("Adding Directives", i++, count);
                    Directives();

                    SendMessage("Saving Indexation Export", i++, count);
                    Save(fileSavePath);

                    SendMessage("Completed Indexation Export", count, count);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Failed to generate Indexation export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
                }
            });

            // The path is returned as given once the base Export call returns.
            return fileSavePath;
        }

        /// <summary>
        /// Writes each disallowed URL with the robots.txt rule that blocked it, its parent URL and
        /// its incoming link counts.
        /// </summary>
        private void Disallowed()
        {
            // A one-row probe of page 1. With no results the sheet is never created, so the
            // workbook holds no empty Disallowed sheet.
            var urlResources =
                _databaseSession.Query(new DisallowedUrlsQuery(_websiteAuditCrawlId, 1, 1));

            if (!urlResources.HasItems())
            {
                return;
            }

            AddNewWorkSheet(DisallowedSheetName);

            AddColumnHeader("URL", 1);
            AddColumnHeader("Robots.txt Rule", 2);
            AddColumnHeader("Parent URL", 3);
            AddColumnHeader("Total Incoming Links", 4);
            AddColumnHeader("Incoming Followed Links", 5);
            AddColumnHeader("Incoming Followed Unique Links", 6);

            // Row 1 holds the headers, so data starts at row 2; page numbers start at 1, as in the
            // probe.
            var row = 2;
            var page = 1;

            while (true)
            {
                // Pages of 500 are fetched until one comes back empty.
                urlResources = _databaseSession.Query(new DisallowedUrlsQuery(_websiteAuditCrawlId, page, 500));

                if (!urlResources.HasItems())
                {
                    break;
                }

                foreach (var item in urlResources)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.DisallowedByTxtFileDirective);
                    AddCellValue(row, 3, item.ParentUrl);
                    AddCellValue(row, 4, item.InternalInlinkCount);
                    AddCellValue(row, 5, item.InternalFollowInlinkCount);
                    AddCellValue(row, 6, item.InternalFollowedInlinkUrlCount);
                    row++;

                    // Stopping when row reaches MaximumRowCount caps the data at rows 2 through
                    // MaximumRowCount minus 1. There is no overflow sheet, so any further URLs are
                    // left out.
                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                // Repeats the cap check outside the inner loop so that paging ends too, not just
                // the current page.
                if (row == MaximumRowCount)
                {
                    break;
                }

                page++;
            }
        }

        /// <summary>
        /// Uses the same probe, paging and row cap as Disallowed, for URLs from
        /// CanonicalErrorsQuery together with their canonical target and both statuses.
        /// </summary>
        private void Canonicals()
        {
            var urlResources =
                _databaseSession.Query(new CanonicalErrorsQuery(_websiteAuditCrawlId, 1, 1));

            if (!urlResources.HasItems())
            {
                return;
            }

            AddNewWorkSheet(CanonicalSheetName);

            AddColumnHeader("URL", 1);
            AddColumnHeader("Canonical URL", 2);
            AddColumnHeader("Indexable Status", 3);
            AddColumnHeader("Canonical Status", 4);
            AddColumnHeader("Total Incoming Links", 5);
            AddColumnHeader("Incoming Followed Links", 6);
            AddColumnHeader("Incoming Followed Unique Links", 7);

            var row = 2;
            var page = 1;

            while (true)
            {
                urlResources = _databaseSession.Query(new CanonicalErrorsQuery(_websiteAuditCrawlId, page, 500));

                if (!urlResources.HasItems())
                {
                    break;
                }

                foreach (var item in urlResources)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.CanonicalUrl);
                    // Enum values are written by member name passed through SplitCamelCase, not as
                    // numbers.
                    AddCellValue(row, 3, item.IndexableStatus.ToString().SplitCamelCase());
                    AddCellValue(row, 4, item.CanonicalStatus.ToString().SplitCamelCase());
                    AddCellValue(row, 5, item.InternalInlinkCount);
                    AddCellValue(row, 6, item.InternalFollowInlinkCount);
                    AddCellValue(row, 7, item.InternalFollowedInlinkUrlCount);
                    row++;

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (row == MaximumRowCount)
                {
                    break;
                }

                page++;
            }
        }

        /// <summary>
        /// Uses the same pattern for RobotDirectivesQuery. The columns match the canonical sheet
        /// without the canonical URL column.
        /// </summary>
        private void Directives()
        {
            var urlResources =
                _databaseSession.Query(new RobotDirectivesQuery(_websiteAuditCrawlId, 1, 1));

            if (!urlResources.HasItems())
            {
                return;
            }

            AddNewWorkSheet(RobotsDirectivesSheetName);

            AddColumnHeader("URL", 1);
            AddColumnHeader("Indexable Status", 2);
            AddColumnHeader("Canonical Status", 3);
            AddColumnHeader("Total Incoming Links", 4);
            AddColumnHeader("Incoming Followed Links", 5);
            AddColumnHeader("Incoming Followed Unique Links", 6);

            var row = 2;
            var page = 1;

            while (true)
            {
                urlResources = _databaseSession.Query(new RobotDirectivesQuery(_websiteAuditCrawlId, page, 500));

                if (!urlResources.HasItems())
                {
                    break;
                }

                foreach (var item in urlResources)
                {
                    AddCellValue(row, 1, item.Url);
                    AddCellValue(row, 2, item.IndexableStatus.ToString().SplitCamelCase());
                    AddCellValue(row, 3, item.CanonicalStatus.ToString().SplitCamelCase());
                    AddCellValue(row, 4, item.InternalInlinkCount);
                    AddCellValue(row, 5, item.InternalFollowInlinkCount);
                    AddCellValue(row, 6, item.InternalFollowedInlinkUrlCount);
                    row++;

                    if (row == MaximumRowCount)
                    {
                        break;
                    }
                }

                if (row == MaximumRowCount)
                {
                    break;
                }

                page++;
            }
        }

        /// <summary>
        /// The file sits under the crawl's exports root with the name indexation, so a later call
        /// can find it and send it again.
        /// </summary>
        internal override string Generate(WebsiteAuditCrawl websiteAuditCrawl)
        {
            var filePath = GenerateExportsRootFilePath(websiteAuditCrawl, "indexation");

            // A failure while checking for the file is logged and treated as not found, so control
            // falls through to a full rebuild.
            try
            {
                if (IsExportAlreadyGenerated(filePath))
                {
                    return SendFile(filePath);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to check for an existing Indexation export {WebsiteAuditCrawlId}", _websiteAuditCrawlId);
            }


            return Export(filePath);
        }
    }
}
